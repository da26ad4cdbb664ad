/*
 * Represents one named instance, owning an initially empty dictionary of metric namespaces that
 * MetricNSData hands out directly for callers to fill.
 */
using System.Collections.Generic;
using PerfMonitor.Interfaces;

namespace PerfMonitor.Model
{
    public class MetricsBase : IMetricInstances
    {
        Dictionary<string, IMetricNamespace> metricNSData;

        public string Instance { get; private set; }

        public IDictionary<string, IMetricNamespace> MetricNSData { get { return this.metricNSData; } }

        public MetricsBase(string instanceName)
        {
            this.Instance = instanceName;
            this.metricNSData = new Dictionary<string, IMetricNamespace>();
        }
    }
}
