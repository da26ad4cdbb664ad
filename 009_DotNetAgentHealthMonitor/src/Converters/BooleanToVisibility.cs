/*
 * Converts between a boolean and Visibility for WPF bindings; a parameter that converts to true
 * inverts the mapping both ways. For example, value true with parameter "True" gives Collapsed,
 * and ConvertBack turns Hidden into false when not inverted.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DotNetAgent.HealthMonitor.Converters
{
    public class BooleanToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                bool boolValue = System.Convert.ToBoolean(value);
                // A null parameter converts to false, so leaving it out means no inversion.
                bool paramValue = System.Convert.ToBoolean(parameter);
                if (paramValue)
                {
                    return (boolValue) ? Visibility.Collapsed : Visibility.Visible;
                }
                return (boolValue) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception)
            {
            }

            // Any conversion failure falls through to here and hands the input back unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Visibility visibleValue = (Visibility)value;
                bool paramValue = System.Convert.ToBoolean(parameter);
                if (paramValue)
                {
                    return (visibleValue != Visibility.Visible);
                }
                return (visibleValue == Visibility.Visible);
            }
            catch (Exception)
            {
            }
            return value;
        }
    }
}
