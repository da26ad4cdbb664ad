/*
 * Aggregates response times into a sum, minimum, maximum and count. RecordData adds one sample,
 * and the two UpdateMetricData overloads merge totals gathered elsewhere. Write and AddJSONObject
 * emit the four values in the order sum, min, max, count, each narrowed to int. ResetData sets all
 * four back to 0.
 */
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.Util;
using JSONAdaptor;

namespace DotNetAgent.Metrics.MetricData
{
    public class ResponseTimeMetricData : MetricDataBase, IResponseTimeMetricData
    {
        /// <summary>
        /// Kept separate from Count and left untouched by ResetData; it changes only when
        /// ActualCount is read.
        /// </summary>
        readonly AtomicInteger actualCount = new AtomicInteger();

        public ResponseTimeMetricData() 
        {
            Count = 0;
        }

        public long ResponseTime { get; protected set; }

        public long MinResponseTime { get; protected set; }

        public long MaxResponseTime { get; protected set; }

        public long Count { get; protected set; }

        public override bool HasData
        {
            get { return true; }
        }

        /// <summary>
        /// Each read increments the counter before returning it, so successive reads give 1, 2, 3.
        /// </summary>
        public int ActualCount
        {
            get
            {
                return actualCount.IncrementAndGet();
            }
        }

        public override void RecordData(long value)
        {
            // MinResponseTime starts at 0, so the first sample is taken as the minimum directly.
            // This line must read Count before the increment below. Samples 50 then 30 give a
            // minimum of 50, then 30.
            MinResponseTime = Count > 0 ? System.Math.Min(value, MinResponseTime) : value;
            MaxResponseTime = System.Math.Max(value, MaxResponseTime);
            Count++;
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.Debug("----------RecordData in ResponseTimeMetricData end----------");
			RecordResponseTime(value);
        }

        public override void ResetData()
        {
            base.ResetData();
            ResponseTime = 0L;
            MinResponseTime = 0L;
            MaxResponseTime = 0L;
            Count = 0L;
        }
        public void RecordResponseTime(long responseTime)
        {
            ResponseTime += responseTime;

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("Response time= {0}", ResponseTime);
        }
		private void IncrementCount(long count)
		{
            Count += count;
        }

        public override void Write(TextWriter writer)
        {
            List <object> json = new List<object>();
            json.Add((int)ResponseTime);
            json.Add((int)MinResponseTime);
            json.Add((int)MaxResponseTime);
            json.Add((int)Count);
            writer.Write(JSONFormatter.Instance.ToJSON(json));
        }

        public override string ToString()
        {
            return base.ToString();
        }

        public override void AddJSONObject(IList<object> jsonList)
        {
            List<object> json = new List<object>();
            json.Add((int)ResponseTime);
            json.Add((int)MinResponseTime);
            json.Add((int)MaxResponseTime);
            json.Add((int)Count);
            jsonList.Add(json);
        }
        
        /// <summary>
        /// Merges a pre-aggregated batch. Starting from Count 2, min 30, max 80 and sum 110,
        /// UpdateMetricData(200, 20, 120, 3) gives min 20, max 120, Count 5 and sum 310.
        /// </summary>
        public void UpdateMetricData(long responseTime, long min, long max, long count)
        {
            MinResponseTime = Count > 0 ? System.Math.Min(min, MinResponseTime) : min;
            MaxResponseTime = System.Math.Max(max, MaxResponseTime);
			IncrementCount(count);
			RecordResponseTime(responseTime);
        }

        public void UpdateMetricData(IResponseTimeMetricData metricData)
        {

            // A source with no samples leaves the minimum alone, so its 0 cannot pull the minimum
            // down. An empty target takes the source's minimum; otherwise the smaller of the two
            // wins.
            MinResponseTime = metricData.Count <= 0 ? MinResponseTime : Count > 0 ? System.Math.Min(metricData.MinResponseTime, MinResponseTime) : metricData.MinResponseTime;
            MaxResponseTime = System.Math.Max(metricData.MaxResponseTime, MaxResponseTime);
            IncrementCount(metricData.Count);
            RecordResponseTime(metricData.ResponseTime);
        }        
    }
}
