namespace DotNetAgent.Transactions
{
    using BasicTypes.Config;
    using BasicTypes.Sequences;
    using BasicTypes.Trackers;
    using BasicTypes.Trackers.Exceptions;
    using BasicTypes;    
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.Serialization.Json;
    using System.Threading;
    using Trackers.Exceptions;
    using Instrumenter;
    using Trackers;
    using Util;
    using Util.PerfMon;
    using WelreRel.DotNetAgent.Logging;

    public class Transaction : ITransaction, ITransactionTrackerState
    {
        private ConcurrentList<ITracker> _trackers = new ConcurrentList<ITracker>();

        private int _unitOfWorkCount;
        private CallStackManager callStackManager = new CallStackManager();
        bool isCallStackExceeded = false;
        private int callStackCount = -1;

        #region Constructors

        public Transaction(bool isWeb, Util.Timer timer)
        {
#if TRACE
            AgentLogger.Instance.Log.Debug("Transaction: New transaction created.");
#endif
            TransactionMetaData = new TransactionMetaData(isWeb, timer);

            ComponentCountManager = new Trackers.ComponentCountManager();
            TransactionMetricData = new TransactionMetricData(TransactionMetaData, ComponentCountManager);

            _unitOfWorkCount = 1;
            IsConnectedToExporter = false;
        }

        #endregion Constructors

        public bool IsFinished { get; private set; }
        public bool IsRootTrackerFinished { get; private set; }

        public int UnitOfWorkCount { get { return _unitOfWorkCount; } }

        public ITracker CurrentTracker
        {
            get
            {
                if (IsFinished) return null;

                var index = callStackManager.TryPeek();
                if (index == null)
                {
                    return null;
                }
                else if (this.Trackers[index.Value] != null)
                {
                    return this.Trackers[index.Value];
                }

                return null;
            }
        }
        public bool IsConnectedToExporter { get; set;}

        public IList<ITracker> Trackers { get { return _trackers; } }
        public ITransactionMetaData TransactionMetaData { get; private set; }
        public ITransactionMetricData TransactionMetricData { get; private set; }

        public IComponentCountManager ComponentCountManager { get; private set; }

        #region Public

        public bool SetTransactionName(string transactionName, TransactionType transactionType, TransactionNamePriority transactionPriority)
        {
            if (string.IsNullOrEmpty(transactionName)) return false;
            bool renamed = false;
            if (this.TransactionMetaData.TransactionName == null)
            {
                ITransactionName trxnName = new TransactionName(this.TransactionMetaData.HttpRequest, transactionType, transactionName);
                this.TransactionMetaData.SetTransactionName(trxnName);
            }
            else
            {
                renamed = this.TransactionMetaData.TransactionName.OriginalTransactionName.ToLower() != transactionName.ToLower();
                this.TransactionMetaData.TransactionName.TrySet(transactionName, transactionPriority);
            }
            
            return renamed;
        }

        public int CallStackPush(ITracker tracker)
        {
#if TRACE
            AgentLogger.Instance.Log.DebugFormat("Transaction: CallStackPush for tracker={0}.", tracker.Signature.MethodName);
#endif

            if (callStackCount > Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CallStackSize)
            {
                if (!isCallStackExceeded)
                {
                    AgentLogger.Instance.Log.WarnFormat("Transaction: Callstack size exceeded (limit={0}). Subsequent trackers will be dropped.",
                    Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().CallStackSize);

                    // Setting the Uncaptured tracker (dropped tracker) start time for Call Stack properties when its greater than the set limit
                    ComponentCountManager.UnCapturedTrackerCountInfo.SetStartTime(tracker.StartTime);
                }
                isCallStackExceeded = true;

                if (!tracker.CanDropTracker)
                {
                    tracker.IncrementTrackerCount(ComponentCountManager.UnCapturedTrackerCountInfo);
                    tracker.CanDropTracker = true;
                }
                return -1;
            }

            callStackCount = AddTracker(tracker);
            if (callStackCount >= 0)
            {
#if TRACE
                AgentLogger.Instance.Log.DebugFormat("Transaction: Pushed tracker={0} at index={1}.", tracker.Signature.MethodName, callStackCount);
#endif
                if (callStackCount == 0)
                {
                    tracker.IsRootTracker = true;
                    this.TransactionMetaData.SetRootTracker(tracker);
                }

                callStackManager.Push(callStackCount);
                tracker.IncrementTrackerCount(ComponentCountManager.CapturedTrackerCountInfo);
            }
            return callStackCount;
        }

