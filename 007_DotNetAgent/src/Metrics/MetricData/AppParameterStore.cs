/*
 * Keeps one metric object per app parameter, keyed by the parameter's key and type, and writes
 * them all into one JSON leaf. GetAppParamMetricData finds or lazily creates the entry for an
 * incoming parameter. AddJSONObject later walks every entry and groups them into two tables: "avg"
 * entries keyed to their own serialized lists, and all others keyed to their TotalValue. ResetData
 * drops every entry, so the next lookup starts fresh objects.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Metrics.MetricData
{
    public class AppParameterStore : IAppParameterStore
    {
        /// <summary>
        /// Builds the lookup key as "Key-ParamType", so Key "orders" with type "avg" maps to
        /// "orders-avg", and the same key under two types gets two separate entries. An empty or
        /// null Key returns null without creating anything. A null appParamData throws inside the
        /// try, is logged, and also yields null, so callers must check the result.
        /// </summary>
        public IAppParameterMetricData GetAppParamMetricData(IAppParamData appParamData)
        {
            IAppParameterMetricData appParamMetricData = null;
            try
            {
                if (!string.IsNullOrEmpty(appParamData.Key))
                {
                    string key = string.Format("{0}-{1}", appParamData.Key, appParamData.ParamType);
                    currAppParamMetricDataDict.TryGetValue(key, out appParamMetricData);

                    if (appParamMetricData == null)
                    {
                        appParamMetricData = new AppParameterMetricData(appParamData.ParamType, appParamData.Key);
                        currAppParamMetricDataDict.Add(key, appParamMetricData);
                    }
                }
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception :{0}", ex.ToString());
            }
            return appParamMetricData;
        }

        /// <summary>
        /// Adds nothing when the store is empty. Otherwise it appends one leaf to jsonList. The
        /// leaf is a list that wraps a data list holding exactly one table: the avg table when any
        /// avg entry exists, else the value table.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            Hashtable valDictionary = new Hashtable();
            Hashtable avgDictionary = new Hashtable();

            if (currAppParamMetricDataDict.Count > 0)
            {
                foreach (var key in currAppParamMetricDataDict.Keys)
                {
                    var appParamMetricData = currAppParamMetricDataDict[key];

                    if (appParamMetricData.ParamType == "avg")
                    {
                        var avgValueList = new List<object>();

                        // Each avg entry serializes itself into its own list, and that list
                        // becomes the table value under the entry's Key.
                        appParamMetricData.AddJSONObject(avgValueList);
                        avgDictionary.Add(appParamMetricData.Key, avgValueList);
                    }
                    else
                    {
                        valDictionary.Add(appParamMetricData.Key, appParamMetricData.TotalValue);
                    }
                }

                List<object> dataList = new List<object>();
                if (avgDictionary.Count > 0)
                {
                    dataList.Add(avgDictionary);
                }
                else if (valDictionary.Count > 0)
                {
                    dataList.Add(valDictionary);
                }

                List<object> leafList = new List<object>();
                leafList.Add(dataList);

                jsonList.Add(leafList);
            }
            
        }

        /// <summary>
        /// Keyed by the "Key-ParamType" string built in GetAppParamMetricData.
        /// </summary>
        private readonly Dictionary<string, IAppParameterMetricData> currAppParamMetricDataDict = new Dictionary<string, IAppParameterMetricData>();

        public bool HasData
        {
            get
            {
                // True as soon as any entry exists, even if nothing has been recorded into it yet.
                return currAppParamMetricDataDict.Count > 0 ? true : false;
            }
        }

        public void ResetData()
        {
            // Removes the entries rather than zeroing them, so metric objects handed out earlier
            // are no longer reported.
            currAppParamMetricDataDict.Clear();
        }

    }
}
