/*
 * Base tracker for outgoing web-style calls, extended by the RabbitMQ, Redis and Azure Service Bus
 * trackers. It builds its request adaptor when the instrumented object is a Uri. It also turns
 * attached additional data into span JSON: CallerInfo gives the nested form, and ExportInfo gives
 * the flat "dt" form once a DistributedTraceData is attached. Each call counts as a web request.
 */
using System;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.AdditionalData;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.http.External
{
    public class WebRequestTracker : HttpRequestTracker, IHttpTracker
    {
        #region Constructor

        public WebRequestTracker
            (ITransactionTrackerState transaction, IJointPointSignature signature, IMetricManager metricManager) : base(transaction, signature, metricManager)
        {
            
        }

        #endregion

        #region HttpTracker Overriden Methods
        
        /// <summary>
        /// When the instrumented object is not a Uri, HttpRequest is left as it was. The adaptor
        /// gets an empty string as its second argument.
        /// </summary>
        public override void CreateHttpRequest()
        {
            try
            {
                
                if (Signature.ThisObject is Uri)
                    HttpRequest = new HttpRequestAdaptor(Signature.ThisObject as Uri, string.Empty);
            }
            catch (Exception ex)
            { 
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating request for web request.. {0}", ex.Message);

            }
            finally
            {

            }
        }

        /// <summary>
        /// Returns null when no additional data is attached; otherwise every item writes into one
        /// shared map.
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
        /// Changes and returns the caller's spanMap, which must be non-null once a distributed
        /// trace is attached. Entries written before a failure are still stored under "dt".
        /// </summary>
        public override object ExportInfo(Dictionary<string, object> spanMap)
        {
            if (HasDistributedTrace)
            {
                Dictionary<string, object> map = null;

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

                spanMap["dt"] = map;
            }

            return spanMap;
        }
        
        /// <summary>
        /// The flag only ever turns on, so one attached trace record enables export for the life of
        /// the tracker.
        /// </summary>
        public override void AddAdditionalData(IAdditionalData additionalData)
        {
            base.AddAdditionalData(additionalData);
            if (additionalData is DistributedTracing.DistributedTraceData)
            {
                HasDistributedTrace = true;
            }
        }
        
        /// <summary>
        /// Subclasses that override this and call the base, as RedisTracker does, add their own
        /// counts on top of this web request count.
        /// </summary>
        public override void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            base.IncrementTrackerCount(trackerCountData);
            trackerCountData.IncrementWebRequestCount();

        }
        
        #endregion
    }
}
