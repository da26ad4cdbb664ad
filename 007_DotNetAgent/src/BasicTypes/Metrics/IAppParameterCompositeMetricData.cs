/*
 * Metric data exposing an IAppParameterStore and a method to record one app parameter.
 */
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IAppParameterCompositeMetricData : IMetricData
    {
        IAppParameterStore AppParameterStore { get; }
        void RecordAppParameter(IAppParamData appParamData);
    }
}
