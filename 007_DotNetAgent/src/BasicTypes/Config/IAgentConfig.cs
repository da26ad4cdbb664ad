/*
 * Combined agent settings contract. It inherits seven interfaces, IConfig among them for updates
 * and printing, and adds read-only switches, thresholds, intervals and collector details.
 * AgentInstanceId is the only settable property declared here, and ChangeLicenseKey is the only
 * method declared here.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using DotNetAgent.BasicTypes.Communication;
    using WelreRel.DotNetAgent.BasicTypes.Logging;
    using System.Collections.Generic;

    public interface IAgentConfig : ISequenceTrackConfig, ISqlConfig, IAgentLogConfig, IAgentPreformanceConfig, IHttpConfig, IAgentSettingsConfig, IConfig
    {
        bool Secure { get; }

        bool IsDryRun { get; }

        bool CanVerifyClass { get; }

        string[] TracingIncludedPackages { get; }

        string[] IncludeNetCoreExtensions { get; }

        int AgentServerPort { get; }

        /// <summary>
        /// Settable, unlike every other property in this interface, so any holder of an
        /// IAgentConfig can assign it.
        /// </summary>
        int AgentInstanceId { get; set; }

        bool EnableGCCollect { get; }

        int GCCollectInterval { get; }

        bool IsLicenseKeyAvailable { get; }

        bool IsApmHostAvailable { get; }

        bool IsApmPortAvailable { get; }

        bool IsProtocolAvailable { get; }

        int TransactionTrackingRequestInterval { get; }

        bool IgnoreExceptionTransactions { get; }

        bool DirectCommunication { get; }

        bool NormalizeSeqInAppThread { get; }

        /// <summary>
        /// Collector and exporter connection details, including the license key forms.
        /// ICollectorInfo extends ICloneable, so a separate copy can be taken with Clone.
        /// </summary>
        ICollectorInfo CollectorInfo { get; }

        string TransactionSkipListening { get; }

        bool EnableErrorTracking { get; }

        bool EnableExternalServerCall { get; }

        /// <summary>
        /// Elements are typed object, so readers must cast each one to use it.
        /// </summary>
        IEnumerable<object> ComponentNames { get; }

        bool InstrumentNativeApps { get; }

        bool FirstChanceExceptionEnabled { get; }

        bool EnableHttpCodeTracking { get; }

        bool EnableTraceDropping { get; }

        bool DebugModeEnabled { get; }

        long DebugModeInterval { get; }

        int CallStackSize { get; }

        bool ThreadProfilingEnabled { get; }

        bool ScheduledThreadProfilingEnabled { get; }

        int ThreadProfilingDurationInSec { get; }

        int ThreadSamplingIntervalInSec { get; }

        int ProfilingStackTraceDepth { get; }

        int ProfilingTopMethodCount { get; }

        bool EnableRecursiveDetection { get; }

        bool EnableLoopDetection { get; }

        int MinimumTrackerDuration { get; }

        bool StartUpDebugEnabled { get; }

        bool EnablePrependMethodType { get; }

        string ExceptionsIgnoreList { get; }

        bool ProtectedDebugMode { get; }

        bool UseRequestUrlEnabled { get; }

        bool WebTransactionRedirectionTrackingEnabled { get; }

        bool DistributedTracingEnabled { get; }

        bool SetResponseHeaderWcfEnabled { get; }

        bool PathAnalysisEnabled { get; }

        bool RecordCustomParams { get; }

        int TraceDropResetIntervalInMins { get; }

        bool QueryParamAppendEnabled { get; }

        string QueryParamAppendKey { get; }

        bool IsIgnoreCustomInstServerConfig { get; }

        /// <summary>
        /// Nullable: null is a third state apart from true and false, so callers must handle it,
        /// for example with HasValue or ??, before using it as a condition.
        /// </summary>
        bool? ProcessDataParallelEnabled { get; }

        bool TrackBackgroundSqlCalls { get; }

        bool LogContextTrackingEnabled { get; }

        bool CaptureRequestBodyEnabled { get; }

        bool CaptureResponseBodyEnabled { get; }

        bool ForceStopRUMInjectionEnabled { get; }

        bool DisablePreSendRequestHeadersEnabled { get; }

        bool AspNetAsyncHandlerTrackingEnabled { get; }

        /// <summary>
        /// Takes the new key as a string. ICollectorInfo, reached through CollectorInfo, exposes
        /// the key forms only as read-only properties, so this is the only member declared here
        /// that accepts a key.
        /// </summary>
        void ChangeLicenseKey(string newLicenseKey);

        /// <summary>
        /// A zero backing value reads as Direct, the zero member of CommunicationMode.
        /// </summary>
        CommunicationMode AgentCommunicationMode { get; }

        bool AppfilterEnabled { get; }

        bool CaptureAllTracesEnabled { get; }

        bool OldFormatEnabled { get; }

        /// <summary>
        /// A zero backing value reads as ROOT, the zero member of AllTracesSpanType.
        /// </summary>
        AllTracesSpanType AllTracesCaptureSpanType { get; }

        bool DataCompressionEnabled { get; }

        string HelperServiceLogLevel { get; }

        int ConfigCheckIntervalInSecs { get; }

        int LogCleanUpRetentionInDays { get; }
    }
}
