using System;
using PerfMonitor.Model;

namespace PerfMonitor.Services
{
    /// <summary>
    /// Common lifecycle for a monitor service: start, record, reset, export and query.
    /// </summary>
    public interface IPerformanceMonitorService
    {
        /// <summary>
        /// Start Performance monitoring with configuration file.
        /// </summary>
        /// <param name="configFile">perfconfig file to load to initailize PerfomanceMonitorService</param>
        /// <returns>if its success, return true, otherwise false.</returns>
        bool Start(string configFile = "MetricsConfig.xml");

        /// <summary>
        /// Starts from a config object instead of a file name.
        /// </summary>
        bool Start(PerfMonServiceConfig config);

        bool Stop();

        bool RecordData();

        void ResetData();

        string Export();

        // Get notified when event collect data.
        event EventHandler<PerfMonitor.Model.DataCollectionEventArgs> OnDataCollected;

        /// <summary>
        /// Query performance data
        /// </summary>
        /// <param name="instanceName">instance name for data</param>
        /// <param name="groupName">grouping name</param>
        /// <param name="categoryName">category name for data</param>
        /// <param name="counterName">counter name for data</param>
        /// <returns></returns>
        double QueryData(string instanceName, string groupName, string categoryName, string counterName);
    }
}
