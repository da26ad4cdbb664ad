/*
 * Tracks an HTTP call on top of DefaultTracker, holding the request adaptor that subclasses fill
 * through the CreateHttpRequest overloads. Its identity comes from the request URL. Metrics are
 * recorded only when it is the root tracker, and its display name gains the response code and
 * external URL once connection data exists.
 */
using System;
using System.Collections.Concurrent;


using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;

namespace DotNetAgent.Trackers.http
{
    public class HttpRequestTracker : DefaultTracker, IHttpTracker
    {
        /// <summary>
        /// Dereferences HttpRequest, so the request must be created before the identity is read.
        /// </summary>
        public override object UniqueId
        {
            get { return HttpRequest.RequestUrl.ToString(); }
        }

        public HttpRequestTracker(ITransactionTrackerState transactionTrackerState, IJointPointSignature signature, IMetricManager metricManager)
            : base(transactionTrackerState, signature, metricManager)
        {
        }

        #region IHttpTracker members

        /// <summary>
        /// Gets the http request.
        /// </summary>
        public IHttpRequest HttpRequest { get; protected set; }

        /// <summary>
        /// Gets the http response.
        /// </summary>
        public object HttpResponse { get; private set; }

        public virtual void CreateHttpRequest()
        {
        }

        /// <summary>
        /// Leaves HttpRequest unchanged for a null URL; otherwise it builds the adaptor with an
        /// empty method.
        /// </summary>
        public void CreateHttpRequest(Uri url)
        {
            try
            {
                if (url != null)
                {
                    HttpRequest = new HttpRequestAdaptor(url, string.Empty);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception occured while create HttpRequest in agent. {0}-{1}", ex.Message, ex.StackTrace.ToString());
            } // end try catch            
        }

        #endregion

        /// <summary>
        /// Child HTTP trackers record no metrics of their own; only the root tracker passes data on
        /// to the base.
        /// </summary>
        public override void TrackMetric(
            ITransactionMetricData transactionMetricData,
            IAgentConfig config)
        {
            if (IsRootTracker)
            {
                base.TrackMetric(transactionMetricData, config);
            } // end if (IsRootTracker)
        }

        /// <summary>
        /// Example: base name "Get()", code 200 and URL "/api/items" give "Get()[ Response Code :
        /// 200] [/api/items]". A code of -1 means none is known, and it is left out.
        /// </summary>
        public override string GetFormattedMethodName()
        {
            string name = base.GetFormattedMethodName();

            if (ConnectionInfo != null && HttpConnectionInfo != null)
            {
                if (HttpConnectionInfo.ResponseCode != -1)
                {
                    name = name + "[ Response Code : " + HttpConnectionInfo.ResponseCode.ToString() + "]";
                }

                if (!string.IsNullOrEmpty(HttpConnectionInfo.ExternalUrl))
                {
                    name = name + " [" + HttpConnectionInfo.ExternalUrl + "]";
                }
            }

            return name;
        }

        /// <summary>
        /// Stores the status on the request adaptor, so HttpRequest must already exist when this
        /// runs.
        /// </summary>
        public void SetResponseStatus(Int32 statusCode)
        {
            HttpRequest.SetResponseCode(statusCode);

            if(AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Response code for root tracker is : {0}", HttpRequest.HttpResponseCode);
        }
    }
}
