/*
 * Creates four metric data kinds and returns each as plain IMetricData, so callers cast to the
 * specific interface; the composite takes an existing Apdex record.
 */
namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IMetricDataFactory
    {
        IMetricData CreateApdexMetricData(string displayName, float apdexT);

        IMetricData CreateBackgroundMetricData(string displayName);

        IMetricData CreateResponseTimeMetricData(string displayName);

        IMetricData CreateCompositeMetricData(string displayName, IApdexMetricData apdexMetricData);
    }
}
