/*
 * Wraps an AppParameterStore as composite metric data. Each recorded app parameter goes to the
 * metric data that the store picks for it, and HasData, ResetData and JSON output are handed
 * straight to that store.
 */
using DotNetAgent.Metrics.MetricData;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Metrics
{
    public class AppParameterCompositeMetricData : IAppParameterCompositeMetricData
    {
        private IAppParameterStore appParameterStore = null;
        public AppParameterCompositeMetricData()
        {
            appParameterStore = new AppParameterStore();
        }

        public IAppParameterStore AppParameterStore { get { return appParameterStore; } }

        /// <summary>
        /// Records only when the store returns metric data for this parameter; a null result drops
        /// the value silently.
        /// </summary>
        public void RecordAppParameter(IAppParamData appParamData)
        {
            IAppParameterMetricData appParameterMetricData = appParameterStore.GetAppParamMetricData(appParamData);

            if (appParameterMetricData != null)
                appParameterMetricData.RecordData(appParamData);
        }
        public string DisplayName { get; set; }
        public bool HasData { get { return appParameterStore.HasData; } }

        /// <summary>
        /// Plain numeric values are ignored; data reaches this object only through
        /// RecordAppParameter.
        /// </summary>
        public void RecordData(long value) { }
        public void ResetData()
        {
            appParameterStore.ResetData();
        }
        public void AddJSONObject(IList<object> jsonList)
        {
            appParameterStore.AddJSONObject(jsonList);
        }
        /// <summary>
        /// Writes nothing; this data is serialized only through AddJSONObject.
        /// </summary>
        public void Write(System.IO.TextWriter writer)
        {
        }
    }
}
