namespace WpfColorPicker
{
    using Dalie64.DcaApp;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using WpfColorPicker.Base;
    using WpfColorPicker.Controls;
    using Panel = WpfColorPicker.Base.Panel;

    /// <summary>
    /// Control for selecting colors. The active component is a removing UserControl, that is active one only when dialog is visible..
    /// </summary>
    /// <remarks>It is a dialog because we don't need to restore control child elements between windows...</remarks>
    public partial class SelectColorDialog : Window
    {
        #region Lifecycle
        public SelectColorDialog()
        {
            // There is one slot per editor kind: [0] temperature, [1] RGBW/HSV, [2] XY. Each
            // editor is created lazily by SelectedPanel and reused afterwards.
            mEditorPanels = new IColorEditor[3];
            // None marks a dialog that was not given any supported types. SelectPanelByColorType
            // then finds no panel, and the Loaded handler closes the window.
            mColorValue = new ColorValue() { CurrentType = ColorValueType.None };

            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SelectColor_Loaded);
            this.Unloaded += new RoutedEventHandler(SelectColorDialog_Unloaded);
        }

        /// <summary>
        /// Constructor with mandatory initialization values.
        /// </summary>
        /// <param name="theSupportedColors">The ColorValueType.</param>
        /// <param name="isMultiColor">If using add/remove editor items.</param>
        /// <param name="theActiveColor">
        /// Initial color editor.
        /// Default initializer expression can't grant a 'Panel.None' in case of a new initialization having 'SupportedTypes', neither having an 'UnsetPanel'
        /// .. so default initial dialog editor happens to be the first bit of the 'SupportedTypes'. 
        /// </param>
        public SelectColorDialog(ColorValueType theSupportedColors, bool isMultiColor, ColorValueType? theActiveColor = null) : this()
        {
            // ?.Value do not work with '[add-in]' implementation ..:(
            ColorValueType value = theActiveColor.GetValueOrDefault(theSupportedColors);
            // If no active colour is given, the whole SupportedTypes mask becomes the current
            // type. SelectPanelByColorType then picks from it in preference order: temperature,
            // XY, RGB, RGBW, HSV, HSVW.
            mIsMultiColor = isMultiColor;
            mColorValue.SupportedTypes = theSupportedColors;
            mColorValue.CurrentType = value;
        }
        #endregion

        #region Event handling
        private void SelectColor_Loaded(object sender, RoutedEventArgs e)
        {
            if (mIsMultiColor)
            {
                // The selector items must exist before SelectPanelByColorType runs below, because
                // it sets SelectedIndex by searching these items.
                PopulateItems();
                // The handler is attached after the items are added, so populating the list raises
                // no panel change.
                panelSelector.SelectionChanged += new SelectionChangedEventHandler(PanelSelector_SelectionChanged);
            } 
            else
            {
                panelSelector.Visibility = System.Windows.Visibility.Collapsed;
            }
            // If the current type matches no editor, the dialog closes as soon as it has loaded.
            if (!SelectPanelByColorType(mColorValue.CurrentType))
            {
                Close();
            }
        }

        /// <summary>
        /// Populates the items supported editor items/panels/colorspaces.
        /// </summary>
        private void PopulateItems()
        {
            // Items are added in the order the Panel enum declares its values. Only the panels
            // that SupportedTypes allows are included.
            foreach (Panel item in Enum.GetValues(typeof(Panel)))
            {
                if (IsSelectable(item))
                {
                    ComboBoxItem cbi = new ComboBoxItem();
                    cbi.Content = Utils.GetEnumDescription(item);
                    cbi.Tag = item;
                    panelSelector.Items.Add(cbi);
                }
            }
        }

