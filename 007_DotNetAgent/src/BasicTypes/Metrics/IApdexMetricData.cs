/*
 * Combines the response-time, error and JSON contracts with three integer counters and a float
 * score.
 */
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IApdexMetricData : IResponseTimeMetricData, IMetricData, IJSONWriter, IErrorMetricData
    {
        // Methods and properties specific to Apdex
        int Satisfied { get; }

        int Toleration { get; }

        int Frustrated { get; }

        float Apdex { get;}

        
        /// <summary>
        /// The trailing responseTime, min, max, count and errorCount match the inherited
        /// response-time and error properties; the other overload takes a whole instance instead.
        /// </summary>
        void UpdateMetricData(int s, int t, int f, float a, long responseTime, long min, long max, long count, long errorCount);
        void UpdateMetricData(IApdexMetricData metricData);
    }
}
