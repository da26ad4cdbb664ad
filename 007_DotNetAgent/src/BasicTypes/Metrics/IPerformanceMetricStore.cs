/*
 * Exposes performance metric data looked up by PerformanceTypeEnum, with reset, merge from another
 * store, copy into a string-keyed Dictionary, refresh from a Hashtable and JSON output into a map.
 */
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IPerformanceMetricStore
    {
        void ResetData();
        void UpdateStore(IPerformanceMetricStore performanceStore);
        void CopyToMetricData(Dictionary<string, IPerformanceMetricData> perfMetricDest);
        void UpdatePerformanceData(Hashtable perfData);

        IPerformanceMetricData GetPerformanceData(PerformanceTypeEnum perfData);

        void AddJSONObject(IDictionary<string, object> map);
        
    }
}
