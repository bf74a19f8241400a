using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace jalnenex.master.Extensions
{
    /// <summary>
    /// Shows an enum value as the text of its [Description] attribute, and turns that text back
    /// into the value. A value without a description shows its name.
    /// </summary>
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType().IsEnum)
            {
                FieldInfo field = value.GetType().GetField(value.ToString());
                if (field != null)
                {
                    return field.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                foreach (FieldInfo field in EnumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (field.GetCustomAttribute<DescriptionAttribute>()?.Description == text)
                    {
                        return field.GetValue(null);
                    }
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
