/// <summary>
/// Metric data for External service component 
/// </summary>
namespace DotNetAgent.BasicTypes.Metrics
{
    using DotNetAgent.BasicTypes.JSON;
    using DotNetAgent.BasicTypes.Protocol;

    /// <summary>
    /// Metrics for one external component. They can be fed one response time at a time, merged from
    /// a request count and value, or merged from another instance.
    /// </summary>
    public interface IExternalCompMetricData : IMetricData, IJSONWriter, IProtocolWriter
    {
        /// <summary>
        /// Records External service component metrics
        /// </summary>
        /// <param name="respTime"></param>
        void RecordExternalComponentData(long respTime);

        /// <summary>
        /// Aggregation of component metrics 
        /// </summary>
        /// <param name="requestCount"></param>
        /// <param name="value"></param>
        void UpdateExternalComponentData(long requestCount, long value);

        /// <summary>
        /// Metadata of External services
        /// </summary>
        /// <param name="externalCompMetricData"></param>
        void UpdateExternalComponentData(IExternalCompMetricData externalCompMetricData);
    }
}
