using System.Collections.Generic;

namespace PerfMonitor.Interfaces
{
    /// <summary>
    /// Represents a namespace of metric.
    /// </summary>
    public interface IMetricNamespace
    {
        /// <summary>
        /// Metric values are keyed by metric name under one instance and namespace.
        /// </summary>
        string InstanceName { get; }
        string NameSpace { get; }
        IDictionary<string, IMetricData> MetricData { get; }
    }
}
