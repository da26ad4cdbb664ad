/*
 * Value converter that maps booleans to Visibility and back, with the converter parameter acting
 * as an invert flag. Any value or parameter that fails conversion is returned unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DotNetAgent.SettingsUI.Converters
{
    public class BooleanToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                bool booleanValue = System.Convert.ToBoolean(value);
                // Convert.ToBoolean gives false for a null parameter and accepts "True"/"False"
                // strings, so value true with parameter "True" yields Collapsed. An unparsable
                // string throws and falls through to return value.
                bool inverse = System.Convert.ToBoolean(parameter);
                return inverse ? (booleanValue ? Visibility.Collapsed : Visibility.Visible) : (booleanValue ? Visibility.Visible : Visibility.Collapsed);
            }
            catch (Exception)
            { }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                Visibility visibility = (Visibility)value;
                bool inverse = System.Convert.ToBoolean(parameter);
                // Hidden counts as not visible, so it converts back to false, or to true when
                // inverted.
                return inverse ? (visibility != Visibility.Visible ? true : false) : (visibility == Visibility.Visible ? true : false);
            }
            catch (Exception)
            { }
            return value;
        }
    }
}
