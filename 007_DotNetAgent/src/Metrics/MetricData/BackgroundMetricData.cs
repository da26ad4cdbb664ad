/*
 * Extends the response-time totals with an error count for background work, and serializes them as
 * a fixed five-value list. Errors grow one at a time through RecordError, or in bulk when merged
 * totals arrive through either UpdateMetricData overload. ResetData clears both the base totals
 * and the error count.
 */
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Metrics;

namespace DotNetAgent.Metrics.MetricData
{
    public class BackgroundMetricData : ResponseTimeMetricData, IApdexMetricData
    {
        public long ErrorCount { get; protected set; }

        // Background work has no Apdex buckets: these stay 0.
        public int Satisfied { get; }

        public int Toleration { get; }

        public int Frustrated { get; }

        public float Apdex { get; }

        public override void RecordData(long value)
        {
            base.RecordData(value);
        }

        public void RecordError()
        {
            ErrorCount++;
        }

        /// <summary>
        /// Base totals are cleared first, then the error count, so after a reset the object reports
        /// zero everywhere.
        /// </summary>
        public override void ResetData()
        {
            base.ResetData();
            ErrorCount = 0;
        }

        /// <summary>
        /// The Apdex arguments s, t, f and a are ignored here. Only the response-time totals are
        /// merged through the four-value overload, and errorCount is added to ErrorCount.
        /// </summary>
        public void UpdateMetricData(int s, int t, int f, float a, long responseTime, long min, long max, long count, long errorCount)
        {
            UpdateMetricData(responseTime, min, max, count);

            ErrorCount += errorCount;
        }

        /// <summary>
        /// Merges another metric's base totals and adds its error count. For example, 2 local
        /// errors plus 3 merged errors give 5.
        /// </summary>
        public void UpdateMetricData(IApdexMetricData metricData)
        {
            base.UpdateMetricData(metricData);

            ErrorCount += metricData.ErrorCount;
        }

        /// <summary>
        /// Position is the wire format: [ResponseTime, MinResponseTime, MaxResponseTime, Count,
        /// ErrorCount]. Reordering these lines changes what a reader of the list sees at each
        /// index.
        /// </summary>
        public override void AddJSONObject(IList<object> jsonList)
        {
            IList<object> leafList = new List<object>();
            leafList.Add(this.ResponseTime);
            leafList.Add(this.MinResponseTime);
            leafList.Add(this.MaxResponseTime);
            leafList.Add(this.Count);
            leafList.Add(this.ErrorCount);

            jsonList.Add(leafList);
        }

        public string ErrorType { get; protected set; }

        public void UpdateErrorMetricData(long count)
        {
            
        }
    }
}
