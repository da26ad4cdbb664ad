/*
 * Captures real-user-monitoring correlation headers from an ASP.NET request and exposes the app
 * key for output. CollectRUMData reads the app-key header from an HttpContext, and reads the
 * trace-id header only when a non-empty key was found. AddJSONObject appends the key to a caller's
 * list, and Write produces no output.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Web;

using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.RealUserMonitoring;
using DotNetAgent.Util;

namespace DotNetAgent.RealUserMonitoring
{
    public class RUMMetaData : IJSONWriter, IProtocolWriter, IRUMMetaData
    {
        /// <summary>
        /// ASP.NET request headers are looked up case-insensitively, so the casing of these names
        /// does not matter.
        /// </summary>
        readonly string X_SITE24X7_RUM_APPKEY = "X-SITE24X7-RUM-APPKEY";
        readonly string X_SITE24X7_RUM_TRACEID = "X-SITE24X7-RUM-TRACEID";
        public string RUMAppKey { get; private set; }
        public string RUMTraceId { get; private set; }
        /// <summary>
        /// Appends the key even when it is null, which adds a null entry; a null list is ignored.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            if (jsonList == null)
                return;

            jsonList.Add(RUMAppKey);
        }
        /// <summary>
        /// A null context or one that is not an HttpContext leaves both properties unchanged. When
        /// the app-key header is missing, the key becomes null but RUMTraceId keeps any value from
        /// an earlier call.
        /// </summary>
        public void CollectRUMData(object context)
        {
            try
            {
                HttpContext httpCxt = context as HttpContext;
                if (httpCxt != null)
                {
                    if (httpCxt.Request != null)
                    {
                        try
                        {
                            RUMAppKey = httpCxt.Request.Headers[X_SITE24X7_RUM_APPKEY];
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Exception reading RUM App Key: {0}", ex.ToString());
                        }

                        if (!string.IsNullOrEmpty(RUMAppKey))
                        {
                            try
                            {
                                RUMTraceId = httpCxt.Request.Headers[X_SITE24X7_RUM_TRACEID];
                            }
                            catch (Exception ex)
                            {
                                AgentLogger.Instance.Log.ErrorFormat("Exception reading RUM Trace Id: {0}", ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }
        /// <summary>
        /// Writes nothing; this type contributes data only through AddJSONObject.
        /// </summary>
        public void Write(TextWriter writer) { }
    }
}
