/*
 * Implements the standard tracker: timing, child aggregation, stack traces, and component and
 * connection data for one instrumented call. Each finished child reaches its parent through
 * ChildTrackerFinished. That method adds the child's time to ChildDurationInMilliSeconds and then
 * folds the child into the parent (recursion), folds it into the previously added child (loop), or
 * appends it to Children. Finish turns the start and end times into total and exclusive durations.
 * ConstructComponent and ConstructConnectionInfo pull connection and component data from the
 * ConnectionInfoBuilder set up in InitializeInfo, and the Track methods push the results into the
 * transaction's metric data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.Util.StackTraces;
using DotNetAgent.BasicTypes.Trackers.Components;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.AdditionalData;


namespace DotNetAgent.Trackers
{
    public class DefaultTracker : BaseTracker
    {
        #region Protected Fields

        /// <summary>
        /// Holds stack trace entries per key. Only the "err_st" and "stacktrace" keys are created,
        /// and GenerateStackTrace refills one of them.
        /// </summary>
        protected Dictionary<string, List<object>> stTraces = new Dictionary<string, List<object>>();        
        protected bool enablePerformanceData = false;

        #endregion

        #region Public  Methods

        /// <summary>
        /// InitializeInfo runs after the base constructor has set Signature, which it reads.
        /// </summary>
        public DefaultTracker(ITransactionTrackerState transactionTrackerState, IJointPointSignature signature, IMetricManager metricManager) : base(transactionTrackerState, signature, metricManager)
        {
            stTraces["err_st"] = new List<object>();
            stTraces["stacktrace"] = new List<object>();
            InitializeInfo();
        }

        #endregion

        #region Public Properties

        public override bool HasMetricToReport
        {
            get
            {
                return true;
            }
        }

        public override object UniqueId
        {
            get
            {
                return ThisObjectForTracker;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// With both detections enabled, a child with the same type and method as this tracker is
        /// recursion, and its exclusive time and RecursiveCount are absorbed here. A child matching
        /// FirstChild, which holds the most recently appended child, is a loop and is merged into
        /// that sibling. Anything else is appended and becomes FirstChild. Children A, A, A give
        /// one child with LoopCount 3, while A, B, A give three children because B sits between the
        /// two A calls.
        /// </summary>
        public override void ChildTrackerFinished(ITracker childTracker, IAgentConfig agentConfig)
        {
            // Added for every child, merged or not, so Finish can subtract all child time from
            // this call's duration.
            ChildDurationInMilliSeconds += childTracker.DurationInMilliSeconds;

            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("ChildTracker {0}, duration {1}",
                    childTracker.Signature.MethodName,
                    childTracker.DurationInMilliSeconds);

            if (Children == null)
                Children = new List<ITracker>();

            if (agentConfig.EnableRecursiveDetection && CompareTo(childTracker))
            {
                // Takes the child's count plus one, so a chain of three nested calls of the same
                // method collapses to a top tracker with RecursiveCount 3.
                RecursiveCount = childTracker.RecursiveCount + 1;
                ExclusiveDurationInMilliSeconds += childTracker.ExclusiveDurationInMilliSeconds;
            }
            else if (agentConfig.EnableLoopDetection && FirstChild != null && FirstChild.CompareTo(childTracker))
            {
                FirstChild.LoopCount++;
                FirstChild.AddDuration(childTracker);
            }
            else
            {
                FirstChild = childTracker;
                Children.Add(childTracker);
            }
        }

        public override void Exit(IException e)
        {
            Exception = e;
            Finish();
        }

        /// <summary>
        /// The total duration is the whole milliseconds between start and end. Exclusive time is
        /// the total minus child time, or the full total when the children add up to more: 100 ms
        /// with 30 ms of children adds 70, and with 120 ms of children it adds 100. Using += keeps
        /// any exclusive time already absorbed from recursive children.
        /// </summary>
        public override void Finish()
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("Finish tracker: {0}", Signature.MethodName);
            EndTime = DateTime.UtcNow;
            DurationInMilliSeconds = (long)(EndTime - StartTime).TotalMilliseconds;

            long calculatedDuration = ChildDurationInMilliSeconds > DurationInMilliSeconds ? DurationInMilliSeconds : DurationInMilliSeconds - ChildDurationInMilliSeconds;
            ExclusiveDurationInMilliSeconds += calculatedDuration;
        }

        public override void TrackMetric(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {
            try
            {
                // Durations are left out of the metric for transactions marked as errors. Only the
                // root tracker's duration is the transaction's; a child (an outgoing call) has its own.
                if (!transactionMetricData.HasError && IsRootTracker)
                    transactionMetricData.MetricData.RecordData(DurationInMilliSeconds);
                AgentLogger.Instance.Log.DebugFormat("MetricData recorded... {0}", transactionMetricData.MetricData.ToString());
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at Default Tracker Track metric: {0}, {1} ", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Skipped for errored transactions; otherwise it records this call's exclusive time with
        /// its component, connection and HTTP data. MetricData must implement ICompositeMetricData,
        /// or the cast gives null and the resulting exception is caught and logged.
        /// </summary>
        public override void TrackComponent(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {
            try
            {
                AgentLogger.Instance.Log.Debug("----------Track component STARTS ----------");
                if (transactionMetricData.HasError)
                    return;

                var compositeMetricData = transactionMetricData.MetricData as ICompositeMetricData;

                compositeMetricData.RecordCompMetricData(ExclusiveDurationInMilliSeconds,
                            ComponentInfo,
                            ConnectionInfo,
                            HttpConnectionInfo,
                            transactionMetricData.ComponentCountManager.CapturedTrackerCountInfo.ErrorCountInfo);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception tracking component: {0}, Ex: {1}", ComponentInfo.ComponentName, e.ToString());
            }
            finally
            {
                AgentLogger.Instance.Log.Debug("----------Track component ENDS ----------");
            }
        }

        public override void TrackError(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {
        }

        /// <summary>
        /// Clears and drops the trace dictionary, after which GetTrace and GenerateStackTrace must
        /// not be called on this tracker.
        /// </summary>
        public override void Release()
        {
            if (stTraces != null)
            {
                stTraces.Clear();
                stTraces = null;
            }

            base.Release();
        }

        /// <summary>
        /// With no exception, a new StackTraceModel is stored under "stacktrace"; with one, the
        /// exception's own model is stored under "err_st".
        /// </summary>
        public override void GenerateStackTrace()
        {
            IStackTrace st;
            if (Exception == null)
            {
                IStackTrace stackTrace = new StackTraceModel(30);
                st = stackTrace;
            }
            else
            {
                st = Exception.StackTraceModel;
            }

            GenerateStackTrace(st, Exception != null ? "err_st" : "stacktrace");
        }

        /// <summary>
        /// Returns a new list holding at most the first 30 entries, so callers cannot change the
        /// stored list; an unknown key returns null.
        /// </summary>
        public override object GetTrace(string key)
        {
            List<object> stTrace = null;

            if (stTraces.TryGetValue(key, out stTrace))
            {
                int count = Math.Min(stTraces[key].Count, 30);
                return stTrace.GetRange(0, count);
            }
            else
            {
                AgentLogger.Instance.Log.DebugFormat("Trace for {0} is null", key);
                return stTrace;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Builds at most once per builder: isComponentBuilt is set in finally, so even a build
        /// that threw is not retried until SetConnectionInfoBuilder resets it. BuildServer runs
        /// only when external server calls are enabled in the config.
        /// </summary>
        public override void ConstructComponent(IAgentConfig agentConfig)
        {
            try
            {
                if (ConnectionInfoBuilder != null && !isComponentBuilt)
                {
                    ConnectionInfoBuilder.BuildUri();

                    if (agentConfig.EnableExternalServerCall)
                        ConnectionInfoBuilder.BuildServer();

                    ConnectionInfoBuilder.BuildComponent();
                    ConnectionInfo = ConnectionInfoBuilder.ConnectionInfo;
                    HttpConnectionInfo = ConnectionInfoBuilder.HttpConnectionInfo;
                    // The OR means that once any build marks the call external, it stays external.
                    HasExternalCall = HasExternalCall || ConnectionInfoBuilder.IsExternal;
                    // Replaces the default component created in InitializeInfo with the builder's
                    // name and external flag.
                    ComponentInfo = DotNetAgent.Trackers.ComponentInfo.CreateComponentInfo(ConnectionInfoBuilder.ComponentName, HasExternalCall);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at Construct in DefaultTracker.. {0}, st: {1}", ex.Message, ex.StackTrace);
            }
            finally
            {
                isComponentBuilt = true;
            }
        }

        /// <summary>
        /// Runs the same build steps as ConstructComponent but leaves ComponentInfo unchanged; a
        /// non-null HttpConnectionInfo serves as its done marker.
        /// </summary>
        public override void ConstructConnectionInfo(IAgentConfig agentConfig)
        {
            try
            {
                if (ConnectionInfoBuilder != null && HttpConnectionInfo == null)
                {
                    ConnectionInfoBuilder.BuildUri();

                    if (agentConfig.EnableExternalServerCall)
                        ConnectionInfoBuilder.BuildServer();

                    ConnectionInfoBuilder.BuildComponent();
                    ConnectionInfo = ConnectionInfoBuilder.ConnectionInfo;
                    HttpConnectionInfo = ConnectionInfoBuilder.HttpConnectionInfo;
                    HasExternalCall = HasExternalCall || ConnectionInfoBuilder.IsExternal;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception at Construct in DefaultTracker.. {0}, st: {1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Resets both done markers so that the next ConstructComponent or ConstructConnectionInfo
        /// uses the new builder.
        /// </summary>
        public override void SetConnectionInfoBuilder(IConnectionInfoBuilder connectionInfoBuilder)
        {
            isComponentBuilt = false;
            HttpConnectionInfo = null;
            base.SetConnectionInfoBuilder(connectionInfoBuilder);
        }

        public override StackTraceTypes GetTraceType(IConfigurationManager configManager)
        {
            return StackTraceTypes.None;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Indexes the key directly, so it relies on the entries made in the constructor; a null
        /// model leaves the entry empty.
        /// </summary>
        private void GenerateStackTrace(IStackTrace st, string traceKey)
        {
            if (AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("Generating stack trace for : {0}", traceKey);

            stTraces[traceKey].Clear();
            if (st != null)
                stTraces[traceKey].AddRange(st.GetJsonMap());
        }

        /// <summary>
        /// Sets the defaults: a non-external component named from the signature, a builder over the
        /// same signature, and an empty additional-data list.
        /// </summary>
        private void InitializeInfo()
        {
            ComponentInfo = DotNetAgent.Trackers.ComponentInfo.CreateComponentInfo(Signature.ComponentName, false);
            ConnectionInfoBuilder = new ConnectionBuilders.ConnectionInfoBuilder(Signature);
            AdditionalDataList = new List<IAdditionalData>();
        }

        #endregion

        /// <summary>
        /// Called when a loop repeat is merged into this sibling. Both exclusive and total time
        /// accumulate, and GetFormattedMethodName then averages them over LoopCount.
        /// </summary>
        public override void AddDuration(ITracker tracker)
        {
            ExclusiveDurationInMilliSeconds += tracker.ExclusiveDurationInMilliSeconds;
            DurationInMilliSeconds += tracker.DurationInMilliSeconds;
        }
    }
}
