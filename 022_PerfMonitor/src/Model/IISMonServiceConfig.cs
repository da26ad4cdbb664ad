/*
 * Service configuration for IIS monitoring that adds an optional cap on monitored applications. It
 * defaults the monitor config file to "iis.conf" when none is given.
 */
using System.Collections.Generic;

namespace PerfMonitor.Model
{
    /// <summary>
    /// Configuration of the IIS monitor service.
    /// </summary>
    public class IISMonServiceConfig : PerfMonServiceConfig
    {
        /// <summary>
        /// Null means no cap is set here; IISMonitorService then falls back to the max.instances
        /// config entry.
        /// </summary>
        private int? nMonitoredAppsMaxLength = null;
        public int? MonitorsMaxLength
        {
            get { return this.nMonitoredAppsMaxLength; }
            set { this.nMonitoredAppsMaxLength = value; }
        }

        /// <summary>
        /// initializes IISMonServiceConfig.
        /// </summary>
        /// <param name="hostName">Represents host name.</param>
        public IISMonServiceConfig(string configFile = "MetricsConfig.xml"
            , IDictionary<string, string> replacePatterns = null, string hostName = null, string iisConfFile = null, int? maxApps=null) 
            : base(configFile, replacePatterns, hostName, iisConfFile)
        {
            this.nMonitoredAppsMaxLength = maxApps;
            // Overrides the value the base constructor stored, so a null iisConfFile becomes
            // "iis.conf" rather than staying null.
            this.MonitorConfigFile = iisConfFile ?? "iis.conf";
        }
    }
}
