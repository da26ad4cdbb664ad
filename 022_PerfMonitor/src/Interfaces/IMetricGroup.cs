using System.Collections.Generic;

namespace PerfMonitor.Interfaces
{
    /// <summary>
    /// Represents a group of metric instances.
    /// </summary>
    public interface IMetricGroup
    {
        /// <summary>
        /// Metrics are keyed by instance name within the group.
        /// </summary>
        string GroupName { get; }

        IDictionary<string, IMetricInstances> Metrics { get; }
    }

    /// <summary>
    /// Represents a instance collection of metric.
    /// </summary>
    public interface IMetricInstances
    {
        /// <summary>
        /// Each instance holds its metric namespaces keyed by namespace name.
        /// </summary>
        string Instance { get; }

        IDictionary<string, IMetricNamespace> MetricNSData { get; }
    }
}
