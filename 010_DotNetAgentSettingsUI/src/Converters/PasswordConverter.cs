/*
 * Value converter that passes a string through unchanged in both directions, so the binding gets
 * back the same text it supplied.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DotNetAgent.SettingsUI.Converters
{
    public class PasswordConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strVal = string.Empty;
            // The as cast turns any non-string value, such as a boxed number, into null, so the
            // binding receives null rather than the original object.
            string source = value as string;
            try
            {
                strVal = source;
            }
            catch (Exception)
            {
                strVal = source;
            }
            return strVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strVal = string.Empty;
            string source = value as string;
            try
            {
                strVal = source;
            }
            catch (Exception)
            {
                strVal = source;
            }
            return strVal;
        }
    }
}
