/*
 * Delays in seconds: each second from 0 to 10, then every 10 s up to 200. Each member's number is
 * its count of seconds, and EffectStep writes that number to the device as one byte and to XML.
 */
using System.ComponentModel;

namespace Dalie64.DcaApp.Scenes
{
    [TypeConverter(typeof(Converters.EnumDescriptionTypeConverter))]
    public enum TimeSpanEnum
    {
        [Description("0s")]
        TimeSpan0 = 0x00,
        /// <summary>
        /// TimeSpan1 to TimeSpan10 take the values 1..10 by counting on from 0x00.
        /// </summary>
        [Description("1s")]
        TimeSpan1,
        [Description("2s")]
        TimeSpan2,
        [Description("3s")]
        TimeSpan3,
        [Description("4s")]
        TimeSpan4,
        [Description("5s")]
        TimeSpan5,
        [Description("6s")]
        TimeSpan6,
        [Description("7s")]
        TimeSpan7,
        [Description("8s")]
        TimeSpan8,
        [Description("9s")]
        TimeSpan9,
        [Description("10s")]
        TimeSpan10,
        /// <summary>
        /// From here the values are explicit, so 11..19 and the other gaps have no member. 200, the
        /// largest, still fits in the byte the step sends.
        /// </summary>
        [Description("20s")]
        TimeSpan20 = 20,
        [Description("30s")]
        TimeSpan30 = 30,
        [Description("40s")]
        TimeSpan40 = 40,
        [Description("50s")]
        TimeSpan50 = 50,
        [Description("60s")]
        TimeSpan60 = 60,
        [Description("70s")]
        TimeSpan70 = 70,
        [Description("80s")]
        TimeSpan80 = 80,
        [Description("90s")]
        TimeSpan90 = 90,
        [Description("100s")]
        TimeSpan100 = 100,
        [Description("110s")]
        TimeSpan110 = 110,
        [Description("120s")]
        TimeSpan120 = 120,
        [Description("130s")]
        TimeSpan130 = 130,
        [Description("140s")]
        TimeSpan140 = 140,
        [Description("150s")]
        TimeSpan150 = 150,
        [Description("160s")]
        TimeSpan160 = 160,
        [Description("170s")]
        TimeSpan170 = 170,
        [Description("180s")]
        TimeSpan180 = 180,
        [Description("190s")]
        TimeSpan190 = 190,
        [Description("200s")]
        TimeSpan200 = 200,
    }
}
