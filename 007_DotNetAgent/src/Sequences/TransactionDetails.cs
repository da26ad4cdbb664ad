/*
 * Turns one transaction's root tracker into a flat JSON map for sending. SetTransactionDetails
 * reads per-sequence config flags and copies the URL, id, start time and duration. It then fills
 * error, HTTP, CPU/thread and trace-reason data and walks the whole tracker tree into a shared
 * trace map. Write and AddJSONObject build the map later through GetJsonMap, and the flags set
 * earlier decide which optional keys appear, so SetTransactionDetails has to run first. Clear
 * empties the held dictionaries but leaves scalar fields and counters as they are.
 */
namespace DotNetAgent.Sequences
{
    using DotNetAgent.BasicTypes;
    using DotNetAgent.BasicTypes.Exceptions;
    using DotNetAgent.BasicTypes.JSON;
    using WelreRel.DotNetAgent.Logging;
    using DotNetAgent.BasicTypes.Protocol;
    using JSONAdaptor;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using DotNetAgent.BasicTypes.Http;
    using DotNetAgent.BasicTypes.Sequences;
    using DotNetAgent.BasicTypes.Trackers.http;
    using DotNetAgent.BasicTypes.Trackers;
    using DotNetAgent.BasicTypes.Config;

    /// <summary>
    /// Captures the sequences/requests and associated data for further processing by TransactionTraceService
    /// </summary>
    public class TransactionDetails : ITransactionDetails, IJSONWriter, IProtocolWriter
    {
        /// <summary>
        /// Capture flags set by SetTransactionDetails; they gate GET/POST params, request headers,
        /// CPU time and the httpcode key, and stay false on a fresh instance.
        /// </summary>
        private bool bCaptureHttpParams;
        private bool bCaptureHttpHeaders;
        private bool bCaptureCPUTime;
        private bool bCaptureHttpResCodes;
        /// <summary>
        /// Rebuilt by SetHttpParams on every call, so each holds only the latest request's data.
        /// </summary>
        private Dictionary<string, object> httpParameters = null;
        private Dictionary<string, object> httpHeaders = null;
        private Dictionary<string, object> customParameters = null;
        /// <summary>
        /// Private copy of the caller's map, written under "ext_components" only when it has
        /// entries.
        /// </summary>
        private Dictionary<string, int> externalComponentMap = null;
        private Dictionary<string, int> errorMap = null;
        /// <summary>
        /// Counts only child trackers that report a distributed trace; the root itself is never
        /// checked.
        /// </summary>
        private int DistributedTraceCallsCount = 0;
        /// <summary>
        /// Counts the root plus every descendant visited; nothing here resets it, so repeated
        /// SetTransactionDetails calls add to it.
        /// </summary>
        private int TotalMethodsCount = 0;
        /// <summary>
        /// Unix epoch used to turn the root's start time into milliseconds, e.g. a start of
        /// 1970-01-01 00:00:02 gives 2000.
        /// </summary>
        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Shared map that the root and every descendant tracker write into; its entries are copied
        /// flat into the top-level JSON.
        /// </summary>
        private IDictionary<string, object> traceDataMap = null;
        private string exactUrl = string.Empty;
        /// <summary>
        /// Stays empty until SetTransactionDetails runs, and "trace_id" is emitted only when it is
        /// non-empty.
        /// </summary>
        private string traceId = string.Empty;

        /// <summary>
        /// Creates the TransactionDetails instance for the given transaction name
        /// </summary>
        /// <param name="tName">transaction/sequence name</param>
        public TransactionDetails(string tName)
        {
            // Only the name is set here; until SetTransactionDetails runs, GetJsonMap still yields
            // t_name, an empty exact_url, zero s_time and r_time, a null method name and thread_id
            // 0.
            TransactionName = tName;
        }
        
        /// <summary>
        /// Gets the transaction/sequence name
        /// </summary>
        public string TransactionName { get; private set; }

        private long StartTime { get; set; }

        private long TraceDuration { get; set; }

        private string MethodName { get; set; }

        private string QueryString { get; set; }

        private object ErrorStrackTrace { get; set; }

        private long CPUTime { get; set; }

        private long ThreadID { get; set; }

        private string ThreadName { get; set; }

        /// <summary>
        /// Holds the root's trace type flags cast to an integer; zero means no reason, and the key
        /// is then left out.
        /// </summary>
        private long TraceReason { get; set; }

