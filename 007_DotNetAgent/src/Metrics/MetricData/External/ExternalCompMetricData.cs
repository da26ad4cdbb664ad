/*
 * Response-time metric for calls to external components, serialized as a two-element
 * [ResponseTime, Count] array. It reports data only after at least one call has been counted. Its
 * record and update methods pass straight through to the response-time metric's RecordData and
 * UpdateMetricData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JSONAdaptor;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Metrics.MetricData.External
{
    public class ExternalCompMetricData : ResponseTimeMetricData, IExternalCompMetricData
    {
        /// <summary>
        /// Count starts at zero, so HasData stays false until a call is recorded or merged.
        /// </summary>
        public ExternalCompMetricData(): base()
        {
            Count = 0;
        }

        public override Boolean HasData
        {
            get
            {
                return (Count > 0);
            }
        }

        public override void ResetData()
        {
            base.ResetData();
        }

        /// <summary>
        /// Does not call the base method, so only response time and count are added, in that order.
        /// </summary>
        public override void AddJSONObject(System.Collections.Generic.IList<Object> jsonList)
        {
            jsonList.Add(ResponseTime);
            jsonList.Add(Count);
        }

        public override void Write(TextWriter writer)
        {
            List<Object> items = new List<object>();
           
            items.Add(ResponseTime);
            items.Add(Count);

            writer.Write(JSONFormatter.Instance.ToJSON(items));
        }
        
        /// <summary>
        /// Logs at debug level on every call before recording, so there is one log line per
        /// recorded external call.
        /// </summary>
        public void RecordExternalComponentData(Int64 respTime)
        {
			AgentLogger.Instance.Log.Debug("----------Record External ComponentData----------");
            this.RecordData(respTime);
        }

        /// <summary>
        /// Merges an externally totalled request count and value; the two zero arguments are passed
        /// as given.
        /// </summary>
        public void UpdateExternalComponentData(Int64 requestCount, Int64 value)
        {
			AgentLogger.Instance.Log.Debug("----------Update External ComponentData----------");
            UpdateMetricData(value, 0, 0, requestCount);
        }

        public void UpdateExternalComponentData(IExternalCompMetricData externalCompMetricData)
        {
			AgentLogger.Instance.Log.Debug("----------Update External ComponentData----------");
            UpdateMetricData(externalCompMetricData as IResponseTimeMetricData);
        }
    }
}
