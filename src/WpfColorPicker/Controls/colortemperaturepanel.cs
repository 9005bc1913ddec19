using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using Media = System.Windows.Media;

using Dalie64.Localization;

using WpfColorPicker.Base;

namespace WpfColorPicker.Controls
{
    /// <summary>
    /// Editor for a colour temperature in Kelvin: a slider with an entry box, and a swatch with
    /// the estimated colour of that temperature.
    /// </summary>
    public partial class ColorTemperaturePanel : UserControl, IColorEditor
    {
        #region Constructor

        /// <summary>
        /// Starts at the middle of the range, with no ValueChanged raised.
        /// </summary>
        public ColorTemperaturePanel()
        {
            // Slider changes while the XAML loads are not reported.
            mIgnoreEvents = true;

            InitializeComponent();

            // The entry box finds the slider it drives through Tag, as in the RGBW panel.
            valT.Tag = sliderT;

            sliderT.Value = DEFAULT_KELVIN;
            mTemperature = DEFAULT_KELVIN;
            mIgnoreEvents = false;

            textInfo.Text = XmlLangDictionary.Get("CPICK_CT_PANELTEXT",
                                                  "Colour temperature in Kelvin. The colour shown is an estimation and does not reflect the real lighting.");
            labelT.Text = XmlLangDictionary.Get("CPICK_CT_LABEL", "T");

            UpdatePreview();
        }

        #endregion

        #region UI Request

        private void sliderT_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Whole Kelvin only; the box shows the slider value without decimals.
            mTemperature = (ushort)Math.Round(e.NewValue);

            UpdateView();
        }

        /// <summary>
        /// Called: When a key was pressed in the entry box. Enter applies the number, digits and
        /// editing keys pass, other keys are swallowed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void val_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            HandleEntryKey(sender as TextBox, e);
        }

        /// <summary>
        /// The key filter of the colour panels' number boxes: Enter applies the number and moves
        /// on, digits and editing keys pass, other keys are swallowed.
        /// </summary>
        /// <param name="theBox">The entry box.</param>
        /// <param name="theEvent">The key event.</param>
        internal static void HandleEntryKey(TextBox theBox, KeyEventArgs theEvent)
        {
            if (theBox != null && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (theEvent.Key == Key.Enter || theEvent.Key == Key.Return)
                {
                    ApplyEntry(theBox);
                    theBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    theEvent.Handled = true;
                }
                else if (theEvent.Key != Key.Delete && theEvent.Key != Key.Back && theEvent.Key != Key.Left && theEvent.Key != Key.Right && theEvent.Key != Key.Tab)
                {
                    theEvent.Handled = ((theEvent.Key < Key.D0) || (theEvent.Key > Key.D9)) &&
                                       ((theEvent.Key < Key.NumPad0) || (theEvent.Key > Key.NumPad9));
                }
            }
        }

        /// <summary>
        /// Moves the slider in the box's Tag to the number in the box, clamped to the slider
        /// range, and rewrites the box. Text that is not a number is replaced by the current
        /// value.
        /// </summary>
        /// <param name="theBox">The entry box.</param>
        internal static void ApplyEntry(TextBox theBox)
        {
            Slider lSlider = theBox?.Tag as Slider;

            if (lSlider == null)
            {
                return;
            }

            if (double.TryParse(theBox.Text, System.Globalization.NumberStyles.Float,
                                System.Globalization.NumberFormatInfo.InvariantInfo, out double lNum))
            {
                lNum = Math.Min(Math.Max(Math.Round(lNum), lSlider.Minimum), lSlider.Maximum);
                if (lSlider.Value != lNum)
                {
                    lSlider.Value = lNum;
                }
            }

            // The one-way binding only refreshes the box when the slider value changes.
            BindingExpression lBinding = theBox.GetBindingExpression(TextBox.TextProperty);
            lBinding?.UpdateTarget();
        }

        /// <summary>
        /// Called: When the entry box has lost the focus; applies its number.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void val_LostFocus(object sender, RoutedEventArgs e)
        {
            ApplyEntry(sender as TextBox);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The colour temperature in Kelvin. A value outside the slider range is clamped to it.
        /// Setting it raises ValueChanged once.
        /// </summary>
        public ushort Temperature
        {
            get
            {
                return mTemperature;
            }
            set
            {
                double lValue = Math.Min(Math.Max((double)value, sliderT.Minimum), sliderT.Maximum);

                mIgnoreEvents = true;
                sliderT.Value = lValue;
                mIgnoreEvents = false;

                // The slider does not report an unchanged value, so the field is set here too.
                mTemperature = (ushort)Math.Round(lValue);

                UpdateView();
            }
        }

        #endregion

        #region IColorEditor Members

        /// <summary>
        /// Gets the estimated colour of the temperature; sets the temperature to the correlated
        /// colour temperature of a colour (meaningful for whitish colours only).
        /// </summary>
        public Media.Color RGB
        {
            get
            {
                ColorSpaces.RGBW lRgb = ColorSpaces.TemperatureToRgb(mTemperature);
                return Media.Color.FromRgb(lRgb.R, lRgb.G, lRgb.B);
            }
            set
            {
                this.Temperature = ColorSpaces.RgbToTemperature(value.R, value.G, value.B);
            }
        }

        public WpfColorPicker.Base.Panel PanelType
        {
            get
            {
                return WpfColorPicker.Base.Panel.ColorTemperaturePanel;
            }
        }

        /// <summary>
        /// Raised with the estimated colour when the temperature changes, by the user or a setter.
        /// </summary>
        public event EventHandler<Media.Color> ValueChanged;

        #endregion

        #region Internal

        private void UpdatePreview()
        {
            if (previewColor != null)
            {
                previewColor.Background = new Media.SolidColorBrush(this.RGB);
            }
        }

        private void UpdateView()
        {
            if (mIgnoreEvents == false)
            {
                // Set while ValueChanged subscribers run, so a subscriber that writes back does
                // not re-enter this method.
                mIgnoreEvents = true;

                UpdatePreview();
                ValueChanged?.Invoke(this, this.RGB);

                mIgnoreEvents = false;
            }
        }

        #endregion

        #region Members

        /// <summary>The temperature shown before a value is set, in Kelvin.</summary>
        private const ushort DEFAULT_KELVIN = 4000;

        private Boolean mIgnoreEvents = false;
        private ushort mTemperature;

        #endregion
    }
}
