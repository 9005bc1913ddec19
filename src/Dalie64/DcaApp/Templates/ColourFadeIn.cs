/*
 * Colour fade times whose numbers are byte codes, not seconds: 1 s is 0, 5 s is 7, 10 s is 9, 20 s
 * is 11, 30 s is 12, 60 s is 14 and 90 s is 15.
 */
using System.ComponentModel;

namespace Dalie64.DcaApp.Templates
{
    [TypeConverter(typeof(Converters.EnumDescriptionTypeConverter))]
    public enum ColourFadeIn : byte
    {
        [Description("1s")]
        CFadeIn1,
        [Description("5s")]
        CFadeIn5 = 7,
        [Description("10s")]
        CFadeIn10 = 9,
        [Description("20s")]
        CFadeIn20 = 11,
        [Description("30s")]
        CFadeIn30,
        [Description("60s")]
        CFadeIn60 = 14,
        [Description("90s")]
        CFadeIn90,
    }
}
