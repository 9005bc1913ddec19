/*
 * Edits a colour through its x,y chromaticity coordinates, keeping two sliders, two text boxes and
 * a YXY value in step, and reports the resulting RGB colour through ValueChanged. The Loaded
 * handler ties each text box to a slider through its Tag. Typed numbers are parsed, clamped to the
 * X slider's range and pushed into that slider, whose ValueChanged handler stores the rounded
 * coordinate and calls UpdateView. Outside callers set RGB or XY, which fill the YXY value and
 * move the sliders with mIgnoreEvents raised, then call UpdateView(false). mIgnoreEvents is the
 * flag that stops these updates from feeding back into each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Media = System.Windows.Media;

using Dalie64.DcaApp;
using Dalie64.Localization;

using WpfColorPicker.Base;

using YXY = WpfColorPicker.Base.ColorSpaces.YXY;

namespace WpfColorPicker.Controls
{
    public partial class ColorXYPanel : UserControl, IColorEditor
    {
		#region Constructor

		public ColorXYPanel()
		{
            // Starting value that RGB converts until a slider, RGB or XY changes it: luminance 1
            // and x,y of 0.33 each.
            mYXY.Y1 = 1.0f;
            mYXY.X = 0.33f;
            mYXY.Y2 = 0.33f;

            InitializeComponent();

            // These three handlers are attached once for the panel's lifetime, unlike the
            // LostFocus handlers, which come and go with Loaded and Unloaded.
            this.Loaded += ColorXYPanel_Loaded;
            this.Unloaded += ColorXYPanel_Unloaded;
            this.SizeChanged += ColorXYPanel_SizeChanged;
		}

		#endregion

		#region UI Request

		private void ColorXYPanel_Loaded(Object sender, RoutedEventArgs e)
		{
			// The flag is raised while wiring so that any update triggered meanwhile is skipped by
			// UpdateView.
			mIgnoreEvents = true;

            textInfo.Text = XmlLangDictionary.Get("CPICK_XY_PANELTEXT",
                                                   "The RGB colour calculated by X,Y values is an estimation and does not reflect the real lighting.");

            valX.LostFocus += Val_LostFocus;
            valY.LostFocus += Val_LostFocus;

			// Handle_NumberKey and Handle_EditLostFocus read this Tag; with a null Tag they format
			// the text themselves and call UpdateView instead of moving a slider.
			valX.Tag = sliderX; // Bind valX to sliderX
			valY.Tag = sliderY; // Bind valY to sliderY

			mIgnoreEvents = false;
		}

		private void ColorXYPanel_Unloaded(object sender, RoutedEventArgs e)
		{
            valX.LostFocus -= Val_LostFocus;
            valY.LostFocus -= Val_LostFocus;

            // Loaded, Unloaded and SizeChanged stay attached: the dialog reuses the panel, and
            // Loaded wires the boxes again when it is shown again.
            valX.Tag = null;
			valY.Tag = null;
		}

        /// <summary>
        /// Called: When a key was pressed in the textbox.
        /// Context synchronisation
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void val_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Both boxes are clamped to the X slider's Minimum and Maximum, whichever box sent the
            // key.
            Handle_NumberKey(sender as TextBox, e, sliderX.Minimum, sliderX.Maximum);
        }

        /// <summary>
        /// Called: When we loose the focus of a text box.
        /// Used for editors that does not support preview events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Val_LostFocus(object sender, RoutedEventArgs e)
        {
            Handle_EditLostFocus(sender as TextBox, e, sliderX.Minimum, sliderX.Maximum);
        }

        /// <summary>
        /// Called: When a key was pressed in a input box.
        /// Context synchronisation
        /// </summary>
        /// <param name="theBox"></param>
        /// <param name="theEvent"></param>
        private void Handle_NumberKey(TextBox theBox, KeyEventArgs theEvent, Double theMinValue, Double theMaxValue)
        {
            if (theBox != null)
            {
                // Keys pressed with any modifier are not inspected and always pass through.
                if (Keyboard.Modifiers == ModifierKeys.None)
                {
                    if (theEvent.Key == Key.Enter || theEvent.Key == Key.Return)
                    {
                        // The current culture's decimal separator is turned into '.' and the text
                        // is parsed invariantly, so in a culture using a comma "0,3127" reads as
                        // 0.3127.
                        if (double.TryParse(theBox.Text.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."), System.Globalization.NumberStyles.Float, 
                                            System.Globalization.NumberFormatInfo.InvariantInfo, out double num))
                        {
                            theBox.CaretBrush = Media.Brushes.Transparent;

                            // Out-of-range input is clamped rather than rejected; for example, 1.5
                            // with a Maximum of 0.8 becomes 0.8.
                            if (num < theMinValue)
                            {
                                num = theMinValue;
                            }
                            else if (num > theMaxValue)
                            {
                                num = theMaxValue;
                            }

                            Slider upDown = theBox.Tag as Slider;

                            if (upDown != null)
                            {
                                // Assigning only on a real change keeps the slider's ValueChanged,
                                // and so UpdateView, from firing for an unchanged value.
                                if (upDown.Value != num) 
                                {
                                    upDown.Value = num;
                                }
                            }
                            else
                            {
                                // Writes the value back with four decimals and '.', whatever the
                                // culture.
                                theBox.Text = num.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
                                UIAction.DoInvoke(() => { UpdateView(true); });
                            }

                            // Enter after a valid number moves keyboard focus on to the
                            // neighbouring control.
                            TraversalRequest tr = new TraversalRequest((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next);
                            UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;

                            if (keyboardFocus != null)
                            {
                                keyboardFocus.MoveFocus(tr);
                            }

                            // Only a parsed Enter is marked handled; Enter with unparsable text
                            // passes on.
                            theEvent.Handled = true;
                        }
                    }
                    else if (theEvent.Key != Key.Delete && theEvent.Key != Key.Back && theEvent.Key != Key.Left && theEvent.Key != Key.Right)
                    {
                        // Any other key is swallowed unless it is a main-row or numpad digit or
                        // the period key, so minus, comma and Tab are blocked as well.
                        theEvent.Handled = (((theEvent.Key < Key.D0) || (theEvent.Key > Key.D9)) &&
                                            ((theEvent.Key < Key.NumPad0) || (theEvent.Key > Key.NumPad9)) &&
                                            (theEvent.Key != Key.OemPeriod));
                    }
                }

                // Runs for every key, restoring the default caret after the transparent brush set
                // on a successful parse.
                theBox.CaretBrush = null;
            }
        }

        /// <summary>
        /// Called: When a value entry control has lost the focus.
        /// </summary>
        /// <param name="theBox"></param>
        /// <param name="theEvent"></param>
        private void Handle_EditLostFocus(TextBox theBox, RoutedEventArgs theEvent, Double theMinValue, Double theMaxValue)
        {
            // Unparsable text is left as typed and the event stays unhandled.
            if ((theBox != null) &&
                (double.TryParse(theBox.Text.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."), System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out double num)))
            {
                theBox.CaretBrush = Media.Brushes.Transparent;

                if (num < theMinValue)
                {
                    num = theMinValue;
                }
                else if (num > theMaxValue)
                {
                    num = theMaxValue;
                }

                Slider upDown = theBox.Tag as Slider;

                if (upDown != null)
                {
                    if (upDown.Value != num)
                    {
                        upDown.Value = num;
                    }
                }
                else
                {
                    theBox.Text = num.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
                    UIAction.DoInvoke(() => { UpdateView(true); });
                }

                theEvent.Handled = true;
            }
        }

        private void sliderX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Stores x rounded to four decimals, for example 0.312749 becomes 0.3127, then
			// refreshes unless mIgnoreEvents is set.
			mYXY.X = (float)(Math.Round(e.NewValue * 10000.0) / 10000.0);

			UpdateView();
		}

		private void sliderY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			mYXY.Y2 = (float)(Math.Round(e.NewValue * 10000.0) / 10000.0);

            UpdateView();
		}

        private void ColorXYPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Marking the event handled only stops it from reaching later handlers; the new size
            // itself is kept. The height test is skipped once the width is already out of range.
            if (e.WidthChanged)
            {
                if ((e.NewSize.Width < this.MinWidth) || (e.NewSize.Width > this.MaxWidth))
                {
                    e.Handled = true;
                }
            }

            if (e.HeightChanged && !e.Handled)
            {
                if ((e.NewSize.Height < this.MinHeight) || (e.NewSize.Height > this.MaxHeight))
                {
                    e.Handled = true;
                }
            }
        }

        #endregion

        #region IColorEditor Members

		public Media.Color RGB
		{
			get
			{
				// Converts the stored YXY value, including its luminance, not the slider
				// positions.
				return WpfColorPicker.Base.ColorSpaces.XyzConverter.ToColor(mYXY);
			}
			set
			{
                // Fills mYXY in place from the colour, luminance included.
                WpfColorPicker.Base.ColorSpaces.YxyConverter.ToColorSpace(value, ref mYXY);

				mIgnoreEvents = true;

				// Sliders take five decimals, but their ValueChanged handlers still run and store
				// X and Y2 into mYXY rounded to four; only UpdateView is held off by the flag.
				sliderX.Value = Math.Round(mYXY.X * 100000.0) / 100000.0;
                sliderY.Value = Math.Round(mYXY.Y2 * 100000.0) / 100000.0;

				mIgnoreEvents = false;

                // Passing false keeps mYXY, so ValueChanged reports the converted luminance
                // instead of the 1.0 that slider edits force.
                UpdateView(false);
			}
		}

        public YXY XY
        {
            get
            {
                return mYXY;
            }
            set
            {
                // Replaces the whole value, luminance included; the slider updates below then
                // round X and Y2 to four decimals.
                mYXY = value;

                mIgnoreEvents = true;

                sliderX.Value = Math.Round(mYXY.X * 100000.0) / 100000.0;
                sliderY.Value = Math.Round(mYXY.Y2 * 100000.0) / 100000.0;

                mIgnoreEvents = false;

                UpdateView(false);
            }
        }

        public WpfColorPicker.Base.Panel PanelType
        {
            get
            {
                return WpfColorPicker.Base.Panel.ColorXYPanel;
            }
        }

        /// <summary>
        /// Raised only from UpdateView, carrying RGB as computed from mYXY at that moment.
        /// </summary>
        public event EventHandler<Media.Color> ValueChanged;
        #endregion

        #region Internal

        /// <summary>
        /// Guarded by mIgnoreEvents so a ValueChanged subscriber that sets RGB or XY cannot
        /// re-enter and raise the event again.
        /// </summary>
        private void UpdateView(bool doAssign = true)
		{
			if (mIgnoreEvents == false)
			{
				mIgnoreEvents = true;

                if (doAssign)
                {
                    // Edits made through the sliders always fix luminance at 1, discarding any
                    // luminance set earlier through RGB or XY.
                    mYXY.Y1 = 1.0f;
                    mYXY.X = (float)(Math.Round(sliderX.Value * 100000.0) / 100000.0);
                    mYXY.Y2 = (float)(Math.Round(sliderY.Value * 100000.0) / 100000.0);
                }

                ValueChanged?.Invoke(this, this.RGB);

                mIgnoreEvents = false;
			}
		}

		#endregion

		#region Members
        
		/// <summary>
		/// Shared re-entrancy flag: set while sliders are moved programmatically or ValueChanged is
		/// being raised, and UpdateView does nothing while it is true.
		/// </summary>
		private Boolean mIgnoreEvents = false;
        private YXY mYXY;
		#endregion
	}
}
