/*
 * Holds one integer response code and its long count, with a method that takes a value to apply.
 */
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IResponseCodeMetricData : IMetricData 
    {
        long ResponseCodeCount { get; }

        int ResponseCode { get; }

        void UpdateResponseMetricData(long value);
    }
}
