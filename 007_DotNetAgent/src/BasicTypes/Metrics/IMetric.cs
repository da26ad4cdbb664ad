/*
 * Pairs a metric name with its data and writes itself as JSON.
 */
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IMetric : IJSONWriter
    {
        IMetricNameHolder MetricName { get; }

        IMetricData MetricData { get; }
    }
}
