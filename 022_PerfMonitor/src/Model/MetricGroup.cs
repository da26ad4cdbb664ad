/*
 * Named group that owns a dictionary of metric instances; Metrics returns that same dictionary, so
 * callers add and remove entries on it directly.
 */
using System.Collections.Generic;
using PerfMonitor.Interfaces;

namespace PerfMonitor.Model
{
    public class MetricGroup : IMetricGroup
    {
        Dictionary<string, IMetricInstances> metricGroup;

        public string GroupName { get; private set; }
        public IDictionary<string, IMetricInstances> Metrics { get { return this.metricGroup; } }

        public MetricGroup(string group)
        {
            this.GroupName = group;
            this.metricGroup = new Dictionary<string, IMetricInstances>();
        }
    }
}
