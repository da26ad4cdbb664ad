/*
 * Defines one timed node in a tree of trackers, with start and end times, a span id, a parent, a
 * first child and a child list. Duration is exposed as separate total, exclusive and child values
 * in milliseconds. A tracker finishes through the Exit and End overloads, tells its parent through
 * ChildTrackerFinished, and feeds transaction metric data through TrackMetric, TrackComponent and
 * TrackError. Component, connection and HTTP connection details sit beside a connection info
 * builder that can be replaced, and extra data is kept in a list.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Http;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.BasicTypes.Trackers.Components;
using DotNetAgent.BasicTypes.AdditionalData;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface ITracker
    {
        DateTime StartTime { get;}

        DateTime EndTime { get;}

        String SpanId { get;}

        long DurationInMilliSeconds { get;}

        long ExclusiveDurationInMilliSeconds { get;}

        long ChildDurationInMilliSeconds { get;}

        IException Exception { get; set;}

        String ThisObjectForTracker { get;}

        String FormattedName { get;}

        ITracker ParentTracker { get;}

        ITracker FirstChild { get;}

        Boolean HasMetricToReport { get;}

        Boolean IsRootTracker { get; set;}

        IJointPointSignature Signature { get;}

        IList<ITracker> Children { get;}
        
        void ChildTrackerFinished(ITracker tracker, IAgentConfig agentConfig);

        void Exit(IException e);

        void Exit();

        void End();

        void End(Boolean forceEnd);

        void End(IException e);

        Object CallerInfo();

        /// <summary>
        /// Takes a span map keyed by strings and returns Object, so callers must cast the result.
        /// </summary>
        Object ExportInfo(Dictionary<String, Object> spanMap);

        int CallStackPush();
        
        void TrackMetric(ITransactionMetricData transactionMetricData, IAgentConfig config);

        void TrackComponent(ITransactionMetricData transactionMetricData, IAgentConfig config);

        void TrackError(ITransactionMetricData transactionMetricData, IAgentConfig config);

        String GetFormattedMethodName();

        void Release();

        void Clear();

        void GenerateStackTrace();

        Object GetTrace(String key);

        IComponentInfo ComponentInfo{ get;}

        IConnectionInfo ConnectionInfo{ get;}

        IHttpConnectionInfo HttpConnectionInfo { get;}

        void ConstructComponent(IAgentConfig agentConfig);

        void ConstructConnectionInfo(IAgentConfig agentConfig);

        StackTraceTypes GetTraceType(IConfigurationManager configManager);

        Boolean HasExternalCall { get;}

        Boolean HasDistributedTrace { get;}

        /// <summary>
        /// Fills a dictionary the caller passes in rather than returning one, so the caller owns
        /// the map.
        /// </summary>
        void GetTraceJsonMap(IDictionary<String, Object> traceDataMap);

        Boolean CanDropTracker { get; set;}

        int RecursiveCount { get; set;}

        int LoopCount { get; set;}

        Boolean IsAsync { get; set;}

        Boolean IsReturnObjAvailable { get; set;}

        void AddDuration(ITracker tracker);

        /// <summary>
        /// Returns Boolean rather than the int ordering used by IComparable, so it cannot serve for
        /// sorting.
        /// </summary>
        Boolean CompareTo(ITracker tracker);

        IConnectionInfoBuilder ConnectionInfoBuilder { get;}

        IList<IAdditionalData> AdditionalDataList { get;}

        void AddAdditionalData(IAdditionalData additionalData);

        /// <summary>
        /// The builder can be replaced only through this method, since ConnectionInfoBuilder has
        /// just a getter.
        /// </summary>
        void SetConnectionInfoBuilder(IConnectionInfoBuilder connectionInfoBuilder);

        int TrackerId { get;}

        /// <summary>
        /// Nullable, so a tracker can report no parent id instead of a sentinel number.
        /// </summary>
        Nullable<int> ParentTrackerId { get; }

        void RemoveSegmentFromCallStack();

        void IncrementTrackerCount(ITrackerCountInfo trackerCountData);

        int CallStackPushThreadId { get; }
    }
}
