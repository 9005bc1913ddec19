using System;
using System.ComponentModel;
using System.Globalization;
using Dalie64.DcaApp.Scenes;

namespace Dalie64.DcaApp.Converters
{
    /// <summary>
    /// Converts an enum value to its description text. A value that is no member of the enum
    /// (e.g. 12 cast to ItemValueEnum) is shown as its number followed by the unit of the enum's
    /// [EnumUnit] attribute, e.g. "12%".
    /// </summary>
    public class EnumUnitTypeConverter : EnumDescriptionTypeConverter
    {
        public EnumUnitTypeConverter(Type theType) : base(theType)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue, Type theDestinationType)
        {
            if (theDestinationType == typeof(string) && theValue != null && !Enum.IsDefined(theValue.GetType(), theValue))
            {
                var attributes = (EnumUnitAttribute[])theValue.GetType().GetCustomAttributes(typeof(EnumUnitAttribute), false);
                var number = Convert.ToInt64(theValue).ToString(theCulture ?? CultureInfo.CurrentCulture);
                return attributes.Length > 0 ? number + attributes[0].Unit : number;
            }
            return base.ConvertTo(theContext, theCulture, theValue, theDestinationType);
        }
    }
}
