/*
 * A named long value, with a method that takes a new value.
 */
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IPerformanceMetricData : IMetricData
    {
        long Value { get; }

        string Name { get; }

        void UpdatePerformanceMetricData(long value);
    }
}
