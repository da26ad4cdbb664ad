/*
 * Holds one PerformanceMetricData per name in a dictionary. UpdatePerformanceData overwrites
 * values from a Hashtable. UpdateStore adds another store's values into this one through that
 * store's CopyToMetricData. AddJSONObject writes name-to-value pairs for entries with a positive
 * value. Entries are created on demand by name, and the enum overload of GetPerformanceData uses
 * the enum member's name as the key, so both overloads share entries.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Metrics;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.Metrics.MetricData
{
    public class PerformaceMetricStore : IPerformanceMetricStore
    {
        readonly Dictionary<string, IPerformanceMetricData> currPerfDataDict = new Dictionary<string, IPerformanceMetricData>();

        public PerformaceMetricStore()
        {
        }


        /// <summary>
        /// Each entry is reset before the dictionary is cleared, so objects a caller got from
        /// GetPerformanceData also read 0.
        /// </summary>
        public void ResetData()
        {
            foreach (KeyValuePair<string, IPerformanceMetricData> perfDataKeyVal in currPerfDataDict)
            {
                perfDataKeyVal.Value.ResetData();
            }
            currPerfDataDict.Clear();
        }

        /// <summary>
        /// The argument store copies into this store's dictionary, so data flows from the argument
        /// into this one; a null argument is ignored.
        /// </summary>
        public void UpdateStore(IPerformanceMetricStore performanceStore)
        {
            if (performanceStore != null)
                performanceStore.CopyToMetricData(currPerfDataDict);
        }

        /// <summary>
        /// Adds rather than replaces, because RecordData sums. A destination "cpu" at 10 and a
        /// source "cpu" at 5 leave the destination at 15.
        /// </summary>
        public void CopyToMetricData(Dictionary<string, IPerformanceMetricData> perfMetricDest)
        {
            if (perfMetricDest == null)
                return;
            foreach (KeyValuePair<string, IPerformanceMetricData> perfKeyVal in currPerfDataDict)
            {
                IPerformanceMetricData perfMetricData = null;
                if (!perfMetricDest.TryGetValue(perfKeyVal.Key, out perfMetricData))
                {
                    perfMetricData = new PerformanceMetricData(perfKeyVal.Key);
                    perfMetricDest[perfKeyVal.Key] = perfMetricData;
                }
                perfMetricData.RecordData(perfKeyVal.Value.Value);
            }
        }

        /// <summary>
        /// Only boxed double values are used; ints, strings and nulls are skipped, and a null table
        /// or a non-string key throws. Convert.ToInt64 rounds to the nearest whole number with
        /// halves going to even, so 42.5 becomes 42 and 42.6 becomes 43. That result replaces the
        /// entry's value.
        /// </summary>
        public void UpdatePerformanceData(Hashtable perfData)
        {
            foreach (string key in perfData.Keys)
            {
                object value = perfData[key];

                if (value is double)
                {
                    IPerformanceMetricData performanceMetricData = GetPerformanceData(key);
                    performanceMetricData.UpdatePerformanceMetricData(System.Convert.ToInt64(value));
                }
            }
        }
        public IPerformanceMetricData GetPerformanceData(PerformanceTypeEnum perfType)
        {
            return GetPerformanceData(perfType.ToString());
        }

        public void AddJSONObject(IDictionary<string, object> map)
        {
            if (map == null || currPerfDataDict.Count <= 0)
                return;

            foreach (IPerformanceMetricData metricData in currPerfDataDict.Values)
            {
                // HasData is Value > 0, so zero and negative values are left out.
                if (metricData.HasData)
                    map[metricData.Name] = metricData.Value;
            }
        }

        /// <summary>
        /// Find-or-create by name; a new entry starts at 0.
        /// </summary>
        private IPerformanceMetricData GetPerformanceData(string perfType)
        {
            IPerformanceMetricData performanceMetricData = null;
            if (!currPerfDataDict.TryGetValue(perfType, out performanceMetricData))
            {
                Dictionary<string, IPerformanceMetricData> dictionary = currPerfDataDict;
                string key = perfType;
                PerformanceMetricData performanceMetricData1 = new PerformanceMetricData(perfType);
                performanceMetricData = performanceMetricData1;
                dictionary[key] = performanceMetricData1;
            }
            return performanceMetricData;
        }
    }
}
