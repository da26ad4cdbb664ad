/*
 * Derives display flags from one MonitorStatus value; the three computed properties are worked out
 * afresh on each read.
 */
using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Interfaces;
using System.Windows;

namespace DotNetAgent.HealthMonitor.Model
{
    public class MonitorStatusModel : IMonitorStatus
    {
        public MonitorStatusModel() { }

        public bool IsAlive
        {
            get { return this.Status == MonitorStatus.Managed || this.Status == MonitorStatus.Active; }
        }

        public bool IsEnabled
        {
            get
            {
                // Wider than IsAlive: a status such as LicenseExceeded counts as enabled but not
                // alive.
                return this.Status != MonitorStatus.UnManaged && this.Status != MonitorStatus.Suspended;
            }
        }

        public MonitorStatus Status { get; set; }      

        public string LogLevel{ get; set; }

        /// <summary>
        /// Returns a WPF Visibility for direct binding: Visible for LicenseExceeded or
        /// LicenseExpired, otherwise Collapsed, which takes no layout space.
        /// </summary>
        public Visibility IsLicenseExceeded
        {
          get 
          {
              if (this.Status == MonitorStatus.LicenseExceeded || this.Status == MonitorStatus.LicenseExpired)
              {
                  return Visibility.Visible;
              }
              else
              {
                  return Visibility.Collapsed;
              }
          }
        }  
        }
}
