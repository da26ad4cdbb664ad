/*
 * ResponseTime, min, max and a long Count, alongside a separate int ActualCount; data arrives one
 * time at a time, or in bulk from raw values or from another instance.
 */
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IResponseTimeMetricData : IMetricData
    {
        long ResponseTime { get; }
        long MinResponseTime { get; }
        long MaxResponseTime { get; }
        long Count { get; }

        int ActualCount { get; }

        void RecordResponseTime(long responseTime);

        void UpdateMetricData(long responseTime, long min, long max, long count);

        void UpdateMetricData(IResponseTimeMetricData metricData);
    }
}