        public void CallStackPop(ITracker tracker, bool notifyParent = false , bool forceEnd = false)
        {
            if (IsFinished)
            {
#if TRACE
                AgentLogger.Instance.Log.DebugFormat("Transaction: CallStackPop skipped, transaction already finished. Tracker={0}.", tracker.Signature.MethodName);
#endif
                return;
            }

#if TRACE
            AgentLogger.Instance.Log.DebugFormat("Transaction: CallStackPop for tracker={0}.", tracker.Signature.MethodName);
#endif
            callStackManager.TryPop(tracker.TrackerId, tracker.ParentTrackerId);
            if (notifyParent)
            {
                if (tracker.ParentTrackerId.HasValue)
                {
                    var parentTracker = _trackers[tracker.ParentTrackerId.Value] as ITracker;
                    if (parentTracker != null)
                    {
                        parentTracker.ChildTrackerFinished(tracker, Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());
                        
#if TRACE
                        AgentLogger.Instance.Log.DebugFormat("Transaction: Child={0} notified parent={1}.",
                            tracker.Signature.MethodName, parentTracker.Signature.MethodName);
#endif
                    }
                }
                else
                {
                    IsRootTrackerFinished = true;
                    if (!forceEnd)
                        End();
                }
            }
        }

        public int? ParentTrackerId(ITracker tracker)
        {
            return callStackManager.TryPeek();
        }

        public int AddTracker(ITracker tracker)
        {
            if (tracker != null)
            {
                return _trackers.AddAndReturnIndex(tracker);
            }
            return -1;
        }

        public void ClearSequence()
        {
            PerfMonUtil.IncrementCounter("3.3-Sequence Cleared");
#if TRACE
            if (!TransactionMetaData.IsDropped)
                AgentLogger.Instance.Log.DebugFormat("Transaction: Cleared. Name={0}, Duration={1}ms",
                    TransactionMetaData.TransactionName?.PrefixedTransactionName, TransactionMetaData.DurationInMilliSeconds);
#endif
            if (_trackers == null)
            {
#if TRACE
                AgentLogger.Instance.Log.Debug("Transaction: Sequence already released.");
#endif
                return;
            }

            _trackers.Clear();
            _trackers = null;
            TransactionMetaData.ClearData();
            this.callStackManager.Clear();
        }

        public void FinishTrackers(bool forceEnd)
        {
            foreach (ITracker tracker in _trackers)
            {
                if (tracker.EndTime == DateTime.MinValue)
                {
                    tracker.End(forceEnd);
                }
            }
        }

        public void End(bool forceEnd = false)
        {
#if TRACE
            AgentLogger.Instance.Log.Debug("Transaction: End() invoked.");
#endif
            if (IsFinished)
            {
#if TRACE
                AgentLogger.Instance.Log.Debug("Transaction: Already finished, skipping End().");
#endif
                return;
            }

            if (!TransactionMetaData.HasError)
            {
                int unfiledUnitsOfWork = NoticeUnitOfWorkEnds();
                TransactionService.RemoveOutstandingTransactions();
                if (unfiledUnitsOfWork > 0)
                {
#if TRACE
                    AgentLogger.Instance.Log.DebugFormat("Transaction: Waiting for {0} remaining unit(s) of work.", unfiledUnitsOfWork);
#endif
                    return;
                }
            }

            var agentConfig = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>();
            bool isExporterMode = agentConfig.AgentCommunicationMode == BasicTypes.Communication.CommunicationMode.ExporterService;
            if (agentConfig.CPUTimeCaptureEnabled)
            {
                long now;
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    now = ThreadTimerUtilityLinux.GetThreadTime();
                }
                else
                {
                    now = ThreadTimerUtility.GetThreadTime();
                }

                TimeSpan cpuTime = new TimeSpan(now);
                long cpuDeltaMs = 0;
                if (cpuTime > TransactionMetaData.CPUTime)
                {
                    cpuDeltaMs = (long)(cpuTime - TransactionMetaData.CPUTime).TotalMilliseconds;
                }
#if TRACE
                AgentLogger.Instance.Log.DebugFormat("Transaction: CPU Time={0}ms", cpuDeltaMs);
#endif
            }

