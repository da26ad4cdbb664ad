using System;

namespace DotNetAgent.BasicTypes
{
    /// <summary>
    /// Defines the monitoring custom attribute to use for tagging classes to be monitored
    /// </summary> 
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class MonitorAttribute : Attribute
    {
        /// <summary>
        /// Retrieves the actual instrumenter to use for monitoring 
        /// </summary>
        public String MonitorType { get; private set; }
        
        /// <summary>
        /// Default constructor for creating custom attribute to mark the types
        /// for monitoring, sets the actual instrumenter to used for monitoring
        /// </summary>
        /// <param name="type"></param>
        public MonitorAttribute(String type)
        {
            this.MonitorType = type;
        }
    }

    /// <summary>
    /// Constant for monitoring module 
    /// </summary>
    public class MonitoringConstants
    {
        /// <summary>
        /// Keys below pair with a default value in the matching _DV constant where one is defined.
        /// </summary>
        public const String MONITOR_TYPE = "monitor.type";
        public const String MONITOR_CONFIGFILE = "monitor.configfile";
        public const String MONITOR_CONFIGFILE_DV = "MetricsConfig.xml";

        // Collector Configfile info
        public const String MONITOR_COLLECTOR_CONFIGFILE = "collector.config";
        public const String MONITOR_COLLECTOR_CONFIGFILE_DV = "collector.conf";

        public const String MONITOR_ENABLED = "monitor.enabled";

        public const String MONITOR_INTERVAL = "monitor.interval";
        /// <summary>
        /// Default interval in milliseconds: 60000 is one minute.
        /// </summary>
        public const long MONITOR_INTERVAL_DV = 60000;

        public const String MONITOR_OPERATIONS = "monitor.operations";

        // community
        public const String MONITOR_URL_FORMAT = "monitor.{0}.url";

        public const String MONITOR_BASEURL = "monitor.base.url";
        /// <summary>
        /// Default used when the base url key is absent.
        /// </summary>
        public const String MONITOR_BASEURL_DV = "arh";
    }
}
