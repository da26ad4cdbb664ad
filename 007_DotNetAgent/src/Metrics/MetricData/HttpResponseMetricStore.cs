/*
 * Keeps one count per HTTP status code in a Hashtable keyed by the int code. The constructor
 * collects the numeric values of HttpStatusCode. UpdateResponseData uses those values to drop
 * unknown codes while it replaces counts from an external table. GetResponseData hands out an
 * entry for any code, creating it on demand, and AddJSONObject writes the code-to-count pairs
 * under "httpcode".
 */
using DotNetAgent.BasicTypes.Metrics;
using System;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes.JSON;
using JSONAdaptor;
using System.Collections.Generic;
using System.Collections;
using System.Net;

namespace DotNetAgent.Metrics.MetricData
{
    public class HttpResponseMetricStore : IResponseMetricStore
    {
        private Hashtable responseCodeMetrics;
        /// <summary>
        /// Numeric values of the HttpStatusCode members, used only as a filter in
        /// UpdateResponseData. If enumeration fails the list stays empty, and then every code is
        /// dropped there.
        /// </summary>
        private List<int> validHttpStatusCodes;
        public HttpResponseMetricStore()
        {
            responseCodeMetrics = new Hashtable();
            validHttpStatusCodes = new List<int>();
            Initialize();
        }

        private void Initialize()
        {
            try
            {
                Array codes = Enum.GetValues(typeof(System.Net.HttpStatusCode));

                foreach (var code in codes)
                {
                    validHttpStatusCodes.Add((int)code);
                }
            }
            catch(Exception)
            {
                AgentLogger.Instance.Log.Error("Exception while enumerating valid response codes");
            }
        }
        

        public void ResetData()
        {
            responseCodeMetrics.Clear();
        }

        /// <summary>
        /// Only another HttpResponseMetricStore is merged; any other implementation is ignored.
        /// Entries are copied by reference, so both stores then share the same objects for those
        /// codes. The source's codes overwrite this store's.
        /// </summary>
        public void UpdateStore(IResponseMetricStore errCodeStore)
        {
            HttpResponseMetricStore responseMetricStore = errCodeStore as HttpResponseMetricStore;
            if (responseMetricStore != null)
            {
                foreach (object i in responseMetricStore.responseCodeMetrics.Keys)
                    responseCodeMetrics[i] = responseMetricStore.responseCodeMetrics[i];
            }
        }
        
        /// <summary>
        /// Replaces rather than adds: each accepted key gets a new entry holding the given count,
        /// so {"404": "7"} sets code 404 to 7 whatever it held before. A key that is not an integer
        /// becomes 0, which is not an HttpStatusCode value, so it is skipped like any other unknown
        /// code.
        /// </summary>
        public void UpdateResponseData(Hashtable errData)
        {
            if (errData != null)
            {
                foreach (object k in errData.Keys)
                {
                    if (k == null)
                    {
                        continue;
                    }

                    int code;

                    if (!int.TryParse(k.ToString(), out code))
                        code = 0; //Response code not valid

                    if (!validHttpStatusCodes.Contains(code))
                    {
                        continue;
                    }

                    object v = errData[k];

                    if (v != null)
                    {
                        int value;
                        // A value that does not parse as an int leaves value at 0, and that 0
                        // still replaces the code's entry.
                        int.TryParse(v.ToString(), out value);
                        ResponseCountMetricData responseCodeMetricData = new ResponseCountMetricData();
                        responseCodeMetricData.UpdateResponseMetricData(value);
                        responseCodeMetrics[code] = responseCodeMetricData;
                    }
                    
                }

                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Response code metrics JSON : {0}", JSONFormatter.Instance.ToJSON(responseCodeMetrics));
            }
        }

        /// <summary>
        /// Returns the stored entry, or creates and stores an empty one. There is no validity check
        /// here, so any int code can gain an entry.
        /// </summary>
        public IResponseCodeMetricData GetResponseData(int statusCode)
        {
            IResponseCodeMetricData responseData = null;

            if (responseCodeMetrics.ContainsKey(statusCode))
            {
                responseData = responseCodeMetrics[statusCode] as IResponseCodeMetricData;
            }
            else
            {
                responseData = new ResponseCountMetricData();
                responseCodeMetrics[statusCode] = responseData;
            }
            
            return responseData;
        }

        /// <summary>
        /// Emits nothing when the store is empty. Otherwise every code appears, including codes
        /// whose count is 0.
        /// </summary>
        public void AddJSONObject(IDictionary<string, object> map)
        {
            Hashtable resp = new Hashtable(responseCodeMetrics.Count);
            foreach (object key in responseCodeMetrics.Keys)
            {
                resp[key] = (responseCodeMetrics[key] as IResponseCodeMetricData).ResponseCodeCount;
            }
            if(resp.Count > 0)
                map["httpcode"] = resp;
        }

    }  
}
