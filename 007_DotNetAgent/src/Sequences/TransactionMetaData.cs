/*
 * Holds the state gathered for one transaction while a request or background job runs: web flag,
 * timer, creating thread identity, starting thread CPU time, browser metadata, custom parameters,
 * error flag, exception and captured stack traces. Timing values come from the root tracker, so
 * SetRootTracker must run before StartTime, EndTime or DurationInMilliSeconds are read.
 * SetException stores the exception and then regenerates the stack trace, which goes under
 * "err_st". Without an exception, GenerateStackTrace fills "stacktrace". TransactionId prefers the
 * browser RUM trace id over a generated one.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.RealUserMonitoring;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.RealUserMonitoring;
using DotNetAgent.Trackers;
using DotNetAgent.Util;
using DotNetAgent.Util.StackTraces;
using System;
using System.Collections.Generic;
using System.Threading;
using Timer = DotNetAgent.Util.Timer;

namespace DotNetAgent.Sequences
{
    public class TransactionMetaData : ITransactionMetaData
    {
        private ITracker rootTracker;
        private readonly Timer _timer;
        /// <summary>
        /// Volatile, so a flag set on one thread is seen by readers on another; HasError and
        /// SetError both write this same field.
        /// </summary>
        private volatile bool hasError = false;
        /// <summary>
        /// Holds the two trace lists, keyed "err_st" for exception traces and "stacktrace" for
        /// plain captures. The constructor creates both, so GenerateStackTrace can index them
        /// directly without a lookup check.
        /// </summary>
        protected Dictionary<string, List<object>> stTraces = new Dictionary<string, List<object>>();
        private ITransactionName _transactionName = null;
        private string transactionNameSpace = string.Empty;
        private string exactUrl = string.Empty;
        private string customTransactionName = string.Empty;

        public TransactionMetaData(bool isWeb, Timer timer)
        {
            _timer = timer;
            IsWeb = isWeb;
            BrowserMetaData = new BrowserMetaData();
            CustomParams = new Dictionary<string, string>();
            hasError = false;
            stTraces["err_st"] = new List<object>();
            stTraces["stacktrace"] = new List<object>();
            // Records the thread that created the metadata, which need not be the thread that
            // later reads it.
            CurrentManagedThreadId = Thread.CurrentThread.ManagedThreadId;
            CurrentManagedThreadName = Thread.CurrentThread.Name;            
            // CPUTime is seeded only when capture is enabled. The utility's value goes into the
            // TimeSpan(long) constructor, which reads it as 100-nanosecond ticks.
            if (DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CPUTimeCaptureEnabled)
            {
                CPUTime = new TimeSpan(ThreadTimerUtility.GetThreadTime());
            }
        }

        public bool HasError
        {
            get { return hasError; }
            set
            {
                hasError = value;                
            }
        }

        public void SetError(bool hasError)
        {
            this.hasError = hasError;
        }

        /// <summary>
        /// Exception is assigned first, so GenerateStackTrace picks the exception's own model and
        /// the "err_st" key. The argument must be non-null because ToString is called on it for the
        /// log.
        /// </summary>
        public void SetException(IException exception)
        {
            this.Exception = exception;
            AgentLogger.Instance.Log.DebugFormat("exception : {0}", exception.ToString());            
            GenerateStackTrace();
        }

        public ITracker RootTracker
        {
            get { return rootTracker; }
        }
        public IException Exception { get; private set; }

        public void SetRequestBeginTime(DateTime requestBeginTime)
        {
            this.RequestBeginTime = requestBeginTime;
        }

        public DateTime RequestBeginTime { set; get; }

        public bool IsWeb { get; }

        private IConfigurationManager ConfigurationManager { get; }

        /// <summary>
        /// Each read without a RUM trace id returns a new random 32-hex-digit GUID ("N" format, no
        /// hyphens), so two reads give different ids.
        /// </summary>
        public string TransactionId
        {
            get
            {
                if (!string.IsNullOrEmpty(BrowserMetaData.RUMTraceId))
                    return BrowserMetaData.RUMTraceId;
                return Guid.NewGuid().ToString("N");
            }
        }

        public IDictionary<string, string> CustomParams { get; protected set; }

        public string ExactUrl
        {
            get
            {
                return exactUrl.ToLower();
            }
        }

        public IHttpRequest HttpRequest { get; protected set; }

        public IBrowserMetaData BrowserMetaData { get; private set; }

        /// <summary>
        /// Requires SetRootTracker to have run; with no root tracker, reading this throws.
        /// </summary>
        public DateTime StartTime
        {
            get { return rootTracker.StartTime; }
        }

        public DateTime EndTime
        {
            get { return rootTracker.EndTime; }
        }

        public long DurationInMilliSeconds
        {
            get { return rootTracker.DurationInMilliSeconds; }
        }

        public int CurrentManagedThreadId { get; private set; }

        public string CurrentManagedThreadName { get; private set; }

        public TimeSpan CPUTime { set; get; }

        public void ClearData()
        {
        }

        public ITransactionName TransactionName
        {
            get
            {
                return _transactionName;
            }
        }

        /// <summary>
        /// Pulls RUM data first, then synthetic key data, from the same context object;
        /// GetTraceType later checks the synthetic value.
        /// </summary>
        public void CollectBrowserMetaData(object context)
        {
            BrowserMetaData.CollectRUMData(context);
            BrowserMetaData.CollectSyntheticKeyData(context);
        }

        /// <summary>
        /// The adaptor receives RequestBeginTime, so SetRequestBeginTime must run first; otherwise
        /// it gets default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public void SetUpWebTransactionMetaData(object context)
        {
            HttpRequest = new HttpRequestAdaptor(context, RequestBeginTime);
        }

        public void SetTransactionName(ITransactionName transactionName)
        {
            _transactionName = transactionName;
        }

        public void StopTimer()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Returns at most the first 30 entries as a new list, since GetRange copies. For example,
        /// 45 stored entries yield 30 and 12 yield 12. An unknown key is logged and returns null.
        /// </summary>
        public object GetTrace(string key)
        {
            List<object> stackTrace = null;
            if (stTraces.TryGetValue(key, out stackTrace))
            {
                int maxStackTraceFrames = 30;
                maxStackTraceFrames = Math.Min(stTraces[key].Count, maxStackTraceFrames);
                return stackTrace.GetRange(0, maxStackTraceFrames);
            }
            AgentLogger.Instance.Log.DebugFormat("Trace for {0} is null", key);
            return stackTrace;
        }

        /// <summary>
        /// An existing exception supplies its own stack model and selects the "err_st" list;
        /// otherwise a new StackTraceModel(30) goes under "stacktrace". The target list is cleared
        /// first, so repeated calls replace it rather than append. A null model leaves the list
        /// empty.
        /// </summary>
        public void GenerateStackTrace()
        {
            IStackTrace stackTrace = Exception == null ? new StackTraceModel(30) : Exception.StackTraceModel;

            string stackTraceKey = Exception != null ? "err_st" : "stacktrace";

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("Generating stack trace for : {0}", stackTraceKey);

            stTraces[stackTraceKey].Clear();
            if (stackTrace != null)
                stTraces[stackTraceKey].AddRange(stackTrace.GetJsonMap());
        }

        /// <summary>
        /// The guard is "more than 50", so at Count 50 one more add is still accepted and adding
        /// stops only after a 51st entry. Empty keys or values are skipped, and a repeated key
        /// keeps its first value.
        /// </summary>
        public void AddCustomParam(string parameterKey, string parameterValue)
        {
            if (CustomParams.Count > 50)
                return;
            if (!string.IsNullOrEmpty(parameterKey) && !string.IsNullOrEmpty(parameterValue) && !CustomParams.ContainsKey(parameterKey))
                this.CustomParams.Add(parameterKey, parameterValue);
        }

        public void SetRootTracker(ITracker rootTracker)
        {
            this.rootTracker = rootTracker;
        }
    }
}
