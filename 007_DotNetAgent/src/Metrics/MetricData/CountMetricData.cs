/*
 * Declares an empty metric data class with only a parameterless constructor.
 */
using DotNetAgent.BasicTypes.Metrics;

namespace DotNetAgent.Metrics.MetricData{
    public class CountMetricData
    {
        public CountMetricData()
        {
        }
    }
}
