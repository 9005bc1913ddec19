using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Media = System.Windows.Media;

using Dalie64.Localization;

using WpfColorPicker.Base;

using HSB = WpfColorPicker.Base.ColorSpaces.HSB;
using RGBW = WpfColorPicker.Base.ColorSpaces.RGBW;

namespace WpfColorPicker.Controls
{
    /// <summary>
    /// Editor for a colour as red, green and blue, or as hue, saturation and brightness, with an
    /// optional white channel. Both slider sets show the same colour: moving one set updates the
    /// other.
    /// </summary>
    public partial class ColorRGBWPanel : UserControl, IColorEditor
    {
        #region Constructor

        /// <summary>
        /// Starts at white (RGB 255,255,255) without white channel, with no ValueChanged raised.
        /// </summary>
        public ColorRGBWPanel()
        {
            // Slider changes while the XAML loads are not reported.
            mIgnoreEvents = true;

            InitializeComponent();

            // The entry boxes find the slider they drive through Tag.
            valR.Tag = sliderR;
            valG.Tag = sliderG;
            valB.Tag = sliderB;
            valW.Tag = sliderW;
            valH.Tag = sliderH;
            valS.Tag = sliderS;
            valV.Tag = sliderV;

            mRGBW = new RGBW { R = 255, G = 255, B = 255, W = 0 };
            mHSB = ColorSpaces.RgbToHSB(mRGBW.R, mRGBW.G, mRGBW.B, mRGBW.W);
            UpdateRgbSliders();
            UpdateHsbSliders();
            sliderW.Value = 0;

            mIgnoreEvents = false;

            textInfo.Text = XmlLangDictionary.Get("CPICK_RGBW_PANELTEXT",
                                                  "Red, green, blue and white 0..255; hue in degrees, saturation and brightness in percent.");

            this.IsWhiteEnabled = false;
        }

        #endregion

        #region UI Request

        /// <summary>
        /// Called: When the user moves the R, G or B slider. HSB follows; the hue (and the
        /// saturation) is kept when the colour becomes grey (or black), where it is undefined.
        /// </summary>
        private void sliderRGB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mIgnoreEvents)
            {
                return;
            }

            mRGBW.R = ToByte(sliderR.Value);
            mRGBW.G = ToByte(sliderG.Value);
            mRGBW.B = ToByte(sliderB.Value);

            HSB lHsb = ColorSpaces.RgbToHSB(mRGBW.R, mRGBW.G, mRGBW.B, mRGBW.W);
            if (lHsb.B <= 0f)
            {
                lHsb.H = mHSB.H;
                lHsb.S = mHSB.S;
            }
            else if (lHsb.S <= 0f)
            {
                lHsb.H = mHSB.H;
            }
            mHSB = lHsb;

            mIgnoreEvents = true;
            UpdateHsbSliders();
            mIgnoreEvents = false;

