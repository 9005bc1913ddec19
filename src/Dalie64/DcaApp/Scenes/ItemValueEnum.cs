/*
 * Levels in percent, where each member's number equals its percentage: every whole percent from 0
 * to 10, then steps of 5 up to 100.
 */
using System.ComponentModel;

namespace Dalie64.DcaApp.Scenes
{
    [EnumUnit("%")]
    [TypeConverter(typeof(Converters.EnumUnitTypeConverter))]
    public enum ItemValueEnum
    {
        [Description("0%")]
        Percent0 = 0,
        /// <summary>
        /// Percent1 to Percent10 take the values 1..10 by counting on from Percent0.
        /// </summary>
        [Description("1%")]
        Percent1,
        [Description("2%")]
        Percent2,
        [Description("3%")]
        Percent3,
        [Description("4%")]
        Percent4,
        [Description("5%")]
        Percent5,
        [Description("6%")]
        Percent6,
        [Description("7%")]
        Percent7,
        [Description("8%")]
        Percent8,
        [Description("9%")]
        Percent9,
        [Description("10%")]
        Percent10,
        /// <summary>
        /// From here the values are explicit, and 11..14 and the other gaps have no member. A
        /// computed level such as 12 is still a valid enum number, only without a name or
        /// description.
        /// </summary>
        [Description("15%")]
        Percent15 = 15,
        [Description("20%")]
        Percent20 = 20,
        [Description("25%")]
        Percent25 = 25,
        [Description("30%")]
        Percent30 = 30,
        [Description("35%")]
        Percent35 = 35,
        [Description("40%")]
        Percent40 = 40,
        [Description("45%")]
        Percent45 = 45,
        [Description("50%")]
        Percent50 = 50,
        [Description("55%")]
        Percent55 = 55,
        [Description("60%")]
        Percent60 = 60,
        [Description("65%")]
        Percent65 = 65,
        [Description("70%")]
        Percent70 = 70,
        [Description("75%")]
        Percent75 = 75,
        [Description("80%")]
        Percent80 = 80,
        [Description("85%")]
        Percent85 = 85,
        [Description("90%")]
        Percent90 = 90,
        [Description("95%")]
        Percent95 = 95,
        /// <summary>
        /// 100 is the top of the range. EffectStep.Value turns it into 255.
        /// </summary>
        [Description("100%")]
        Percent100 = 100,
    }
}
