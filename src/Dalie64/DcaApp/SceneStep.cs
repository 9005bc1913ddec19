/*
 * Declares IColorControl, the colour members that EffectStep implements, and IColorItem, which
 * gives a target's colour setting, default colour type and initial colour.
 */
using WpfColorPicker.Base;

namespace Dalie64.DcaApp
{
    public interface IColorControl
    {
        bool IsColorItem { get; }
        ColorValueType SupportedColorTypes { get; }
        bool SupportsMultipleColorTypes { get; }
        ColorValue ColorValue { get; set; }
    }

    internal interface IColorItem
    {
        ETSParameters.EtsColorType EtsColorSetting { get; }
        ColorValueType DefaultColorType { get; }
        ColorValue InitColor { get; }
    }
}
