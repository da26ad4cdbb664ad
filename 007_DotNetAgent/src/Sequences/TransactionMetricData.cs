/*
 * Turns a finished transaction's tracker tree into metric data and into a trace tree for
 * reporting. TrackCompositeMetricData creates the apdex or background composite metric and records
 * a non-200 response code. It then walks every tracker depth-first, and each tracker builds its
 * component and reports metrics, components and errors back into this object's maps and error
 * list. GenerateTraceMetricData walks the same tree separately to build nested SequenceTrackItems,
 * pruning short trackers, while filling traceDataMap and the method and distributed-trace
 * counters. GetTraceType turns config thresholds and captured counts into StackTraceTypes flags.
 * All three read the shared metadata and component count manager and need the transaction name
 * set.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.Metrics.MetricData;
using DotNetAgent.Util.PerfMon;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.BasicTypes.Trackers.Components;
using DotNetAgent.BasicTypes.Trackers;
using System.Collections;
using DotNetAgent.Util;

namespace DotNetAgent.Sequences
{
    public class TransactionMetricData : ITransactionMetricData
    {
        private ITransactionMetaData transactionMetaData;

        private IComponentCountManager componentCountManager;

        private const int RESP_200 = 200;

        private const string TOTAL_CALLS = "SUMMARY";

        /// <summary>
        /// Unix epoch: tracker start times minus this give milliseconds since 1970. For example, a
        /// start of 1970-01-01 00:00:01.5 becomes 1500.
        /// </summary>
        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Filled through each visited tracker's GetTraceJsonMap during GenerateTraceMetricData.
        /// GetTraceJsonMap returns this same instance, and ClearData does not empty it.
        /// </summary>
        private Dictionary<string, Object> traceDataMap = new Dictionary<string, object>();

        public TransactionMetricData(ITransactionMetaData transactionMetaData, IComponentCountManager componentCountManager)
        {
            this.transactionMetaData = transactionMetaData;
            this.componentCountManager = componentCountManager;
            // The ConcurrentDictionary(concurrencyLevel, capacity) overload sizes these maps for
            // one writer. The numbers 500 and 250 are only initial capacities, not limits.
            MetricDataDBMapIndividual = new ConcurrentDictionary<string, IMetricData>(1, 500);
            MetricDataDBOperationGlobalMap = new ConcurrentDictionary<string, IMetricData>(1, 250);
            MetricDataDBAllMapGlobal = new ConcurrentDictionary<string, IMetricData>(1, 250);
            MetricDataErrorList = new List<IErrorInfo>(250);
            DistributedTraceCallsCount = 0;
            TotalMethodsCount = 0;
        }

        public IComponentCountManager ComponentCountManager { get { return componentCountManager; } }

        public bool HasError { get { return transactionMetaData.HasError; } }

        public ConcurrentDictionary<string, IMetricData> MetricDataDBMapIndividual { get; }

        public ConcurrentDictionary<string, IMetricData> MetricDataDBOperationGlobalMap { get; }

        public ConcurrentDictionary<string, IMetricData> MetricDataDBAllMapGlobal { get; }

        public List<IErrorInfo> MetricDataErrorList { get; }

        public IMetricData MetricData { get; private set; }

        /// <summary>
        /// Returns 0 until a root tracker exists, instead of throwing.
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

        public int DistributedTraceCallsCount { get; private set; }

        public int TotalMethodsCount { get; private set; }

        /// <summary>
        /// Web transactions get an apdex metric built with the configured ApdexT; others get a
        /// background metric. The primary metric is then wrapped in a composite under the same key,
        /// "apdex" or "bckgrnd". A failure is only logged, and MetricData is not assigned by this
        /// call.
        /// </summary>
        void CreateMetricData()
        {
            try
            {
                string metricNameKey = "apdex";
                IMetricData primaryMetricData = null;

                if (transactionMetaData.IsWeb)
                {
                    IConfigurationManager configMgr = DotNetAgent.Instance.ConfigManager;
                    IAgentConfig config = configMgr.GetCurrentConfig<IAgentConfig>();
                    primaryMetricData = MetricDataFactory.Instance.CreateApdexMetricData(metricNameKey, config.ApdexT);
                    PerfMonUtil.IncrementCounter("5-Total Web Transactions");
                }
                else
                {
                    metricNameKey = "bckgrnd";
                    primaryMetricData = MetricDataFactory.Instance.CreateBackgroundMetricData(metricNameKey);
                    PerfMonUtil.IncrementCounter("6-Total Bg Transactions");
                }
                MetricData = MetricDataFactory.Instance.CreateCompositeMetricData(metricNameKey, primaryMetricData as IApdexMetricData);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.DebugFormat("Ex: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Any code other than exactly 200 is recorded, so both 404 and 204 count. A missing
        /// HttpRequest keeps the default 200 and records nothing. Nothing happens when code
        /// tracking is disabled, and CreateMetricData must have set MetricData first.
        /// </summary>
        public void TrackResponseStatus(IAgentConfig config)
        {
            try
            {
                int httpResponseCode = RESP_200;
                if (!config.EnableHttpCodeTracking)
                    return;
                if (transactionMetaData.HttpRequest != null)
                    httpResponseCode = transactionMetaData.HttpRequest.HttpResponseCode;
                if (httpResponseCode == RESP_200)
                    return;
                if (AgentLogger.Instance.Log.IsInfoEnabled)
                    AgentLogger.Instance.Log.InfoFormat("Http response code : {0}", httpResponseCode);

                if (MetricData != null)
                    (MetricData as ICompositeMetricData).RecordHttpResponseData(httpResponseCode);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in TrackResponseStatus. {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Returns None without a config manager, when either per-transaction config is missing, or
        /// when agent stack tracing and background tracing are both off. Otherwise the flags are
        /// OR-ed together. For example, a 2500 ms web transaction with STT 2000 and one handled
        /// exception yields RTThreshold | HandledException. Reads TransactionName, so the name must
        /// be set first.
        /// </summary>
        public StackTraceTypes GetTraceType(IConfigurationManager configManager)
        {
            StackTraceTypes traceTypes = StackTraceTypes.None;

            if (configManager == null)
                return traceTypes;
            IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName);
            IBackgroundTransactionConfig backgroundTransactionConfig = configManager.GetCurrentConfig<IBackgroundTransactionConfig>(transactionMetaData.TransactionName.RawTransactionName);
            if (agentConfig == null || backgroundTransactionConfig == null)
                return traceTypes;
            if (!agentConfig.IsSTEnabled && !backgroundTransactionConfig.IsTraceEnabled)
                return traceTypes;
            if (agentConfig != null && backgroundTransactionConfig != null)
            {
                // Background transactions trip on either TraceThreshold or STT; web ones only on
                // STT. Both comparisons are strict, so a duration exactly equal to a threshold
                // does not set the flag.
                if ((!transactionMetaData.IsWeb &&
                        transactionMetaData.DurationInMilliSeconds > backgroundTransactionConfig.TraceThreshold) ||
                        transactionMetaData.DurationInMilliSeconds > agentConfig.STT)
                {
                    traceTypes |= StackTraceTypes.RTThreshold;
                }
            }

            if (componentCountManager.CapturedTrackerCountInfo.ErrorCountInfo.ExceptionCount > 0)
            {
                traceTypes |= StackTraceTypes.HandledException;
            }

            // Unlike the duration checks, the CPU and external-call checks use >=, so reaching the
            // threshold exactly sets the flag.
            if (agentConfig.CPUTimeCaptureEnabled && transactionMetaData.CPUTime.TotalMilliseconds >= agentConfig.CPUTimeThreshold)
            {
                traceTypes |= StackTraceTypes.CPUThreshold;
            }

            if (componentCountManager.CapturedTrackerCountInfo.ExternalCallCount >= agentConfig.ComponentTraceThreshold)
            {
                traceTypes |= StackTraceTypes.ExtThreshold;
            }

            // Any non-null synthetic value sets SyntheticKey.
            if (transactionMetaData.BrowserMetaData.Site24x7SyntheticValue != null)
            {
                traceTypes |= StackTraceTypes.SyntheticKey;
            }

            return traceTypes;
        }

        /// <summary>
        /// Empties the three metric maps and the error list, but leaves MetricData, traceDataMap
        /// and both counters as they are.
        /// </summary>
        public void ClearData()
        {
            MetricDataDBAllMapGlobal.Clear();
            MetricDataDBMapIndividual.Clear();
            MetricDataDBOperationGlobalMap.Clear();
            MetricDataErrorList.Clear();
        }

        /// <summary>
        /// Order matters: CreateMetricData must precede TrackResponseStatus and TrackAllMetric,
        /// because both record into MetricData. Config is looked up by the raw transaction name, so
        /// per-transaction settings apply. Without a root tracker, nothing is recorded.
        /// </summary>
        public void TrackCompositeMetricData()
        {
            if (transactionMetaData.RootTracker == null)
            {
                AgentLogger.Instance.Log.Info("rootTracker is null");
                return;
            }

            IConfigurationManager configurationManager = DotNetAgent.Instance.ConfigManager;
            IAgentConfig config = configurationManager.GetCurrentConfig<IAgentConfig>(transactionMetaData.TransactionName.RawTransactionName);
            // metrics will be matched with the rawtransactionname...

            CreateMetricData();

            TrackResponseStatus(config);

            TrackAllMetric(transactionMetaData.RootTracker, config);

            if (HasError)
            {
                (MetricData as IErrorMetricData).RecordError();
            }

            // CPU time is truncated to whole milliseconds, so 12.7 ms is recorded as 12.
            if (config.CPUTimeCaptureEnabled && MetricData is ICompositeMetricData)
                (MetricData as ICompositeMetricData).RecordPerformanceData(PerformanceTypeEnum.cputime, (long)transactionMetaData.CPUTime.TotalMilliseconds);
        }

        // For each tracker, track metric associated with it
        void TrackAllMetric(ITracker tracker, IAgentConfig config)
        {
            // Pre-order depth-first walk: each tracker builds its component before reporting, so
            // the Track calls see component info, and it reports before any of its children.
            // Recursion depth equals tree depth, and a null Children list ends the branch.
            if (tracker != null)
            {
                tracker.ConstructComponent(config);
                tracker.TrackMetric(this, config);
                tracker.TrackComponent(this, config);
                tracker.TrackError(this, config);
                if (tracker.Children != null)
                {
                    foreach (ITracker item in tracker.Children)
                    {
                        TrackAllMetric(item, config);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a SUMMARY item (header summary, root duration, exclusive 0) holding the root
        /// item, with children under the root ordered by TrackerId. An uncaptured-methods footer is
        /// appended last under the root. Returns null when there is no root tracker, when the
        /// root's duration is under MinimumTrackerDuration, or when any step throws (the error is
        /// logged).
        /// </summary>
        public SequenceTrackItem GenerateTraceMetricData(ITransactionDetails transactionDetails)
        {
            // 1. convert the transaction metric data to sequence track data

            SequenceTrackItem rootSequenceTrackItem = null;

            try
            {
                if (transactionMetaData.RootTracker == null)
                    return null;

                transactionMetaData.RootTracker.ConstructComponent(
                    DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());
                object callerInfo = transactionMetaData.RootTracker.CallerInfo();
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.Debug("calling datacontext");
                // The root's preset FormattedName is used only when it is present and the
                // transaction had no error; otherwise the name is rebuilt by
                // GetFormattedMethodName.
                string formattedMethodName = !string.IsNullOrEmpty(transactionMetaData.RootTracker.FormattedName) &&
                                             !transactionMetaData.HasError
                    ? transactionMetaData.RootTracker.FormattedName
                    : transactionMetaData.RootTracker.GetFormattedMethodName();

                IConfigurationManager configMgr = DotNetAgent.Instance.ConfigManager;

                int minTrackerDuration = configMgr.GetCurrentConfig<IAgentConfig>().MinimumTrackerDuration;

                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Creating root sequence track item for sequence {0}, {1} | {2}",
                        transactionMetaData.TransactionName.PrefixedTransactionName,
                        transactionMetaData.RootTracker.Signature.MethodName,
                        transactionMetaData.RootTracker.ExclusiveDurationInMilliSeconds);

                long durationInMilliseconds = transactionMetaData.RootTracker.DurationInMilliSeconds;
                long exclusiveDurationInMilliseconds = transactionMetaData.RootTracker.ExclusiveDurationInMilliSeconds;

                SequenceTrackItem rootComponent = null;

                // Example: with a 5 ms minimum, a 3 ms root yields no trace at all, and neither
                // its children, traceDataMap nor the counters are touched.
                if (durationInMilliseconds >= minTrackerDuration)
                {
                    rootComponent = new SequenceTrackItem((long)(transactionMetaData.RootTracker.StartTime - baseTime).TotalMilliseconds,
                        formattedMethodName,
                        transactionMetaData.RootTracker.ComponentInfo.ComponentName,
                        durationInMilliseconds, exclusiveDurationInMilliseconds, callerInfo,
                        transactionMetaData.RootTracker.SpanId);

                    transactionMetaData.RootTracker.GetTraceJsonMap(traceDataMap);
                    TotalMethodsCount++;

                    // Add all the component details starting all the way from the child of the root
                    // eg root tracker -> children[0]
                    if (transactionMetaData.RootTracker.Children != null)
                    {
                        // Children are emitted in TrackerId order; OrderBy is a stable sort, so
                        // equal ids keep their list order.
                        var children = transactionMetaData.RootTracker.Children.OrderBy(q => q.TrackerId).ToList();
                        foreach (var child in children)
                        {
                            AddChildItem(rootComponent, child, minTrackerDuration, this.transactionMetaData.RootTracker);
                        }
                    }
                    // Runs after the children are processed, because AddChildItem records each
                    // external component into the count manager.
                    if (transactionDetails != null)
                    {
                        transactionDetails.SetExternalCompMap(componentCountManager.ExternalCompCountMap);
                    }
                    // Trackers that were not captured individually are summarized in one footer
                    // item with zero durations, placed after all real children.
                    if (componentCountManager.UnCapturedTrackerCountInfo.HasData)
                    {
                        var unCapturedMethodCountItem = new SequenceTrackItem(
                            (long)(componentCountManager.UnCapturedTrackerCountInfo.StartTime - baseTime).TotalMilliseconds,
                              componentCountManager.GetFooterSummary(), string.Empty, 0, 0, callerInfo, null);
                        rootComponent.AddChild(unCapturedMethodCountItem);
                    }
                    rootSequenceTrackItem = new SequenceTrackItem((long)(transactionMetaData.RootTracker.StartTime - baseTime).TotalMilliseconds, componentCountManager.GetHeaderSummary(),
                                                                            TOTAL_CALLS, durationInMilliseconds, 0, null, null);
                    rootSequenceTrackItem.AddChild(rootComponent);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
            return rootSequenceTrackItem;
        }

        /// <summary>
        /// Each visited tracker builds its component, records any external component, adds its
        /// trace map and increments TotalMethodsCount before the duration test. A pruned tracker is
        /// therefore still counted, though its children are never visited. An exception is logged
        /// and drops only this subtree, and siblings continue in the caller's loop.
        /// </summary>
        void AddChildItem(SequenceTrackItem trackItem, ITracker tracker, int minTrackerDuration, ITracker parentTracker)
        {
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Creating child sequence track item for sequence {0}, [{1}] {2} | {3}",
                        transactionMetaData.TransactionName.PrefixedTransactionName,
                        tracker.TrackerId,
                        tracker.Signature.MethodName,
                        tracker.ExclusiveDurationInMilliSeconds);

                long durationInMilliseconds = tracker.DurationInMilliSeconds;
                long exclusiveDurationInMilliseconds = tracker.ExclusiveDurationInMilliSeconds;

                tracker.ConstructComponent(DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());

                if (tracker.ConnectionInfoBuilder.IsExternal)
                    componentCountManager.RecordExternalComponent(tracker.ComponentInfo.ComponentName);

                tracker.GetTraceJsonMap(traceDataMap);
                TotalMethodsCount++;

                if (tracker.HasDistributedTrace)
                    DistributedTraceCallsCount++;

                // if the exclusive and duration is < MIN_Duration and does not contains external call, no need to record this component..
                if ((exclusiveDurationInMilliseconds >= minTrackerDuration || durationInMilliseconds >= minTrackerDuration || tracker.HasExternalCall) || tracker.Exception != null)
                {
                    // if the exclusive < MIN Duration and there is no external call, we need not break up the tracker..
                    SequenceTrackItem childTrackItem;
                    // Example with a 5 ms minimum: a tracker of 20 ms total but 2 ms exclusive,
                    // with no external call or exception, gets no item. Its children then attach
                    // to the parent's item, which flattens the tree.
                    if ((!(exclusiveDurationInMilliseconds < minTrackerDuration) ||
                         tracker.HasExternalCall) ||
                        tracker.Exception != null)
                    {
                        // exclusive duration is not less than min duration.. we need to track this..
                        Object callerInfo = tracker.CallerInfo();
                        // Unlike the root, a preset FormattedName is used here even when the
                        // transaction had an error.
                        string methodName =  string.IsNullOrEmpty(tracker.FormattedName)? tracker.GetFormattedMethodName() : tracker.FormattedName;

                        childTrackItem = new SequenceTrackItem((long)(tracker.StartTime - baseTime).TotalMilliseconds,
                            methodName,
                            tracker.ComponentInfo.ComponentName,
                            durationInMilliseconds, exclusiveDurationInMilliseconds, callerInfo, tracker.SpanId);

                        trackItem.AddChild(childTrackItem);
                    }
                    else
                    {
                        // no tracking required...
                        childTrackItem = trackItem;
                    }

                    IList<ITracker> children = tracker.Children;
                    if (children != null && children.Count > 0)
                    {
                        // Uses the same TrackerId ordering as the root's children.
                        var childrern = children.OrderBy(q => q.TrackerId).ToList();
                        foreach (var trackerChild in childrern)
                        {
                            AddChildItem(childTrackItem, trackerChild, minTrackerDuration, tracker);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Returns the live map, not a copy, so later trace generation changes what callers already
        /// hold.
        /// </summary>
        public IDictionary<string, Object> GetTraceJsonMap()
        {
            return traceDataMap;
        }
    }
}
