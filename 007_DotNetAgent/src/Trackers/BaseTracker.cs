/*
 * Serves as the abstract base for trackers that time one instrumented method call and place it in
 * a per-transaction tree. The constructor registers each tracker with the shared
 * ITransactionTrackerState: it reads the parent id, resolves the parent tracker from the state's
 * Trackers, then pushes itself onto the call stack to obtain its TrackerId. End calls Exit, which
 * runs the subclass's Finish, and then pops the tracker from the state; RemoveSegmentFromCallStack
 * pops it without finishing. Clear walks the whole child subtree and releases every node. Most
 * other members are empty virtual hooks that subclasses such as DefaultTracker fill in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.Components;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.AdditionalData;
using System.Collections.Concurrent;

namespace DotNetAgent.Trackers
{
    public abstract class BaseTracker : ITracker
    {
        #region Private Fields

        protected readonly DateTime baseTime = new DateTime(1970, 1, 1);
        protected bool isComponentBuilt = false;
        protected readonly ITransactionTrackerState _transactionTrackerState;

        #endregion

        #region Constructor

        public BaseTracker()
        {
        }

        public BaseTracker(ITransactionTrackerState transactionTrackerState, IJointPointSignature signature, IMetricManager metricManager)
        {
            // Any exception here is logged and swallowed, so the object is still created, but the
            // assignments after the failing step are skipped and keep their defaults. For example,
            // with a null signature the failure comes at ThisObjectForTracker, so StartTime,
            // TrackerId and the counters stay unset.
            try
            {
                Signature = signature;
                _transactionTrackerState = transactionTrackerState;

                // This is queried before CallStackPush adds this tracker, so the state is asked
                // about the parent as it stood before this tracker joined. SetParentTracker on the
                // next line depends on this value.
                ParentTrackerId = _transactionTrackerState.ParentTrackerId(this);
                SetParentTracker(_transactionTrackerState);
                // A missing type falls back to the literal "NULL", so CompareTo and UniqueId
                // compare a fixed string rather than null or empty.
                ThisObjectForTracker = !String.IsNullOrEmpty(signature.ThisObjectType) ? signature.ThisObjectType : "NULL";
                StartTime = DateTime.UtcNow;

                // Records the thread that did the push, which is read back through
                // CallStackPushThreadId.
                CallStackPushThreadId = Thread.CurrentThread.ManagedThreadId;
                TrackerId = CallStackPush();
                // Both counters start at 1, meaning this single call.
                // DefaultTracker.ChildTrackerFinished raises them when it merges recursive or
                // repeated calls into one tracker.
                RecursiveCount = 1;
                LoopCount = 1;
                // This is decided by the method name alone: "GetAsync" gives true and "Get" gives
                // false.
                IsAsync = signature.MethodName.EndsWith("Async");
                IsReturnObjAvailable = false;

                DurationInMilliSeconds = 0;
                ChildDurationInMilliSeconds = 0;
                ExclusiveDurationInMilliSeconds = 0;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in creating tracker: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Virtual so that a subclass can change how the tracker is pushed; the returned int
        /// becomes TrackerId.
        /// </summary>
        public virtual int CallStackPush()
        {
            return _transactionTrackerState.CallStackPush(this);
        }

        private void SetParentTracker(ITransactionTrackerState transactionTrackerState)
        {
            try
            {
                // No parent id means a top-level call, so ParentTracker stays null. An id that the
                // Trackers collection cannot resolve is logged and likewise leaves it null.
                if (transactionTrackerState != null && ParentTrackerId != null)
                    ParentTracker = transactionTrackerState.Trackers[(int)ParentTrackerId];
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in setting parent tracker: {0}", e.ToString());
            }
        }
        #endregion

        #region Public Properties

        public int? ParentTrackerId { get; }
        public int TrackerId { get; }
        /// <summary>
        /// A new GUID in "N" format is 32 hex digits with no dashes, and the first 16 are kept, so
        /// each tracker gets its own 16-character span id.
        /// </summary>
        public string SpanId { get; } = Guid.NewGuid().ToString("N").Substring(0, 16);
        public string ThisObjectForTracker { get; protected set; }
        public string FormattedName { get; protected set; }
        public IHttpConnectionInfo HttpConnectionInfo { get; protected set; }
        public abstract bool HasMetricToReport { get; }
        public DateTime StartTime { get; protected set; }
        public DateTime EndTime { get; protected set; }
        public ITracker ParentTracker { get; protected set; }
        public virtual bool IsRootTracker { get; set; }
        public IJointPointSignature Signature { get; private set; }
        public virtual IList<ITracker> Children { get; protected set; }
        public IException Exception { get; set; }
        public abstract object UniqueId { get; }
        public IComponentInfo ComponentInfo { get; protected set; }
        public IConnectionInfo ConnectionInfo { get; protected set; }
        public bool HasExternalCall { get; protected set; }
        public bool CanDropTracker { get; set; }
        public int RecursiveCount { get; set; }
        public int LoopCount { get; set; }
        public ITracker FirstChild { get; protected set; }
        public IConnectionInfoBuilder ConnectionInfoBuilder { get; protected set; }
        public IList<IAdditionalData> AdditionalDataList { get; protected set; }
        public bool HasDistributedTrace { get; protected set; }


        public long DurationInMilliSeconds { get; protected set; }
        public long ExclusiveDurationInMilliSeconds { get; protected set; }
        public long ChildDurationInMilliSeconds { get; protected set; }
        public bool IsAsync { get; set; }
        public bool IsReturnObjAvailable { get; set; }
        public int CallStackPushThreadId { get; protected set; }
        #endregion

        /// <summary>
        /// Finishes before storing the error, so Finish sees the previous Exception value here;
        /// DefaultTracker overrides this to store the error first.
        /// </summary>
        public virtual void Exit(IException e)
        {
            Finish();
            Exception = e;
        }

        public virtual void Exit()
        {
            Finish();
        }
      
        public virtual object CallerInfo()
        {
            return null;
        }

        public virtual object ExportInfo(Dictionary<string, object> spanMap)
        {
            return null;
        }

        public virtual void TrackMetric(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {

        }

        /// <summary>
        /// Builds the method name with empty parentheses, the exception type after " Error: " when
        /// there is one, and averages of the exclusive duration using integer division. For
        /// RecursiveCount 3 and 90 ms it appends " [3 Recursions - Avg 30 ms]"; with LoopCount 4
        /// the same 90 ms gives " [4 Times - Avg 22 ms]".
        /// </summary>
        public virtual string GetFormattedMethodName()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Signature.MethodName);
            sb.Append("(");

            sb.Append(")");

            if (Exception != null)
                sb.Append(" Error")
                  .Append(": ")
                  .Append(Exception.ExceptionType);

            var duration = ExclusiveDurationInMilliSeconds;
            if (RecursiveCount > 1)
                sb.AppendFormat(" [{0} Recursions - Avg {1} ms]", RecursiveCount, duration / RecursiveCount);

            if (LoopCount > 1)
                sb.AppendFormat(" [{0} Times - Avg {1} ms]", LoopCount, duration / LoopCount);

            return sb.ToString();
        }

        /// <summary>
        /// Drops the signature reference. Members that read Signature, such as CompareTo and
        /// GetFormattedMethodName, must not be called afterwards.
        /// </summary>
        public virtual void Release()
        {
            if (Signature != null)
                Signature = null;
        }

        /// <summary>
        /// Walks the subtree with an explicit stack instead of recursion, so deep call trees do not
        /// grow the thread stack. Null children are skipped; each other descendant is released, and
        /// its ThisObjectForTracker is blanked when it is a BaseTracker. This tracker's own
        /// Children list is left in place.
        /// </summary>
        public virtual void Clear()
        {
            ThisObjectForTracker = string.Empty;
            Release();

            if (Children == null)
                return;

            var childStack = new Stack<ITracker>(Children);

            while (childStack.Count > 0)
            {
                var child = childStack.Pop();

                if (child == null)
                    continue;

                var baseTracker = child as BaseTracker;
                if (baseTracker != null)
                    baseTracker.ThisObjectForTracker = string.Empty;
                child.Release();

                if (child.Children != null)
                {
                    foreach (var c in child.Children)
                        childStack.Push(c);
                }
            }
        }

        public virtual void GenerateStackTrace() { }

        public virtual object GetTrace(string key)
        { return null; }

        public virtual StackTraceTypes GetTraceType(IConfigurationManager configManager)
        {
            return StackTraceTypes.None;
        }

        public virtual void TrackComponent(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {

        }
        public virtual void TrackError(ITransactionMetricData transactionMetricData, IAgentConfig config)
        {

        }

        public abstract void Finish();

        public virtual void ConstructComponent(IAgentConfig agentConfig)
        { 
        }

        public virtual void ConstructConnectionInfo(IAgentConfig agentConfig)
        { 
        }

        public virtual void GetTraceJsonMap(IDictionary<string, object> traceDataMap)
        { }

        public abstract void ChildTrackerFinished(ITracker tracer, IAgentConfig agentConfig);

        public virtual void AddDuration(ITracker tracker)
        { }

        /// <summary>
        /// Two trackers match when both the object type string and the method name are equal.
        /// DefaultTracker uses this to spot recursion (a child matches its parent) and loops (a
        /// child matches the previous sibling).
        /// </summary>
        public virtual bool CompareTo(ITracker tracker)
        {
            if (tracker == null)
                return false;
            else
                return ((ThisObjectForTracker == tracker.ThisObjectForTracker) && (Signature.MethodName == tracker.Signature.MethodName));
        }

        public virtual void SetConnectionInfoBuilder(IConnectionInfoBuilder connectionInfoBuilder)
        {
            ConnectionInfoBuilder = connectionInfoBuilder;
        }

        /// <summary>
        /// Null entries are ignored. AdditionalDataList must already exist, which DefaultTracker
        /// ensures in InitializeInfo.
        /// </summary>
        public virtual void AddAdditionalData(IAdditionalData additionalData)
        {
            if (additionalData != null)
                AdditionalDataList.Add(additionalData);
        }

        /// <summary>
        /// Finishes timing first and only then pops, so the state sees final durations when it
        /// removes the tracker; forceEnd is passed through as the third argument.
        /// </summary>
        public void End(bool forceEnd)
        {
            Exit();
            _transactionTrackerState.CallStackPop(this, true, forceEnd);
        }
        public void End()
        {
            Exit();
            _transactionTrackerState.CallStackPop(this, true, false);
        }

        public void End(IException e)
        {
            Exit(e);
            _transactionTrackerState.CallStackPop(this, true, false);
        }

        /// <summary>
        /// Marks the return object as available and pops with false where End passes true. Exit is
        /// not called, so EndTime and the durations are not computed here.
        /// </summary>
        public void RemoveSegmentFromCallStack()
        {
            IsReturnObjAvailable = true;
            _transactionTrackerState.CallStackPop(this, false, false);
        }

        /// <summary>
        /// By default each tracker counts as a plain method call; subclasses can override this to
        /// bump a more specific counter.
        /// </summary>
        public virtual void IncrementTrackerCount(ITrackerCountInfo trackerCountData)
        {
            trackerCountData.IncrementTotalMethodCount();
        }
    }
}
