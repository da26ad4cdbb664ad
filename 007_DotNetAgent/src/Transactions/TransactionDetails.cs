/*
 * Gathers a finished transaction's name, URL, timing, HTTP data, error trace, external component
 * counts and thread and trace metrics into private fields, then emits them as a JSON-ready
 * dictionary or a JSON string. SetTransactionDetails has to run first. It reads the capture flags
 * from config, then fills the fields through SetErrorInfo, SetHttpParams, SetExternalCompMap,
 * SetMIMetrics and SetTraceData. GetJsonMap builds a new dictionary from those fields on each
 * call, and adds optional keys only when they hold data or their capture flag is on. AddJSONObject
 * appends that dictionary to a list, Write serializes it through GetJsonString, and Clear empties
 * the collected dictionaries.
 */
namespace DotNetAgent.Transactions
{
    using BasicTypes;
    using BasicTypes.Sequences;
    using BasicTypes.Trackers;
    using BasicTypes.Protocol;
    using BasicTypes.Http;
    using BasicTypes.Config;
    using BasicTypes.JSON;

    using System;
    using System.IO;
   
    using System.Collections.Generic;
    using System.Linq;  
    

    using WelreRel.DotNetAgent.Logging;

    public class TransactionDetails : ITransactionDetails, IJSONWriter, IProtocolWriter
    {
        #region private members
        /// <summary>
        /// The capture flags are set only in SetTransactionDetails and only when a config manager
        /// is given; otherwise they stay false, so no params, headers or CPU time are collected or
        /// emitted.
        /// </summary>
        private bool bCaptureHttpParams;
        private bool bCaptureHttpHeaders;
        private bool bCaptureCPUTime;
        /// <summary>
        /// Unlike the other flags, this one is read from the global config rather than the config
        /// looked up by transaction name.
        /// </summary>
        bool bCaptureHttpResCodes;
        private Dictionary<string, object> httpParameters = null;
        private Dictionary<string, object> httpRequestHeaders = null;
        private Dictionary<string, object> httpResponseHeaders = null;
        private Dictionary<string, object> customParameters = null;
        private Dictionary<string, int> externalComponentMap = null;
        private Dictionary<string, int> errorMap = null;
        private int DistributedTraceCallsCount = 0;
        private int TotalMethodsCount = 0;

        /// <summary>
        /// The Unix epoch; StartTime is stored as milliseconds since this instant.
        /// </summary>
        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
        /// <summary>
        /// Filled from the metric data's trace map; GetJsonMap copies its entries into the output
        /// only when it holds at most two of them.
        /// </summary>
        private IDictionary<string, object>  traceDataMap = null;
        private string exactUrl = string.Empty;
        private string traceId = string.Empty;

        #endregion

        #region Constructor

        public TransactionDetails(string tName)
        {
            this.TransactionName = tName;
        }
        #endregion Constructor

        #region Properties

        public string TransactionName { get; private set; }

       
        #endregion Properties

        #region JSON Structured Properties

        /// <summary>
        /// These private values back the JSON keys written in GetJsonMap and are filled only by the
        /// Set* helpers.
        /// </summary>
        private long StartTime { get; set; }
        private long TraceDuration { get; set; }
        private string MethodName { get; set; }
        private string QueryString { get; set; }
        private object ErrorStrackTrace { get; set; }
        private long CPUTime { get; set; }
        private long ThreadID { get; set; }
        private string ThreadName { get; set; }
        /// <summary>
        /// Holds the trace type flags as an integer; a value of 0 keeps "trace_reason" out of the
        /// output.
        /// </summary>
        private long TraceReason { get; set; }
        private int HttpResponseCode { get; set; }

        #endregion JSON Structured Properties  

        #region Public or Internal methods

        /// <summary>
        /// The capture flags must be set before SetHttpParams and SetMIMetrics run, because both
        /// read them. The whole body sits in one try, so an exception is logged and any fields
        /// already filled keep their values.
        /// </summary>
        public void SetTransactionDetails(ITransaction transaction, IConfigurationManager configManager)
        {
            try
            {
                ITransactionMetaData transactionMetaData = transaction.TransactionMetaData;
             
                if (configManager != null)
                {
                    // Config is looked up by the raw transaction name, so settings scoped to a
                    // transaction can change what gets captured for it.
                    bCaptureHttpParams = configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName).RecordHttpParams;
                    bCaptureHttpHeaders = configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName).RecordHttpHeaders;
                    bCaptureHttpResCodes = configManager.GetCurrentConfig<IAgentConfig>().EnableHttpCodeTracking;
                    bCaptureCPUTime = configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName).CPUTimeCaptureEnabled;

