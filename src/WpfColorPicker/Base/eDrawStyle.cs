/*
 * Declares drawing styles: the HSB channels, the RGB channels, temperature and XY.
 */
namespace WpfColorPicker.Base
{
    public enum eDrawStyle { Hue, Saturation, Brightness, Red, Green, Blue, Temperature, XY };
}
