/*
 * Tracks one transaction per thread as a stack of trackers and turns the finished transaction into
 * a trace tree for output. A thread-static Sequence is created on demand. The first tracker it
 * receives seeds a root tracker from the factory, and each later tracker is pushed on top.
 * Finishing a tracker pops the stack. When the stack empties, the root tracker goes to the metric
 * service, and also to the trace service when a threshold was crossed or an error was recorded;
 * then the sequence is cleared. SequenceProcessor keeps the root tracker, name and transaction
 * details of a sequence. SequenceTrack walks a root tracker's child tree into SequenceTrackItem
 * nodes, filtered by a minimum duration, and must run CreateCompleteSequenceTrack before Write or
 * AddJSONObject can emit anything beyond the transaction details.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.AdditionalData;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.Metrics;
using System.IO;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using WelreRel.DotNetAgent.Logging;
using System.Security;
using PerfMonitor = DotNetAgent.Util.PerfMon;


namespace DotNetAgent.Sequences
{
    /// <summary>
    /// Holds one transaction's tracker stack. Once ClearSequence nulls the stack, the instance
    /// stays finished: Finished returns true, StartTracker returns false and FinishTracker only
    /// logs.
    /// </summary>
    [SecuritySafeCritical]
    public class Sequence : ISequence, IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own slot, which starts null on every thread, so one
        /// thread's transaction never sees another thread's stack.
        /// </summary>
        [ThreadStatic]
        private static Sequence currentSequence;

        /// <summary>
        /// The 200 is only an initial capacity, not a limit; CallStackSize is the limit. A null
        /// stack marks a cleared sequence, which is why most members test for null first.
        /// </summary>
        private Stack<ITracker> callStack = new Stack<ITracker>(200);

        /// <summary>
        /// Incremented on each successful StartTracker and never decremented in this class, so it
        /// counts all trackers started in the transaction, not the current stack depth.
        /// </summary>
        private int trackerCount = 0;
        /// <summary>
        /// Makes the overflow warning and the uncaptured start time happen once per sequence, at
        /// the first tracker over the limit.
        /// </summary>
        private Boolean isCallStackExceeded = false;
        

        /// <summary>
        /// The stack is already allocated by its field initializer, so a new sequence is ready for
        /// StartTracker at once.
        /// </summary>
        public Sequence()
        {
            if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("SEQUENCE STARTED");
            PerfMonitor.PerfMonUtil.IncrementCounter("1-Sequence Started");
        }

        /// <summary>
        /// Set only when StartTracker receives a tracker while the stack is empty, and reset to
        /// null by ClearSequence.
        /// </summary>
        public IRootTracker RootTracker { get; private set; }
        public DateTime RequestBeginTime { get; set; }

        public void SetRequestBeginTime(DateTime requestBeginTime)
        {
            RequestBeginTime = requestBeginTime;
        }

        /// <summary>
        /// Returns the top of the stack, or null when the sequence is cleared or has nothing
        /// pushed.
        /// </summary>
        public ITracker CurrentTracker
        {
            get 
            {
                if (callStack == null)
                    return null;
                else if (callStack.Count == 0)
                    return null;
                else 
                    return callStack.Peek();
            }
        }

        /// <summary>
        /// The tracker pushed by the last StartTracker, or the new top after a pop; the unwinding
        /// FinishTracker overloads use it as the next tracker to finish.
        /// </summary>
        public ITracker TrackerAtStart { get; protected set; }
       
        /// <summary>
        /// Creates a sequence for the calling thread when none exists. Because ClearSequence resets
        /// the slot, the next access after a finished transaction starts a fresh Sequence.
        /// </summary>
        public static ISequence NewOrCurSequence
        {
            get
            {
                if (currentSequence == null)
                {
                    currentSequence = new Sequence();
                }

                return currentSequence;
            }
        }

        /// <summary>
        /// Unlike NewOrCurSequence, this never creates one, so callers get null between
        /// transactions.
        /// </summary>
        public static ISequence CurrentSequence
        {
            get
            {
                return currentSequence;
            }
        }

        public bool Finished
        {
            get
            {
                return callStack == null;
            }

        }

        /// <summary>
        /// Pushes a tracker and returns true, or returns false when the sequence is cleared or no
        /// root tracker could be made. With CallStackSize 100, the k-th call sees trackerCount k-1,
        /// so the first 101 trackers are captured normally and the 102nd is the first over the
        /// limit. Trackers over the limit are still pushed, but they are flagged as droppable.
        /// </summary>
        public bool StartTracker(ITracker tracker, ITrackerFactory trackerFactory, IAgent agent, bool isBackgroundTransaction)
        {
            Boolean isRootTracker = false;

            if (trackerCount > agent.ConfigManager.GetCurrentConfig<IAgentConfig>().CallStackSize)
            {
                // The recorded start time later dates the footer item that
                // CreateCompleteSequenceTrack adds for uncaptured trackers.
                if (!isCallStackExceeded)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled)AgentLogger.Instance.Log.Warn("Callstack size exceeded.. Tracker will not be added to sequence..");
                    RootTracker.TrackerCountStore.UnCapturedTrackerCountData.SetStartTime(tracker.StartTime);
                }

                isCallStackExceeded = true;

                // A droppable tracker skips Exit and parent notification in FinishTracker. Setting
                // the flag here also keeps a tracker from being added to the uncaptured count
                // twice.
                if (!tracker.CanDropTracker)
                {
                    tracker.IncrementTrackerCount(RootTracker.TrackerCountStore.UnCapturedTrackerCountData);                    
                    tracker.CanDropTracker = true;
                }
            }

            if (callStack == null)
                return false;
            else
            {


                // With an empty stack, the incoming tracker only seeds the root tracker. The
                // object the factory returns, not the tracker passed in, is what gets pushed and
                // becomes TrackerAtStart.
                if (callStack.Count == 0)
                {
                    try
                    {
                        try {
                            if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("Creating root tracker..");
                            RootTracker = trackerFactory.CreateRootTracker(tracker, agent.ConfigManager, isBackgroundTransaction);
                            // A null root leaves the stack empty and returns false; the log text
                            // ties this case to background transactions.
                            if(RootTracker == null)
                            {
                                if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("Root tracker is null while create root tracker. Enable background transaction to collect background SQL calls.");
                                return isRootTracker;
                            }
                            tracker.IsRootTracker = true;
                            RootTracker.SetSequenceName(agent.ConfigManager);
                            isRootTracker = true;
                            PerfMonitor.PerfMonUtil.IncrementCounter("0-Total Transactions");
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.CriticalErrorFormat("Error while creating roottracker. {0}", ex.Message);
                            AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", ex.StackTrace.ToString());
                        }
                    }
                    finally
                    {
                        // Pushing in finally, and only when every step succeeded, keeps a partly
                        // set-up root off the stack.
                        if (isRootTracker)
                        {
                            callStack.Push((ITracker)RootTracker);
                            if (AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Root tracker for the transaction {0} is {1}", this.GetType().ToString(), tracker.Signature.MethodName);
                        }
                    }

                    // Returns without incrementing trackerCount, so the stack stays empty and the
                    // next StartTracker tries to create a root again.
                    if (!isRootTracker)
                    {
                        if (AgentLogger.Instance.Log.IsWarnEnabled)AgentLogger.Instance.Log.Warn("Root tracker could not be created.");
                        return isRootTracker;
                    }


                }
                else
                {
                    callStack.Push(tracker);
                }

                if (AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Call stack count: {0}", callStack.Count);
                 
                // The root tracker object for the first call, or the pushed tracker for nested
                // calls.
                TrackerAtStart = isRootTracker ? (ITracker)RootTracker : tracker;
                trackerCount++;
                return true;
            }
        }

        /// <summary>
        /// Applies three drop filters in order; the first match decides, and the counter is raised
        /// once. A sequence with no root tracker is never dropped.
        /// </summary>
        public bool DropSequence(IConfigurationManager configManager)
        {
            bool willDrop = false;
            if (RootTracker != null)
            {

                string seqName = RootTracker.SequenceName;
                String url = RootTracker.NormalizedUri;

                // This filter is given the sequence name, while the drop-list check below is given
                // the normalized URI.
                if (UrlFilter.SkipUrl(seqName))
                {
                    if (AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("Drop reason: Extension filter.");
                    willDrop = true;
                }
                else if (SkipUrlBasedOnSamplingFactor(seqName, configManager))
                {
                    if (AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("Drop reason: Sampling factor.");
                    willDrop = true;                    
                }
                else if (global::DotNetAgent.Util.UrlUtility.IsSequenceDrop(url, configManager.GetCurrentConfig<ISequenceDropperConfig>().SequenceDropList))
                {
                    AgentLogger.Instance.Log.Debug("Drop reason: Skip transaction.");
                    if (AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Sequence dropped for {0}", url);
                    willDrop = true;
                }
            }

            if (willDrop) PerfMonitor.PerfMonUtil.IncrementCounter("2-Sequence Dropped");


            return willDrop;
        }

        /// <summary>
        /// Samples by the metric's ActualCount: with interval 5, counts 10 and 15 are kept and 11
        /// through 14 are skipped. A sequence with no metric yet, or with no response-time data, is
        /// never skipped.
        /// </summary>
        private bool SkipUrlBasedOnSamplingFactor(string seqName, IConfigurationManager configManager)
        {
            IMetric urlMetric = MetricsController.ActiveMetricManager.FindMetric(seqName);
            if (urlMetric != null)
            {
                ICompositeMetricData compData = urlMetric.MetricData as ICompositeMetricData;
                IResponseTimeMetricData rtmetricData = compData.ApdexMetricData as IResponseTimeMetricData;
                if (rtmetricData != null)
                {
                    // Reads per-sequence config by RawSequenceName. Background transactions use
                    // their own interval in place of the agent one.
                    int intervalConfig = configManager.GetCurrentConfig<IAgentConfig>(RootTracker.RawSequenceName).TransactionTrackingRequestInterval;
                    if(RootTracker.IsBackgroundTransaction)
                        intervalConfig = configManager.GetCurrentConfig<IBackgroundTransactionConfig>(RootTracker.RawSequenceName).TrackingRequestInterval;
                    // Treating 0 as 1 keeps the modulo from dividing by zero, and it keeps every
                    // request.
                    if (intervalConfig == 0) 
                        intervalConfig = 1;

                    int count = rtmetricData.ActualCount;

                    if (count % intervalConfig != 0)
                    {
                        return true;
                    }                   
                    
                }
            }

            return false;

            
        }

        /// <summary>
        /// Attaches e only when the tracker has no exception yet, finishes that tracker, then
        /// unwinds the rest of the stack from TrackerAtStart down.
        /// </summary>
        public void FinishTracker(ITracker tracker, IException e, IAgent agent)
        {
            if(AgentLogger.Instance.Log.IsInfoEnabled)AgentLogger.Instance.Log.Info("Error finish sequence occured");           
            if (tracker.Exception == null)
                tracker.Exception = e;

            FinishTracker(tracker, agent);                        

            // Stops when the stack empties or is nulled by FinishSequence, when TrackerAtStart
            // becomes null, or when a finish makes no progress. The last check keeps an early
            // return in FinishTracker from looping forever.
            while ((callStack != null) && (callStack.Count > 0))
            {
                ITracker prevTracker = TrackerAtStart;
                FinishTracker(TrackerAtStart, agent);
                
                if (TrackerAtStart == null)
                {                    
                    break;
                }                

                if (prevTracker == TrackerAtStart)
                {
                    if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("Inconsistent sequence in finishing track sequence.");
                    break;
                }
            }

            // Anything still stacked after the loop is discarded along with the rest of the
            // sequence.
            if (callStack != null && callStack.Count > 0)
            {
                if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("Inconsistent callstack in error finishing track sequence.");
                ClearSequence();
            }
        }

        /// <summary>
        /// Exits the tracker unless it is droppable, notifies its parent, and then pops the top,
        /// whether or not the top is this tracker. Stack [root, A, B] with FinishTracker(A) pops B,
        /// finds a mismatch and clears the whole sequence.
        /// </summary>
        public void FinishTracker(ITracker tracker, IAgent agent)
        {
            if (tracker == null)
                return;


            if (callStack == null)
            {
                AgentLogger.Instance.Log.Error("Finish tracker called for a sequence that is already finished. callstack is null");
                return;
            }


            if(!tracker.CanDropTracker)
            {
                if (tracker.Exception != null)
                {
                    // Both Exit calls receive the root's TraceThresholdData, so every tracker is
                    // measured against the same transaction thresholds.
                    tracker.Exit(tracker.Exception,RootTracker.TraceThresholdData);

                }
                else
                {
                    tracker.Exit(RootTracker.TraceThresholdData);
                }

                if (tracker.ParentTracker != null)
                {
                    tracker.ParentTracker.ChildTrackerFinished(tracker, agent.ConfigManager.GetCurrentConfig<IAgentConfig>());

                }
            }

            ITracker currentTracker = callStack.Count == 0 ? null : callStack.Pop();

            if (callStack.Count > 0)
            {
                TrackerAtStart = callStack.Peek();
            }
            else
                TrackerAtStart = null;

            if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("TrackerAtStart is {0}, methodname: {1}", TrackerAtStart != null ? TrackerAtStart.GetType().ToString() : "null", TrackerAtStart != null ? TrackerAtStart.Signature.MethodName : "null");

            // Reference comparison. Only a matching pop that empties the stack, which is the
            // root's own finish, completes the transaction.
            if (tracker == currentTracker)
            {
                if (callStack.Count == 0)
                {
                    FinishSequence(tracker, agent);
                }
            }
            else
            {
                if (currentTracker != null)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Inconsistant stack. Top of stack: {0}: {1}, expected {2}, {3}", tracker.Signature.MethodName, tracker.GetType().FullName, currentTracker.Signature.MethodName, currentTracker.GetType().FullName);
                }
                ClearSequence();
            }
            
        }

        /// <summary>
        /// Does the same exit and parent notification as FinishTracker, but leaves the call stack
        /// alone. The log text marks it for asynchronous trackers, for example one taken off by
        /// RemoveTrackerFromCallStack.
        /// </summary>
        public void FinishAndAddToParent(ITracker tracker, IAgent agent)
        {
            AgentLogger.Instance.Log.Debug("Adding Asynchronous tracker to parent..");
            if (!tracker.CanDropTracker)
            {
                if (tracker.Exception != null)
                {
                    tracker.Exit(tracker.Exception, RootTracker.TraceThresholdData);

                }
                else
                {
                    tracker.Exit(RootTracker.TraceThresholdData);
                }

                if (tracker.ParentTracker != null)
                {
                    tracker.ParentTracker.ChildTrackerFinished(tracker, agent.ConfigManager.GetCurrentConfig<IAgentConfig>());

                }
            }
        }

        public void Hold()
        {
        }

        public void ReleaseHold()
        {
        }

        /// <summary>
        /// Pops the top without exiting or notifying it. It returns null when the stack is cleared
        /// or empty, and any exception is swallowed. If the stack is left empty, TrackerAtStart is
        /// not changed.
        /// </summary>
        public ITracker RemoveTrackerFromCallStack()
        {
            ITracker currentTracker = null;

            try
            {
                if (callStack != null)
                {
                    currentTracker = callStack.Count == 0 ? null : callStack.Pop();

                    if (callStack.Count > 0)
                    {
                        TrackerAtStart = callStack.Peek();
                    }
                }
            }
            catch
            {}

            return currentTracker;
        }

        /// <summary>
        /// With no name, finishes only TrackerAtStart. Otherwise it finishes trackers from the top
        /// until one whose MethodName equals the name (case-sensitive); additional data goes only
        /// to that matching tracker, before it exits. If no tracker matches, the whole stack
        /// unwinds.
        /// </summary>
        public void FinishTracker(string trackerMethodName, IAgent agent, IAdditionalData additionalData)
        {
            try
            {
                if (string.IsNullOrEmpty(trackerMethodName))
                {
                    FinishTracker(TrackerAtStart, agent);
                    return;                    
                }                

                ITracker currentTracker = TrackerAtStart;
                if (currentTracker == null)
                    return;

                // parentTracker keeps the tracker that was on top when the call began; errors are
                // charged to its component.
                ITracker parentTracker = currentTracker;                
                bool finished;
                // Each finished tracker that leaves a non-null TrackerAtStart lowers depth by 1. A
                // match on top leaves depth at 0. A match one level down reaches -1, so skipping
                // an unmatched tracker records an error.
                int depth = 1;
                do
                {                    
                    if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Checking current tracker : {0} against current tracker {1}", trackerMethodName, currentTracker.Signature.MethodName);
                    finished = string.Equals(trackerMethodName, currentTracker.Signature.MethodName);
                    if (finished && additionalData != null)
                    {
                        currentTracker.AddAdditionalData(additionalData);
                    }

                    FinishTracker(currentTracker, agent);
                    currentTracker = TrackerAtStart;
                    if (currentTracker == null)
                    {
                        break;
                    }
                    depth--;
                } while (!finished);

                if(depth < 0)
                {
                    parentTracker.ErrorCountInfo.RecordError(parentTracker.ComponentInfo.ComponentName);
                    // The null check is needed because a finish that emptied the stack has already
                    // cleared the sequence and RootTracker.
                    if (RootTracker != null) RootTracker.ErrorCountInfo.RecordError(parentTracker.ComponentInfo.ComponentName);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception while finishing custom tracker : {0}", ex);
            }
        }

        /// <summary>
        /// Errors count on the root only. A call before a root exists throws inside and is logged,
        /// not propagated.
        /// </summary>
        public void RecordExceptionCount(string exceptionType)
        {
            try
            {                
                RootTracker.ErrorCountInfo.RecordError(exceptionType);                

            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());

            }
        }

        public void RecordSqlExceptionCount(string sqlExceptionType)
        {
            try
            {
                RootTracker.ErrorCountInfo.RecordSqlError(sqlExceptionType);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());

            }
        }

        /// <summary>
        /// Idempotent: a second call only logs, but it still raises the counter. The thread-static
        /// slot is reset only when it holds this instance, so clearing a sequence from another
        /// thread leaves that thread's slot alone.
        /// </summary>
        public void ClearSequence()
        {
            PerfMonitor.PerfMonUtil.IncrementCounter("3.3-Sequence Cleared");

            if (callStack == null)
            {
                if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("Sequence already released..");
            }
            else 
            {
                

                if (currentSequence == this)
                {
                    if(AgentLogger.Instance.Log.IsInfoEnabled)AgentLogger.Instance.Log.Info("Releasing sequence ");
                    if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Sequence Cleared for {0}",RootTracker != null ? RootTracker.SequenceName:"RootTracker is null");
                    if(AgentLogger.Instance.Log.IsDebugEnabled && RootTracker != null)AgentLogger.Instance.Log.DebugFormat("Time taken: {0}",RootTracker.DurationInMilliSeconds);
                    currentSequence = null;
                }
                else
                {
                    AgentLogger.Instance.Log.DebugFormat("Clear sequence called but current sequence and this are not the same. sT: {0}", new System.Diagnostics.StackTrace().ToString());
                }

                // Trackers still stacked are cleared before the stack is nulled. Nulling the stack
                // is what makes Finished true and stops every later StartTracker.
                foreach (ITracker tracker in callStack)
                {
                    tracker.Clear();
                }

                callStack.Clear();
                callStack = null;
                RootTracker = null;
                TrackerAtStart = null;
            }
        }

        /// <summary>
        /// Reached from FinishTracker only after the last pop, so the stack is normally empty and
        /// the warning marks an unwind after an application exception. Thread details are set first
        /// so both services see them. ClearSequence always runs last, whether or not either service
        /// was called.
        /// </summary>
        private void FinishSequence(ITracker tracker, IAgent agent)
        {
            if (RootTracker == null)
            {
                return;
            }
            else
            {               
                if (callStack == null)
                {                    
                    return;
                }

                if(AgentLogger.Instance.Log.IsInfoEnabled)AgentLogger.Instance.Log.Info("Finish sequence called.");

                if (callStack.Count > 0)
                {
                    if (AgentLogger.Instance.Log.IsWarnEnabled)
                    {
                        AgentLogger.Instance.Log.WarnFormat("The callstack is not empty, there seems to be a mismatch or the sequence is finished due to an exception which occured in the application. Callstack count: {0}", callStack.Count.ToString());
                    }
                }

                SetThreadDetails();

                // The current config must also implement IAgentPreformanceConfig for this cast to
                // succeed.
                if (!((IAgentPreformanceConfig)agent.ConfigManager.GetCurrentConfig<IAgentConfig>()).DisableFinishSequence)
                {
                    PerfMonitor.PerfMonUtil.IncrementCounter("3-Sequence Finished");
                    agent.TrackMetricDataService.FinishSequence(RootTracker);
                }

                // A trace type with none of these bits set reaches the trace service only when the
                // root has an error.
                StackTraceTypes traceConfigMask      = StackTraceTypes.CPUThreshold 
                                                     | StackTraceTypes.ExtThreshold
                                                     | StackTraceTypes.SQLThreshold
                                                     | StackTraceTypes.RTThreshold
                                                     | StackTraceTypes.HandledException;

                StackTraceTypes traceType = tracker.GetTraceType(agent.ConfigManager);
                AgentLogger.Instance.Log.DebugFormat("Transaction violated: {0}", traceType.ToString());

                if ((traceType & traceConfigMask) != StackTraceTypes.None
                    || RootTracker.HasError)
                {
                    if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Finish sequence is called. Sequence track service is called... {0}", tracker.Exception != null ? "error sequence" : "no exceptions");
                    agent.SeqeunceTrackService.FinishSequence(RootTracker);
                }
                ClearSequence();
            }
        }

        /// <summary>
        /// Marks the root as errored before unwinding, so FinishSequence sends a trace whatever the
        /// thresholds. A root tracker and a non-null exception are required.
        /// </summary>
        public void ErroredFinshSequence(ITracker tracker, IAgent agent, IException exception)
        {
            if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("-------Errorerfinishsequence start-----------");
            RootTracker.HasError = true;
            RootTracker.InnerException = exception.InnerException;
            RootTracker.Exception = exception;
            FinishTracker(tracker, exception, agent);            
            if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("-------Errorerfinishsequence end-----------");
        }

        #region IDisposable Members

        public bool IsHttpTracker
        {
            get;
            private set;
        }

        /// <summary>
        /// Disposing only clears the sequence; disposing a finished sequence only logs.
        /// </summary>
        public void Dispose()
        {
            Release();
        }

        #endregion

        
        public bool Release()
        {
            this.ClearSequence();
            return true;
        }

        /// <summary>
        /// Records the thread that runs FinishSequence on the root tracker.
        /// </summary>
        [SecuritySafeCritical]
        private void SetThreadDetails()
        {
            RootTracker.ThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
            RootTracker.ThreadName = System.Threading.Thread.CurrentThread.Name;
        }
    }

    /// <summary>
    /// Captures the root tracker and its name when constructed, so the sequence must already have a
    /// root tracker. Process does nothing, and ProcessFinished is a plain flag for callers.
    /// </summary>
    public class SequenceProcessor : ISequenceProcessor, IProcessor
    {
        public SequenceProcessor(ISequence sequence, ISequenceTrackManager seqTrackManager)
        {
            RootTracker = sequence.RootTracker;
            SequenceName = sequence.RootTracker.SequenceName;
            this.TransactionDetails = new TransactionDetails(SequenceName);
            SeqeunceTrackManager = seqTrackManager;
        }

        public string SequenceName { get; private set; }
        public IRootTracker RootTracker { get; private set; }
        public ITransactionDetails TransactionDetails { get; private set; }

        public void Process(IAgentConfig config)
        {
        }


        public ISequenceTrackManager SeqeunceTrackManager { get; private set; }


        public bool ProcessFinished
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Builds the trace tree for one finished root tracker and writes it out. The tree exists only
    /// after CreateCompleteSequenceTrack has run on a root at least as long as the minimum tracker
    /// duration.
    /// </summary>
    public class SequenceTrack : ISequenceTrack, IJSONWriter, IProtocolWriter
    {
        private IRootTracker rootTracker;
        private ITransactionDetails transactionDetails;
        /// <summary>
        /// The Unix epoch. Start times become milliseconds since it, so a StartTime one second
        /// after it gives 1000. Its Kind is unspecified, so the subtraction uses raw ticks whatever
        /// the Kind of StartTime.
        /// </summary>
        private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Both stay null until CreateCompleteSequenceTrack builds them, and stay null when the
        /// root is too short.
        /// </summary>
        private SequenceTrackItem rootTraceItem;
        private SequenceTrackItem headerTraceItem;        
                                

        public SequenceTrack(IRootTracker rootTracker, ITransactionDetails transactionDetails)
        {
            this.rootTracker = rootTracker;
            this.transactionDetails = transactionDetails;
        }


        /// <summary>
        /// Returns 0 when no root tracker was given.
        /// </summary>
        public long Duration
        {
            get
            {
                if (rootTracker != null)
                    return rootTracker.DurationInMilliSeconds;

                return 0;
            }
        }

        public IRootTracker RootTracker
        {
            get
            {
                return rootTracker;
            }
        }

        /// <summary>
        /// Returns the trace-type flags as a number, or StackTraceTypes.None when there is no root.
        /// </summary>
        public long GetTraceReason(IConfigurationManager configManager)
        {
            StackTraceTypes traceReason = StackTraceTypes.None;
            if (rootTracker != null)
            {
                traceReason = rootTracker.GetTraceType(configManager);
            }

            return (int)traceReason;
        }

        public void CreateCompleteSequenceTrack(IConfigurationManager configManager)
        {
            try
            {
                if (rootTracker == null)
                {
                    if(AgentLogger.Instance.Log.IsWarnEnabled)AgentLogger.Instance.Log.Warn("Root tracker is null. Sequence store capacity may have been exceeded.");
                    return;
                }

                if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Creating sequence track for sequence {0}", transactionDetails.TransactionName);                

                // The component must be built before ComponentInfo is read for the root item. The
                // root also counts itself as a captured tracker.
                rootTracker.ConstructComponent(rootTracker.ConnectionInfoBuilder, DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());                
                rootTracker.IncrementTrackerCount(rootTracker.TrackerCountStore.CapturedTrackerCountData);
                object callerinfo = rootTracker.CallerInfo();

                if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.Debug("calling datacontext");

                // An errored root always uses the computed method name, even when a formatted name
                // exists.
                string methodName = (!string.IsNullOrEmpty(rootTracker.FormattedName) && !rootTracker.HasError) ? rootTracker.FormattedName : rootTracker.GetFormattedMethodName();
                if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("seqtrack method name: {0}", methodName);

                int minTrackerDuration = configManager.GetCurrentConfig<IAgentConfig>().MinimumTrackerDuration;

                long duration = rootTracker.DurationInMilliSeconds;
                long exclusiveDuration = rootTracker.ExclusiveDurationInMilliSeconds;

                // When the root is shorter than the minimum duration, no tree is built and
                // headerTraceItem stays null. Write and AddJSONObject both check for null.
                if (duration >= minTrackerDuration)
                {
                    rootTraceItem = new SequenceTrackItem((long)(rootTracker.StartTime - baseTime).TotalMilliseconds,
                                                      methodName,
                                                      rootTracker.ComponentInfo.ComponentName,
                                                      duration,
                                                      exclusiveDuration,
                                                      callerinfo,
                                                      rootTracker.SpanId);

                    // Each top-level child is walked with the root as parent, so child counts fold
                    // into the root's ComponentCountInfo.
                    if (rootTracker.Children != null)
                    {
                        foreach (ITracker child in rootTracker.Children)
                        {
                            AddChildItem(rootTraceItem, child, minTrackerDuration, rootTracker);
                        }
                    }

                    // The external component map is taken only after the walk, because the walk is
                    // what fills the root's counts.
                    if (transactionDetails != null)
                    {
                        transactionDetails.SetExternalCompMap(rootTracker.ComponentCountInfo.ExternalCompCountMap);
                    }

                    // Trackers that went past CallStackSize appear as one summary item, the last
                    // child of the root, dated from the first overflow.
                    if (RootTracker.TrackerCountStore.UnCapturedTrackerCountData.HasData)
                    {
                        SequenceTrackItem unCaptureTraceItem = new SequenceTrackItem((long)(rootTracker.TrackerCountStore.UnCapturedTrackerCountData.StartTime - baseTime).TotalMilliseconds,
                                                                    RootTracker.TrackerCountStore.GetFooterSummary(),
                                                                    string.Empty,
                                                                    0,
                                                                    0,
                                                                    callerinfo,
                                                                    null);
                        rootTraceItem.AddChild(unCaptureTraceItem);
                    }                    

                    // The header wraps the root with the same total duration and zero exclusive
                    // time; output starts from this item.
                    headerTraceItem = new SequenceTrackItem((long)(rootTracker.StartTime - baseTime).TotalMilliseconds,
                                                  RootTracker.TrackerCountStore.GetHeaderSummary(),
                                                  string.Empty,
                                                  duration,
                                                  0,
                                                  null,
                                                  null);
                    headerTraceItem.AddChild(rootTraceItem);
                }                                  


                // Transaction details are set even when the root was too short to get a tree.
                if (transactionDetails != null)
                {
                    transactionDetails.SetTransactionDetails(rootTracker, configManager);
                }
                else
                {
                    AgentLogger.Instance.Log.Error("ITransactionDetails not set");
                }

            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}",exception.ToString());
            }
        }

        /// <summary>
        /// Each visited tracker gets its component built, counts as captured, folds its counts into
        /// parentTracker, and adds its name to the root's external components when it is external.
        /// Only trackers that pass the outer test have their children visited; the subtree of a
        /// tracker that fails it is skipped whole.
        /// </summary>
        private void AddChildItem(SequenceTrackItem trackItem, ITracker tracker, int minTrackerDuration, ITracker parentTracker)
        {
            try
            {
                if(AgentLogger.Instance.Log.IsDebugEnabled)AgentLogger.Instance.Log.DebugFormat("Creating child sequence track item for sequence {0}, {1} | {2}", transactionDetails.TransactionName, tracker.Signature.MethodName, tracker.ExclusiveDurationInMilliSeconds);
                long duration = tracker.DurationInMilliSeconds;
                long exclusiveDuration = tracker.ExclusiveDurationInMilliSeconds;

                tracker.ConstructComponent(tracker.ConnectionInfoBuilder, DotNetAgent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>());                
                tracker.IncrementTrackerCount(rootTracker.TrackerCountStore.CapturedTrackerCountData);

                if (parentTracker != null)
                {
                    parentTracker.ComponentCountInfo.AddCountInfo(tracker.ComponentCountInfo);
                    parentTracker.ErrorCountInfo.AddCountInfo(tracker.ErrorCountInfo);
                }

                if (tracker.ConnectionInfoBuilder.IsExternal)
                    rootTracker.TrackerCountStore.RecordExternalComponent(tracker.ComponentInfo.ComponentName);

                // The outer test lets a tracker through when it is long overall, long exclusively,
                // makes an external call, or threw.
                if ((exclusiveDuration >= minTrackerDuration ||
                    duration >= minTrackerDuration ||
                    tracker.HasExternalCall)
                    || tracker.Exception != null)
                {
                    SequenceTrackItem childTraceItem;
                    // Dropping overall duration here means a tracker that is long only because of
                    // its children gets no item of its own. With a minimum of 10, a tracker of 50
                    // ms with 2 ms exclusive hands its children to the nearest shown ancestor's
                    // item.
                    if ((exclusiveDuration >= minTrackerDuration ||
                    tracker.HasExternalCall)
                    || tracker.Exception != null)
                    {
                        object callerinfo = tracker.CallerInfo();

                        string methodName = string.IsNullOrEmpty(tracker.FormattedName) ? tracker.GetFormattedMethodName() : tracker.FormattedName;

                        childTraceItem = new SequenceTrackItem((long)(tracker.StartTime - baseTime).TotalMilliseconds,
                                                           methodName,
                                                           tracker.ComponentInfo.ComponentName,
                                                           duration,
                                                           exclusiveDuration,
                                                           callerinfo,
                                                           tracker.SpanId);
                        trackItem.AddChild(childTraceItem);
                    }
                    else
                    {
                        childTraceItem = trackItem;
                    }

                    IList<ITracker> children = tracker.Children;
                    if (children != null && children.Count > 0)
                    {
                        foreach (ITracker child in children)
                        {
                            AddChildItem(childTraceItem, child, minTrackerDuration, tracker);
                        }
                    }

                }
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
        }
		
		/// <summary>
		/// Transaction details are always written first. Then the header is written, followed by
		/// its direct children, which is the root item.
		/// </summary>
		public void Write(TextWriter writer)
        {
            transactionDetails.Write(writer);

            if (headerTraceItem == null)
                return;

            headerTraceItem.Write(writer);   

            foreach (SequenceTrackItem childTraceItem in headerTraceItem.Children)
            {
                childTraceItem.Write(writer);
            }
        }

        /// <summary>
        /// Wraps one track as a single nested list in jsonList: transaction details, then the
        /// header tree, each skipped when null.
        /// </summary>
        public void AddJSONObject(IList<object> jsonList)
        {
            IList<object> seqTrackJSONObj = new List<object>();
            if (transactionDetails != null)
                transactionDetails.AddJSONObject(seqTrackJSONObj);

            if (headerTraceItem != null)
                headerTraceItem.AddJSONObject(seqTrackJSONObj);

            jsonList.Add(seqTrackJSONObj);
        }

        /// <summary>
        /// Clears only the transaction details; the built trace items stay in place.
        /// </summary>
        public void Clear()
        {
            transactionDetails.Clear();
        }
    }
}
