/*
 * Tracker for outgoing HTTP client calls. It builds the metric name from the base name plus the
 * response code and the external URL. Attached additional data is turned into span JSON in two
 * ways. CallerInfo gives the nested form. ExportInfo gives the flat export form under "dt", and
 * only after a DistributedTraceData has been attached through AddAdditionalData, which raises
 * HasDistributedTrace. Each call also counts as a web request.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.AdditionalData;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using Wintellect.PowerCollections;
using DotNetAgent.BasicTypes;
using Timer = DotNetAgent.Util.Timer;

namespace DotNetAgent.Trackers.http.External
{
    public class HttpClientTracker : DefaultTracker
    {
        
        #region Constructor
        public HttpClientTracker(ITransactionTrackerState transaction,
                                 IJointPointSignature signature,
                                 IMetricManager metricManager)
            : base(transaction, signature, metricManager)
        {
        }
        
        #endregion Constructor

        /// <summary>
        /// For base name "GET" with code 200 and URL u, this gives "GET[ Response Code : 200] [u]".
        /// A response code of -1 is treated as unknown and left out.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            string metricName =  base.GetFormattedMethodName();
            // Both connection objects must be present; otherwise the base name is returned
            // unchanged.
            if (ConnectionInfo != null && HttpConnectionInfo != null)
            {
                if(HttpConnectionInfo.ResponseCode != -1)
                { 
                    metricName = metricName + "[ Response Code : " + HttpConnectionInfo.ResponseCode.ToString() + "]";
                }
                else
                {
                    AgentLogger.Instance.Log.Debug("ResponseCode is not available");
                }
               
                if (!string.IsNullOrEmpty(HttpConnectionInfo.ExternalUrl))
                {
                    metricName = metricName + " ["+ HttpConnectionInfo.ExternalUrl +"]";
                }
                else
                {
                    AgentLogger.Instance.Log.Warn("ExternalUrl is not available");
                }
                
            }
            return metricName;
        }
        
        /// <summary>
        /// Returns null, not an empty map, when no additional data is attached. Each item writes
        /// into the same map, so a DistributedTraceData adds its "dtdata" entry here.
        /// </summary>
        public override object CallerInfo()
        {
            Dictionary<string, object> spanMap = null;
            try
            {
                 if (AdditionalDataList.Count > 0)
                {
                    spanMap = new Dictionary<string, object>();
                    foreach (IAdditionalData additionalData in AdditionalDataList)
                    {
                        additionalData.AddJSONObject(spanMap);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }

            return spanMap;
        }
        
        /// <summary>
        /// spanMap is changed in place and also returned. When no distributed trace is attached, it
        /// comes back untouched.
        /// </summary>
        public override object ExportInfo(Dictionary<string, object> spanMap)
        {
            

            if (HasDistributedTrace)
            {
                Dictionary<string, object> map = null;

                // If one item throws partway through, the entries already written stay in map and
                // are still stored under "dt".
                try
                {
                    if (AdditionalDataList.Count > 0)
                    {
                        map = new Dictionary<string, object>();
                        foreach (IAdditionalData additionalData in AdditionalDataList)
                        {
                            additionalData.AddJSONExportObject(map);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());

                }

                // spanMap must not be null here. "dt" is set to null if the list was empty.
                spanMap["dt"] = map;
            }

            return spanMap;
        }
        
        /// <summary>
        /// The flag is only ever set to true, so once a trace record is attached the export stays
        /// on for this tracker.
        /// </summary>
        public override void AddAdditionalData(IAdditionalData additionalData)
        {
            base.AddAdditionalData(additionalData);
            if(additionalData is DistributedTracing.DistributedTraceData)
            {
                HasDistributedTrace = true;
            }
        }

        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            base.IncrementTrackerCount(trackerCountData);
            trackerCountData.IncrementWebRequestCount();

        }
    }
}
