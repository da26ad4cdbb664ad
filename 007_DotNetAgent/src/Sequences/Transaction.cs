/*
 * Models one monitored transaction. Trackers are appended to a list, and each tracker's index
 * there serves as its id, while a CallStackManager holds the id of the active tracker.
 * CallStackPush adds a tracker and makes it current, and the first tracker becomes the root.
 * CallStackPop restores the parent id and can notify the parent or, for the root, end the
 * transaction. A unit-of-work counter that starts at 1 and rises with each Hold lets End wait
 * until every holder has released. The final End closes open trackers, hands the transaction to
 * the metric and trace services, and then Finish clears all state.
 */
using DotNetAgent;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Metrics;
using DotNetAgent.Trackers;
using DotNetAgent.Trackers.Exceptions;
using DotNetAgent.Util;
using DotNetAgent.Util.Exceptions;
using DotNetAgent.Util.PerfMon;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace DotNetAgent.Sequences
{
    public class Transaction : ITransaction, ITransactionTrackerState
    {
        /// <summary>
        /// Set to 1 in the constructor for the creating caller. It changes only through
        /// Interlocked, so concurrent Hold and End calls count correctly.
        /// </summary>
        private int _unitOfWorkCount = 0;
        /// <summary>
        /// The index in this list is the tracker id used by the call stack and by ParentTrackerId.
        /// ClearSequence sets the field to null, after which Trackers returns null.
        /// </summary>
        private ConcurrentList<ITracker> _trackers = new ConcurrentList<ITracker>();
        private CallStackManager callStackManager = new CallStackManager();
        /// <summary>
        /// Set only by DropTransaction. ClearSequence checks it to skip its completion log lines
        /// for dropped transactions.
        /// </summary>
        private bool isDropped = false;

        public Transaction(bool isWeb, DotNetAgent.Util.Timer timer)
        {
            AgentLogger.Instance.Log.DebugFormat("TRANSACTION STARTED");
            this.TransactionMetaData = new TransactionMetaData(isWeb, timer);

            ComponentCountManager = new ComponentCountManager();
            this.TransactionMetricData = new TransactionMetricData(this.TransactionMetaData,ComponentCountManager);
            _unitOfWorkCount = 1;

        }


        public bool IsFinished { get; private set; }

        public int UnitOfWorkCount => _unitOfWorkCount;

        public ITracker CurrentTracker
        {
            get
            {
                // This check must come first because Finish marks the transaction finished and
                // then nulls the tracker list.
                if (IsFinished) return null;

                var id = this.callStackManager.TryPeek();
                if (!id.HasValue)
                {
                    // no current tracker
                    return null;
                }

                // The stored id is used directly as an index into the tracker list.
                if (this.Trackers[id.Value] != null)
                {
                    return this.Trackers[id.Value];
                }

                return null;
            }
        }

        public IList<ITracker> Trackers => _trackers;

        public ITransactionMetaData TransactionMetaData
        {
            get;
        }

        public ITransactionMetricData TransactionMetricData
        {
            get;
        }
        public IComponentCountManager ComponentCountManager
        {
            get;
        }


        /// <summary>
        /// Sets the transaction name, or tries to override it by priority when it is already set.
        /// </summary>
        /// <param name="transactionName">transaction name to set</param>
        /// <param name="transactionType">Type of the transaction [Web/Background]</param>
        /// <param name="transactionPriority">Priority of URL pattern</param>
        /// <returns>True if the given name differs from the already set transaction name</returns>
        public bool SetTransactionName(string transactionName, TransactionType transactionType, TransactionNamePriority transactionPriority)
        {
            bool isChanged = false;
            // On first naming the priority argument is not used. The name is created from the
            // request, the type and the given name, and false is returned.
            if (this.TransactionMetaData.TransactionName == null)
            {
                ITransactionName transactionNameObj = new TransactionName(this.TransactionMetaData.HttpRequest, transactionType, transactionName);
                this.TransactionMetaData.SetTransactionName(transactionNameObj);
            }
            else
            {
                // The comparison is case-insensitive, so setting "Home/Index" over "home/index"
                // reports no change. TrySet is called either way and decides by priority whether
                // to replace the name.
                isChanged = this.TransactionMetaData.TransactionName.OriginalTransactionName.ToLower() != transactionName.ToLower();
                this.TransactionMetaData.TransactionName.TrySet(transactionName, transactionPriority);
            }

            return isChanged;
        }

        /// <summary>
        /// Adds the tracker to the transaction and pushes its index on the call stack.
        /// </summary>
        /// <param name="tracker">Tracker which is pushed (called)</param>
        /// <returns>Index of the tracker in the transaction, used as its storage id; -1 if it was not added</returns>
        public int CallStackPush(ITracker tracker)
        {
            AgentLogger.Instance.Log.DebugFormat("CallStackPush called for {0}.", tracker.Signature.MethodName);
            AgentLogger.Instance.Log.DebugFormat("Adding tracker {0} in list.", tracker.Signature.MethodName);

            var Id = this.AddTracker(tracker);
            if (Id >= 0)
            {
                AgentLogger.Instance.Log.DebugFormat("Pushing index {0} in storage context.", Id);

                // Index 0 means this is the first tracker added to the transaction, so it is
                // marked as root and recorded in the metadata.
                if (Id == 0)
                {
                    tracker.IsRootTracker = true;
                    this.TransactionMetaData.SetRootTracker(tracker);
                }
                // Pushing overwrites the current id. ParentTrackerId returns that id, so it must
                // be read before this push to give the new tracker's parent.
                this.callStackManager.Push(Id);
            }

            return Id;
        }

        /// <summary>
        /// Restores the parent tracker's id in the storage context when the popped tracker is the current one.
        /// Works like a LIFO stack by linking the trackers
        /// </summary>
        /// <param name="tracker">Tracker which is popped</param>
        /// <param name="notifyParent">whether the parent tracker is notified, or the transaction ended for the root</param>
        public void CallStackPop(ITracker tracker, bool notifyParent = false)
        {
            // Finish has already nulled the tracker list, so pops arriving later are ignored
            // rather than indexing into it.
            if (IsFinished)
            {
                AgentLogger.Instance.Log.Debug("Transaction finished.");
                return;
            }

            AgentLogger.Instance.Log.DebugFormat("Popping index for {0} from call stack.", tracker.Signature.MethodName);

            // The parent id is restored only if this tracker is still current. For the root, the
            // parent id is null, so no id remains current.
            this.callStackManager.TryPop(tracker.TrackerId, tracker.ParentTrackerId);

            // With notifyParent set, the finished child is passed to its parent. A tracker without
            // a parent is taken as the root, and its pop calls End, which completes only once the
            // unit-of-work count reaches zero.
            if (notifyParent)
            {
                if (tracker.ParentTrackerId.HasValue)
                {
                    AgentLogger.Instance.Log.DebugFormat("Getting parent tracker for {0} from list.", tracker.Signature.MethodName);
                    var parentTracker = _trackers[tracker.ParentTrackerId.Value];
                    if (parentTracker != null)
                    {
                        AgentLogger.Instance.Log.DebugFormat("Parent tracker is {0}.", parentTracker.Signature.MethodName);
                        parentTracker.ChildTrackerFinished(tracker, DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());
                        AgentLogger.Instance.Log.DebugFormat("Added the child {0} to the parent {1}.", tracker.Signature.MethodName, parentTracker.Signature.MethodName);
                    }
                }
                else
                {
                    // this must be the root
                    this.End();
                }
            }
        }

        /// <summary>
        /// The result is the id currently in storage, which is the parent for a tracker about to be
        /// pushed, or null when nothing is current.
        /// </summary>
        public int? ParentTrackerId(ITracker tracker)
        {
            AgentLogger.Instance.Log.Debug("Peeking ParentTrackerId from storage.");
            return this.callStackManager.TryPeek();
        }

        public int AddTracker(ITracker tracker)
        {
            if (tracker != null)
            {
                // The returned index becomes the tracker's id and is passed to the call stack.
                return this._trackers.AddAndReturnIndex(tracker);
            }

            return -1;
        }

        /// <summary>
        /// Applies three drop rules in order and stops at the first match. First the URL filter on
        /// the prefixed name, then sampling, then the configured sequence drop list on the raw
        /// name. A drop sets IsDropped and increments a performance counter; the caller decides
        /// what to do with the transaction.
        /// </summary>
        public bool DropTransaction(IConfigurationManager configManager)
        {
            bool isDrop = false;
            var prefixedRoutedName = this.TransactionMetaData.TransactionName.PrefixedTransactionName;
            var sequenceName = this.TransactionMetaData.TransactionName.RawTransactionName;
            if (UrlFilter.SkipUrl(prefixedRoutedName))
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Drop reason: Extension filter.");
                isDrop = true;
            }
            else if (SkipUrlBasedOnSamplingFactor(prefixedRoutedName, configManager))
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Drop reason: Sampling factor.");
                isDrop = true;
            }
            else if (UrlUtility.IsSequenceDrop(sequenceName, configManager.GetCurrentConfig<ISequenceDropperConfig>().SequenceDropList))
            {
                AgentLogger.Instance.Log.Debug("Drop reason: Skip transaction.");
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Sequence dropped for {0}", sequenceName);
                isDrop = true;
            }

            if (isDrop)
            {
                isDropped = true;

                PerfMonUtil.IncrementCounter("2-Sequence Dropped");
            }


            return isDrop;
        }

        public bool IsDropped {
            get {
                return isDropped;
            }
        }

        /// <summary>
        /// Keeps one in every interval transactions of the same name, judged by the Apdex metric's
        /// ActualCount. With interval 5, counts 10 and 15 are kept and 11 to 14 are skipped. An
        /// interval of 0 is treated as 1, which keeps all. When no metric or no Apdex data exists,
        /// nothing is skipped.
        /// </summary>
        private bool SkipUrlBasedOnSamplingFactor(string seqName, IConfigurationManager configManager)
        {
            IMetric metric = MetricsController.ActiveMetricManager.FindMetric(seqName);
            if (metric != null)
            {
                ICompositeMetricData metricData = metric.MetricData as ICompositeMetricData;
                IResponseTimeMetricData rm = metricData.ApdexMetricData;

                if (rm != null)
                {
                    int interval = configManager.GetCurrentConfig<IAgentConfig>(this.TransactionMetaData.TransactionName.RawTransactionName).TransactionTrackingRequestInterval;
                    // Background transactions take their interval from the background transaction
                    // config instead of the agent config.
                    if (!this.TransactionMetaData.IsWeb)
                        interval = configManager.GetCurrentConfig<IBackgroundTransactionConfig>(this.TransactionMetaData.TransactionName.RawTransactionName).TrackingRequestInterval;

                    if (interval == 0)
                        interval = 1;

                    int count = rm.ActualCount;
                    if (count % interval != 0)
                    {
                        return true;
                    }

                }
            }
            return false;
        }


        /// <summary>
        /// Repeatable: a second call finds the list already null and returns after logging. The
        /// cleared counter is still incremented on each call.
        /// </summary>
        public void ClearSequence()
        {
            PerfMonUtil.IncrementCounter("3.3-Sequence Cleared");

            if (AgentLogger.Instance.Log.IsDebugEnabled && !isDropped) AgentLogger.Instance.Log.DebugFormat("Transaction cleared for {0}", this.TransactionMetaData.TransactionName.PrefixedTransactionName);
            if (AgentLogger.Instance.Log.IsDebugEnabled && !isDropped) AgentLogger.Instance.Log.DebugFormat("Time taken: {0}", this.TransactionMetaData.DurationInMilliSeconds);

            if (_trackers == null)
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Sequence already released..");
                return;
            }

            _trackers.Clear();
            _trackers = null;

            this.TransactionMetaData.ClearData();
            this.callStackManager.Clear();

        }

        /// <summary>
        /// A tracker whose EndTime is still DateTime.MinValue is treated as never ended and is
        /// ended here, before its data goes to the metric service.
        /// </summary>
        public void FinishTrackers()
        {
            foreach (ITracker tracker in _trackers)
            {
                if (tracker.EndTime==DateTime.MinValue)
                {
                    tracker.End();
                }
            }
        }

        /// <summary>
        /// Ends one unit of work. When no unit of work remains, the open trackers are finished,
        /// the transaction is handed to the metric and trace services and then cleared.
        /// </summary>
        public void End()
        {
            // The order matters. The count is decremented first, and End returns while holders
            // remain. Then trackers are closed, the services are called, and Finish runs last,
            // because it clears the data those services read.
            AgentLogger.Instance.Log.Debug("Ending transaction.");
            if (IsFinished)
            {
                AgentLogger.Instance.Log.Debug("Transaction already finished.");
                return;
            }

            // After one Hold the count is 2: the first End brings it to 1 and returns, and the
            // second brings it to 0 and completes. RemoveOutstandingTransactions runs on every
            // call, including those that return early.
            int currentUow = this.NoticeUnitOfWorkEnds();
            TransactionService.RemoveOutstandingTransactions();

            if (currentUow > 0)
            {
                AgentLogger.Instance.Log.DebugFormat("Remaining Units Of Work : {0}", currentUow);
                return;
            }

            if (((ISequenceTrackConfig)DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>()).CPUTimeCaptureEnabled)
            {
                // The thread time is read as ticks. Subtracting the CPU time stored at start gives
                // the CPU used, kept at 0 when the current value is not larger. Here the result is
                // only logged.
                TimeSpan cpuTime = new TimeSpan(ThreadTimerUtility.GetThreadTime());
                long cpuMs = 0;

                if (cpuTime > this.TransactionMetaData.CPUTime)
                {
                    cpuMs = (long)(cpuTime - this.TransactionMetaData.CPUTime).TotalMilliseconds;
                }

                AgentLogger.Instance.Log.DebugFormat("CPU Time : {0}", cpuMs);
            }

            FinishTrackers();

            // Double Dispatch : to finish the metric data.
            if (!((IAgentPreformanceConfig)DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>()).DisableFinishSequence)
            {
                PerfMonUtil.IncrementCounter("3-Sequence Finished");
                DotNetAgent.Instance.TrackMetricDataService.FinishSequence(this);
            }

            this.TransactionMetaData.StopTimer();

            //old format is enabled, 
            if (DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().OldFormatEnabled)
            {
                // In the old format, a trace is sent only when the violated types include any of
                // these five flags or the transaction has an error. A response-time threshold
                // violation alone is enough.
                StackTraceTypes oldFormatTraceEnabled = StackTraceTypes.CPUThreshold | StackTraceTypes.ExtThreshold | StackTraceTypes.SQLThreshold | StackTraceTypes.RTThreshold | StackTraceTypes.HandledException;
                StackTraceTypes traceViolated = this.TransactionMetricData.GetTraceType(DotNetAgent.Instance.ConfigManager);
                AgentLogger.Instance.Log.DebugFormat("Transaction trace violated: {0}", traceViolated.ToString());
                AgentLogger.Instance.Log.DebugFormat("Transaction has {0}.", this.TransactionMetricData.HasError ? "error" : "no error");
                if ((traceViolated & (oldFormatTraceEnabled)) != 0 || this.TransactionMetricData.HasError)
                {
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Finish sequence is called. Sequence track service is called... {0}", this.TransactionMetaData.RootTracker.Exception != null ? "error sequence" : "no exceptions");
                    DotNetAgent.Instance.SeqeunceTrackService.FinishSequence(this);
                }
            }
            Finish();
        }



        /// <summary>
        /// Records an exception as the transaction's error. The frame reported is the first one
        /// outside the agent's assemblies, and its declaring type and method name label the
        /// ExceptionTracker built for this transaction. Empty names are used when no frame is
        /// found.
        /// </summary>
        public void CaptureError(Exception exception)
        {
            StackFrame stackFrame = GetTopOfStack(exception);

            var className = string.Empty;
            var methodName = string.Empty;

            if (stackFrame != null)
            {
                className = stackFrame.GetMethod().DeclaringType?.Name ?? string.Empty;
                methodName = stackFrame.GetMethod().Name;
            }

            var exModel = new ExceptionModel(exception, true);

            ExceptionTracker exTracker = new ExceptionTracker(this, new JointPointSignature(className, methodName, className), null, exModel);

            TransactionMetaData.SetError(true);
            TransactionMetaData.SetException(exModel);
        }

        /// <summary>
        /// Returns null for a null exception. Otherwise it walks the frames from the top, skipping
        /// any whose assembly full name contains one of the listed substrings. It returns the first
        /// other frame, or the last frame when every frame is skipped.
        /// </summary>
        private static System.Diagnostics.StackFrame GetTopOfStack(Exception lastException)
        {
            StackTrace stackTrace = null;
            if (lastException != null)
                stackTrace = new StackTrace(lastException, true);
            else
                return null;

            StackFrame stackFrame = null;
            for (int i = 0; i < stackTrace.GetFrames().Length; i++)
            {
                // Traverse and find the first frame outside the agent's own assemblies.
                stackFrame = stackTrace.GetFrames()[i];
                MethodBase method = stackFrame.GetMethod();
                if (method.Module.Assembly.FullName.Contains("DotNetAgent") ||
                    method.Module.Assembly.FullName.Contains("Evsavo") ||
                    method.Module.Assembly.FullName.Contains("DotNetCoreAgent") ||
                    method.Module.Assembly.FullName.Contains("Instrumenter") ||
                    method.Module.Assembly.FullName.Contains("JSONAdaptor") ||
                    method.Module.Assembly.FullName.Contains("Hardcodet"))
                    continue;
                break;
            }
            return stackFrame;
        }

        /// <summary>
        /// Disposing calls Finish directly, bypassing End, so the metric and trace services are not
        /// called and the unit-of-work count is ignored.
        /// </summary>
        public void Dispose()
        {
            Finish();
        }

        /// <summary>
        /// IsFinished is set before clearing, so CurrentTracker, CallStackPop and End stop touching
        /// the tracker list that ClearSequence nulls. The result is always true.
        /// </summary>
        public bool Finish()
        {
            this.IsFinished = true;
            this.ClearSequence();
            return true;
        }

        /// <summary>
        /// Each Hold needs a matching Release. Release is End, so the transaction completes only
        /// when every holder and the creator have ended it.
        /// </summary>
        public void Hold()
        {
            this.NoticeUnitOfWorkBegins();
        }

        public void Release()
        {
            this.End();
        }


        /// <summary>
        /// Both helpers return the count after the change, which End uses to decide whether to
        /// complete.
        /// </summary>
        private int NoticeUnitOfWorkBegins()
        {
            return Interlocked.Increment(ref _unitOfWorkCount);
        }

        private int NoticeUnitOfWorkEnds()
        {
            return Interlocked.Decrement(ref _unitOfWorkCount);
        }
    }
}
