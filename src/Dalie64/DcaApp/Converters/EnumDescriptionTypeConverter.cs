using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Dalie64.DcaApp.Converters
{
    /// <summary>
    /// Converts an enum value to the text of its [Description] attribute. Values without one, and
    /// flag combinations, fall back to the enum's own text.
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type theType) : base(theType)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue, Type theDestinationType)
        {
            if (theDestinationType == typeof(string) && theValue != null)
            {
                FieldInfo fi = theValue.GetType().GetField(theValue.ToString());
                if (fi != null)
                {
                    var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                    return attributes.Length > 0 && !string.IsNullOrEmpty(attributes[0].Description) ? attributes[0].Description : theValue.ToString();
                }
                return theValue.ToString();
            }
            return base.ConvertTo(theContext, theCulture, theValue, theDestinationType);
        }
    }
}