                    // The ignore keys are pushed into the request before SetHttpParams asks it for
                    // parameter and header data.
                    if (transactionMetaData.HttpRequest != null)
                    {
                        transactionMetaData.HttpRequest.SetGETParamIgnoreKeys(configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName).IgnoreKeys);
                        transactionMetaData.HttpRequest.SetPOSTParamIgnoreKeys(configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName).IgnoreKeys);
                        transactionMetaData.HttpRequest.SetRequestHeaderIgnoreKeys(configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName).IgnoreHttpHeaderKeys);
                        transactionMetaData.HttpRequest.SetResponseHeaderIgnoreKeys(configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName).IgnoreHttpHeaderKeys);
                    }
                }

                if (transactionMetaData != null)
                {
                    // The output's "exact_url" comes from the original name, while "t_name" uses
                    // the name passed to the constructor.
                    exactUrl = transactionMetaData.TransactionName.OriginalTransactionName;
                    traceId = transactionMetaData.TransactionId;
                    // Example: a start time of 1970-01-01 00:00:01.500 gives 1500.
                    StartTime = (long)(transactionMetaData.StartTime - baseTime).TotalMilliseconds;
                    TraceDuration = (long)transactionMetaData.DurationInMilliSeconds;
                    SetErrorInfo(transactionMetaData);
                    SetHttpParams(transactionMetaData);

                    // The external component counts come from the transaction's component count
                    // manager and are copied rather than referenced.
                    SetExternalCompMap(transaction.ComponentCountManager.ExternalCompCountMap);
                    SetMIMetrics(transactionMetaData, transaction.TransactionMetricData, configManager);

                    // Set thread trace data
                    SetTraceData(transaction.TransactionMetricData);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}" , ex.ToString());
            }
        }
        
        private void SetTraceData(ITransactionMetricData transactionMetricData)
        {
            traceDataMap = transactionMetricData.GetTraceJsonMap();
            DistributedTraceCallsCount = transactionMetricData.DistributedTraceCallsCount;
            TotalMethodsCount = transactionMetricData.TotalMethodsCount;
        }

        /// <summary>
        /// Empties the dictionaries but keeps the instances. Scalar fields such as StartTime and
        /// ThreadID are left alone, so a later GetJsonMap still emits them.
        /// </summary>
        public void Clear()
        {
            if (httpParameters != null)
                httpParameters.Clear();
            if (httpRequestHeaders != null)
                httpRequestHeaders.Clear();
            if (httpResponseHeaders != null)
                httpResponseHeaders.Clear();
            if (customParameters != null)
                customParameters.Clear();
            if (traceDataMap != null)
                traceDataMap.Clear();
            if (externalComponentMap != null)
                externalComponentMap.Clear();
        }

        /// <summary>
        /// Nothing is appended when GetJsonMap returned null after an exception.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            object jsonMap = GetJsonMap();
            if (jsonMap != null)
            {
                jsonList.Add(jsonMap);
            }
        }

        /// <summary>
        /// Writes nothing when GetJsonString produced an empty string, either from a null map or
        /// from a serializer failure.
        /// </summary>
        public void Write(TextWriter writer)
        {
            string jsonString = GetJsonString();
            if (!string.IsNullOrEmpty(jsonString))
                writer.Write(jsonString);
        }

        /// <summary>
        /// Copies the counts, so later changes to the source map do not reach this output; a null
        /// argument leaves any earlier map in place.
        /// </summary>
        public void SetExternalCompMap(IDictionary<string, int> externalComponentMap)
        {
            if (externalComponentMap != null)
                this.externalComponentMap = new Dictionary<string, int>(externalComponentMap);
        }
        #endregion //Public or Internal methods

        #region Private methods

        private void SetErrorMap(IDictionary<string, int> errorMap)
        {
            if (errorMap != null)
                this.errorMap = new Dictionary<string, int>(errorMap);
        }

        /// <summary>
        /// Any exception while building the map is logged, and the method then returns null, which
        /// callers treat as "nothing to write".
        /// </summary>
        private object GetJsonMap()
        {
            try
            {
                var trace = new Dictionary<string, object>();
                trace["t_name"] = TransactionName;
                trace["exact_url"] = exactUrl;
                trace["s_time"] = StartTime;
                
                // External components are nested under a "success" key; see ConvertMapForJson.
                if (externalComponentMap != null && externalComponentMap.Count > 0)
                    trace["ext_components"] = ConvertMapForJson(externalComponentMap);

                // Trace data entries are written straight into the top level, so a key equal to an
                // earlier one, such as "t_name", replaces it. A map with three or more entries is
                // left out entirely.
                if (traceDataMap != null && traceDataMap.Count <= 2)
                {
                    foreach (string key in traceDataMap.Keys)
                    {
                        trace[key] = traceDataMap[key];
                    }
                }

                // These two keys are always written, even when MethodName is null because there
                // was no HTTP request.
                trace["r_time"] = TraceDuration;
                trace["http_method_name"] = MethodName;

                // The query string is emitted only alongside non-empty input params, so a query
                // string with no captured params is dropped.
                if (httpParameters != null && httpParameters.Count > 0)
                {
                    if (!string.IsNullOrEmpty(QueryString))
                        trace["http_query_str"] = QueryString;

                    trace["http_input_params"] = httpParameters;
                }

                if (httpRequestHeaders != null && httpRequestHeaders.Count > 0)
                {
                    trace["http_headers"] = httpRequestHeaders;
                }

                if (httpResponseHeaders != null && httpResponseHeaders.Count > 0)
                {
                    trace["http_resp_headers"] = httpResponseHeaders;
                }

                if (customParameters != null && customParameters.Count > 0)
                {
                    trace["custom_params"] = customParameters;
                }

                // CPU time appears only when capture is on, even though CPUTime may keep an older
                // value.
                if (bCaptureCPUTime)
                    trace["cputime"] = CPUTime;

                trace["thread_id"] = ThreadID;

                if(!string.IsNullOrEmpty(ThreadName))
                    trace["thread_name"] = ThreadName;

                if (TraceReason > 0)
                {
                    trace["trace_reason"] = TraceReason;
                }
               
                if (ErrorStrackTrace != null)
                    trace["err_st"] = ErrorStrackTrace;

                // When tracking is on, "httpcode" is written even if the request was absent and
                // the code is still 0.
                if (bCaptureHttpResCodes)
                    trace["httpcode"] = HttpResponseCode;

                if (DistributedTraceCallsCount > 0)
                    trace["dt_count"] = DistributedTraceCallsCount;

                if (TotalMethodsCount > 0)
                    trace["method_count"] = TotalMethodsCount;

                if (!string.IsNullOrEmpty(traceId))
                    trace["trace_id"] = traceId;

                return trace;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating json object in TransactionDetails: {0}" , ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Example: {"ext": 3} becomes {"success": {"ext": 3}}, and a null map gives {"success":
        /// {}}.
        /// </summary>
        private Dictionary<string, object> ConvertMapForJson(Dictionary<string, int> intMap)
        {
            var info = new Dictionary<string, object>();
            var component = new Dictionary<string, object>();

            if (intMap != null)
            {
                foreach (string key in intMap.Keys)
                {
                    component.Add(key, intMap[key]);
                }
            }

            info["success"] = component;
            return info;
        }

        /// <summary>
        /// Returns an empty string when the map is null or serialization throws; Write relies on
        /// that to skip output.
        /// </summary>
        private string GetJsonString(bool bExceptionMessage = false)
        {
            string JSONResult = string.Empty;
            object jsonMap = GetJsonMap();
            if (jsonMap != null)
            {
                try
                {
                    JSONResult = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonMap);
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception in creating json object in TransactionDetails: {0}", ex.Message);
                }
            }
            return JSONResult;
        }

        private void SetErrorInfo(ITransactionMetaData transactionMetaData)
        {
            // The "err_st" trace is fetched only for errored transactions; null keeps the key out
            // of the output.
            ErrorStrackTrace = transactionMetaData.HasError ? transactionMetaData.GetTrace("err_st") : null;
        }

        private void SetHttpParams(ITransactionMetaData transactionMetaData)
        {
            // Fresh dictionaries on each call keep repeated SetTransactionDetails calls from
            // piling up entries, and custom params are still collected when there is no request.
            httpParameters = new Dictionary<string, object>();
            httpRequestHeaders = new Dictionary<string, object>();
            httpResponseHeaders = new Dictionary<string, object>();
            customParameters = new Dictionary<string, object>();

            if (transactionMetaData != null && transactionMetaData.HttpRequest != null)
            {
                IHttpRequest request = transactionMetaData.HttpRequest;
                MethodName = request.MethodType;
                HttpResponseCode = request.HttpResponseCode;
                
                // GET and POST params go into the same dictionary, GET first. QueryString is
                // recorded only when param capture is on.
                if (bCaptureHttpParams)
                {
                    request.AddGetParamData(httpParameters);
                    QueryString = request.QueryString;
                    request.AddPostParamData(httpParameters);
                }

                if (bCaptureHttpHeaders)
                {
                    request.AddRequestHeaderData(httpRequestHeaders);
                    request.AddResponseHeaderData(httpResponseHeaders);
                }
            }

            // Each custom value is wrapped in a one-element list, so it serializes as a JSON
            // array; for example, key "a" with value "x" becomes "a": ["x"].
            if (transactionMetaData.CustomParams != null && transactionMetaData.CustomParams.Count > 0)
            {
                foreach (string key in transactionMetaData.CustomParams.Keys)
                {
                    string value = transactionMetaData.CustomParams[key];
                    List<object> valueList = new List<object>();
                    valueList.Add(value);
                    customParameters.Add(key, valueList);
                }
            }
        }

        private void SetMIMetrics(ITransactionMetaData transactionMetaData, ITransactionMetricData transactionMetricData, IConfigurationManager configManager)
        {
            // The TimeSpan is cut down to whole milliseconds. When capture is off, CPUTime keeps
            // its previous value, but GetJsonMap then leaves it out.
            if (bCaptureCPUTime) CPUTime = (long)transactionMetaData.CPUTime.TotalMilliseconds;
            ThreadID = transactionMetaData.CurrentManagedThreadId;
            ThreadName = transactionMetaData.CurrentManagedThreadName;
            // Computes the trace type flags with the same config manager and stores them as an
            // integer for "trace_reason".
            TraceReason = (int)transactionMetricData.GetTraceType(configManager);
        }
        #endregion //Private methods
    }
}
