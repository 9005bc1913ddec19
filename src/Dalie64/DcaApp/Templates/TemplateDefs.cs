/*
 * Template definitions: the start or stop action on an effect, the template functions, the
 * template modes, value fade times in seconds, weekday flags, and TplFadeIn, which reads one byte
 * either as a colour fade code or as a value fade time.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Dalie64.DcaApp.Templates;

namespace Dalie64.DcaApp.Templates
{
    /// <summary>
    /// Stop is 0 and Start is 1.
    /// </summary>
    [TypeConverter(typeof(Converters.EnumDescriptionTypeConverter))]
    public enum TplEffectAction
    {
        [Description("Stop")]
        Stop = 0,
        [Description("Start")]
        Start,
    }

    /// <summary>
    /// Both fields share offset 0 of a one-byte struct, so writing one overwrites the other. For
    /// example, the byte 9 reads as CFadeIn10 through CFadeTime and as VFadeIn9 through VFadeTime.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 1)]
    public struct TplFadeIn
    {
        [FieldOffset(0)]
        public ColourFadeIn CFadeTime;
        [FieldOffset(0)]
        public ValueFadeIn VFadeTime;
    }

    /// <summary>
    /// A byte in size. SetValue to ColourHSVW count on from 1 to 9, and CallScene (17) and
    /// CallEffect (18) count on from SetMaxOnValue.
    /// </summary>
    [TypeConverter(typeof(Converters.EnumDescriptionTypeConverter))]
    public enum TplFunc : byte
    {
        [Description("None")]
        None = 0,
        [Description("Set Value")]
        SetValue,
        [Description("Min Value")]
        SetMinValue,
        [Description("Max Value")]
        SetMaxValue,
        [Description("Colour Temperature")]
        ColourTemp,
        [Description("Colour XY")]
        ColourXY,
        [Description("Colour RGBW")]
        ColourRGBW,
        [Description("Colour RGB")]
        ColourRGB,
        [Description("Colour HSV")]
        ColourHSV,
        [Description("Colour HSVW")]
        ColourHSVW,
        [Description("Max On Value")]
        SetMaxOnValue = 0x10,   // 16
        [Description("Call Scene")]
        CallScene,
        [Description("Start/Stop Effect")]
        CallEffect,
    }

    /// <summary>
    /// Disabled is 0, Enabled is 1 and Controlled is 2.
    /// </summary>
    [TypeConverter(typeof(Converters.EnumDescriptionTypeConverter))]
    public enum TplMode
    {
        [Description("Disable Template")]
        Disabled = 0,
        [Description("Enable Template")]
        Enabled,
        [Description("Template controlled by effect object")]
        Controlled,
    }

    /// <summary>
    /// In seconds and a byte in size: 0, then 5 to 10 counting on from VFadeIn5, then every 10 s up
    /// to 200. 1 to 4 have no member.
    /// </summary>
    [TypeConverter(typeof(Converters.EnumDescriptionTypeConverter))]
    public enum ValueFadeIn : byte
    {
        [Description("0s")]
        VFadeIn0,
        [Description("5s")]
        VFadeIn5 = 5,
        [Description("6s")]
        VFadeIn6,
        [Description("7s")]
        VFadeIn7,
        [Description("8s")]
        VFadeIn8,
        [Description("9s")]
        VFadeIn9,
        [Description("10s")]
        VFadeIn10,
        [Description("20s")]
        VFadeIn20 = 20,
        [Description("30s")]
        VFadeIn30 = 30,
        [Description("40s")]
        VFadeIn40 = 40,
        [Description("50s")]
        VFadeIn50 = 50,
        [Description("60s")]
        VFadeIn60 = 60,
        [Description("70s")]
        VFadeIn70 = 70,
        [Description("80s")]
        VFadeIn80 = 80,
        [Description("90s")]
        VFadeIn90 = 90,
        [Description("100s")]
        VFadeIn100 = 100,
        [Description("110s")]
        VFadeIn110 = 110,
        [Description("120s")]
        VFadeIn120 = 120,
        [Description("130s")]
        VFadeIn130 = 130,
        [Description("140s")]
        VFadeIn140 = 140,
        [Description("150s")]
        VFadeIn150 = 150,
        [Description("160s")]
        VFadeIn160 = 160,
        [Description("170s")]
        VFadeIn170 = 170,
        [Description("180s")]
        VFadeIn180 = 180,
        [Description("190s")]
        VFadeIn190 = 190,
        [Description("200s")]
        VFadeIn200 = 200,
    }

    /// <summary>
    /// One bit per day, with Monday lowest. For example, Saturday | Sunday is 96, all seven days
    /// are 127, and Never (0) means no day.
    /// </summary>
    [Flags]
    public enum Weekdays
    {
        Never = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 4,
        Thursday = 8,
        Friday = 16,
        Saturday = 32,
        Sunday = 64,
    }
}
