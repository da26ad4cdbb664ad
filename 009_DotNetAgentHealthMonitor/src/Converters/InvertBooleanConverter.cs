using System;
using System.Windows;
using System.Windows.Data;

namespace DotNetAgent.HealthMonitor.Converters
{
    /// <summary>
    /// Helper converter to negate the Boolean value
    /// </summary>
	public class InvertBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null converts to false, so the result is true.
			bool boolValue = System.Convert.ToBoolean(value);			
			return !boolValue;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				Visibility visibleValue = (Visibility)value;
				bool paramValue = System.Convert.ToBoolean(parameter);
				// Here a false parameter gives the inverted mapping, the opposite of
				// BooleanToVisibility.
				if (!paramValue)
				{
					return (visibleValue != Visibility.Visible);
				}
				return (visibleValue == Visibility.Visible);
			}
			catch (Exception)
			{
			}
			// A boolean is negated back, as Convert negates it; other values are returned unchanged.
			return value is bool ? (object)!(bool)value : value;
		}
	}
}