            UpdateView();
        }

        /// <summary>
        /// Called: When the user moves the H, S or V slider. RGB follows.
        /// </summary>
        private void sliderHSV_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mIgnoreEvents)
            {
                return;
            }

            // Not rounded to the whole degrees and percent that the boxes show: the device keeps
            // each component in a byte, which is finer than one percent.
            mHSB.H = (float)(sliderH.Value / 360.0);
            mHSB.S = (float)(sliderS.Value / 100.0);
            mHSB.B = (float)(sliderV.Value / 100.0);

            RGBW lRgb = ColorSpaces.HSBToRgb(mHSB);
            mRGBW.R = lRgb.R;
            mRGBW.G = lRgb.G;
            mRGBW.B = lRgb.B;

            mIgnoreEvents = true;
            UpdateRgbSliders();
            mIgnoreEvents = false;

            UpdateView();
        }

        /// <summary>
        /// Called: When the user moves the W slider.
        /// </summary>
        private void sliderW_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (mIgnoreEvents)
            {
                return;
            }

            mRGBW.W = ToByte(sliderW.Value);
            mHSB.W = mRGBW.W;

            UpdateView();
        }

        /// <summary>
        /// Called: When a key was pressed in an entry box. Enter applies the number, digits and
        /// editing keys pass, other keys are swallowed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void val_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ColorTemperaturePanel.HandleEntryKey(sender as TextBox, e);
        }

        /// <summary>
        /// Called: When an entry box has lost the focus; applies its number.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void val_LostFocus(object sender, RoutedEventArgs e)
        {
            ColorTemperaturePanel.ApplyEntry(sender as TextBox);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The colour as RGBW. W is 0 while the white channel is disabled. Setting it updates
        /// both slider sets and raises ValueChanged once.
        /// </summary>
        public RGBW RGBW
        {
            get
            {
                RGBW lValue = mRGBW;
                if (!mIsWhiteEnabled)
                {
                    lValue.W = 0;
                }
                return lValue;
            }
            set
            {
                mRGBW = value;
                mHSB = ColorSpaces.RgbToHSB(value.R, value.G, value.B, value.W);

                UpdateAllSliders();
                UpdateView();
            }
        }

        /// <summary>
        /// The colour as hue, saturation and brightness (0..1 each) and white. W is 0 while the
        /// white channel is disabled. Setting it updates both slider sets and raises ValueChanged
        /// once.
        /// </summary>
        public HSB HSB
        {
            get
            {
                HSB lValue = mHSB;
                if (!mIsWhiteEnabled)
                {
                    lValue.W = 0;
                }
                return lValue;
            }
            set
            {
                mHSB = new HSB
                {
                    H = (float)ColorSpaces.Clamp01(value.H),
                    S = (float)ColorSpaces.Clamp01(value.S),
                    B = (float)ColorSpaces.Clamp01(value.B),
                    W = value.W,
                };
                mRGBW = ColorSpaces.HSBToRgb(mHSB);

                UpdateAllSliders();
                UpdateView();
            }
        }

        /// <summary>
        /// Shows or hides the white channel. While it is hidden, RGBW and HSB report white 0; the
        /// last white value comes back when it is shown again.
        /// </summary>
        public bool IsWhiteEnabled
        {
            get
            {
                return mIsWhiteEnabled;
            }
            set
            {
                mIsWhiteEnabled = value;

                Visibility lVisibility = value ? Visibility.Visible : Visibility.Collapsed;
                labelW.Visibility = lVisibility;
                sliderW.Visibility = lVisibility;
                valW.Visibility = lVisibility;
            }
        }

        #endregion

        #region IColorEditor Members

        /// <summary>
        /// The red, green and blue of the colour, opaque; the white channel is not part of it.
        /// Setting it keeps the white channel.
        /// </summary>
        public Media.Color RGB
        {
            get
            {
                return Media.Color.FromRgb(mRGBW.R, mRGBW.G, mRGBW.B);
            }
            set
            {
                this.RGBW = new RGBW { R = value.R, G = value.G, B = value.B, W = mRGBW.W };
            }
        }

        public WpfColorPicker.Base.Panel PanelType
        {
            get
            {
                return WpfColorPicker.Base.Panel.ColorRGBWPanel;
            }
        }

        /// <summary>
        /// Raised with the RGB colour when a value changes, by the user or a setter.
        /// </summary>
        public event EventHandler<Media.Color> ValueChanged;

        #endregion

        #region Internal

        private void UpdateRgbSliders()
        {
            sliderR.Value = mRGBW.R;
            sliderG.Value = mRGBW.G;
            sliderB.Value = mRGBW.B;
        }

        private void UpdateHsbSliders()
        {
            sliderH.Value = mHSB.H * 360.0;
            sliderS.Value = mHSB.S * 100.0;
            sliderV.Value = mHSB.B * 100.0;
        }

        private void UpdateAllSliders()
        {
            bool lIgnore = mIgnoreEvents;
            mIgnoreEvents = true;

            UpdateRgbSliders();
            UpdateHsbSliders();
            sliderW.Value = mRGBW.W;

            mIgnoreEvents = lIgnore;
        }

        private void UpdateView()
        {
            if (mIgnoreEvents == false)
            {
                // Set while ValueChanged subscribers run, so a subscriber that writes RGBW or HSB
                // back does not re-enter this method.
                mIgnoreEvents = true;

                ValueChanged?.Invoke(this, this.RGB);

                mIgnoreEvents = false;
            }
        }

        private static byte ToByte(double theValue)
        {
            return (byte)Math.Min(Math.Max(Math.Round(theValue), 0.0), 255.0);
        }

        #endregion

        #region Members

        private Boolean mIgnoreEvents = false;
        private Boolean mIsWhiteEnabled = true;
        private RGBW mRGBW;
        private HSB mHSB;

        #endregion
    }
}
