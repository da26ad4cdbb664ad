/*
 * Returns the metric data for a given app parameter, reports whether any data exists, resets, and
 * appends its JSON to a list.
 */
using DotNetAgent.BasicTypes.Trackers;
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IAppParameterStore
    {
        bool HasData { get; }

        void ResetData();

        IAppParameterMetricData GetAppParamMetricData(IAppParamData appParamData);

        void AddJSONObject(IList<object> jsonList);
    }
}
