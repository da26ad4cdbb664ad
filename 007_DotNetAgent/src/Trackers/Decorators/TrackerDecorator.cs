/*
 * Base for wrappers around an ITracker. Most members forward to the wrapped instance, so reads and
 * writes reach its state and the decorator keeps almost none of its own. Subclasses must supply
 * the three Track methods and GetTraceType, and can override the virtual members to change what
 * callers see. Besides the abstract members, only DataContext, GenerateStackTrace and the
 * HasMetricToReport setter do not forward.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.AdditionalData;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.CountStore;
using DotNetAgent.BasicTypes.Trackers.Components;
using System;
using System.Collections.Generic;

namespace DotNetAgent.Trackers.Decorators
{
    public abstract class TrackerDecorator : ITracker
    {
        /// <summary>
        /// The wrapped tracker; subclasses read it directly, and every forwarding member
        /// dereferences it, so it must be non-null.
        /// </summary>
        protected ITracker rootTracker;
        public abstract void TrackMetric( IRootTracker rootTracker, IAgentConfig config );
        public abstract void TrackComponent( IRootTracker rootTracker, IAgentConfig config );
        public abstract void TrackError( IRootTracker rootTracker, IAgentConfig config );

        public abstract StackTraceTypes GetTraceType( IConfigurationManager configManager );
        /// <summary>
        /// Stores the reference as given; nothing is copied.
        /// </summary>
        public TrackerDecorator( ITracker rootTracker )
        {
            this.rootTracker = rootTracker;
        }

        public string ThisObjectForTracker { get { return rootTracker.ThisObjectForTracker; } }

        public string FormattedName { get { return rootTracker.FormattedName; } }

        public DateTime StartTime { get { return rootTracker.StartTime; } }

        public DateTime EndTime { get { return rootTracker.EndTime; } }

        public long DurationInMilliSeconds { get { return rootTracker.DurationInMilliSeconds; } }

        public long ExclusiveDurationInMilliSeconds { get { return rootTracker.ExclusiveDurationInMilliSeconds; } }

        public long ChildDurationInMilliSeconds { get { return rootTracker.ChildDurationInMilliSeconds; } }

        public IException Exception
        {
            get { return rootTracker.Exception; }
            set { rootTracker.Exception = value; }
        }

        public ITracker ParentTracker { get { return rootTracker.ParentTracker; } }

        /// <summary>
        /// The setter discards its value and the getter always asks the wrapped tracker, so
        /// assigning through this decorator has no effect unless a subclass overrides it.
        /// </summary>
        public virtual bool HasMetricToReport { get { return rootTracker.HasMetricToReport; } set { } }

        /// <summary>
        /// Setters like this one write into the wrapped tracker, so changes are visible to anyone
        /// holding it directly.
        /// </summary>
        public bool IsRootTracker { get { return rootTracker.IsRootTracker; } set { rootTracker.IsRootTracker = value; } }

        public IJointPointSignature Signature { get { return rootTracker.Signature; } }

        public System.Collections.Generic.IList<ITracker> Children { get { return rootTracker.Children; } }

        /// <summary>
        /// Kept on the decorator itself rather than forwarded, and only subclasses can set it.
        /// </summary>
        public object DataContext { get; protected set; }

        public void ChildTrackerFinished( ITracker tracer, IAgentConfig agentConfig )
        {
            rootTracker.ChildTrackerFinished( tracer, agentConfig );
        }

        /// <summary>
        /// Both Exit overloads are virtual, so a subclass can act before or after the wrapped
        /// tracker ends; by default they only forward.
        /// </summary>
        public virtual void Exit( IException e, ITraceThresholdData traceThresholdData )
        {
            rootTracker.Exit( e, traceThresholdData );
        }

        public virtual void Exit( ITraceThresholdData traceThresholdData )
        {
            rootTracker.Exit( traceThresholdData );
        }

        public virtual object CallerInfo()
        {
            return rootTracker.CallerInfo();
        }

        public virtual string GetFormattedMethodName()
        {
            return rootTracker.GetFormattedMethodName();
        }

        public void Release()
        {
            rootTracker.Release();
        }
        public void Clear()
        {
            rootTracker.Clear();
        }
        /// <summary>
        /// Does nothing and never reaches the wrapped tracker.
        /// </summary>
        public void GenerateStackTrace() { }
        public object GetTrace( string key )
        {
            return rootTracker.GetTrace( key );
        }

        /// <summary>
        /// These are virtual, and RootTrackerDecorator.GetTraceType reads ComponentCountInfo,
        /// ErrorCountInfo and CPUTime through them, so overriding them changes which stack-trace
        /// flags it adds.
        /// </summary>
        public virtual IComponentInfo ComponentInfo { get { return rootTracker.ComponentInfo; } }
        public virtual IComponentCountInfo ComponentCountInfo { get { return rootTracker.ComponentCountInfo; } }
        public virtual IErrorCountInfo ErrorCountInfo { get { return rootTracker.ErrorCountInfo; } }

        public IConnectionInfo ConnectionInfo { get { return rootTracker.ConnectionInfo; } }
        public virtual void ConstructComponent( IConnectionInfoBuilder builder, IAgentConfig agentConfig )
        {
            rootTracker.ConstructComponent( builder, agentConfig );
        }

        /// <summary>
        /// Setting CPUTime writes to the wrapped tracker, so a later read through either object
        /// sees the new value unless a subclass overrides this property.
        /// </summary>
        public virtual TimeSpan CPUTime
        {
            get
            {
                return rootTracker.CPUTime;
            }
            set
            {
                rootTracker.CPUTime = value;
            }
        }

        /// <summary>
        /// Thread values likewise live on the wrapped tracker; the decorator reports whatever that
        /// tracker holds.
        /// </summary>
        public virtual long ThreadID
        {
            get
            {
                return rootTracker.ThreadID;
            }
            set
            {
                rootTracker.ThreadID = value;
            }
        }

        public virtual string ThreadName
        {
            get
            {
                return rootTracker.ThreadName;
            }
            set
            {
                rootTracker.ThreadName = value;
            }
        }
        public bool HasExternalCall
        {
            get
            {
                return rootTracker.HasExternalCall;
            }
        }

        public virtual void GetTraceJsonMap( IDictionary<string, object> traceDataMap )
        {
            rootTracker.GetTraceJsonMap( traceDataMap );
        }

        /// <summary>
        /// Non-virtual, like the other forwarding members without the modifier, so subclasses
        /// cannot change how it is read or set.
        /// </summary>
        public bool CanDropTracker
        {
            get
            {
                return rootTracker.CanDropTracker;
            }
            set
            {
                rootTracker.CanDropTracker = value;
            }
        }

        public int RecursiveCount
        {
            get
            {
                return rootTracker.RecursiveCount;
            }
            set
            {
                rootTracker.RecursiveCount = value;
            }
        }

        public int LoopCount
        {
            get
            {
                return rootTracker.LoopCount;
            }
            set
            {
                rootTracker.LoopCount = value;
            }
        }

        public ITracker FirstChild
        {
            get
            {
                return rootTracker.FirstChild;
            }
        }

        public IDictionary<string, string> CustomParams
        {
            get
            {
                return rootTracker.CustomParams;
            }
        }

        public IConnectionInfoBuilder ConnectionInfoBuilder
        {
            get
            {
                return rootTracker.ConnectionInfoBuilder;
            }
        }

        /// <summary>
        /// Adds no copy: callers get whatever list the wrapped tracker returns.
        /// </summary>
        public IList<IAdditionalData> AdditionalDataList
        {
            get
            {
                return rootTracker.AdditionalDataList;
            }
        }

        public bool HasDistributedTrace
        {
            get
            {
                return rootTracker.HasDistributedTrace;
            }
        }

        public string SpanId
        {
            get
            {
                return rootTracker.SpanId;
            }
        }

        /// <summary>
        /// Any duration bookkeeping happens on the wrapped tracker, which the duration properties
        /// above also read.
        /// </summary>
        public void AddDuration( ITracker tracker )
        {
            rootTracker.AddDuration( tracker );
        }

        public void AddCustomParam( string parameterKey, string parameterValue )
        {
            rootTracker.AddCustomParam( parameterKey, parameterValue );
        }

        /// <summary>
        /// The wrapped tracker compares itself against the argument; the decorator plays no part in
        /// the comparison.
        /// </summary>
        public bool CompareTo( ITracker tracker )
        {
            return rootTracker.CompareTo( tracker );
        }

        public void AddAdditionalData( IAdditionalData additionalData )
        {
            rootTracker.AddAdditionalData( additionalData );
        }

        public void SetConnectionInfoBuilder( IConnectionInfoBuilder connectionInfoBuilder )
        {
            rootTracker.SetConnectionInfoBuilder( connectionInfoBuilder );
        }

        /// <summary>
        /// Virtual, so a subclass may change how counts are added to the given data; by default the
        /// wrapped tracker increments it.
        /// </summary>
        public virtual void IncrementTrackerCount( ITrackerCountData trackerCountData )
        {
            rootTracker.IncrementTrackerCount( trackerCountData );
        }
    }
}
