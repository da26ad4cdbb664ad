/*
 * Holds the per-transaction state for the agent: the error flag and exception, captured stack
 * traces, custom parameters, the HTTP request adaptor, the root tracker and timing, and the
 * correlation data used for distributed tracing and path lineage. An instance is built on the
 * request thread and then filled in by setup calls. SetUpWebTransactionMetaData wraps the request,
 * SetTraceIdFromRequestHeader reads the incoming traceparent and origin headers from a System.Web
 * or WCF context, and SetRootTracker and SetTransactionName attach the tracker and name that the
 * timing getters and drop checks read later. Outbound calls take their correlation from
 * TransactionId, through SetTraceParentInRequestHeader, and from OutboundOriginFlow, which is
 * computed once from the inbound origin state and then cached. DropTransaction uses configuration,
 * the response status code, URL filters, sampling and a drop list to decide whether the
 * transaction is marked dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Metrics;
using DotNetAgent.Util;
using DotNetAgent.Util.PerfMon;
using DotNetAgent.Util.StackTraces;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using DotNetAgent.Trackers;
using System.Web;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Timer = DotNetAgent.Util.Timer;

namespace DotNetAgent.Transactions
{
    /// <summary>
    /// Fields are plain and taken without locks. Only hasError is volatile, so the rest are
    /// expected to be set and read in the order the setup calls describe, rather than raced from
    /// several threads.
    /// </summary>
    public class TransactionMetaData : ITransactionMetaData
    {
        /// <summary>
        /// Stays null until SetRootTracker runs. StartTime, EndTime and DurationInMilliSeconds
        /// dereference it directly, so they need SetRootTracker to have been called first.
        /// </summary>
        private ITracker rootTracker;
        private readonly Timer _timer;

        /// <summary>
        /// Volatile, so a flag written on one thread is seen by a reader on another thread without
        /// a lock.
        /// </summary>
        private volatile bool hasError = false;
        /// <summary>
        /// Holds two keys: "err_st" for exception traces and "stacktrace" for plain ones. The
        /// constructor creates both lists because GenerateStackTrace indexes them without checking.
        /// Dispose sets the dictionary to null, so the trace methods need to run before Dispose.
        /// </summary>
        protected Dictionary<string, List<Object>> stTraces = new Dictionary<string, List<object>>();

        /// <summary>
        /// Stays null until SetTransactionName runs. DropTransaction and the sampling check read
        /// its prefixed and raw names.
        /// </summary>
        private ITransactionName _transactionName = null;
        /// <summary>
        /// Set either by the config-driven DropTransaction overload or directly by the bool
        /// overload, whichever runs last.
        /// </summary>
        private bool isDropped = false;

        /// <summary>W3C trace id (32 hex chars). Generated or inherited from incoming traceparent.</summary>
        private string traceId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Incoming W3C parent-id (16-hex span id) from the <c>traceparent</c> header, if present.
        /// </summary>
        private string traceParentSpanId = string.Empty;

        // Path lineage state (populated from X-Evsavo-Origin)
        private bool isTrustedInboundCaller = false;
        /// <summary>
        /// Holds the flow string taken from the origin JSON. It stays empty when the header is
        /// missing or has no flow field.
        /// </summary>
        private string inboundOriginFlow = string.Empty;
        /// <summary>
        /// Read only when the origin header is present. When true, OutboundOriginFlow starts a new
        /// chain instead of extending the inbound one.
        /// </summary>
        private bool inboundOriginAsync = false;
        /// <summary>
        /// Becomes true only when a non-empty flow was parsed, not merely when the header was
        /// present.
        /// </summary>
        private bool hasInboundOrigin = false;

        /// <summary>
        /// Null means the value has not been computed yet, while an empty string means computing it
        /// failed. Either way, the OutboundOriginFlow getter fills this field at most once.
        /// </summary>
        private string outboundOriginFlow = null;
        private string transactionNameSpace = string.Empty;
        private string exactUrl = string.Empty;

        private string customTransactionName = String.Empty;

        /// <summary>
        /// Captures the identity of the constructing thread and, when enabled, the starting CPU
        /// time of that thread. The two stack-trace lists are created here.
        /// </summary>
        public TransactionMetaData(bool isWeb, Timer timer)
        {
            _timer = timer;
            IsWeb = isWeb;
            CustomParams = new Dictionary<string, string>();

            hasError = false;
            stTraces["err_st"] = new List<object>();
            stTraces["stacktrace"] = new List<object>();
            // Records the thread that creates the transaction, not the thread that later reads
            // these properties.
            CurrentManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            CurrentManagedThreadName = Thread.CurrentThread.Name;

            // CPU time is read only when the agent config enables it. Otherwise CPUTime keeps its
            // default zero TimeSpan.
            if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CPUTimeCaptureEnabled)
            {
                long threadTimerValue;
                // Linux-like systems use their own thread-time utility, and every other platform
                // uses the default one.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    threadTimerValue = ThreadTimerUtilityLinux.GetThreadTime();
                }
                else
                {
                    threadTimerValue = ThreadTimerUtility.GetThreadTime();
                }
                // The TimeSpan(long) constructor treats the value as ticks, which are
                // 100-nanosecond units. For example, 10,000,000 becomes one second.
                CPUTime = new TimeSpan(threadTimerValue);

            }
        }

        #region Getter and Setter Attributes

        public bool HasError { get { return hasError; } set { hasError = value; } }
        public bool IsDropped { get { return isDropped; } }

        public void SetError(bool hasError)
        {
            this.hasError = hasError;
        }

        /// <summary>
        /// Exception is assigned before GenerateStackTrace runs, so the trace is stored under
        /// "err_st" using the exception's own stack model. The current stack is not used here.
        /// </summary>
        public void SetException(IException exception)
        {
            this.Exception = exception;
            AgentLogger.Instance.Log.DebugFormat("exception : {0}", exception.ToString());
            // Generate the Stack trace while setting the Exception
            GenerateStackTrace();
        }

        public ITracker RootTracker { get { return rootTracker; } }

        public IException Exception { get; private set; }

        public void SetRequestBeginTime(DateTime requestBeginTime)
        {
            RequestBeginTime = requestBeginTime;
        }
        /// <summary>
        /// SetUpWebTransactionMetaData passes this value into HttpRequestAdaptor, so it should be
        /// set before that call.
        /// </summary>
        public DateTime RequestBeginTime { get; set; }

        public bool IsWeb { get; }
        private IConfigurationManager ConfigurationManager { get; }

        // ---------------------------------------------------------------
        // Path lineage getters
        // ---------------------------------------------------------------

        /// <summary>
        /// W3C trace id: generated, or taken from the 32-hex field of the incoming <c>traceparent</c> header.
        /// </summary>
        public string TransactionId
        {
            get { return traceId; }
        }

        /// <summary>
        /// W3C span id from the incoming <c>traceparent</c> header (16 hex chars), set only when trace parsing succeeds.
        /// </summary>
        public string TraceParentSpanId
        {
            get { return traceParentSpanId; }
        }

        /// <summary>
        /// True when an <c>X-Evsavo-Origin</c> header was present and parsed successfully.
        /// </summary>
        public bool HasInboundOrigin { get { return hasInboundOrigin; } }

        /// <summary>
        /// True when the inbound caller's Evsavo ID matches this agent's licence key.
        /// Same-account call chain — the outbound <c>o</c> value continues the inbound flow.
        /// </summary>
        public bool IsTrustedInboundCaller { get { return isTrustedInboundCaller; } }

        /// <summary>
        /// Inbound path (<c>o.flow</c>) only — e.g. <c>"svcB|svcA;"</c>. Empty if absent or unparseable.
        /// </summary>
        public string InboundOriginFlow { get { return inboundOriginFlow; } }

        /// <summary>
        /// Inbound async flag (<c>o.async</c>).
        /// </summary>
        public bool InboundOriginAsync { get { return inboundOriginAsync; } }

        /// <summary>
        /// Value to emit as the <c>o</c> field on every outbound call made during this transaction.
        /// <para>
        /// Mode A (same account / trusted inbound, sync): <c>inbound.flow + currentAppId + ";"</c>.<br/>
        /// Mode B (new root / inbound async / untrusted): <c>currentAppId + ";"</c>.
        /// </para>
        /// </summary>
        public string OutboundOriginFlow
        {
            get
            {
                // Computed lazily on first read and cached afterwards. Any origin data applied
                // after the first read does not change the value, so SetTraceIdFromRequestHeader
                // must run before outbound calls read this.
                if (outboundOriginFlow == null)
                {
                    try
                    {
                        string currentAppId = Agent.Instance.AppId ?? String.Empty;
                        // All three conditions must hold to continue the inbound chain. For
                        // example, an inbound flow "x;y;" from a matching caller that is not
                        // async, with AppId "z", gives "x;y;z;". If the caller flag is false or
                        // the flow is async, the result is just "z;".
                        if (hasInboundOrigin && isTrustedInboundCaller && !inboundOriginAsync)
                            outboundOriginFlow = inboundOriginFlow + currentAppId + ";";
                        else
                            outboundOriginFlow = currentAppId + ";";
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Exception building OutboundOriginFlow: {0}",
                            e.ToString());
                        // Caching the empty string means a failure is logged once and not retried
                        // on later reads.
                        outboundOriginFlow = String.Empty;
                    }
                }
                return outboundOriginFlow;
            }
        }

        public IDictionary<string, string> CustomParams { get; protected set; }
        /// <summary>
        /// Lowercases the stored URL on every read, so the result does not depend on how the URL
        /// was cased.
        /// </summary>
        public string ExactUrl { get { return exactUrl.ToLower(); } }
        public IHttpRequest HttpRequest { get; protected set; }

        #region RootTracker delegates

        /// <summary>
        /// These three delegate straight to the root tracker and throw if it has not been set.
        /// </summary>
        public DateTime StartTime { get { return rootTracker.StartTime; } }
        public DateTime EndTime { get { return rootTracker.EndTime; } }
        public long DurationInMilliSeconds { get { return rootTracker.DurationInMilliSeconds; } }
        public int CurrentManagedThreadId { get;private set; }
        public string CurrentManagedThreadName { get;private set; }
        /// <summary>
        /// Starts with the value captured in the constructor. It can be overwritten later.
        /// </summary>
        public TimeSpan CPUTime { get; set; }

        #endregion

        #endregion

        #region Custom Params

        public void ClearData()
        {
        }

        /// <summary>
        /// Clears and releases the trace lists. Custom params and the request adaptor are left
        /// untouched.
        /// </summary>
        public void Dispose()
        {
            if (stTraces != null)
            {
                stTraces.Clear();
                stTraces = null;
            }
        }

        public ITransactionName TransactionName => _transactionName;

        /// <summary>
        /// HttpRequest stays null until this runs. The form-capture methods and status-code check
        /// return early while it is null.
        /// </summary>
        public void SetUpWebTransactionMetaData(object context)
        {
            HttpRequest = new HttpRequestAdaptor(context, RequestBeginTime);
        }

        /// <summary>
        /// ASP.NET Core (context is its HttpContext): records url-encoded form fields within the payload
        /// limit as POST parameters before the app runs; the parsed form stays cached for the app.
        /// </summary>
        public async System.Threading.Tasks.Task CaptureHttpFormParamsAsync(object context)
        {
            var request = (context as Microsoft.AspNetCore.Http.HttpContext)?.Request;
            // Returns without reading the body when the context is not an ASP.NET Core
            // HttpContext, when no adaptor exists, or when parameter recording is off for this
            // URL.
            if (request == null || HttpRequest == null || !RecordHttpParams()) return;
            // Accepts only url-encoded bodies with a known length from 1 byte to 1,048,576 bytes.
            // A missing ContentLength is null and fails the comparison, so chunked bodies are
            // skipped.
            if (request.ContentLength > 0 && request.ContentLength <= 1024 * 1024
                && (request.ContentType ?? string.Empty).IndexOf("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0)
                SetPostParams(await request.ReadFormAsync());
        }

        /// <summary>
        /// ASP.NET Core: records the fields of a multipart form only when the app has already parsed
        /// it, so the body is never read twice.
        /// </summary>
        public void CaptureMultipartFormFieldsIfParsed(object context)
        {
            // The form feature's Form is non-null only after something has parsed the body, so
            // this never starts a read itself.
            var form = (context as Microsoft.AspNetCore.Http.HttpContext)?.Features.Get<Microsoft.AspNetCore.Http.Features.IFormFeature>()?.Form;
            if (form != null && HttpRequest != null && RecordHttpParams()) SetPostParams(form);
        }

        private bool RecordHttpParams()
        {
            // Config is looked up per URL key: the request URL with leading slashes trimmed and
            // lowercased. For example, "/Shop/Cart" becomes "shop/cart". The result is cast to
            // IHttpConfig to read RecordHttpParams.
            return ((IHttpConfig)Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>(HttpRequest.RequestUrl.TrimStart('/').ToLower())).RecordHttpParams;
        }

        private void SetPostParams(Microsoft.AspNetCore.Http.IFormCollection form)
        {
            // Drops entries with empty keys and stores the rest case-insensitively. Multi-valued
            // fields are flattened by StringValues.ToString, so "a=1&a=2" is stored as "a" →
            // "1,2".
            HttpRequest.SetPostParam(new System.Collections.Concurrent.ConcurrentDictionary<string, string>(
                form.Where(f => !string.IsNullOrEmpty(f.Key)).ToDictionary(f => f.Key, f => f.Value.ToString(), StringComparer.OrdinalIgnoreCase)));
        }
        #endregion

        public void SetTransactionName(ITransactionName transactionName)
        {
            _transactionName = transactionName;
        }

        #region Timer Operations

        /// <summary>
        /// Stops the timer passed into the constructor.
        /// </summary>
        public void StopTimer()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Returns at most the first 30 entries of the list for the key. A list of 45 entries gives
        /// entries 0–29, and a list of 12 gives all 12. An unknown key returns null after a debug
        /// log.
        /// </summary>
        public Object GetTrace(string key)
        {
            List<object> st = null;
            if (stTraces.TryGetValue(key, out st))
            {
                int maxCount = 30;
                maxCount = Math.Min(stTraces[key].Count, maxCount);
                // GetRange returns a new list, so callers do not hold the stored list itself.
                return st.GetRange(0, maxCount);
            }
            AgentLogger.Instance.Log.DebugFormat("Trace for {0} is null", key);
            return st;
        }

        public void GenerateStackTrace()
        {
            // With no exception, a fresh StackTraceModel(30) of the current stack is stored under
            // "stacktrace". With an exception, the exception's own model is stored under "err_st".
            IStackTrace agentStackTrace = Exception == null ? new StackTraceModel(30) : Exception.StackTraceModel;
            string key = Exception != null ? "err_st" : "stacktrace";
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Generating stack trace for : {0}", key);
            // Clearing first means repeated calls replace the stored trace rather than appending
            // to it.
            stTraces[key].Clear();
            if (agentStackTrace != null)
                stTraces[key].AddRange(agentStackTrace.GetJsonMap());
        }
        #endregion

        /// <summary>
        /// Ignores empty keys, empty values and keys already present, so the first value for a key
        /// wins.
        /// </summary>
        public void AddCustomParam(string parameterKey, string parameterValue)
        {
            // The check is strictly greater than 50, so a new key is still accepted while 50 are
            // stored, and growth stops once 51 are stored.
            if (CustomParams.Count > 50) // if already 50 items added restrict to add anymore
                return;
            if (!String.IsNullOrEmpty(parameterKey) && !String.IsNullOrEmpty(parameterValue) && !CustomParams.ContainsKey(parameterKey))
                CustomParams.Add(parameterKey, parameterValue);
        }

        #region IDisposable Support

        public void SetRootTracker(ITracker rootTracker)
        {
            this.rootTracker = rootTracker;
        }
        /// <summary>
        /// Returns true when the response status code appears in the ignore list. A missing request
        /// or any error yields false, and errors are logged.
        /// </summary>
        private bool SkipBasedOnStatusCode(IConfigurationManager configManager)
        {
            bool result = false;

            try
            {
                if (HttpRequest == null)
                    return result;

                // The code is compared as text. For example, a 404 response matches only if the
                // config list contains "404".
                result = configManager.GetCurrentConfig<IAgentConfig>().IgnoreHttpStatusCodes.Contains(HttpRequest.HttpResponseCode.ToString());
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception: {0}", ex.ToString());
            }

            return result;
        }
        /// <summary>
        /// Takes the URL's extension without the dot, lowercased, and reports a skip when that
        /// extension is not in IncludeNetCoreExtensions. This applies only when the extension
        /// setting is enabled.
        /// </summary>
        private bool SkipIfExtensionPresentInURL(IConfigurationManager configManager)
        {
            bool result = false;
            try
            {
                if (HttpRequest == null)
                    return false;

                if (configManager.GetCurrentConfig<IAgentConfig>().SkipTransactionWithExtensionEnabled)
                {
                    string url = HttpRequest.RequestUrl;

                    // For example, "/app/site.CSS" gives "css". A URL with no extension gives an
                    // empty string and is never skipped.
                    string extension = Path.GetExtension(url)?.TrimStart('.').ToLowerInvariant();
                    string[] validList = configManager.GetCurrentConfig<IAgentConfig>().IncludeNetCoreExtensions;

                    if (!string.IsNullOrEmpty(extension))
                    {
                        result = !validList.Contains(extension); // if not in validList we should should skip transaction. 
                    }
                }
                    
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception: {0}", ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// Keeps only every SF-th transaction of a sequence, using the running count on that
        /// sequence's apdex metric. If the sequence has no metric or no apdex data yet, nothing is
        /// dropped.
        /// </summary>
        private bool SkipUrlBasedOnSamplingFactor(string seqName, IConfigurationManager configManager)
        {
            IMetric apdexMetric = MetricsController.ActiveMetricManager.FindMetric(seqName);
            if (apdexMetric != null)
            {
                var metricData = apdexMetric.MetricData as ICompositeMetricData;
                IResponseTimeMetricData received_apdex_metrics = metricData.ApdexMetricData;
                if (received_apdex_metrics != null)
                {
                    // Web transactions use the agent's request interval. Background transactions
                    // use the interval from the background-transaction config for the same raw
                    // name.
                    int SF = configManager.GetCurrentConfig<IAgentConfig>(TransactionName.RawTransactionName).TransactionTrackingRequestInterval;
                    if(!IsWeb)
                        SF = configManager.GetCurrentConfig<IBackgroundTransactionConfig>(TransactionName.RawTransactionName).TrackingRequestInterval;

                    // Zero is treated as 1, so the modulo never divides by zero and every
                    // transaction is kept.
                    if (SF == 0)
                        SF = 1;

                    int count = received_apdex_metrics.ActualCount;
                    // For example, with SF 5, an ActualCount of 12 leaves remainder 2 and the
                    // transaction is dropped. An ActualCount of 10 leaves remainder 0 and the
                    // transaction is kept.
                    if (count % SF != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Runs the checks only in ExporterService mode and stops at the first match: status code,
        /// then URL filter, then sampling, then the sequence drop list. In every other mode the
        /// transaction is never marked dropped here.
        /// </summary>
        public void DropTransaction(IConfigurationManager configManager)
        {
            string dropReason = String.Empty;
            if (configManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService)
            {
                string prefixedName = TransactionName.PrefixedTransactionName;
                string rawName = TransactionName.RawTransactionName;
                if (SkipBasedOnStatusCode(configManager))
                {
                    dropReason = "Ignore status code.";
                }
                else if (UrlFilter.SkipUrl(prefixedName))
                {
                    dropReason = "Extension filter.";
                }
                else if (SkipUrlBasedOnSamplingFactor(prefixedName, configManager))
                {
                    dropReason = "Sampling factor.";
                }
                else if (UrlUtility.IsSequenceDrop(rawName, configManager.GetCurrentConfig<ISequenceDropperConfig>().SequenceDropList))
                {
                    dropReason = "Skip transaction. Sequence dropped for " + rawName;
                }
            }
            // Any non-empty reason marks the transaction dropped and increments the
            // sequence-dropped performance counter once.
            if (!String.IsNullOrEmpty(dropReason))
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Drop reason: " + dropReason);
                isDropped = true;
                PerfMonUtil.IncrementCounter("2-Sequence Dropped");
            }
        }
        #endregion

        /// <summary>
        /// Sets the flag directly, so passing false can undo an earlier drop.
        /// </summary>
        public void DropTransaction(bool canDrop)
        {
            this.isDropped = canDrop;
        }

        /// <summary>
        /// Construct traceparent header
        /// </summary>
        /// <param name="traceId">32-hex</param>
        /// <param name="spanId">16-hex</param>
        /// <returns></returns>
        [SecuritySafeCritical]
        public static string ConstructTraceParent(string traceId, string spanId)
        {
            // Returns null instead of throwing when either id is missing or has the wrong length.
            // Only lengths are checked here.
            if (string.IsNullOrEmpty(traceId) || string.IsNullOrEmpty(spanId))
            {
                AgentLogger.Instance.Log.Warn("Invalid traceId or spanId.");
                return null;
            }
            else if (traceId.Length != 32 || spanId.Length != 16)
            {
                AgentLogger.Instance.Log.Warn("TraceId must be 32 hex chars, spanId must be 16 hex chars.");
                return null;
            }

            // Builds the W3C format of version-traceid-spanid-flags, using version 00 and flags
            // 01, which marks the trace as sampled.
            return $"00-{traceId}-{spanId}-01";
        }


        /// <summary>
        /// Writes a traceparent carrying this transaction's trace id and the given span id onto an
        /// outbound HttpWebRequest or HttpRequestMessage. Other request types are left untouched,
        /// and errors are only logged.
        /// </summary>
        [SecuritySafeCritical]
        public void SetTraceParentInRequestHeader(string spanId, object request)
        {
            try
            {
                if (request == null)
                    return;

                // Construct header with the transaction's TraceId and the given SpanId
                string header = ConstructTraceParent(TransactionId, spanId);
                // A null header means ConstructTraceParent rejected the ids, so nothing is added.
                if (header == null) return; // Invalid header, skip

                if (request is HttpWebRequest httpWebRequest)
                {
                    httpWebRequest.Headers.Add("traceparent", header);
                    AgentLogger.Instance.Log.Debug("DT header added to HttpWebRequest.");
                }
                else if (request is HttpRequestMessage httpReq)
                {
                    httpReq.Headers.Add("traceparent", header);
                    AgentLogger.Instance.Log.Debug("DT header added to HttpRequestMessage.");
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in SetTraceParentInRequestHeader: {0}", ex);
            }
        }

        /// <summary>
        /// Reads incoming correlation headers from whichever context type is passed. Trace ids
        /// change only when distributed tracing is on, and origin lineage is parsed only when path
        /// analysis is on. The first matching context type is handled and then the method returns.
        /// </summary>
        public void SetTraceIdFromRequestHeader(object context)
        {
            bool distributedTracingEnabled = Agent.Instance.ConfigManager
                .GetCurrentConfig<IAgentConfig>().DistributedTracingEnabled;

            // Path analysis activation still needs to read incoming origin headers even when
            // distributed tracing is disabled. In that case we DO NOT mutate transaction correlation ids.
            bool pathAnalysisEnabled = false;
            try
            {
                pathAnalysisEnabled = Agent.Instance.ConfigManager
                    .GetCurrentConfig<IAgentConfig>().PathAnalysisEnabled;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception reading PathAnalysisEnabled: {0}", ex.ToString());
            }

            // Nothing to do unless at least one activation feature is on.
            if (!distributedTracingEnabled && !pathAnalysisEnabled)
                return;

            // System.Web HttpContext is handled first and outside the try block. The WCF context
            // types are tried only when this cast fails.
            HttpContext httpContext = context as HttpContext;
            if (httpContext != null && httpContext.Request != null)
            {
                if (distributedTracingEnabled)
                {
                    string traceParent = GetTraceParentFromHeader(httpContext.Request);
                    ApplyTraceParent(traceParent);
                }
                if (pathAnalysisEnabled)
                {
                    ParseAndCacheOrigin(httpContext.Request);
                }
                return;
            }

            // WCF contexts are tried in order: the passed OperationContext, then a RequestContext,
            // then OperationContext.Current when the argument matched neither.
            try
            {
                OperationContext opCtx = context as OperationContext;
                if (opCtx != null)
                {
                    if (distributedTracingEnabled)
                    {
                        string traceParent = GetTraceParentFromHeader(opCtx);
                        ApplyTraceParent(traceParent);
                    }
                    if (pathAnalysisEnabled)
                    {
                        ParseAndCacheOrigin(opCtx);
                    }
                    return;
                }

                RequestContext reqContext = context as RequestContext;
                if (reqContext != null)
                {
                    if (distributedTracingEnabled)
                    {
                        string traceParent = GetTraceParentFromHeader(reqContext);
                        ApplyTraceParent(traceParent);
                    }
                    if (pathAnalysisEnabled)
                    {
                        ParseAndCacheOrigin(reqContext);
                    }
                    return;
                }
                 
                // Fallback: the current operation context may still carry the headers.
                if (OperationContext.Current != null)
                {
                    if (distributedTracingEnabled)
                    {
                        string traceParent = GetTraceParentFromHeader(OperationContext.Current);
                        ApplyTraceParent(traceParent);
                    }
                    if (pathAnalysisEnabled)
                    {
                        ParseAndCacheOrigin(OperationContext.Current);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error while extracting traceparent from WCF context: {0}", ex);
            }
        }

        /// <summary>
        /// Splits a header such as "00-&lt;32 chars&gt;-&lt;16 chars&gt;-01" on '-' and replaces
        /// the generated trace id with part 1 and the parent span id with part 2. A value without
        /// exactly four parts is ignored.
        /// </summary>
        private void ApplyTraceParent(string traceParent)
        {
            if (string.IsNullOrEmpty(traceParent))
                return;
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Traceparent from header: {0}", traceParent);
                string[] traceParentVal = traceParent.Split('-');

                if (traceParentVal.Length == 4)
                {
                    string traceIdPart = traceParentVal[1];
                    string spanPart = traceParentVal[2];

                    // Each part replaces the current value only when it is non-empty, so
                    // "00--abc-01" keeps the generated trace id.
                    if (!string.IsNullOrEmpty(traceIdPart))
                        this.traceId = traceIdPart;

                    if (!string.IsNullOrEmpty(spanPart))
                        this.traceParentSpanId = spanPart;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error parsing traceparent header: {0}", e);
            }
        }

        [SecuritySafeCritical]
        private string GetTraceParentFromHeader(HttpRequest httpRequest)
        {
            string traceParent = null;
            try
            {
                if(httpRequest != null)
                {
                    // NameValueCollection returns null for a missing header, and ApplyTraceParent
                    // then returns without changes.
                    traceParent = httpRequest.Headers["traceparent"];
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return traceParent;
        }

        /// <summary>
        /// Looks first in the incoming message properties for the HTTP request property. If that
        /// property is not found there, it falls back to the RequestContext's message. Both missing
        /// gives null.
        /// </summary>
        private string GetTraceParentFromHeader(OperationContext opContext)
        {
            try
            {
                if (opContext == null)
                    return null;

                MessageProperties messageProperties = opContext.IncomingMessageProperties;

                if (messageProperties != null && messageProperties.ContainsKey(HttpRequestMessageProperty.Name))
                {
                    HttpRequestMessageProperty requestMessageProperty = messageProperties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                    if (requestMessageProperty != null)
                    {
                        return requestMessageProperty.Headers["traceparent"];
                    }
                }

                // Fallback: check RequestContext message properties
                Message message = (opContext.RequestContext?.RequestMessage);
                if (message != null && message.Properties.ContainsKey(HttpRequestMessageProperty.Name))
                {
                    HttpRequestMessageProperty requestMessageProperty = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                    if (requestMessageProperty != null)
                        return requestMessageProperty.Headers["traceparent"];
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error reading traceparent from OperationContext: {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Reads traceparent only from the HTTP request property of the request message. A missing
        /// context, message or property gives null.
        /// </summary>
        private string GetTraceParentFromHeader(RequestContext reqContext)
        {
            try
            {
                if (reqContext == null)
                    return null;

                Message message = reqContext.RequestMessage;
                if (message == null)
                    return null;

                if (message.Properties != null && message.Properties.ContainsKey(HttpRequestMessageProperty.Name))
                {
                    HttpRequestMessageProperty requestMessageProperty = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                    if (requestMessageProperty != null)
                    {
                        return requestMessageProperty.Headers["traceparent"];
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error reading traceparent from RequestContext: {0}", ex);
            }

            return null;
        }

        /// <summary>
        /// Applies parsed inbound origin data ({@code inboundEvsavoId} + {@code originHeaderValue} JSON)
        /// to local state.
        /// </summary>
        private void ApplyOrigin(string inboundEvsavoId, string originHeaderValue)
        {
            try
            {
                // The caller flag is compared only when an id header was sent, using an exact
                // ordinal match against the cropped license key from the collector config. Without
                // the header, the flag keeps its previous value.
                if (!String.IsNullOrEmpty(inboundEvsavoId))
                {
                    string currentKey = Agent.Instance.ConfigManager
                        .GetCurrentConfig<IAgentConfig>().CollectorInfo.CroppedLicenseKey;
                    isTrustedInboundCaller = String.Equals(inboundEvsavoId, currentKey, StringComparison.Ordinal);
                }

                if (!String.IsNullOrEmpty(originHeaderValue))
                {
                    // Parse {"flow":"...","async":true}
                    Hashtable json = JSONAdaptor.JSONFormatter.Instance.ToObject(originHeaderValue) as Hashtable;
                    // Only a JSON object that parses into a Hashtable is used. Other shapes leave
                    // the inbound flow and async values unchanged.
                    if (json != null)
                    {
                        if (json.ContainsKey("flow"))
                            inboundOriginFlow = Convert.ToString(json["flow"]);
                        if (json.ContainsKey("async"))
                            inboundOriginAsync = Convert.ToBoolean(json["async"]);
                        // A header that parses but has no flow field, or an empty one, leaves
                        // hasInboundOrigin false, so OutboundOriginFlow starts a new chain.
                        hasInboundOrigin = !String.IsNullOrEmpty(inboundOriginFlow);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error parsing X-Evsavo-Origin header: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Passes both headers from a System.Web request to ApplyOrigin. Missing headers arrive as
        /// null and are ignored there.
        /// </summary>
        [SecuritySafeCritical]
        private void ParseAndCacheOrigin(HttpRequest httpRequest)
        {
            try
            {
                if (httpRequest == null) return;
                string inboundKey = httpRequest.Headers["X-EVSAVO-ID"];
                string originValue = httpRequest.Headers["X-Evsavo-Origin"];
                ApplyOrigin(inboundKey, originValue);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        private void ParseAndCacheOrigin(OperationContext opContext)
        {
            try
            {
                if (opContext == null) return;
                HttpRequestMessageProperty requestMessageProperty = null;
                MessageProperties messageProperties = opContext.IncomingMessageProperties;
                if (messageProperties != null && messageProperties.ContainsKey(HttpRequestMessageProperty.Name))
                {
                    requestMessageProperty = messageProperties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                }
                // Uses the same fallback order as GetTraceParentFromHeader(OperationContext):
                // incoming properties first, then the RequestContext message.
                if (requestMessageProperty == null)
                {
                    Message message = (opContext.RequestContext?.RequestMessage);
                    if (message != null && message.Properties.ContainsKey(HttpRequestMessageProperty.Name))
                        requestMessageProperty = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                }
                if (requestMessageProperty != null)
                {
                    ApplyOrigin(requestMessageProperty.Headers["X-EVSAVO-ID"],
                        requestMessageProperty.Headers["X-Evsavo-Origin"]);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error reading X-Evsavo-Origin from OperationContext: {0}", ex);
            }
        }

        /// <summary>
        /// Reads both origin headers from the request message's HTTP property. It returns quietly
        /// when the context, the message or its properties are missing.
        /// </summary>
        private void ParseAndCacheOrigin(RequestContext reqContext)
        {
            try
            {
                if (reqContext == null) return;
                Message message = reqContext.RequestMessage;
                if (message == null || message.Properties == null) return;
                if (message.Properties.ContainsKey(HttpRequestMessageProperty.Name))
                {
                    HttpRequestMessageProperty requestMessageProperty =
                        message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                    if (requestMessageProperty != null)
                    {
                        ApplyOrigin(requestMessageProperty.Headers["X-EVSAVO-ID"],
                            requestMessageProperty.Headers["X-Evsavo-Origin"]);
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error reading X-Evsavo-Origin from RequestContext: {0}", ex);
            }
        }
    }
}
