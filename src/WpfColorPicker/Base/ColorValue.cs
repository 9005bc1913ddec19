using System;
using System.ComponentModel;
using System.Windows.Media;

namespace WpfColorPicker.Base
{
    /// <summary>
    /// An editor for one colour panel. ValueChanged carries the new colour.
    /// </summary>
    internal interface IColorEditor
    {
        Panel PanelType { get; }
        Color RGB { get; set; }
        event EventHandler<Color> ValueChanged;
    }

    public enum Panel
    {
        [Description("Colour Temperature")]
        ColorTemperaturePanel = 0,
        [Description("Colour RGB[W]")]
        ColorRGBWPanel,
        [Description("Colour XY")]
        ColorXYPanel,
    }
}