        private void SelectColorDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            if (mIsMultiColor)
            {
                // A new delegate over the same method and target compares equal, so -= removes the
                // handler that was added in SelectColor_Loaded.
                panelSelector.SelectionChanged -= new SelectionChangedEventHandler(PanelSelector_SelectionChanged);
            }
            this.Loaded -= new RoutedEventHandler(SelectColor_Loaded);
            this.Unloaded -= new RoutedEventHandler(SelectColorDialog_Unloaded);
            mEditorPanels = null;
            mActivePanel = null;
        }

        private void PanelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This assumes SelectedIndex is at least 0 and every item is a ComboBoxItem tagged
            // with a Panel, as PopulateItems creates them.
            Panel theNewPanel = (Panel)(panelSelector.Items[panelSelector.SelectedIndex] as ComboBoxItem).Tag;
            // When the panel is re-selected from code by SelectPanelByColorType, it already equals
            // SelectedPanel, so this handler does not rebuild it.
            if (SelectedPanel != theNewPanel)
            {
                // SelectebPxanel setter builds and initializes new selection..
                if (mActivePanel != null)
                {
                    mActivePanel.Visibility = Visibility.Collapsed;
                }
                SelectedPanel = theNewPanel;
            }
            e.Handled = false; // Event could not be shared with parent. We want to control it ourselves.
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            IColorEditor editor = mActivePanel as IColorEditor;
            if (editor != null) {
                // For the shared RGBW editor, the model's current type decides whether the HSB
                // value or the RGBW value is stored. Any other type leaves the dialog open without
                // a result.
                if (editor.PanelType == Panel.ColorRGBWPanel) {
                    switch (mColorValue.CurrentType) {
                        case ColorValueType.ColorHSV:
                        case ColorValueType.ColorHSVW:
                            mColorValue.HSV = (editor as ColorRGBWPanel).HSB;
                            break;
                        case ColorValueType.ColorRGB:
                        case ColorValueType.ColorRGBW:
                            mColorValue.RGBW = (editor as ColorRGBWPanel).RGBW;
                            break;
                        default:
                            e.Handled = true;
                            return;
                    }
                } else if ((int)editor.PanelType == (int)Panel.ColorTemperaturePanel) {
                    // This branch compares integer values, which matches the enum comparison used
                    // in the other branches.
                    mColorValue.Temperature = (editor as ColorTemperaturePanel).Temperature;
                } else if (editor.PanelType == Panel.ColorXYPanel) {
                    mColorValue.XY = (editor as ColorXYPanel).XY;
                }
            }
            // Setting DialogResult closes a dialog that was opened with ShowDialog. The chosen
            // values are then read back through ColorValue.
            this.DialogResult = true;
        }

        /// <summary>
        /// Facade to update UI with color change events. 
        /// </summary>
        /// <param name="theSender"></param>
        /// <param name="theColor"></param>
        internal void OnValueChanged(object theSender, Color theColor)
        {
            // Events from editors that are no longer active are ignored, so a hidden panel cannot
            // update the preview or enable OK.
            if (theSender == mActivePanel)
            {
                // ok button enable when /any/ change..?
                btnOK.IsEnabled = true;

                // Transparent is not shown in the preview. The previous swatch stays, while OK is
                // still enabled.
                if (theColor != Colors.Transparent)
                {   // Always valid..?!?
                    selectedColor.Background = new SolidColorBrush(theColor);
                    selectedColor.Foreground = new SolidColorBrush(ColorSpaces.ContrastColor(theColor));
                }
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Active child editor content.
        /// </summary>
        internal IColorEditor ColorPanel
        {
            get { return mActivePanel as IColorEditor; }
            set
            {
                // Before the new editor is attached, the old one is unsubscribed, hidden and
                // detached from the content host. Editors are cached and reused, so skipping this
                // would stack up duplicate handlers.
                if (mActivePanel != null)
                {
                    (mActivePanel as IColorEditor).ValueChanged -= new EventHandler<Color>(OnValueChanged);
                    mActivePanel.IsVisibleChanged -= ActivePanel_IsVisibleChanged;
                    mActivePanel.Visibility = Visibility.Hidden;
                    colorPanel.Content = null;
                }

                // The value is dereferenced on the next line before the null check that follows
                // it.
                mActivePanel = value as FrameworkElement;
                mActivePanel.DataContext = null;

                if (mActivePanel != null)
                {
                    colorPanel.Content = mActivePanel;
                    // Fill available window area
                    mActivePanel.MinHeight = MinHeight;
                    mActivePanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    mActivePanel.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

                    // Subscribing happens on every activation. This stays balanced only because
                    // the unsubscribe above runs each time an editor is swapped out.
                    value.ValueChanged += new EventHandler<Color>(OnValueChanged);
                    // Setup resizing necessity when switching from large to smaller active panel content
                    mActivePanel.IsVisibleChanged += ActivePanel_IsVisibleChanged;
                    mActivePanel.Visibility = Visibility.Visible;
                }
            }
        }

        private void ActivePanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Default window will not resize with different user control content. Force ScrollViewer to remove height constraint.
            mActivePanel.InvalidateMeasure();
            mActivePanel.UpdateLayout();
            // Setting NaN clears any fixed height, so the host fits a smaller editor after a
            // larger one was shown.
            colorPanel.Height = double.NaN;
        }

        /// <summary>
        /// Getter/setter 'Active child content editor' ColorPanel '' Also manages selector.
        /// </summary>
        internal Panel SelectedPanel
        {
            get { return mSelectedPanel; }

            set
            {
                // The editor is rebuilt when the panel kind changes, or when nothing is active
                // yet, as on first load where mSelectedPanel still holds its default value.
                if (value != mSelectedPanel || mActivePanel == null)
                {
                    switch (value)
                    {
                        case Panel.ColorTemperaturePanel:
                            if (mEditorPanels[0] == null)
                            {
                                mEditorPanels[0] = new ColorTemperaturePanel();
                            }
                            this.ColorPanel = mEditorPanels[0];
                            selectedColor.Visibility = Visibility.Hidden;

                            // Each case sets CurrentType to match the editor before loading the
                            // model's value into it.
                            mColorValue.CurrentType = ColorValueType.ColorTemperature;

                            // Cleaning is controlled by caller if previous object was destroyed
                            (ColorPanel as ColorTemperaturePanel).Temperature = mColorValue.Temperature;
                            break;
                        case Panel.ColorRGBWPanel:
                            if (mEditorPanels[1] == null)
                            {
                                mEditorPanels[1] = new ColorRGBWPanel();
                            }
                            this.ColorPanel = mEditorPanels[1];
                            selectedColor.Visibility = Visibility.Visible;

                            // One type for OK to store: the current one if it is RGB, RGBW, HSV or HSVW
                            // (the caller's active type), else the first of them that SupportedTypes
                            // allows, in SelectPanelByColorType's order.
                            ColorValueType[] lRgbTypes = { ColorValueType.ColorRGB, ColorValueType.ColorRGBW, ColorValueType.ColorHSV, ColorValueType.ColorHSVW };
                            if (!lRgbTypes.Contains(mColorValue.CurrentType))
                            {
                                mColorValue.CurrentType = lRgbTypes.FirstOrDefault(t => (mColorValue.SupportedTypes & t) != 0);
                            }

                            // Cleaning is controlled by caller if previous object was destroyed
                            (ColorPanel as ColorRGBWPanel).RGBW = mColorValue.RGBW;
                            (ColorPanel as ColorRGBWPanel).IsWhiteEnabled = (mColorValue.CurrentType == ColorValueType.ColorRGBW || mColorValue.CurrentType == ColorValueType.ColorHSVW);
                            break;
                        case Panel.ColorXYPanel:
                            if (mEditorPanels[2] == null)
                            {
                                mEditorPanels[2] = new ColorXYPanel();
                            }
                            this.ColorPanel = mEditorPanels[2];
                            selectedColor.Visibility = Visibility.Hidden;

                            mColorValue.CurrentType = ColorValueType.ColorXY;

                            // Cleaning is controlled by caller if previous object was destroyed.
                            (ColorPanel as ColorXYPanel).XY = mColorValue.XY;
                            break;
                    }
                    // The new value is recorded after the switch, so a Panel value that no case
                    // handles is recorded with no editor change.
                    this.mSelectedPanel = value;
                }
            }
        }

        /// <summary>
        /// Answers which colorpanels/color spaces/HW interfaces are handled.
        /// </summary>
        /// <param name="thePanelType">The question.</param>
        /// <returns>True if supported.</returns>
        internal bool IsSelectable(Panel thePanelType)
        {
            bool selectable = false;
            if (thePanelType == Panel.ColorRGBWPanel)
            {
                // HSV doesn't hold White in ETS color interface. And should avoid to create a adhoc extended ColorValue struct, in order to be deserialized when ColorView ETS save.
                selectable = (mColorValue.SupportedTypes & (ColorValueType.ColorRGB | ColorValueType.ColorRGBW | ColorValueType.ColorHSV | ColorValueType.ColorHSVW)) != 0;
            }
            else
            {
                if (thePanelType == Panel.ColorTemperaturePanel)
                {
                    selectable = (mColorValue.SupportedTypes & ColorValueType.ColorTemperature) != 0;
                }
                else if (thePanelType == Panel.ColorXYPanel)
                {
                    selectable = (mColorValue.SupportedTypes & ColorValueType.ColorXY) != 0;
                }
            }
            return selectable;
        }

        /// <summary>
        /// Getter/setter for a Color value + its ColorValueType.
        /// When getting, answers current color value + type and persist them in mColorValue.
        /// When setting, updates ETS private data representation.
        /// Conversion to/from appropriate Color structues shold rely on ColorValue instead..
        /// </summary>
        public ColorValue ColorValue
        {
            get
            {
                return mColorValue;
            }

            set
            {
                if (value != null)
                {
                    // The panel is re-chosen only when the supported types or the current type
                    // change, or when no editor is active yet. Otherwise the current editor stays
                    // and just receives the new values.
                    bool newColor = value.SupportedTypes != mColorValue.SupportedTypes || value.CurrentType != mColorValue.CurrentType;
                    // Save some cloning operations..
                    value.CopyTo(mColorValue);

                    // Editor panel will select the better color space.
                    if (newColor || mActivePanel == null)
                    {
                        SelectPanelByColorType(value.CurrentType);
                    }

                    // Each cast assumes the active editor matches CurrentType. A combined current
                    // type matches no case, and no value is pushed to the editor.
                    switch (mColorValue.CurrentType)
                    {
                        case ColorValueType.ColorXY:
                            (mActivePanel as ColorXYPanel).XY = mColorValue.XY;
                            break;
                        case ColorValueType.ColorTemperature:
                            (mActivePanel as ColorTemperaturePanel).Temperature = mColorValue.Temperature;
                            break;
                        case ColorValueType.ColorRGBW:
                            (mActivePanel as ColorRGBWPanel).RGBW = mColorValue.RGBW;
                            (mActivePanel as ColorRGBWPanel).IsWhiteEnabled = true;
                            break;
                        case ColorValueType.ColorRGB:
                            (mActivePanel as ColorRGBWPanel).RGBW = mColorValue.RGBW;
                            (mActivePanel as ColorRGBWPanel).IsWhiteEnabled = false;
                            break;
                        case ColorValueType.ColorHSV:
                            (mActivePanel as ColorRGBWPanel).HSB = mColorValue.HSV;
                            (mActivePanel as ColorRGBWPanel).IsWhiteEnabled = false;
                            break;
                        case ColorValueType.ColorHSVW:
                            (mActivePanel as ColorRGBWPanel).HSB = mColorValue.HSV;
                            (mActivePanel as ColorRGBWPanel).IsWhiteEnabled = true;
                            break;
                            
                    }
                }
            }
        }
        #endregion

        #region PrivateImplementation
        /// <summary>
        /// Activate the better suitable panel for the available ColorValue, WpfColorDataKind ..
        /// </summary>
        /// <param name="theColorType">The model</param>
        /// <returns>True if a colorpanel was yet built.</returns>
        private bool SelectPanelByColorType(ColorValueType theColorType)
        {
            switch (theColorType)
            {
                case ColorValueType.ColorTemperature:
                    SelectedPanel = Panel.ColorTemperaturePanel;
                    break;
                case ColorValueType.ColorRGB:
                case ColorValueType.ColorHSV:
                    SelectedPanel = Panel.ColorRGBWPanel;
                    break;
                case ColorValueType.ColorRGBW:
                case ColorValueType.ColorHSVW:
                    SelectedPanel = Panel.ColorRGBWPanel;
                    break;
                case ColorValueType.ColorXY:
                    SelectedPanel = Panel.ColorXYPanel;
                    break;
                default:

                    // see if multiple type are passed, in preference order..
                    if ((theColorType & ColorValueType.ColorTemperature) != 0)
                    {
                        return SelectPanelByColorType(ColorValueType.ColorTemperature);
                    }
                    else if ((theColorType & ColorValueType.ColorXY) != 0)
                    {
                        return SelectPanelByColorType(ColorValueType.ColorXY);
                    }
                    else if ((theColorType & ColorValueType.ColorRGB) != 0)
                    {
                        return SelectPanelByColorType(ColorValueType.ColorRGB);
                    }
                    else if ((theColorType & ColorValueType.ColorRGBW) != 0)
                    {
                        return SelectPanelByColorType(ColorValueType.ColorRGBW);
                    }
                    else if ((theColorType & ColorValueType.ColorHSV) != 0)
                    {
                        return SelectPanelByColorType(ColorValueType.ColorHSV);
                    }
                    else if ((theColorType & ColorValueType.ColorHSVW) != 0)
                    {
                        return SelectPanelByColorType(ColorValueType.ColorHSVW);
                    }
                    // No known type bit is present, for example with None. No panel is chosen, and
                    // the caller reacts to false.
                    return false;

            }
            // Force selector panel visbility..
            if (mIsMultiColor)
            {
                // The combo box is kept in step with a panel chosen from code. The
                // selection-changed handler sees an equal panel and does not rebuild it.
                for(var i = 0; i < panelSelector.Items.Count; i++)
                {
                    if ((Panel)(panelSelector.Items[i] as ComboBoxItem).Tag == SelectedPanel)
                    {
                        panelSelector.SelectedIndex = i;
                        break;
                    }
                }
            }
            return true;
        }
        #endregion

        #region Private Data

        /// <summary>
        /// Sharing child display content to share efforts and try to avoid content resize when using different color spaces.
        /// If other components need to manage color state they could share this instance.
        /// </summary>
        private FrameworkElement mActivePanel;

        /// <summary>
        /// True if only a selector is used for switching available child editor content.
        /// </summary>
        private bool mIsMultiColor;

        /// <summary>
        /// All editors, see IColorEditor, caring about child content  and public properties. 
        ///  mSelectedPanel used as ComboBox Index anc custom rules enumeration..
        /// </summary>
        private IColorEditor[] mEditorPanels;

        /// <summary>
        /// The available control content and selector items, see ColorEditorPanel and mEditorPanels[], and current selected by selector.
        /// </summary>
        private Panel mSelectedPanel;

        private ColorValue mColorValue;


        #endregion
    }
}
