/*
 * Base configuration for a monitoring service: metric config file, replace patterns, host name and
 * monitor config file. Export format starts as "json", and automatic collection stays off until
 * SetAutoCollectionInterval is given a positive interval.
 */
using System.Collections.Generic;

namespace PerfMonitor.Model
{
    public class PerfMonServiceConfig
    {
        private bool bAutoCollection = false;

        internal bool IsAutoCollection { get { return this.bAutoCollection; } }

        internal string ExportFormat
        {
            get; set;
        }

        public int CollectionInterval { get; internal set; }

        public string MetricsConfigFile { get; set; }
        public IDictionary<string, string> ReplacePatterns { get; internal set; }

        public string HostName { get; set; }

        public string MonitorConfigFile { get; protected set; }

        public PerfMonServiceConfig(string metricsConfigFile, IDictionary<string, string> replacePatterns, string hostName = null, string monitorConfigFile=null)
        {
            this.MetricsConfigFile = metricsConfigFile;
            this.ReplacePatterns = replacePatterns;
            // Only code in this assembly can change the format afterwards, since the setter is
            // internal.
            this.ExportFormat = "json";
            this.HostName = hostName;
            this.MonitorConfigFile = monitorConfigFile;
        }

        /// <summary>
        /// Set auto collection interval if its more than 0 milliSecond.
        /// </summary>
        /// <param name="milliSecond">0 if to collect data by user request. collect data at every specified interval.</param>
        public void SetAutoCollectionInterval(int milliSecond)
        {
            // Non-positive values turn automatic collection off but are still stored, e.g. 5000
            // enables it with a 5000 ms interval while -1 disables it and leaves
            // CollectionInterval at -1.
            this.bAutoCollection = (milliSecond > 0);
            this.CollectionInterval = milliSecond;
        }
    }
}
