/*
 * Maps a MonitorStatus to the brush used as its colour indicator. Dark gray marks states that are
 * not monitored; red marks deleted, license and agent failures; dark orange marks NotStarted; dark
 * green marks managed, started or active monitors. The mapping is one-way, since ConvertBack
 * throws.
 */
using DotNetAgent.HealthMonitor.Enumerations;
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace DotNetAgent.HealthMonitor.Converters
{
    public class EnumToColor : IValueConverter
    {
        /// <summary>
        /// Convert Monitor Status to a color indicator
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Orange is the fallback for null, for NotRunning and any other value without a case,
            // and for an input that fails the cast.
            Brush returnColor = Brushes.Orange;
            try
            {
                if (value != null)
                {
                    // A boxed MonitorStatus or a boxed int unboxes here; any other type throws,
                    // and the empty catch keeps orange.
                    MonitorStatus status = (MonitorStatus)value;
                    switch (status)
                    {
                        case MonitorStatus.Skipped:
                        case MonitorStatus.UnManaged:
                        case MonitorStatus.Suspended:
                            returnColor = Brushes.DarkGray;
                            break;
                        case MonitorStatus.MarkedForDeletion:
                        case MonitorStatus.Deleted:
                        case MonitorStatus.LicenseExpired:
                        case MonitorStatus.LicenseExceeded:
                        case MonitorStatus.InstanceAddFailed:
                        case MonitorStatus.InsufficientCredits:
                        case MonitorStatus.InvalidAgent:
                            returnColor = Brushes.Red;
                            break;
                        case MonitorStatus.NotStarted:
                            returnColor = Brushes.DarkOrange;
                            break;
                        case MonitorStatus.Managed:
                        case MonitorStatus.Started:
                        case MonitorStatus.Active:
                            returnColor = Brushes.DarkGreen; 
                            break;
                    }
                }
            }
            catch { }

            return returnColor;
        }

        /// <summary>
        /// This throws, so bindings that use this converter must not write values back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
