using System;
using System.ComponentModel;

namespace WpfColorPicker.Base
{
    [Flags]
    public enum ColorValueType
    {
        /// <summary>
        /// None is 0xff, not zero, so it shares bits with every real type. Test it with equality,
        /// not HasFlag. NoColor is the zero value.
        /// </summary>
        [Description("None")]
        None = 0xff,
        [Description("No Colour")]
        NoColor = 0,
        [Description("Colour XY")]
        ColorXY = 0x01,
        [Description("Colour Temperature")]
        ColorTemperature = 0x02,
        [Description("Colour RGB")]
        ColorRGB = 0x04,
        [Description("Colour RGBW")]
        ColorRGBW = 0x08,
        [Description("Colour HSV")]
        ColorHSV = 0x10,
        [Description("Colour HSVW")]
        ColorHSVW = 0x20,
        ColorXYZ = 0x40,
        /// <summary>
        /// Every colour type that the device handles (XY, temperature, RGB, RGBW, HSV, HSVW).
        /// Used for a template command that is not restricted to one colour type.
        /// </summary>
        [Description("All Colours")]
        All = ColorXY | ColorTemperature | ColorRGB | ColorRGBW | ColorHSV | ColorHSVW,
    }
}
