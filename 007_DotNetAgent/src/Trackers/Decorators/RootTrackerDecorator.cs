/*
 * Wraps a tracker as the root of a transaction and adds transaction-level state: name, error flag,
 * threshold data, count store, metric maps and real-user-monitoring metadata. SetSequenceName
 * builds a prefix from the background-transaction config and the tracker type, then takes the name
 * from the HTTP request URL, falling back to the method name. UpdateSequenceName recomputes the
 * name part from the request without touching that prefix. The Track methods hand this decorator,
 * not their argument, to the wrapped tracker. GetTraceType adds stack-trace flags from config
 * thresholds.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.RealUserMonitoring;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.CountStore;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.RealUserMonitoring;
using DotNetAgent.Trackers.CountStore;
using DotNetAgent.Trackers.http;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DotNetAgent.Trackers.Decorators
{
    public class RootTrackerDecorator : TrackerDecorator, IRootTracker
    {
        /// <summary>
        /// Sizes the maps up front with a concurrency level of 1 and initial capacities of 500 and
        /// 250; the error list likewise starts with room for 250 entries.
        /// </summary>
        public RootTrackerDecorator( ITracker rootTracker, bool isBackgroundTransaction ) : base( rootTracker )
        {
            hasError = false;
            this.isBackgroundTransaction = isBackgroundTransaction;
            this.TraceThresholdData = new TraceThresholdData();
            this.TrackerCountStore = new TrackerCountStore();
            MetricDataDBMapIndividual = new ConcurrentDictionary<string, IMetricData>( 1, 500 );
            MetricDataDBOperationGlobalMap = new ConcurrentDictionary<string, IMetricData>( 1, 250 );
            MetricDataDBAllMapGlobal = new ConcurrentDictionary<string, IMetricData>( 1, 250 );
            MetricDataErrorList = new List<IErrorInfo>( 250 );
            RUMMetaData = new RUMMetaData();
        }

        private const int RESP_200 = 200;

        /// <summary>
        /// Volatile, so a value set on one thread is seen by reads on another.
        /// </summary>
        private volatile bool hasError = false;
        protected string sequenceName = string.Empty;
        protected string exactUrl = string.Empty;
        protected string customSequenceName = string.Empty;
        protected string sequenceNameSpace = string.Empty;
        protected bool isBackgroundTransaction = false;

        public string SequenceId
        {
            get
            {
                // Without a RUM trace id, every read yields a fresh 32-hex-digit GUID, so two
                // reads return different ids.
                if ( string.IsNullOrEmpty( RUMMetaData.RUMTraceId ) ) return Guid.NewGuid().ToString( "N" );
                return RUMMetaData.RUMTraceId;
            }
        }

        public virtual string SequenceName
        {
            get
            {
                // A custom name, once set, replaces the derived one; either way the transaction
                // prefix is added and the result is lowercased.
                if ( !string.IsNullOrEmpty( customSequenceName ) )
                    return ( sequenceNameSpace + customSequenceName ).ToLower();

                return ( sequenceNameSpace + sequenceName ).ToLower();
            }
        }

        public string RawSequenceName
        {
            get
            {
                // Makes the same choice as SequenceName but without the prefix; GetTraceType uses
                // this value to look up per-transaction config.
                if ( !string.IsNullOrEmpty( customSequenceName ) )
                    return customSequenceName.ToLower();

                return sequenceName.ToLower();
            }
        }

        public virtual string ExactUrl { get { return exactUrl.ToLower(); } }

        public void SetCustomSequenceName( string transactionName )
        {
            try
            {
                // Only the first non-empty name is kept, and later calls are ignored. Names longer
                // than 255 characters are cut to 255, though the log shows the full input.
                if ( !string.IsNullOrEmpty( transactionName ) && string.IsNullOrEmpty( customSequenceName ) )
                {
                    customSequenceName = transactionName.Substring( 0, Math.Min( transactionName.Length, 255 ) );
                    AgentLogger.Instance.Log.DebugFormat( "Setting custom transaction name: {0}", transactionName );
                }
            }
            catch ( Exception ex )
            {
                AgentLogger.Instance.Log.ErrorFormat( "Ex: {0}", ex.ToString() );
            }
        }

        public virtual void SetSequenceName( IConfigurationManager configManager )
        {
            bool isBackgroundTransactionEnabled = configManager.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction;
            // The default prefix. A background transaction becomes "/non-http/" when the feature
            // is off and "/bckgrnd/" when it is on.
            string transType = "/http/";
            if ( !isBackgroundTransactionEnabled && isBackgroundTransaction )
                transType = "/non-http/";

            if ( isBackgroundTransactionEnabled && isBackgroundTransaction )
                transType = "/bckgrnd/";

            // Web service trackers leave background handling when web services are disabled. With
            // background enabled and EnableWebServices false, the flag is cleared and the prefix
            // returns to "/http/", giving "transaction/http/".
            if ( rootTracker is WebServiceTracker )
            {
                bool isWebServiceEnabled = configManager.GetCurrentConfig<IBackgroundTransactionConfig>().EnableWebServices;
                if ( isBackgroundTransactionEnabled && !isWebServiceEnabled )
                {
                    isBackgroundTransaction = false;
                    transType = "/http/";
                }
            }

            sequenceNameSpace = "transaction" + transType;
            try
            {
                if ( rootTracker is IHttpTracker tracker )
                {
                    // exactUrl keeps the raw URL, while sequenceName may be normalized next.
                    sequenceName = tracker.HttpRequest.RequestUrl;
                    exactUrl = sequenceName;

                    if ( configManager.GetCurrentConfig<IAgentConfig>().NormalizeSeqInAppThread )
                    {
                        this.Normalize( configManager );
                    }
                }

                if ( AgentLogger.Instance.Log.IsDebugEnabled )
                    AgentLogger.Instance.Log.DebugFormat( "The uri is {0}", sequenceName );
            }
            catch ( Exception ex )
            {
                // Any failure while reading the URL or normalizing names the transaction
                // "error-transaction" instead of letting the exception escape.
                sequenceName = "error-transaction";
                AgentLogger.Instance.Log.CriticalErrorFormat( "Exception while creating sequence name. {0}, st : {1}", ex.Message, ex.StackTrace );
            }

            // Non-HTTP trackers, or an empty URL, leave the name empty, so the method name from
            // the signature is used.
            if ( string.IsNullOrEmpty( sequenceName ) )
                sequenceName = rootTracker.Signature.MethodName;

            // For example, "/Orders/List" becomes "orders/list", and SequenceName then reads
            // "transaction/http/orders/list".
            sequenceName = sequenceName.TrimStart( '/' ).ToLower();
        }

        public ITracker Tracker { get { return this.rootTracker; } }
        public bool IsBackgroundTransaction
        {
            get { return isBackgroundTransaction; }
        }

        public bool HasError { get { return hasError; } set { hasError = value; } }

        public IException InnerException { get; set; }

        public virtual void Normalize( IConfigurationManager configManager )
        {
            sequenceName = SequenceNameNormalizer.Normalize( sequenceName, configManager );
        }

        public string NormalizedUri { get { return sequenceName.ToLower(); } }
        public ITraceThresholdData TraceThresholdData { get; private set; }

        public ITrackerCountStore TrackerCountStore { get; private set; }

        public IMetricData RootMetricData { get; private set; }

        public override void TrackComponent( IRootTracker rootTracker, IAgentConfig config )
        {
            // Passes this decorator rather than the rootTracker argument, so the wrapped tracker
            // reports against the decorator and its root-level state.
            this.rootTracker.TrackComponent( this, config );
        }
        public override void TrackMetric( IRootTracker rootTracker, IAgentConfig config )
        {
            this.rootTracker.TrackMetric( this, config );
        }
        public override void TrackError( IRootTracker rootTracker, IAgentConfig config )
        {
            this.rootTracker.TrackError( this, config );
        }

        public void SetRootMetricData( IMetricData rootMetricData )
        {
            RootMetricData = rootMetricData;
        }

        public ConcurrentDictionary<string, IMetricData> MetricDataDBMapIndividual { get; private set; }
        public ConcurrentDictionary<string, IMetricData> MetricDataDBOperationGlobalMap { get; private set; }
        public List<IErrorInfo> MetricDataErrorList { get; private set; }

        public ConcurrentDictionary<string, IMetricData> MetricDataDBAllMapGlobal { get; private set; }

        public IRUMMetaData RUMMetaData
        {
            get;
            private set;
        }

        /// <summary>
        /// Empties only the metric maps and the error list; RootMetricData, the counts and the RUM
        /// metadata stay as they are.
        /// </summary>
        public void ClearData()
        {
            MetricDataDBAllMapGlobal.Clear();
            MetricDataDBMapIndividual.Clear();
            MetricDataDBOperationGlobalMap.Clear();
            MetricDataErrorList.Clear();
        }

        public void UpdateSequenceName( IConfigurationManager configManager )
        {
            // Does nothing when the request is missing, so the previous name stays.
            if ( rootTracker is IHttpTracker tracker && tracker.HttpRequest != null )
            {
                sequenceName = tracker.HttpRequest.RequestUrl;
                exactUrl = sequenceName;
                if ( configManager.GetCurrentConfig<IAgentConfig>().NormalizeSeqInAppThread )
                {
                    this.Normalize( configManager );
                }
                // Normalizing happens before the virtual path is prepended, so that path is never
                // normalized. For example, virtual path "/app" and URL "/orders" give "app/orders"
                // after trimming.
                if ( configManager.GetCurrentConfig<IAgentConfig>().UseRequestUrlEnabled )
                {
                    sequenceName = string.Format( "{0}{1}", tracker.HttpRequest.VirtualPath, sequenceName );
                }
                sequenceName = sequenceName.TrimStart( '/' ).ToLower();
            }
        }

        public override StackTraceTypes GetTraceType( IConfigurationManager configManager )
        {
            StackTraceTypes baseTraceType = rootTracker.GetTraceType( configManager );
            if ( configManager == null )
                return baseTraceType;

            // Config is looked up by the raw transaction name, so per-transaction settings apply.
            IAgentConfig agentConfig = configManager.GetCurrentConfig<IAgentConfig>( RawSequenceName );
            IBackgroundTransactionConfig backgroundConfig = configManager.GetCurrentConfig<IBackgroundTransactionConfig>( RawSequenceName );

            if ( agentConfig == null || backgroundConfig == null )
                return baseTraceType;

            // With both the stack-trace and trace switches off, only the wrapped tracker's own
            // flags are returned.
            if ( !agentConfig.IsSTEnabled && !backgroundConfig.IsTraceEnabled )
                return baseTraceType;

            // Flags accumulate with bitwise OR. For example, 2 errors and 120 ms of CPU against a
            // 100 ms threshold add HandledException and CPUThreshold. These counts come from the
            // wrapped tracker through TrackerDecorator's virtual members.
            if ( ErrorCountInfo.TotalErrorCount > 0 )
                baseTraceType |= StackTraceTypes.HandledException;

            if ( agentConfig.CPUTimeCaptureEnabled && CPUTime.TotalMilliseconds >= agentConfig.CPUTimeThreshold )
                baseTraceType |= StackTraceTypes.CPUThreshold;

            // The test is >=, so a threshold of 3 is met by exactly 3 external components.
            if ( ComponentCountInfo.ExternalComponentCount >= agentConfig.ComponentTraceThreshold )
                baseTraceType |= StackTraceTypes.ExtThreshold;

            return baseTraceType;
        }
    }
}
