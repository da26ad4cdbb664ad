/*
 * Converts between a boolean and a WPF Visibility, where a parameter that converts to true inverts
 * the mapping. If conversion throws, the exception is swallowed and the input value is returned
 * unchanged.
 */
using DotNetAgent.BulkInstall.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Converters;

namespace DotNetAgent.BulkInstall.Converters
{
    public class BooleanToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                bool val = System.Convert.ToBoolean(value);
                // With value true and parameter "True" the result is Collapsed; with value true
                // and no parameter it is Visible, because Convert.ToBoolean(null) gives false.
                if (System.Convert.ToBoolean(parameter))
                {
                    return val ? Visibility.Collapsed : Visibility.Visible;
                }
                else
                {
                    return val ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception e)
            {

          
            }
            // This line is reached only when a conversion threw, for example when the parameter is
            // a string such as "yes".
            return value;
            
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A value that is not a Visibility makes the cast throw, and the catch then
                // returns it as is; Hidden counts as not visible in both branches.
                Visibility val = (Visibility)value;
                if (System.Convert.ToBoolean(parameter))
                {
                    return val != Visibility.Visible;
                }
                else
                {
                    return val == Visibility.Visible;
                }
            }
            catch(Exception e)
            {

            }

            return value;
            
        }

        

        
    }
}
