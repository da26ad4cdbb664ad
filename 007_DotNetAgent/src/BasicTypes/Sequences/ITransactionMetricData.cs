/*
 * Per-transaction metric state: component counts, an error flag and error list, total duration,
 * three concurrent database metric maps, a main metric data, and distributed-trace and method
 * counters. It gets the trace type from configuration, tracks response status and composite data,
 * builds a SequenceTrackItem from transaction details and produces a JSON map of the trace.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.Transactions;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ITransactionMetricData
    {
        IComponentCountManager ComponentCountManager { get; }

        bool HasError { get; }

        long TotalDurationInMilliSeconds { get; }
         
        ConcurrentDictionary<string, IMetricData> MetricDataDBMapIndividual { get; }

        ConcurrentDictionary<string, IMetricData> MetricDataDBOperationGlobalMap { get; }

        ConcurrentDictionary<string, IMetricData> MetricDataDBAllMapGlobal { get; }

        /// <summary>
        /// A plain List, unlike the concurrent maps above.
        /// </summary>
        List<IErrorInfo> MetricDataErrorList { get; }

        IMetricData MetricData { get; }

        void ClearData();

        StackTraceTypes GetTraceType(IConfigurationManager configManager);

        void TrackResponseStatus(IAgentConfig config);
        void TrackCompositeMetricData();

        SequenceTrackItem GenerateTraceMetricData(ITransactionDetails transactionDetails);

        int DistributedTraceCallsCount { get; }

        int IncrementDistributedTraceCallCount();

        int TotalMethodsCount { get; }

        IDictionary<string,object> GetTraceJsonMap();

    }
}
