/*
 * Exposes component metric data that can be reset, merged from another store, copied into a
 * ConcurrentDictionary, refreshed from an untyped ArrayList and looked up by IComponentInfo.
 * Unlike the metric data contracts, it writes JSON into a keyed map rather than a list.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.BasicTypes.Metrics
{
    public interface IComponentStore
    {
        void ResetData(); 
        void UpdateStore(IComponentStore componentStore);
        void CopyToMetricData(ConcurrentDictionary<string, IComponentMetricData> compMetricDest);

        void UpdateComponents(ArrayList components);

        IComponentMetricData GetComponentData(IComponentInfo componentInfo);

        void AddJSONObject(IDictionary<string, object> map);
        
    }
}
