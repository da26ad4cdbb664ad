/*
 * Count-based metric data with min, max and total; unlike the other metric contracts here, Count
 * can also be assigned directly.
 */
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface ICountMetricData : IMetricData
    {
        long Count { get; set; }
        long MinValue { get; }


        
        long MaxValue { get; }

        long Total { get; }

        void IncrementCount();
        void IncrementCount(long c);

        void UpdateMetricData(long responseTime, long min, long max, long count);


    }
}
