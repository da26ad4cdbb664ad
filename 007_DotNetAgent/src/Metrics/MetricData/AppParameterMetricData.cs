/*
 * Aggregates pre-summed application parameter values under one key. RecordData adds counts and
 * totals from each IAppParamData and tracks min and max only when ParamType is "avg";
 * AddJSONObject then appends the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Metrics.MetricData
{
    public class AppParameterMetricData: IAppParameterMetricData
    {
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }
        public long Count { get; private set; }
        public double TotalValue { get; private set; }

        public string Key { get; private set; }
        public string ParamType { get; private set; }

        public AppParameterMetricData(string paramType, string key)
        {
            this.Key = key;
            MaxValue = TotalValue = MinValue = 0;
            Count = 0;
            ParamType = paramType;
        }

        /// <summary>
        /// For "avg", the first merge (Count 0) takes the incoming minimum as is, and later merges
        /// keep the smaller one; mins of 5 then 3 give 3. MaxValue starts at 0, so it never drops
        /// below 0.
        /// </summary>
        public void RecordData(IAppParamData appParamData)
        {
            if (ParamType == "avg")
            {
                MinValue = Count > 0 ? Math.Min(MinValue, appParamData.MinValue): appParamData.MinValue;
                MaxValue = Math.Max(MaxValue, appParamData.MaxValue);
            }
            Count += appParamData.Count;
            TotalValue += appParamData.TotalValue;
        }

        /// <summary>
        /// Appends five values straight into the caller's list, not as a nested list: total, min,
        /// max, count, then a constant 0. For other ParamTypes, min and max stay at 0.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            jsonList.Add(TotalValue);
            jsonList.Add(MinValue);
            jsonList.Add(MaxValue);
            jsonList.Add(Count);
            jsonList.Add(0);
        }

        public void Write(System.IO.TextWriter writer)
        {
        }
    }
}
