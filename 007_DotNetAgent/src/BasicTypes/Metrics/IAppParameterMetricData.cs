/*
 * Per-parameter statistics (min, max, count, total) identified by Key and ParamType, fed one
 * IAppParamData at a time and written out as JSON.
 */
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IAppParameterMetricData : IJSONWriter
    {
        double MinValue { get; }
        double MaxValue { get; }
        long Count { get; }
        double TotalValue { get; }
        string Key { get; }
        string ParamType { get; }

        void RecordData(IAppParamData appParamData);
    }
}
