/*
 * Holds one namespace of one instance as a dictionary from metric name to metric data, created
 * empty. MetricData exposes that dictionary itself, so callers fill it directly.
 */
using System.Collections.Generic;
using PerfMonitor.Interfaces;

namespace PerfMonitor.Model
{
    public class MetricNameHolder : IMetricNamespace
    {
        Dictionary<string, IMetricData> metricData;

        public string InstanceName { get; private set; }

        public string NameSpace { get; private set; }

        public IDictionary<string, IMetricData> MetricData { get { return this.metricData; } }

        public MetricNameHolder(string instanceName, string nameSpace)
        {
            this.InstanceName = instanceName;
            this.NameSpace = nameSpace;
            this.metricData = new Dictionary<string, IMetricData>();
        }
    }
}