            FinishTrackers(forceEnd);

            if (!agentConfig.DisableFinishSequence)
            {
                PerfMonUtil.IncrementCounter("3-Sequence Finished");
                Agent.Instance.TrackMetricDataService.FinishSequence(this);
            }
            TransactionMetaData.StopTimer();
            if (agentConfig.OldFormatEnabled && !isExporterMode)
            {
                StackTraceTypes traceConditions =   StackTraceTypes.CPUThreshold |
                                                    StackTraceTypes.ExtThreshold |
                                                    StackTraceTypes.SQLThreshold |
                                                    StackTraceTypes.RTThreshold |
                                                    StackTraceTypes.HandledException;

                StackTraceTypes traceType = this.TransactionMetricData.GetTraceType(Agent.Instance.ConfigManager);
#if TRACE
                AgentLogger.Instance.Log.DebugFormat("Transaction: TraceType={0}, HasError={1}", traceType, TransactionMetricData.HasError);
#endif
                if ((traceType & traceConditions) != 0 || TransactionMetricData.HasError)
                {
#if TRACE
                    AgentLogger.Instance.Log.DebugFormat("Transaction: Sequence track triggered. HasException={0}",
                        TransactionMetaData.RootTracker.Exception != null);
#endif
                    Agent.Instance.SeqeunceTrackService.FinishSequence(this);

                }
            }

            Finish();
        }

        public ExceptionTracker CaptureError(Exception exception)
        {
            InstrumentationFailureDetector.Observe(exception);
            StackFrame topOfStack = GetTopOfStack(exception);
            string methodClassName = string.Empty;
            string methodName = string.Empty;

            if (topOfStack != null && topOfStack.GetMethod() != null)
            {
                methodClassName = topOfStack.GetMethod().DeclaringType?.Name ?? string.Empty;
                methodName = topOfStack.GetMethod().Name;
            }

            Util.Exceptions.ExceptionModel model = new Util.Exceptions.ExceptionModel(exception, true);
            ExceptionTracker tracker = new ExceptionTracker(this, new JointPointSignature(methodClassName, methodName, methodClassName), null, model);
            TransactionMetaData.SetError(true);
            TransactionMetaData.SetException(model);
            return tracker;
        }

        private StackFrame GetTopOfStack(Exception lastException)
        {
            StackFrame topOfStack = null;
            try
            {
                var stackTrace = lastException != null ? new StackTrace(lastException) : new StackTrace();
                for (int i = 0; i < stackTrace.FrameCount; i++)
                {
                    topOfStack = stackTrace.GetFrame(i);
                    MethodBase currentMethod = topOfStack.GetMethod();
                    string AssemblyFullName = currentMethod.Module.Assembly.FullName;
                    if ((!AssemblyFullName.Contains("DotNetAgent")) && (!AssemblyFullName.Contains("Instrumenter")) && (!AssemblyFullName.Contains("JSONAdaptor")) && (!AssemblyFullName.Contains("Hardcodet")))
                    {
                        return topOfStack;
                    }
                }
            }
            catch { }
            return topOfStack;
        }
        #endregion

        #region ITransactionLifetime
        public void Dispose()
        {
            this.TransactionMetaData.Dispose();
        }

        public bool Finish()
        {
            IsFinished = true;
            ClearSequence();
            return true;
        }

        public void Hold()
        {
            NoticeUnitOfWorkBegins();
        } 

        public void Release()
        {
            End();
        }
        #endregion ITransactionLifetime

        #region unit of work

        private int NoticeUnitOfWorkBegins()
        {
            return Interlocked.Increment(ref _unitOfWorkCount);
        }

        private int NoticeUnitOfWorkEnds()
        {
            return Interlocked.Decrement(ref _unitOfWorkCount);
        }
        #endregion
    }
}
