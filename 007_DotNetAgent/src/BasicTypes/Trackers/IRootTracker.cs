namespace DotNetAgent.BasicTypes.Trackers
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using DotNetAgent.BasicTypes.Config;
    using DotNetAgent.BasicTypes.Exceptions;
    using DotNetAgent.BasicTypes.Metrics;
    using DotNetAgent.BasicTypes.RealUserMonitoring;
    using DotNetAgent.BasicTypes.Trackers.CountStore;

    /// <summary>
    /// Root of a transaction's tracker tree. It carries the transaction's name, error state, HTTP
    /// context and metric stores.
    /// </summary>
    public interface IRootTracker : ITracker
    {
        /// <summary>
        /// Name of the transaction being monitored.
        /// </summary>
        string SequenceName { get; }
        
        /// <summary>
        /// SequenceId for the root tracker
        /// </summary>
        string SequenceId { get; }

        /// <summary>
        /// Raw sequence name for the transaction
        /// </summary>
        string RawSequenceName { get; }

        /// <summary>
        /// Exact Url to identify the trace uniquely based on url variable values also
        /// </summary>
        string ExactUrl { get; }

        /// <summary>
        /// Sets the sequence name if the custom value is given
        /// </summary>
        void SetCustomSequenceName(string transactionName);

        /// <summary>
        /// Sets the sequence name if it is not set yet
        /// </summary>
        void SetSequenceName(IConfigurationManager configManager);

        /// <summary>
        /// Tracker instance for accessign TD
        /// </summary>
        ITracker Tracker { get; }                

        /// <summary>
        /// Whether this transaction is a background one
        /// </summary>
        bool IsBackgroundTransaction { get; }        

        /// <summary>
        /// Gets/Sets whether error occured with this sequence
        /// </summary>
        bool HasError { get; set; }

        /// <summary>
        /// Gets/Sets the exception with which the seq is ended
        /// </summary>
        IException InnerException { get; set; }

        /// <summary>
        /// Normalize the transactioName for this root tracker
        /// </summary>
        void Normalize(IConfigurationManager configManager);

        /// <summary>
        /// Returns the normalized URI
        /// </summary>
        string NormalizedUri { get; }

        /// <summary>
        /// Update the sequence name after Normalized URI is ready
        /// </summary>
        void UpdateSequenceName(IConfigurationManager configManager);

        /// <summary>
        /// Gets the Tracker Count Store
        /// </summary>
        ITrackerCountStore TrackerCountStore { get; }

        /// <summary>
        /// Gets the Tracker Threshold Store
        /// </summary>
        ITraceThresholdData TraceThresholdData { get; }

        /// <summary>
        /// Gets the Db Metric Data
        /// </summary>
        ConcurrentDictionary<string, IMetricData> MetricDataDBMapIndividual { get; }

        /// <summary>
        /// Gets the Db Metric Data Global operation
        /// </summary>
        ConcurrentDictionary<string, IMetricData> MetricDataDBOperationGlobalMap { get; }

        /// <summary>
        /// Gets the Db Metric Data Global all
        /// </summary>
        ConcurrentDictionary<string, IMetricData> MetricDataDBAllMapGlobal { get; }

        /// <summary>
        /// List of error infos associated with this request
        /// </summary>
        List<DotNetAgent.BasicTypes.Trackers.Exceptions.IErrorInfo> MetricDataErrorList { get; }

        /// <summary>
        /// Root MI metric data
        /// </summary>
        IMetricData RootMetricData { get; }

        /// <summary>
        /// Set the Root MI metric data
        /// </summary>
        void SetRootMetricData(IMetricData rootMetricData);

        /// <summary>
        /// To clear the passed in data to Agent
        /// </summary>
        void ClearData();

        /// <summary>
        /// RUM context for data storing and sending in TD
        /// </summary>
        IRUMMetaData RUMMetaData { get; }
    }
}