        /// <summary>
        /// Emitted only when response code tracking is on, and stays 0 when the root is not an HTTP
        /// tracker.
        /// </summary>
        private int HttpResponseCode { get; set; }

        /// <summary>
        /// Builds the TransactionDetails instance with given root tracker
        /// </summary>
        /// <param name="rootTracker">root tracker of this transaction</param>
        /// <param name="configManager">configuration manager instance</param>
        public void SetTransactionDetails(IRootTracker rootTracker, IConfigurationManager configManager)
        {
            // Any exception is logged and swallowed, so the instance can be left partly filled.
            try
            {
                // With no config manager the capture flags keep their current values.
                if (configManager != null)
                {
                    // Params, headers and CPU time are looked up with the raw sequence name, while
                    // response code tracking uses the general config.
                    bCaptureHttpParams = configManager.GetCurrentConfig<IAgentConfig>(rootTracker.RawSequenceName).RecordHttpParams;
                    bCaptureHttpHeaders = configManager.GetCurrentConfig<IAgentConfig>(rootTracker.RawSequenceName).RecordHttpHeaders;
                    bCaptureHttpResCodes = configManager.GetCurrentConfig<IAgentConfig>().EnableHttpCodeTracking;
                    bCaptureCPUTime = configManager.GetCurrentConfig<IAgentConfig>(rootTracker.RawSequenceName).CPUTimeCaptureEnabled;

                    // Ignore keys are set on the request here, before SetHttpParams below reads
                    // its parameter and header data.
                    IHttpTracker httpTracker = rootTracker as IHttpTracker;
                    if (httpTracker != null && httpTracker.HttpRequest != null)
                    {
                        // The same IgnoreKeys list is applied to both GET and POST parameters.
                        httpTracker.HttpRequest.SetGETParamIgnoreKeys(configManager.GetCurrentConfig<IAgentConfig>(rootTracker.RawSequenceName).IgnoreKeys);
                        httpTracker.HttpRequest.SetPOSTParamIgnoreKeys(configManager.GetCurrentConfig<IAgentConfig>(rootTracker.RawSequenceName).IgnoreKeys);
                        httpTracker.HttpRequest.SetRequestHeaderIgnoreKeys(configManager.GetCurrentConfig<IAgentConfig>(rootTracker.RawSequenceName).IgnoreHttpHeaderKeys);
                    }
                }

                if (rootTracker != null)
                {
                    this.exactUrl = rootTracker.ExactUrl;
                    this.traceId = rootTracker.SequenceId;
                    // Milliseconds since baseTime, truncated to whole milliseconds by the cast.
                    this.StartTime = (long)(rootTracker.StartTime - baseTime).TotalMilliseconds;
                    this.TraceDuration = rootTracker.DurationInMilliSeconds;

                    // These run after the flags are read because SetHttpParams and SetMIMetrics
                    // branch on them.
                    SetErrorInfo(rootTracker);
                    SetHttpParams(rootTracker);
                    SetMIMetrics(rootTracker, configManager);
                    SetTraceData(rootTracker);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Method to set trace data from root tracker and its children
        /// </summary>
        private void SetTraceData(ITracker rootTracker)
        {
            // Created once and reused, so later calls write into the same map; Clear only empties
            // it.
            if (this.traceDataMap == null)
                this.traceDataMap = new Dictionary<string, object>();

            rootTracker.GetTraceJsonMap(this.traceDataMap);            
            // Counts the root; its children are counted in SetTraceDataChild.
            TotalMethodsCount++;
            SetTraceDataChild(rootTracker);
        }

        /// <summary>
        /// Method to set trace data for children separatedly
        /// </summary>
        private void SetTraceDataChild(ITracker tracker)
        {
            // Depth-first walk: a root with two children, one of which has a child with a
            // distributed trace, ends with method_count 4 and dt_count 1.
            if (tracker.Children != null)
            {
                foreach (ITracker child in tracker.Children)
                {
                    child.GetTraceJsonMap(traceDataMap);
                    TotalMethodsCount++;
                    if (child.HasDistributedTrace)
                        DistributedTraceCallsCount++;
                    SetTraceDataChild(child);
                }
            }
        }

        /// <summary>
        /// Clears all the transaction details data
        /// </summary>
        public void Clear()
        {
            // Only the dictionaries are emptied; the references stay, so GetJsonMap just skips
            // their keys afterwards.
            if (httpParameters != null)
                httpParameters.Clear();
            if (httpHeaders != null)
                httpHeaders.Clear();
            if (customParameters != null)
                customParameters.Clear();
            if (traceDataMap != null)
                traceDataMap.Clear();
            if (externalComponentMap != null)
                externalComponentMap.Clear();
        }

        /// <summary>
        /// Adds the map of members and values to the given list
        /// </summary>
        /// <param name="jsonList">list to which the TransactionDetails map is added</param>
        public void AddJSONObject(IList<object> jsonList)
        {
            // GetJsonMap returns null when building the map failed, and then nothing is added.
            object jsonMap = GetJsonMap();
            if (jsonMap != null)
            {
                jsonList.Add(jsonMap);
            }
        }

        /// <summary>
        /// Write JSON string to input TextWriter object
        /// </summary>
        /// <param name="writer">TextWriter object to which JSON will be written to</param>
        public void Write(System.IO.TextWriter writer)
        {
            // An empty string from GetJsonString means building or serializing failed, and nothing
            // is written.
            string jsonString = GetJsonString();
            if (!string.IsNullOrEmpty(jsonString))
                writer.Write(jsonString);            
        }

        public void SetExternalCompMap(IDictionary<string, int> externalComponentMap)
        {
            // A null argument leaves any earlier copy in place.
            if (externalComponentMap != null)
                this.externalComponentMap = new Dictionary<string, int>(externalComponentMap);
        }

        private void SetErrorMap(IDictionary<string, int> errorMap)
        {
            if (errorMap != null)
                this.errorMap = new Dictionary<string, int>(errorMap);
        }

        /// <summary>
        /// Get Json map createed from transactiondetails
        /// </summary>
        /// <returns>TransactionDetails Json map</returns>
        private object GetJsonMap()
        {
            // On any exception the error is logged and null is returned instead of a partial map.
            try
            {
                Dictionary<string, object> jsonMap = new Dictionary<string, object>();
                jsonMap["t_name"] = TransactionName;
                jsonMap["exact_url"] = exactUrl;
                jsonMap["s_time"] = this.StartTime;

                // For example {"db":3} is written as {"success":{"db":3}}.
                if (this.externalComponentMap != null && this.externalComponentMap.Count > 0)
                    jsonMap["ext_components"] = ConvertMapForJson(externalComponentMap);
                
                // The trace data entries are merged in whenever the map has any entries.
                // Empty maps add nothing to the JSON.
                if (this.traceDataMap != null && this.traceDataMap.Count > 0)
                {
                    // Trace keys are copied after t_name, exact_url, s_time and ext_components, so
                    // a matching key replaces those, while the keys set below replace any trace
                    // key of the same name.
                    foreach (string key in this.traceDataMap.Keys)
                    {
                        jsonMap[key] = this.traceDataMap[key];
                    }
                }
                // Both keys are always written; the method name is null when the root had no HTTP
                // request.
                jsonMap["r_time"] = this.TraceDuration;
                jsonMap["http_method_name"] = this.MethodName;
                // The query string is sent only when at least one parameter was captured.
                if (this.httpParameters != null && this.httpParameters.Count > 0)
                {
                    if (!string.IsNullOrEmpty(this.QueryString))
                        jsonMap["http_query_str"] = this.QueryString;
                    jsonMap["http_input_params"] = this.httpParameters;
                }
                if (this.httpHeaders != null && this.httpHeaders.Count > 0)
                {
                    jsonMap["http_headers"] = this.httpHeaders;
                }
                if (this.customParameters != null && this.customParameters.Count > 0)
                {
                    jsonMap["custom_params"] = this.customParameters;
                }


                // Only when CPU capture was enabled at the last SetTransactionDetails call.
                if (this.bCaptureCPUTime)
                    jsonMap["cputime"] = this.CPUTime;
                jsonMap["thread_id"] = this.ThreadID;
                if (!string.IsNullOrEmpty(ThreadName))
                    jsonMap["thread_name"] = this.ThreadName;

                if (this.TraceReason > 0)
                {
                    jsonMap["trace_reason"] = this.TraceReason;
                }
                if (this.ErrorStrackTrace != null)
                    jsonMap["err_st"] = this.ErrorStrackTrace;

                // Written even when it is 0.
                if (this.bCaptureHttpResCodes)
                    jsonMap["httpcode"] = this.HttpResponseCode;

                if (this.DistributedTraceCallsCount > 0)
                    jsonMap["dt_count"] = DistributedTraceCallsCount;

                if (this.TotalMethodsCount > 0)
                    jsonMap["method_count"] = TotalMethodsCount;

                if (!string.IsNullOrEmpty(this.traceId))
                    jsonMap["trace_id"] = this.traceId;

                return jsonMap;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating json object in TransactionDetails: {0}", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Boxes each count into an object map nested under "success"; a null input gives
        /// {"success":{}}.
        /// </summary>
        private Dictionary<string, object> ConvertMapForJson(Dictionary<string, int> intMap)
        {
            Dictionary<string, object> retVal = new Dictionary<string, object>();
            Dictionary<string, object> objMap = new Dictionary<string, object>();
            if (intMap != null)
            {
                foreach (string key in intMap.Keys)
                {
                    objMap.Add(key, intMap[key]);
                }
            }
            retVal["success"] = objMap;
            return retVal;
        }

        private string GetJsonString(bool bExceptionMessage = false)
        {
            // Stays empty when the map is null or serialization throws.
            string sRetVal = string.Empty;
            object jsonMap = GetJsonMap();
            if (jsonMap != null)
            {
                try
                {
                    sRetVal = JSONFormatter.Instance.ToJSON(jsonMap);
                }
                catch (Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception in creating json object in TransactionDetails: {0}", e.Message);
                }
            }
            return sRetVal;
        }

        private void SetErrorInfo(IRootTracker rootTracker)
        {
            // Null when the root has no error, which keeps "err_st" out of the JSON.
            this.ErrorStrackTrace = rootTracker.HasError ? rootTracker.GetTrace("err_st") : null;
        }

        /// <summary>
        /// Sets HTTP request data to this instance
        /// </summary>
        /// <param name="rootTracker">root tracker of this transaction</param>
        private void SetHttpParams(IRootTracker rootTracker)
        {
            IHttpTracker httpTracker = rootTracker as IHttpTracker;
            // Fresh dictionaries replace the old ones, so earlier request data is dropped rather
            // than merged.
            this.httpParameters = new Dictionary<string, object>();
            this.httpHeaders = new Dictionary<string, object>();
            this.customParameters = new Dictionary<string, object>();
            if (httpTracker != null && httpTracker.HttpRequest != null)
            {
                IHttpRequest httpRequest = httpTracker.HttpRequest;
                // Method and response code are taken whatever the capture flags say.
                this.MethodName = httpRequest.MethodType;
                this.HttpResponseCode = httpRequest.HttpResponseCode;
                // GET params are added first, then POST params, into the same dictionary; the
                // query string is kept only in this case.
                if (this.bCaptureHttpParams)
                {
                    httpRequest.AddGetParamData(this.httpParameters);
                    this.QueryString = httpRequest.QueryString;
                    httpRequest.AddPostParamData(this.httpParameters);
                }
                if (this.bCaptureHttpHeaders)
                {
                    httpRequest.AddRequestHeaderData(this.httpHeaders);
                }
            }
            // Custom params are taken for any root, HTTP or not, and each value is wrapped in a
            // one-element list, e.g. "user" -> "42" becomes "user": ["42"].
            if (rootTracker.CustomParams != null && rootTracker.CustomParams.Count > 0)
            {
                foreach (string key in rootTracker.CustomParams.Keys)
                {
                    string value = rootTracker.CustomParams[key];
                    List<object> listValue = new List<object>();
                    listValue.Add(value);
                    customParameters.Add(key, listValue);
                }
            }
        }

        /// <summary>
        /// Sets CPU time, thread and trace reason data for current transaction
        /// </summary>
        /// <param name="rootTracker">root tracker of this transaction</param>
        /// <param name="configManager">configuration manager instance</param>
        private void SetMIMetrics(IRootTracker rootTracker, IConfigurationManager configManager)
        {       
            // Without the flag CPUTime keeps its previous value, but GetJsonMap leaves it out
            // anyway.
            if (bCaptureCPUTime)
                this.CPUTime = (long)rootTracker.CPUTime.TotalMilliseconds;
            this.ThreadID = rootTracker.ThreadID;
            this.ThreadName = rootTracker.ThreadName;
            
            // The flags enum is stored as its integer value, so a combined reason keeps all its
            // bits.
            this.TraceReason = (int)rootTracker.GetTraceType(configManager);
        }
    }
}
