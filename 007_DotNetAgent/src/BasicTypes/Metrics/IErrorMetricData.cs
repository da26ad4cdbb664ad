/*
 * Error count and type, with a parameterless RecordError and an UpdateErrorMetricData that takes a
 * supplied count.
 */
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Trackers.Exceptions;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IErrorMetricData :IMetricData, IJSONWriter
    {
        long ErrorCount{get;}

        string ErrorType { get; }

        void RecordError();

        void UpdateErrorMetricData(long count);
	}
}
