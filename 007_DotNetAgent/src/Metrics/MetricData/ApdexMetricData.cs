/*
 * Accumulates response-time samples and sorts each one into satisfied, tolerating or frustrated
 * buckets against the threshold ApdexT, on top of the response-time figures kept by the base
 * class. RecordData takes single samples, the UpdateMetricData overloads add in counts aggregated
 * elsewhere, and ResetData zeroes everything for the next cycle.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.Util.PerfMon;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Metrics.MetricData
{
    public class ApdexMetricData : ResponseTimeMetricData, IApdexMetricData, IErrorMetricData
    {
        public ApdexMetricData(float apdexT)
        {
            ApdexT = apdexT;
        }

        public float ApdexT { get; set; }

        public int Satisfied { get; protected set; }

        public int Toleration { get; protected set; }

        public int Frustrated { get; protected set; }

        /// <summary>
        /// Satisfied plus half the tolerating count, over all samples. For example, S=6, T=2, F=2
        /// and Count=10 give (6 + 1) / 10 = 0.7. With everything at zero this is 0f/0f, which is
        /// NaN, so every serializer substitutes 0 when Count is 0.
        /// </summary>
        public float Apdex
        {
            get
            {
                return ((float)Satisfied + (float)Toleration / 2.0f) / (float)Count;
            }
        }

        public long ErrorCount
        {
            get;
            protected set;
        }

        public override bool HasData
        {
            get
            {
                return (Count > 0);
            }
        }

        #region IMetricData Implementation

        /// <summary>
        /// The base class's bookkeeping runs first, then the sample lands in exactly one bucket.
        /// With ApdexT = 500, a value of 400 is satisfied, 1500 is tolerating and 2500 is
        /// frustrated (above 4 × 500 = 2000). Exactly 500 counts as satisfied and exactly 2000 as
        /// tolerating.
        /// </summary>
        public override void RecordData(long value)
        {
            base.RecordData(value);

            if (value <= ApdexT)
            {
                Satisfied++;
            }
            else if (value > 4 * ApdexT)
            {
                Frustrated++;
            }
            else
            {
                Toleration++;
            }

            AgentLogger.Instance.Log.DebugFormat("Apdex = {0}, Satisfied = {1}, Frustrated {2}, Toleration {3}", Apdex, Satisfied, Frustrated, Toleration);
        }

        public void RecordError()
        {
            ErrorCount++;
        }
        public override void ResetData()
        {
            base.ResetData();

            ErrorCount = 0;
            // Count is zeroed here as well as by the base reset, so the Count == 0 guards hold
            // right after a reset.
            Count = 0; Satisfied = Toleration = Frustrated = 0;
        }

        /// <summary>
        /// Writes a positional array: response time, min, max, count, apdex, satisfied, tolerating,
        /// frustrated. Readers go by index, so the order matters. Unlike AddJSONObject, it leaves
        /// out ErrorCount.
        /// </summary>
        public override void Write(TextWriter writer)
        {
            List<object> jsonMetricList = new List<object>();
            jsonMetricList.Add(ResponseTime);
            jsonMetricList.Add(MinResponseTime);
            jsonMetricList.Add(MaxResponseTime);
            jsonMetricList.Add(Count);
            jsonMetricList.Add(Count == 0 ? 0 : Apdex);
            jsonMetricList.Add(Satisfied);
            jsonMetricList.Add(Toleration);
            jsonMetricList.Add(Frustrated);
            writer.Write(JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonMetricList));
        }

        public override string ToString()
        {
            StringBuilder stb = new StringBuilder();
            stb.AppendFormat("rt: {0}, minrt:{1}, maxrt:{2}, cnt:{3}, apdex:{4},S:{5}, T:{6}, F:{7}", ResponseTime, MinResponseTime, MaxResponseTime,
                                                                                    Count, Count == 0 ? 0 : Apdex, Satisfied, Toleration, Frustrated);
            return stb.ToString();
        }

        /// <summary>
        /// Appends one nested nine-element list, which is the Write fields plus ErrorCount. Each
        /// call also raises a performance counter by Count, so calling it twice in one cycle counts
        /// the transactions twice.
        /// </summary>
        public override void AddJSONObject(IList<object> jsonList)
        {
            List<object> jsonMetricList = new List<object>();
            jsonMetricList.Add(ResponseTime);
            jsonMetricList.Add(MinResponseTime);
            jsonMetricList.Add(MaxResponseTime);
            jsonMetricList.Add(Count);
            jsonMetricList.Add(Count == 0 ? 0 : Apdex);
            jsonMetricList.Add(Satisfied);
            jsonMetricList.Add(Toleration);
            jsonMetricList.Add(Frustrated);
            jsonMetricList.Add(ErrorCount);

            jsonList.Add(jsonMetricList);

            PerfMonUtil.IncrementCounterBy("9-Total Web transactions dispatched", Count);
        }

        /// <summary>
        /// The response-time part goes through the four-argument overload. Bucket and error counts
        /// are added to the current values, not replaced.
        /// </summary>
        public virtual void UpdateMetricData(int s, int t, int f, float a, long responseTime,
            long min, long max, long count, long errorCount)
        {
            
            UpdateMetricData(responseTime, min, max, count);
            Satisfied += s;
            Toleration += t;
            Frustrated += f;
            ErrorCount += errorCount;
        }

        public virtual void UpdateMetricData(IApdexMetricData metricData)
        {
            base.UpdateMetricData(metricData);

            Satisfied += metricData.Satisfied;
            Toleration += metricData.Toleration;
            Frustrated += metricData.Frustrated;
            ErrorCount += metricData.ErrorCount;
        }

        public string ErrorType
        {
            get;
            protected set;
        }

        public void UpdateErrorMetricData(long count)
        {
        }

        #endregion
    }
}
