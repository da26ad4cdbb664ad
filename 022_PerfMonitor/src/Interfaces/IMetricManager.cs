/*
 * Contract for a metric store addressed by group, instance, namespace and metric name. It offers
 * lookup at each level, creation at a full path, clearing, instance-name masking and export of one
 * instance to a dictionary.
 */
using System.Collections.Generic;
namespace PerfMonitor.Interfaces
{
    public interface IMetricManager
    {
        IMetricGroup GetMetricGroup(string group);
        IMetricInstances GetMetric(string group, string metricInstance);
        IMetricNamespace GetMetricNSData(string groupName, string metricInstance, string metricNamespace);
        IMetricData GetMetricData(string groupName, string metricInstance, string metricNamespace, string metricName);
        IMetricData CreateMetricData(string groupName, string metricInstance, string metricNamespace, string metricName);

        void ClearAll();

        string GetMaskedInstanceName(string instanceName, string category);

        Dictionary<string, object> ToJson(string instanceName);
    }
}
