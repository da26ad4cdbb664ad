/*
 * Aggregates one transaction's metrics and call trace from its tree of trackers.
 * TrackCompositeMetricData builds the composite metric (apdex for web, background otherwise),
 * records the HTTP status, then walks the tracker tree and hands this object to every tracker
 * before recording the error and CPU time. GenerateTraceMetricData separately builds a
 * SequenceTrackItem tree filtered by the configured minimum duration and wrapped in a summary
 * item. While doing so it fills traceDataMap and the method and distributed-trace counters.
 * GetTraceType turns config thresholds and the component counts into a set of stack trace flags.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Metrics.MetricData;
using DotNetAgent.Util.PerfMon;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.BasicTypes.Metrics;

namespace DotNetAgent.Transactions
{
    public class TransactionMetricData : ITransactionMetricData
    {
        /// <summary>
        /// Source of the root tracker, web flag, name, durations, CPU time and error flag read by
        /// nearly every member.
        /// </summary>
        ITransactionMetaData transactionMetaData = null;

        /// <summary>
        /// Holds the captured and uncaptured tracker counts read by GetTraceType and the summaries
        /// used in the trace; AddChildItem records external components into it.
        /// </summary>
        IComponentCountManager componentCountManager = null;
        public TransactionMetricData(ITransactionMetaData transactionMetaData, IComponentCountManager componentCountManager)
        {
            this.transactionMetaData = transactionMetaData;
            this.componentCountManager = componentCountManager;
            // Concurrency level 1 with initial capacities 500/250/250. Only ClearData touches
            // these maps here; they are public so code holding this object, such as the trackers
            // in TrackAllMetric, can fill them.
            MetricDataDBMapIndividual = new ConcurrentDictionary<string, IMetricData>(1, 500);
            MetricDataDBOperationGlobalMap = new ConcurrentDictionary<string, IMetricData>(1, 250);
            MetricDataDBAllMapGlobal = new ConcurrentDictionary<string, IMetricData>(1, 250);
            MetricDataErrorList = new List<IErrorInfo>(250);
            DistributedTraceCallsCount = 0;
            TotalMethodsCount = 0;
        }
        public IComponentCountManager ComponentCountManager
        {
            get
            {
                return componentCountManager;
            }
        }

        public bool HasError
        {
            get
            {
                return transactionMetaData.HasError;
            }
        }

        public ConcurrentDictionary<string, IMetricData> MetricDataDBMapIndividual
        {
            get;
        }
        public ConcurrentDictionary<string, IMetricData> MetricDataDBOperationGlobalMap
        {
            get;
        }
        public ConcurrentDictionary<string, IMetricData> MetricDataDBAllMapGlobal
        {
            get;
        }

        public List<IErrorInfo> MetricDataErrorList
        {
            get;
        }

        /// <summary>
        /// Null until CreateMetricData runs inside TrackCompositeMetricData, and still null if that
        /// creation throws, which is why TrackResponseStatus checks it.
        /// </summary>
        public IMetricData MetricData
        {
            get;
            private set;
        }

        /// <summary>
        /// Falls back to 0 when there is no root tracker instead of throwing.
        /// </summary>
        public long TotalDurationInMilliSeconds
        {
            get
            {
                if (transactionMetaData.RootTracker == null)
                    return 0;
                return transactionMetaData.RootTracker.DurationInMilliSeconds;
            }
        }

        public int DistributedTraceCallsCount
        {
            get;
            private set;
        }
        /// <summary>
        /// Returns the value before the increment: with a count of 3 it returns 3 and the count
        /// becomes 4.
        /// </summary>
        public int IncrementDistributedTraceCallCount()
        {
            return DistributedTraceCallsCount++;
        }

        /// <summary>
        /// Incremented once for the root and once per tracker AddChildItem visits, even when no
        /// item is emitted for it; descendants of a tracker that fails the duration filter are
        /// never visited and so are not counted.
        /// </summary>
        public int TotalMethodsCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Picks an apdex metric using the configured ApdexT for web transactions or a background
        /// metric otherwise, bumps the matching perf counter, then wraps it in a composite keyed by
        /// the same type string. Exceptions are only logged at debug level, leaving MetricData
        /// unchanged.
        /// </summary>
        private void CreateMetricData()
        {
            try
            {
                string apdexType = "apdex";
                IMetricData rootDurationMetric = null;
                if (transactionMetaData.IsWeb)
                {
                    IConfigurationManager configManager = Agent.Instance.ConfigManager;
                    IAgentConfig config = configManager.GetCurrentConfig<IAgentConfig>();
                    rootDurationMetric = MetricDataFactory.Instance.CreateApdexMetricData(apdexType, config.ApdexT);
                    PerfMonUtil.IncrementCounter("5-Total Web Transactions");
                }
                else
                {
                    apdexType = "bckgrnd";
                    rootDurationMetric = MetricDataFactory.Instance.CreateBackgroundMetricData(apdexType);
                    PerfMonUtil.IncrementCounter("6-Total Bg Transactions");
                }
                MetricData = MetricDataFactory.Instance.CreateCompositeMetricData(apdexType, rootDurationMetric as IApdexMetricData);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.DebugFormat("Ex: {0}", e.ToString());
            }
        }


        /// <summary>
        /// Records only non-200 codes: it returns early when tracking is disabled, and when there
        /// is no HTTP request the code stays at the 200 default and is skipped. For example a 404
        /// is recorded, while a request answered with 200 records nothing.
        /// </summary>
        public void TrackResponseStatus(IAgentConfig config)
        {
            try
            {
                int httpResponseCode = DEFAULT_HTTP_RESPONSE_CODE;
                if (!config.EnableHttpCodeTracking)
                    return;
                if (transactionMetaData.HttpRequest != null)
                    httpResponseCode = transactionMetaData.HttpRequest.HttpResponseCode;
                if (httpResponseCode == DEFAULT_HTTP_RESPONSE_CODE)
                    return;

                if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Http response code : {0}", httpResponseCode);

                // The as cast gives null for a MetricData that is not an ICompositeMetricData, and
                // MetricData itself is null if CreateMetricData failed.
                if (MetricData != null)
                    (MetricData as ICompositeMetricData).RecordHttpResponseData(httpResponseCode);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in TrackResponseStatus. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
            }
        }
        const int DEFAULT_HTTP_RESPONSE_CODE = 200;
        /// <summary>
        /// Returns None when there is no config manager, when either config is missing, or when
        /// both the agent stack trace and background tracing are off. Otherwise each test below ORs
        /// in one flag, so several can be set at once.
        /// </summary>
        public StackTraceTypes GetTraceType(IConfigurationManager configManager)
        {
            StackTraceTypes stType = StackTraceTypes.None;
            if (configManager == null)
                return stType;

            // Both configs are looked up by the raw transaction name, the same key
            // TrackCompositeMetricData uses.
            IAgentConfig config = configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName);
            IBackgroundTransactionConfig bgConfig = configManager.GetCurrentConfig<IBackgroundTransactionConfig>(transactionMetaData.TransactionName.RawTransactionName);
            if (config == null || bgConfig == null)
                return stType;

            if (!config.IsSTEnabled && !bgConfig.IsTraceEnabled)
                return stType;

            if (config != null && bgConfig != null)
            {
                // Duration must strictly exceed a threshold: a background transaction over
                // TraceThreshold, or any transaction over STT. With STT 2000, a 2500 ms web
                // request sets RTThreshold but a 2000 ms one does not.
                if ((!transactionMetaData.IsWeb && transactionMetaData.DurationInMilliSeconds > bgConfig.TraceThreshold) || (transactionMetaData.DurationInMilliSeconds > config.STT))
                    stType |= StackTraceTypes.RTThreshold;
            }

            // Any exception counted among the captured trackers marks the trace as containing a
            // handled exception.
            if (componentCountManager.CapturedTrackerCountInfo.ErrorCountInfo.ExceptionCount > 0)
                stType |= StackTraceTypes.HandledException;

            // Unlike the duration tests, CPU time uses >=, so reaching the threshold exactly is
            // enough.
            if (config.CPUTimeCaptureEnabled && transactionMetaData.CPUTime.TotalMilliseconds >= config.CPUTimeThreshold)
                stType |= StackTraceTypes.CPUThreshold;


            // Also inclusive: with a ComponentTraceThreshold of 5, exactly 5 external calls set
            // ExtThreshold.
            if (componentCountManager.CapturedTrackerCountInfo.ExternalCallCount >= config.ComponentTraceThreshold)
                stType |= StackTraceTypes.ExtThreshold;

            return stType;
        }

        /// <summary>
        /// Empties the three maps and the error list only; MetricData, the counters and
        /// traceDataMap keep their values.
        /// </summary>
        public void ClearData()
        {
            MetricDataDBAllMapGlobal.Clear();
            MetricDataDBMapIndividual.Clear();
            MetricDataDBOperationGlobalMap.Clear();
            MetricDataErrorList.Clear();
        }

        /// <summary>
        /// Order matters: CreateMetricData must run first, because TrackResponseStatus and the
        /// error and CPU steps record into the MetricData it creates. Nothing at all is created
        /// when the root tracker is missing.
        /// </summary>
        public void TrackCompositeMetricData()
        {
            if (transactionMetaData.RootTracker == null)
            {
                AgentLogger.Instance.Log.Info("rootTracker is null");
                return;
            }
            IConfigurationManager configManager = Agent.Instance.ConfigManager;
            IAgentConfig config = configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName);

            CreateMetricData();
            TrackResponseStatus(config);
            #region iteration part
            // Every tracker in the tree receives this object and the per-transaction config.
            TrackAllMetric(transactionMetaData.RootTracker, config);

            #endregion
            // The error is recorded once per transaction from the metadata flag, not once per
            // failing tracker.
            if (HasError)
            {
                (MetricData as IErrorMetricData).RecordError();
            }

            if (config.CPUTimeCaptureEnabled)
            {
                // The cast to long truncates, so 12.7 ms of CPU time is recorded as 12.
                if (MetricData is ICompositeMetricData)
                    (MetricData as ICompositeMetricData).RecordPerformanceData(PerformanceTypeEnum.cputime, (long)transactionMetaData.CPUTime.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Pre-order depth-first walk: a tracker's four calls all run before any of its children,
        /// and children are visited in list order, unlike trace building, which sorts them by
        /// TrackerId. Recursion depth equals the tree depth.
        /// </summary>
        private void TrackAllMetric(ITracker tracker, IAgentConfig config)
        {
            if (tracker != null)
            {
                tracker.ConstructComponent(config);
                tracker.TrackMetric(this, config);
                tracker.TrackComponent(this, config);
                tracker.TrackError(this, config);

                if (tracker.Children != null)
                {
                    foreach (ITracker child in tracker.Children)
                    {
                        TrackAllMetric(child, config);
                    }
                }
            }
        }



        /// <summary>
        /// Start times minus this base give the millisecond timestamps stored on each
        /// SequenceTrackItem.
        /// </summary>
        readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
        const int RESP_200 = 200;
        /// <summary>
        /// Component name of the summary item that wraps the root item.
        /// </summary>
        const string TOTAL_CALLS = "SUMMARY";
        /// <summary>
        /// Collects entries from every visited tracker's GetTraceJsonMap. ClearData does not reset
        /// it, and GetTraceJsonMap hands out this same instance.
        /// </summary>
        Dictionary<string, object> traceDataMap = new Dictionary<string, object>();

        /// <summary>
        /// Returns null when there is no root tracker, when the root's total duration is below
        /// MinimumTrackerDuration, or when an exception is thrown before the wrapper is built.
        /// Otherwise it returns a SUMMARY item that holds the root item. The root item holds the
        /// filtered child items and, when uncaptured trackers exist, a footer item. For example,
        /// with a 10 ms minimum an 8 ms root yields null.
        /// </summary>
        public SequenceTrackItem GenerateTraceMetricData(ITransactionDetails transactionDetails)
        {
            SequenceTrackItem sequenceItem = null;
            try
            {
                if (transactionMetaData.RootTracker == null)
                {
                    return null;
                }
                transactionMetaData.RootTracker.ConstructComponent(Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());
                object caller = transactionMetaData.RootTracker.CallerInfo();
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("calling datacontext");
                // FormattedName is used only when it is non-empty and the transaction has no
                // error; otherwise the name is rebuilt with GetFormattedMethodName.
                string methodName = (!string.IsNullOrEmpty(transactionMetaData.RootTracker.FormattedName) && !transactionMetaData.HasError) ? transactionMetaData.RootTracker.FormattedName : transactionMetaData.RootTracker.GetFormattedMethodName();
                IConfigurationManager configManager = Agent.Instance.ConfigManager;
                // The minimum is read from the global config, not the per-transaction one used by
                // TrackCompositeMetricData.
                int minTrackerDuration = configManager.GetCurrentConfig<IAgentConfig>().MinimumTrackerDuration;
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Creating root sequence track item for sequence {0}, {1} | {2}", transactionMetaData.TransactionName.PrefixedTransactionName, transactionMetaData.RootTracker.Signature.MethodName, transactionMetaData.RootTracker.ExclusiveDurationInMilliSeconds);

                long duration = transactionMetaData.RootTracker.DurationInMilliSeconds;
                long exclusiveDuration = transactionMetaData.RootTracker.ExclusiveDurationInMilliSeconds;
                SequenceTrackItem trackItem = null;
                // The root is filtered on total duration only; its exclusive duration plays no
                // part here.
                if (duration >= minTrackerDuration)
                {
                    trackItem = new SequenceTrackItem(
                        (long)(transactionMetaData.RootTracker.StartTime - baseTime).TotalMilliseconds,
                        methodName,
                        transactionMetaData.RootTracker.ComponentInfo.ComponentName,
                        duration,
                        exclusiveDuration,
                        caller,
                        transactionMetaData.RootTracker.SpanId);

                    transactionMetaData.RootTracker.GetTraceJsonMap(traceDataMap);
                    TotalMethodsCount++;
                    if (transactionMetaData.RootTracker.Children != null)
                    {
                        // Sorting by TrackerId fixes the order of child items regardless of the
                        // order of the Children list.
                        List<ITracker> children = transactionMetaData.RootTracker.Children.OrderBy(q => q.TrackerId).ToList();
                        foreach (ITracker child in children)
                        {
                            AddChildItem(trackItem, child, minTrackerDuration, transactionMetaData.RootTracker);
                        }
                    }
                    // Runs after the child walk, in which AddChildItem calls
                    // RecordExternalComponent for each external tracker.
                    if (transactionDetails != null)
                    {
                        transactionDetails.SetExternalCompMap(componentCountManager.ExternalCompCountMap);
                    }
                    // The footer has zero durations and an empty component name, is appended after
                    // all real children, and takes its start time from the uncaptured count info.
                    if (componentCountManager.UnCapturedTrackerCountInfo.HasData)
                    {
                        SequenceTrackItem smallTrackItem = new SequenceTrackItem(
                            (long)(componentCountManager.UnCapturedTrackerCountInfo.StartTime - baseTime).TotalMilliseconds,
                            componentCountManager.GetFooterSummary(),
                            string.Empty,
                            0,
                            0,
                            caller);
                        trackItem.AddChild(smallTrackItem);
                    }
                    // The wrapper carries the header summary, the root's start time and total
                    // duration, and an exclusive duration of 0.
                    sequenceItem = new SequenceTrackItem(
                        (long)(transactionMetaData.RootTracker.StartTime - baseTime).TotalMilliseconds,
                        componentCountManager.GetHeaderSummary(),
                        TOTAL_CALLS,
                        duration, 0);
                    sequenceItem.AddChild(trackItem);
                }
                return sequenceItem;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
            return sequenceItem;
        }

        /// <summary>
        /// Every visited tracker adds its trace JSON entries and counts, even when it gets no item
        /// of its own. A tracker gets its own item when its exclusive time reaches the minimum, it
        /// made an external call, or it has an exception. When only its total time reaches the
        /// minimum, its children are attached to the parent's item instead. With a 10 ms minimum, a
        /// 50 ms tracker with 3 ms exclusive time has its children hoisted, while a 5/5 ms tracker
        /// with no external call or exception is dropped with its whole subtree.
        /// </summary>
        private void AddChildItem(SequenceTrackItem trackItem, ITracker tracker, int minTrackerDuration, ITracker parentTracker)
        {
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Creating child sequence track item for sequence {0}, [{1}] {2} | {3}", transactionMetaData.TransactionName.PrefixedTransactionName, tracker.TrackerId, tracker.Signature.MethodName, tracker.ExclusiveDurationInMilliSeconds);
                long duration = tracker.DurationInMilliSeconds;
                long exclusiveDuration = tracker.ExclusiveDurationInMilliSeconds;

                // Runs before IsExternal and ComponentName are read below.
                tracker.ConstructComponent(Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());

                if (tracker.ConnectionInfoBuilder.IsExternal)
                    componentCountManager.RecordExternalComponent(tracker.ComponentInfo.ComponentName);

                tracker.GetTraceJsonMap(traceDataMap);
                TotalMethodsCount++;

                // The counter is bumped directly, not through IncrementDistributedTraceCallCount.
                if (tracker.HasDistributedTrace)
                    DistributedTraceCallsCount++;
                //if tracker has external call choose that tracker always
                if ((exclusiveDuration >= minTrackerDuration || duration >= minTrackerDuration || tracker.HasExternalCall) || tracker.Exception != null)
                {
                    SequenceTrackItem newTrackItem;
                    // Unlike the outer test, this one leaves out total duration, so the
                    // duration-only case falls through to the hoisting branch.
                    if ((exclusiveDuration >= minTrackerDuration || tracker.HasExternalCall) || tracker.Exception != null)
                    {
                        object caller = tracker.CallerInfo();
                        string methodName = string.IsNullOrEmpty(tracker.FormattedName) ? tracker.GetFormattedMethodName() : tracker.FormattedName;

                        newTrackItem = new SequenceTrackItem((long)(tracker.StartTime - baseTime).TotalMilliseconds,
                                                methodName,
                                                tracker.ComponentInfo.ComponentName,
                                                duration,
                                                exclusiveDuration,
                                                caller,
                                                tracker.SpanId);
                        trackItem.AddChild(newTrackItem);
                    }
                    else
                    {
                        // Children of this tracker are attached to the parent's item, flattening
                        // the tree by one level.
                        newTrackItem = trackItem;
                    }
                    IList<ITracker> children = tracker.Children;
                    if (children != null && children.Count > 0)
                    {
                        List<ITracker> trackerChildren = children.OrderBy(q => q.TrackerId).ToList();
                        foreach (ITracker child in trackerChildren)
                        {
                            // The exception handler wraps each call, so a failing tracker loses
                            // only its own subtree and its siblings are still processed.
                            AddChildItem(newTrackItem, child, minTrackerDuration, tracker);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Returns the field itself, so callers see, and can change, entries that later calls add.
        /// </summary>
        public IDictionary<string, object> GetTraceJsonMap()
        {
            return traceDataMap;
        }
    }
}
