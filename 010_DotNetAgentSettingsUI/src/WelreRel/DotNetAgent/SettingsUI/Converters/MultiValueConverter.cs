/*
 * Multi-binding converter that ignores its inputs: Convert always returns the string "empty" and
 * ConvertBack always returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelreRel.DotNetAgent.SettingsUI.Converters
{
    public class MultiValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return "empty";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
