/*
 * Turns an enum value into the text of its DescriptionAttribute for display, and falls back to the
 * member name when there is no attribute. Null gives an empty string, and ConvertBack returns its
 * input unchanged.
 */
using System;
using System.Windows.Data;

namespace DotNetAgent.HealthMonitor.Converters
{
    public class EnumToDescription : IValueConverter
    {
        /// <summary>
        /// Helper class to bind Enum values to UI
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string returnString = "";
            try
            {
                if (value != null)
                {
                    // For a value with no named member, such as an undefined number, GetField
                    // finds nothing and the null result throws into the catch.
                    object[] objDescription =
                    value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), true);

                    if (objDescription.Length > 0)
                        returnString = (objDescription[0] as System.ComponentModel.DescriptionAttribute).Description;
                    else
                        returnString = value.ToString();
                }
            }
            catch (Exception)
            {
                // The fallback text is the value's ordinary string form.
                returnString = System.Convert.ToString(value);
            }
            return returnString;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
