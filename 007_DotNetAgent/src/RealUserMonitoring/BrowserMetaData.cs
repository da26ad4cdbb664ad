/*
 * Reads real-user-monitoring values from the headers of an ASP.NET Core request and keeps them as
 * properties. CollectRUMData reads the app key and, only when that key is non-empty, the trace id.
 * CollectSyntheticKeyData reads a separate synthetic header on its own. Each value is the first
 * entry of its header, or null when the header is absent. Every read sits in a try block, so a
 * failure is logged instead of thrown. The collected app key is the value that AddJSONObject
 * appends to a JSON list.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.RealUserMonitoring;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DotNetAgent.RealUserMonitoring
{
    public class BrowserMetaData : IBrowserMetaData, IJSONWriter, IProtocolWriter
    {
        /// <summary>
        /// Header names are matched case-insensitively by the ASP.NET Core request header
        /// dictionary.
        /// </summary>
        readonly string X_EVSAVO_RUM_APPKEY = "X-EVSAVO-RUM-APPKEY";
        readonly string X_EVSAVO_RUM_TRACEID = "X-EVSAVO-RUM-TRACEID";
        readonly string EvsavoSyntheticKey = "EvsavoSyntheticKey";


        /// <summary>
        /// Set only by CollectRUMData. It stays null until a request carrying the app-key header
        /// has been collected. A later call whose request lacks the header sets it back to null.
        /// </summary>
        public string RUMAppKey
        {
            get;
            private set;
        }

        /// <summary>
        /// Refreshed only when RUMAppKey is non-empty. After a call whose request has no app key,
        /// the trace id from an earlier call is kept.
        /// </summary>
        public string RUMTraceId
        {
            get;
            private set;
        }

        public string EvsavoSyntheticValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Appends the key even when it is null. A null list is ignored.
        /// </summary>
        public void AddJSONObject(IList<Object> jsonList)
        {
            if (jsonList == null)
                return;

            jsonList.Add(RUMAppKey);
        }

        public void CollectRUMData(object context)
        {

            try
            {
                // The context arrives as object, so anything that is not an HttpContext, including
                // null, leaves every property unchanged.
                Microsoft.AspNetCore.Http.HttpContext httpContext = context as Microsoft.AspNetCore.Http.HttpContext;
                if (httpContext != null)
                {
                    if (httpContext.Request != null)
                    {
                        try
                        {
                            // FirstOrDefault takes the first string of the StringValues, so a
                            // header sent with values "a" and "b" yields "a".
                            RUMAppKey = (httpContext.Request.Headers.TryGetValue(X_EVSAVO_RUM_APPKEY, out var rumAppKeyValue) ? rumAppKeyValue.FirstOrDefault<String>() : null);

                        }
                        catch (Exception e)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Exception reading RUM App Key: {0}", e.ToString());

                        }

                        // A trace id is read and logged only for requests that name an app key.
                        if (!string.IsNullOrEmpty(RUMAppKey))
                            {
                            try
                            {
                                AgentLogger.Instance.Log.DebugFormat("RUMAppKey: {0}", RUMAppKey);
                                RUMTraceId = (httpContext.Request.Headers.TryGetValue(X_EVSAVO_RUM_TRACEID, out var rumTraceIdValue) ? rumTraceIdValue.FirstOrDefault<String>() : null);
                                if (!string.IsNullOrEmpty(RUMTraceId))
                                    AgentLogger.Instance.Log.DebugFormat("RUMTraceId: {0}", RUMTraceId);
                            }
                            catch (Exception e)
                            {
                                AgentLogger.Instance.Log.ErrorFormat("Exception reading RUM Trace Id: {0}", e.ToString());
                            }
                        }



                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());

            }
        }



        /// <summary>
        /// Runs independently of CollectRUMData and reads the synthetic header whether or not any
        /// RUM headers are present.
        /// </summary>
        public void CollectSyntheticKeyData(object context)
        {
            try
            {
                Microsoft.AspNetCore.Http.HttpContext httpContext = context as Microsoft.AspNetCore.Http.HttpContext;
                if (httpContext != null)
                {
                    if (httpContext.Request != null)
                    {
                        try
                        {
                            EvsavoSyntheticValue = (httpContext.Request.Headers.TryGetValue(EvsavoSyntheticKey, out var rumSyntheticValue) ? rumSyntheticValue.FirstOrDefault<String>() : null);

                        }
                        catch (Exception e)
                        {
                            AgentLogger.Instance.Log.ErrorFormat("Exception reading EvsavoSyntheticKey: {0}", e.ToString());

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());

            }
        }


        public void Write(TextWriter writer)
        {

        }

    }
}
