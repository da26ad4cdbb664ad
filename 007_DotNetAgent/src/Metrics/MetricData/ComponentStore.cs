/*
 * Holds one ComponentMetricData per component name in a concurrent dictionary, filled by three
 * routes. Trackers use GetComponentData, decoded hashtables use UpdateComponents, and another
 * store uses UpdateStore, which calls that store's CopyToMetricData with this dictionary.
 * AddJSONObject collects every component's output under the "components" key of a shared map.
 * ResetData resets and then drops all entries.
 */
#region useeings
using System.Collections.Concurrent;
using DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using System;
using DotNetAgent.Util;
using System.Collections;
using DotNetAgent.BasicTypes.Metrics;
using System.Collections.Generic;
#endregion

namespace DotNetAgent.Metrics.MetricData
{
    public class ComponentStore : IComponentStore
    {
        #region Data Members
        private readonly ConcurrentDictionary<string, IComponentMetricData> currCompMetricDataDict =
            new ConcurrentDictionary<string, IComponentMetricData>();
        #endregion

        #region IComponentStore Members

        /// <summary>
        /// Each entry is reset before the dictionary is cleared, so objects already handed to
        /// callers are also zeroed, not only detached.
        /// </summary>
        public void ResetData()
        {
            foreach (var key in this.currCompMetricDataDict.Keys)
            {
                if (this.currCompMetricDataDict[key] != null)
                    this.currCompMetricDataDict[key].ResetData();
            }

            this.currCompMetricDataDict.Clear();
        }

        /// <summary>
        /// Data flows from componentStore into this store's dictionary. The passed store is only
        /// read.
        /// </summary>
        public void UpdateStore(IComponentStore componentStore)
        {
            componentStore.CopyToMetricData(currCompMetricDataDict);
        }

        /// <summary>
        /// Each element must be a Hashtable with "name", "rt", "ct" and "isExt". Numbers are read
        /// as double and then truncated, so an "rt" of 12.9 merges as 12. A missing host, ip, port
        /// or error keeps empty, empty, -1 or 0. A failing element ends the loop after logging, and
        /// the elements before it stay merged.
        /// </summary>
        public void UpdateComponents(ArrayList components)
        {
            try
            {
                IComponentMetricData compMetric = null;

                if (components != null)
                {
                    foreach (Hashtable hashtable in components)
                    {
                        string name = hashtable["name"].ToString();
                        long rt = (long)Convert.ToDouble(hashtable["rt"]);
                        long count = (long)Convert.ToDouble(hashtable["ct"]);
                        bool isExt = Convert.ToBoolean(hashtable["isExt"]);

                        int errCount = 0;
                        string host = string.Empty;
                        string ip = string.Empty;
                        int port = -1;

                        if (hashtable["host"] != null)
                            host = hashtable["host"].ToString();

                        if (hashtable["ip"] != null)
                            ip = hashtable["ip"].ToString();

                        if (hashtable["port"] != null)
                            port = Convert.ToInt32(hashtable["port"]);

                        if (hashtable["error"] != null)
                            errCount = Convert.ToInt32(hashtable["error"]);
                        currCompMetricDataDict.TryGetValue(name, out compMetric);
                        if (compMetric == null)
                        {

                            // An unknown name creates the component with isExt from this element.
                            // Later elements for the same name do not change that flag.
                            compMetric = new ComponentMetricData(name, isExt);
                            this.currCompMetricDataDict.GetOrAdd(name, compMetric);
                        }

                        compMetric.UpdateComponentData(rt, count, host, ip, port,errCount);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at UpdateComponents method : {0}", ex.Message);
            }
           
        }

        /// <summary>
        /// For every local component, finds or creates the target entry in compMetricDict and
        /// merges into it, so repeated copies add up rather than overwrite.
        /// </summary>
        public void CopyToMetricData(ConcurrentDictionary<string, IComponentMetricData> compMetricDict)
        {
           
            try
            {
                IComponentMetricData compMetric = null;

                if (this.currCompMetricDataDict != null)
                {
                    foreach (var componentMetricData in this.currCompMetricDataDict)
                    {
                        compMetricDict.TryGetValue(componentMetricData.Key, out compMetric);
                        if (compMetric == null)
                        {
                            compMetric = new ComponentMetricData(componentMetricData.Key, componentMetricData.Value.IsExternal);
                            compMetricDict.GetOrAdd(componentMetricData.Key, compMetric);
                        }
                        string host = string.Empty;
                        string ip = string.Empty;
                        int port = -1;

                        if (componentMetricData.Value.ExternalServerDataMap.Count > 0)
                        {
                            foreach (var externalServerMetric in componentMetricData.Value.ExternalServerDataMap.Keys)
                            {
                                var metaData = componentMetricData.Value.ExternalServerDataMap[externalServerMetric];
                                // Host and IP sent to the target come from
                                // GeneralStore.GetOrAddHost for the stored host name, not directly
                                // from the stored IpAddress.
                                GeneralStore.GetOrAddHost(metaData.Host, out ip, out host);
                                port = metaData.Port;

                                // Each host merges its own totals; its Count also holds its failed
                                // calls, which UpdateComponentData adds back with the errors.
                                compMetric.UpdateComponentData(metaData.ResponseTime, metaData.Count - metaData.ErrCount, host, ip, port, metaData.ErrCount);
                            }
                        }
                        else
                        {
                            // Without a host breakdown the totals are merged with an empty host,
                            // so only the target's component totals change.
                            compMetric.UpdateComponentData(componentMetricData.Value.ResponseTime, componentMetricData.Value.ComponentCount, host, ip, port,componentMetricData.Value.ErrCount);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the copy partway, and components already merged stay merged.
                AgentLogger.Instance.Log.ErrorFormat("Exception in CopyMetricData. {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Creates the component from componentInfo on first use. A null or empty name, or a null
        /// componentInfo (thrown and logged), returns null, and callers then record nothing.
        /// </summary>
        public IComponentMetricData GetComponentData(IComponentInfo componentInfo)
        {
            IComponentMetricData compMetaData = null;
            try
            {
                if (string.IsNullOrEmpty(componentInfo.ComponentName) == false)
                {
                    compMetaData = currCompMetricDataDict.GetOrAdd(componentInfo.ComponentName, key => new ComponentMetricData(componentInfo));
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in GetComponentData. {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }

            return compMetaData;
        }
        #endregion

        #region IJSONWriter Members
        /// <summary>
        /// The list is always built, but "components" is set only when the store has entries. An
        /// existing value under that key is replaced.
        /// </summary>
        public void AddJSONObject(IDictionary<string, object> map)
        {
            var components = new List<object>();

            this.AddComponentMetricDetails(components);

            if (currCompMetricDataDict.Count > 0)
            {
                map["components"] = components;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Each component appends one dictionary, or one per host for components with a host
        /// breakdown.
        /// </summary>
        private void AddComponentMetricDetails(List<object> components)
        {
           
            foreach (var dicKey in currCompMetricDataDict)
            {
                dicKey.Value.AddJSONObject(components);
            }
        }
        #endregion
    }
}
