/*
 * Builds and maintains the agent's runtime settings from a property file, environment variables,
 * hashtables pushed at runtime, or another IAgentConfig, and exposes them as properties and as
 * three key/value maps. The file-based path runs Initialize, which reads the file, settles the
 * communication mode and the defaults that depend on it, sets the values read only once, then
 * calls UpdateFromFile and resets the sampling multiplier. Later changes arrive through the
 * UpdateConfiguration overloads and UpdateMultiplier; when an update completes it calls
 * SetDebugModeConfig, which re-derives EnableTraceDropping, CallStackSize and ProtectedDebugMode
 * from the held file reader. Several thresholds are stored raw and multiplied by 1000 on read, and
 * the request interval is multiplied by a sampling factor, so copying between instances divides
 * these back. Connection and proxy details live in a shared CollectorInfo object that several
 * setters write through.
 */
namespace DotNetAgent.Config {
  using DotNetAgent.Communication;
  using DotNetAgent.Util;
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.IO;
using BasicTypes.Config;
using BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Logging;
  using BasicTypes.Communication;
  using Util.PerfMon;
  using System.Collections;
  using WelreRel.DotNetAgent.Logging;


  /// <summary>
  /// Each public value has a private setter or backing field and changes only through the
  /// constructors and update methods below, except AgentInstanceId, BackgroundTransaction, STT,
  /// SqlTraceT, ProtectedDebugMode and WebTransactionRedirectionTrackingEnabled, which have public
  /// setters.
  /// </summary>
  public class DotNetAgentConfig : IAgentConfig {
    /// <summary>
    /// Stored in the unit read from configuration; ApdexT reports it times 1000 and ApdexSTT
    /// reports it times 4.
    /// </summary>
    private float apdexT;
    /// <summary>
    /// Raw value behind STT; when the file gives no trace threshold, Initialize sets it to four
    /// times apdexT.
    /// </summary>
    private float stt;
    /// <summary>
    /// Raw value behind SqlTraceT, with fallback 3.0 in Initialize.
    /// </summary>
    private float sqlTraceT;
    /// <summary>
    /// Raw polling interval behind TrackMetricInterval, taken from agent.polling.interval by every
    /// update path.
    /// </summary>
    private float trackMetricInterval;
    /// <summary>
    /// Shared connection and proxy details; HttpsProtocol reads and writes through it, so it must
    /// exist before any update method runs.
    /// </summary>
    private CollectorInfo collectorInfo;
    /// <summary>
    /// Reader for confFile; it stays null in an instance copied from another IAgentConfig until
    /// HiddenConfigMap or UpdateConfiguration(string) assigns it, and while null SetDebugModeConfig
    /// and SetDefaultConfig change nothing.
    /// </summary>
    private PropertyFileReader agentConfigProp = null;
    /// <summary>
    /// Fallbacks for the three recording switches, filled once by ComputeEffectiveDefaults
    /// according to the communication mode; entries are added with Dictionary.Add, so the
    /// dictionary must be empty when that method runs.
    /// </summary>
    private Dictionary<string, object> effectiveDefaults = new Dictionary<string, object>();
    private readonly object syncObj = new object();
    /// <summary>
    /// Base request interval before the sampling multiplier; ServerConfigMap reports this base,
    /// while TransactionTrackingRequestInterval reports it multiplied.
    /// </summary>
    private int transactionTrackingRequestInterval;
    /// <summary>
    /// Duplicates collapse because it is a set; names from the file are upper-cased, names from a
    /// hashtable are stored as given.
    /// </summary>
    private Wintellect.PowerCollections.Set<object> componentNames = new Wintellect.PowerCollections.Set<object>();
    /// <summary>
    /// Path passed to Initialize; HiddenConfigMap re-reads it and ChangeLicenseKey passes it on. It
    /// stays empty for an instance copied from another IAgentConfig.
    /// </summary>
    private string confFile = string.Empty;
    /// <summary>
    /// Factor applied to transactionTrackingRequestInterval; UpdateMultiplier sets it, and
    /// Initialize resets it to 1 at its end.
    /// </summary>
    private int samplingFactorMultiplier = 1;

    /// <summary>
    /// Starts true; ReadAspNetAsyncHandlerTracking overwrites it on each UpdateFromFile pass, with
    /// the environment variable taking precedence over the file.
    /// </summary>
    public bool AspNetAsyncHandlerTrackingEnabled { get; private set; } = true;

    /// <summary>
    /// A missing or empty file still yields a usable object built from defaults, but IsInitialized
    /// then stays false.
    /// </summary>
    public DotNetAgentConfig() {
      string agentConfigFilePath = AgentUtility.GetConfigPath();
      Initialize(agentConfigFilePath);
    }

    /// <summary>
    /// Uses the given path as is; an empty or missing path falls back to defaults in the same way
    /// as the parameterless constructor.
    /// </summary>
    public DotNetAgentConfig(string confFile) {
      Initialize(confFile);
    }

    /// <summary>
    /// collectorInfo must be created before copying, since UpdateConfiguration(IConfig) and the
    /// HttpsProtocol setter write into it. No file is read and effectiveDefaults stays empty, so
    /// settings the copy does not assign keep their type defaults.
    /// </summary>
    public DotNetAgentConfig(IAgentConfig agentConfig) {
      collectorInfo = new CollectorInfo();
      UpdateConfiguration((IConfig)agentConfig);
    }

    /// <summary>
    /// True only when Initialize found and read an existing file at a non-empty path.
    /// </summary>
    public bool IsInitialized { get; private set; }
    public string ApplicationName { get; private set; }
    public bool Secure { get; private set; }

    public string CalteRioPkg { get { return string.Empty; } }

    /// <summary>
    /// The getter multiplies the stored value by 1000, so the 0.5 fallback reads as 500; the
    /// private setter stores its argument without scaling.
    /// </summary>
    public float ApdexT {
      get { return (float)(apdexT * 1000); }
      private set { apdexT = value; }
    }

    public bool IsSTEnabled { get; private set; }

    /// <summary>
    /// The setter stores the value as given while the getter multiplies by 1000, so setting 2 reads
    /// back 2000; Initialize relies on this by passing the unscaled ApdexSTT.
    /// </summary>
    public float STT {
      get { return (float)(stt * 1000); }
      set { stt = value; }
    }

    /// <summary>
    /// Unscaled, unlike ApdexT: four times apdexT, so 0.5 gives 2.0. Initialize uses it as the
    /// fallback trace threshold.
    /// </summary>
    public float ApdexSTT {
      get { return (apdexT * 4); }
    }

    public bool CanCaptureSql { get; private set; }
    public bool CanRemoveQueryLiterals { get; private set; }

    /// <summary>
    /// Same scaling rule as STT: stored as given, read back times 1000, so the 3.0 fallback reads
    /// as 3000.
    /// </summary>
    public float SqlTraceT {
      get { return (float)(sqlTraceT * 1000); }
      set { sqlTraceT = value; }
    }

    public bool ShowAbnormalQueries { get; private set; }

    /// <summary>
    /// Never read from the file; only UpdateConfiguration(IConfig) or an outside caller assigns it.
    /// </summary>
    public int AgentInstanceId { get; set; }
    public int AgentServerPort { get; private set; }
    public bool IsDryRun { get; private set; }
    public bool CanVerifyClass { get; private set; }
    public string[] TracingIncludedPackages { get; private set; }
    public string[] IncludeNetCoreExtensions { get; private set; }
    public bool BackgroundTransaction { get; set; }
    public string LogLevel { get; private set; }
    public string HelperServiceLogLevel { get; private set; }
    public string LogDir { get; private set; }
    /// <summary>
    /// Both accessors go through collectorInfo rather than a field of this class, so they need it
    /// non-null, and anyone holding the CollectorInfo object sees the same value.
    /// </summary>
    public bool HttpsProtocol {
      get { return this.CollectorInfo.IsHTTPS; }
      private set {
        collectorInfo.IsHTTPS = value;
      }
    }
    /// <summary>
    /// Returns the raw polling interval times 1000; a configured 60 gives 60000, the same number
    /// the update methods store in CollectorInfo.DataCollectionInterval for that key.
    /// </summary>
    public float TrackMetricInterval {
      get { return ((float)trackMetricInterval * 1000); }
      private set { trackMetricInterval = value; }
    }
    public bool EnableGCCollect { get; private set; }
    public int GCCollectInterval { get; private set; }
    public bool EnableLogs { get; private set; }
    /// <summary>
    /// The availability flags are computed in UpdateFromFile from collectorInfo (and, for the
    /// protocol, from the file's key list) or copied from another config;
    /// UpdateConfiguration(Hashtable) does not recompute them.
    /// </summary>
    public bool IsLicenseKeyAvailable { get; private set; }
    public bool IsApmHostAvailable { get; private set; }
    public bool EnableErrorTracking { get; private set; }
    public bool IsApmPortAvailable { get; private set; }
    public bool IsProtocolAvailable { get; private set; }

    /// <summary>
    /// Effective interval is base times sampling multiplier, e.g. base 5 with multiplier 3 gives
    /// 15. UpdateConfiguration(IConfig) divides this product by the source's multiplier to recover
    /// the base.
    /// </summary>
    public int TransactionTrackingRequestInterval {
      get { return samplingFactorMultiplier * transactionTrackingRequestInterval; }
    }
    public int LogCleanUpRetentionInDays { get; private set; }
    public int MetricCollectionThreshold { get; private set; }
    public int MetricCollectionRestInterval { get; private set; }
    public int TraceCollectionThreshold { get; private set; }
    public int TraceCollectionRestInterval { get; private set; }
    public bool EnableMetricTraceCollectionOptimisation { get; private set; }
    public int MetricStoreBucketSize { get; private set; }
    public int TransactionStoreBucketSize { get; private set; }
    public int BgMetricStoreBucketSize { get; private set; }
    public int DbMetricStoreBucketSize { get; private set; }
    public bool DisableFinishSequence { get; private set; }
    public string TransactionSkipListening { get; private set; }
    public string ExceptionsIgnoreList { get; private set; }
    public bool TransactionTraceSqlParameterize { get; private set; }

    public bool IgnoreExceptionTransactions { get; private set; }

    public bool DirectCommunication { get; private set; }

    /// <summary>
    /// Set by ParseAndSetCommunicationMode from Initialize or a hashtable; ComputeEffectiveDefaults
    /// reads it to choose the recording fallbacks.
    /// </summary>
    public CommunicationMode AgentCommunicationMode { get; private set; }

    public bool RecordHttpParams { get; private set; }

    public string IgnoreKeys { get; private set; }

    public bool RecordHttpHeaders { get; private set; }

    public bool RecordCustomParams { get; private set; }

    public string IgnoreHttpHeaderKeys { get; private set; }
    public string IgnoreHttpStatusCodes { get; private set; }
    public int MaxMonitors { get; private set; }
    public bool NormalizeSeqInAppThread { get; private set; }
    public bool UseRequestUrlEnabled { get; private set; }
    public bool DebugModeEnabled { get; private set; }
    public long DebugModeInterval { get; private set; }
    public int CallStackSize { get; private set; }
    public bool StartUpDebugEnabled { get; private set; }
    public bool TrackBackgroundSqlCalls { get; private set; }
    public bool LogContextTrackingEnabled { get; private set; }
    public bool CaptureResponseBodyEnabled { get; private set; }
    public bool CaptureRequestBodyEnabled { get; private set; }
    public bool AppfilterEnabled { get; private set; }
    public bool ForceStopRUMInjectionEnabled { get; private set; }
    public bool DisablePreSendRequestHeadersEnabled { get; private set; }
    public bool CaptureAllTracesEnabled { get; private set; }
    public bool OldFormatEnabled { get; private set; }
    public AllTracesSpanType AllTracesCaptureSpanType { get; private set; }
    public bool DataCompressionEnabled { get; private set; }
    public bool SkipTransactionWithExtensionEnabled { get; private set; }
    /// <summary>
    /// Hands out the live CollectorInfo object, not a copy.
    /// </summary>
    public ICollectorInfo CollectorInfo { get { return collectorInfo; } }

    /// <summary>
    /// Returns the internal set itself as an IEnumerable, so callers see later updates, and
    /// AgentConfigMap places this same object into its map.
    /// </summary>
    public IEnumerable<Object> ComponentNames {
      get { return componentNames; }
    }
    public bool InstrumentNativeApps { get; private set; }
    public bool FirstChanceExceptionEnabled { get; private set; }
    public bool EnableExternalServerCall { get; private set; }
    public bool EnablePrependMethodType { get; private set; }
    /// <summary>
    /// Initialize reads it with GetIntProperty (fallback 30) and widens it to long;
    /// CPUTimeThreshold is handled the same way with fallback 60.
    /// </summary>
    public long ComponentTraceThreshold { get; private set; }
    public bool EnableHttpCodeTracking { get; private set; }
    public bool EnableTraceDropping { get; private set; }
    public long CPUTimeThreshold { get; private set; }
    public bool CPUTimeCaptureEnabled { get; private set; }
    public bool TransactionTraceDuplicate { get; private set; }

    public int TraceCollectionThresholdMin { get; private set; }
    public bool ThreadProfilingEnabled { get; private set; }
    public bool ScheduledThreadProfilingEnabled { get; private set; }
    public int ThreadProfilingDurationInSec { get; private set; }
    public int ThreadSamplingIntervalInSec { get; private set; }
    public int ProfilingStackTraceDepth { get; private set; }
    public int ProfilingTopMethodCount { get; private set; }
    public bool EnableRecursiveDetection { get; private set; }
    public bool EnableLoopDetection { get; private set; }
    public int MinimumTrackerDuration { get; private set; }
    


    public int TraceDropResetIntervalInMins { get; private set; }
    public int ConfigCheckIntervalInSecs { get; private set; }
    public bool QueryParamAppendEnabled { get; private set; }
    public String QueryParamAppendKey { get; private set; }
    public bool DevModeEnabled { get; private set; }
    public bool IsIgnoreCustomInstServerConfig { get; private set; }

    /// <summary>
    /// Builds a new dictionary on each read, so callers may change it freely. Thresholds and the
    /// interval come from the raw fields: apdexT 0.5 is written as 0.5 rather than 500, and the
    /// interval is the base without the sampling multiplier. Each key here is one that
    /// UpdateConfiguration(Hashtable) also reads.
    /// </summary>
    public Dictionary<string, object> ServerConfigMap {
      get {
        Dictionary<string, object> configMap = new Dictionary<string, object>();
        configMap["apdex.threshold"] = apdexT;
        configMap["sql.capture.enabled"] = CanCaptureSql;
        configMap["transaction.trace.enabled"] = IsSTEnabled;
        configMap["transaction.trace.threshold"] = stt;
        configMap["transaction.trace.sql.parametrize"] = TransactionTraceSqlParameterize;
        configMap["transaction.trace.sql.stacktrace.threshold"] = sqlTraceT;
        configMap["transaction.tracking.request.interval"] = transactionTrackingRequestInterval;
        configMap["webtransaction.trace.input.params.record"] = RecordHttpParams;
        configMap["webtransaction.trace.input.params.ignore"] = IgnoreKeys;
        configMap["calterio.log.level"] = LogLevel;
        configMap["cputime.threshold"] = CPUTimeThreshold;
        configMap["cputime.capture.enabled"] = CPUTimeCaptureEnabled;
        configMap["component.trace.threshold"] = ComponentTraceThreshold;
        configMap["webtransaction.trace.request.headers.record"] = RecordHttpHeaders;
        configMap["webtransaction.trace.request.headers.ignore"] = IgnoreHttpHeaderKeys;
        configMap["custom.parameters.record"] = RecordCustomParams;
        configMap["record.request.queue.time"] = RecordRequestWaitTime;
        configMap["http.errors.ignore"] = IgnoreHttpStatusCodes;
        return configMap;
      }
    }

    /// <summary>
    /// Also built fresh per read. include.component.names holds the live set object rather than a
    /// copy, and art.capture.span.type is stored as the enum's integer, which Enum.Parse in
    /// UpdateConfiguration(Hashtable) accepts back through ToString.
    /// </summary>
    public Dictionary<string, object> AgentConfigMap {
      get {
        Dictionary<string, object> configMap = new Dictionary<string, object>();
        configMap["enable.logs"] = EnableLogs;
        configMap["calterio.log.dir"] = LogDir;
        configMap["metric.collection.threshold"] = MetricCollectionThreshold;
        configMap["metric.collection.rest.interval"] = MetricCollectionRestInterval;
        configMap["disable.finish.sequence"] = DisableFinishSequence;
        configMap["ignore.exception.transactions"] = IgnoreExceptionTransactions;
        configMap["show.abnormal.queries"] = ShowAbnormalQueries;
        configMap["include.component.names"] = ComponentNames;
        configMap["instrument.native.apps"] = InstrumentNativeApps;
        configMap["firstchance.exception.enabled"] = FirstChanceExceptionEnabled;
        configMap["debug.mode.enabled"] = DebugModeEnabled;
        configMap["debug.mode.interval"] = DebugModeInterval;
        configMap["transaction.trackerstore.size"] = CallStackSize;
        configMap["thread.profiling.enabled"] = ThreadProfilingEnabled;
        configMap["scheduled.thread.profiling.enabled"] = ScheduledThreadProfilingEnabled;
        configMap["thread.profile.duration"] = ThreadProfilingDurationInSec;
        configMap["thread.sampling.interval"] = ThreadSamplingIntervalInSec;
        configMap["profiling.stacktrace.depth"] = ProfilingStackTraceDepth;
        configMap["profiling.top.method.count"] = ProfilingTopMethodCount;
        configMap["enable.loop.detection"] = EnableLoopDetection;
        configMap["enable.recursive.detection"] = EnableRecursiveDetection;
        configMap["minimum.tracker.duration"] = MinimumTrackerDuration;
        configMap["tracedrop.reset.interval.mins"] = TraceDropResetIntervalInMins;
        configMap["config.check.interval.secs"] = ConfigCheckIntervalInSecs;
        configMap["startup.debug.enabled"] = StartUpDebugEnabled;
        configMap["exceptions.ignore"] = ExceptionsIgnoreList;
        configMap["query.param.append.enabled"] = QueryParamAppendEnabled;
        configMap["query.param.append.key"] = QueryParamAppendKey;
        configMap["query.param.append.key"] = QueryParamAppendKey;
        configMap["capture.all.traces"] = CaptureAllTracesEnabled;
        configMap["old.format.enabled"] = OldFormatEnabled;
        configMap["art.capture.span.type"] = Convert.ToInt32(AllTracesCaptureSpanType);
        configMap["data.compression.enabled"] = DataCompressionEnabled;
        configMap["skip.transaction.with.extension"] = SkipTransactionWithExtensionEnabled;
        configMap["helper.service.log.level"] = HelperServiceLogLevel;
        configMap["log.cleanup.retention"] = LogCleanUpRetentionInDays;
        return configMap;
      }
    }

    /// <summary>
    /// Reading this property has a side effect: if confFile exists it is parsed again and replaces
    /// agentConfigProp, so later UpdateFromFile or SetDebugModeConfig calls see the fresh file.
    /// Only keys present in the reader's Properties are emitted, and each value is the current
    /// property, which a hashtable update may have changed. Example: a file holding only
    /// max.monitors.threshold=50, after a hashtable set it to 80, yields one entry with 80.
    /// </summary>
    public Dictionary<string, object> HiddenConfigMap {
      get {
        // File.Exists is false for an empty path, so an instance copied from another config skips
        // this re-read.
        if (File.Exists(confFile))
          agentConfigProp = PropertyFileReader.ReadFromFile(confFile);
        // If the file has vanished the previously held reader is kept; with none at all an empty
        // one is used, so every check below finds no key.
        if (agentConfigProp == null)
          agentConfigProp = new PropertyFileReader(new StringDictionary());
          
        Dictionary<string, object> configMap = new Dictionary<string, object>();
        if (agentConfigProp.Properties.ContainsKey("agent.polling.interval"))
          configMap["agent.polling.interval"] = trackMetricInterval;
        if (agentConfigProp.Properties.ContainsKey("enable.metric.trace.collection.optimisation"))
          configMap["enable.metric.trace.collection.optimisation"] = EnableMetricTraceCollectionOptimisation;
        if (agentConfigProp.Properties.ContainsKey("trace.collection.threshold"))
          configMap["trace.collection.threshold"] = TraceCollectionThreshold;
        if (agentConfigProp.Properties.ContainsKey("trace.collection.rest.interval"))
          configMap["trace.collection.rest.interval"] = TraceCollectionRestInterval;
        if (agentConfigProp.Properties.ContainsKey("metricstore.metric.bucket.size"))
          configMap["metricstore.metric.bucket.size"] = MetricStoreBucketSize;
        if (agentConfigProp.Properties.ContainsKey("metricstore.bgmetric.bucket.size"))
          configMap["metricstore.bgmetric.bucket.size"] = BgMetricStoreBucketSize;
        if (agentConfigProp.Properties.ContainsKey("metricstore.dbmetric.bucket.size"))
          configMap["metricstore.dbmetric.bucket.size"] = DbMetricStoreBucketSize;
        if (agentConfigProp.Properties.ContainsKey("transaction.skip.listening"))
          configMap["transaction.skip.listening"] = TransactionSkipListening;
        if (agentConfigProp.Properties.ContainsKey("transaction.tracestore.size"))
          configMap["transaction.tracestore.size"] = TransactionStoreBucketSize;
        if (agentConfigProp.Properties.ContainsKey("normalize.seq.in.app.thread"))
          configMap["normalize.seq.in.app.thread"] = NormalizeSeqInAppThread;
        if (agentConfigProp.Properties.ContainsKey("max.monitors.threshold"))
          configMap["max.monitors.threshold"] = MaxMonitors;
        if (agentConfigProp.Properties.ContainsKey("external.servercall.enabled"))
          configMap["external.servercall.enabled"] = EnableExternalServerCall;
        if (agentConfigProp.Properties.ContainsKey("enable.error.tracking"))
          configMap["enable.error.tracking"] = EnableErrorTracking;
        if (agentConfigProp.Properties.ContainsKey("transaction.trace.duplicate"))
          configMap["transaction.trace.duplicate"] = TransactionTraceDuplicate;
        if (agentConfigProp.Properties.ContainsKey("trace.collection.threshold.min"))
          configMap["trace.collection.threshold.min"] = TraceCollectionThresholdMin;
        if (agentConfigProp.Properties.ContainsKey("enable.httpcode.tracking"))
          configMap["enable.httpcode.tracking"] = EnableHttpCodeTracking;
        if (agentConfigProp.Properties.ContainsKey("enable.trace.dropping"))
          configMap["enable.trace.dropping"] = EnableTraceDropping;
        if (agentConfigProp.Properties.ContainsKey("methodtype.prepend.enabled"))
          configMap["methodtype.prepend.enabled"] = EnablePrependMethodType;
        if (agentConfigProp.Properties.ContainsKey("exceptions.ignore"))
          configMap["exceptions.ignore"] = ExceptionsIgnoreList;
        if (agentConfigProp.Properties.ContainsKey("webtransaction.naming.use.requesturl"))
          configMap["webtransaction.naming.use.requesturl"] = UseRequestUrlEnabled;
        if (agentConfigProp.Properties.ContainsKey("distributed.tracing.enabled"))
          configMap["distributed.tracing.enabled"] = DistributedTracingEnabled;
        if (agentConfigProp.Properties.ContainsKey("response.wcf.setheader"))
          configMap["response.wcf.setheader"] = SetResponseHeaderWcfEnabled;
        if(agentConfigProp.Properties.ContainsKey("path.analysis.enabled"))
          configMap["path.analysis.enabled"] = PathAnalysisEnabled;
        if (agentConfigProp.Properties.ContainsKey("process.data.parallel.enabled"))
          configMap["process.data.parallel.enabled"] = ProcessDataParallelEnabled;
        if (agentConfigProp.Properties.ContainsKey("record.request.queue.time"))
          configMap["record.request.queue.time"] = RecordRequestWaitTime;
        if (agentConfigProp.Properties.ContainsKey("track.background.sql.calls"))
          configMap["track.background.sql.calls"] = TrackBackgroundSqlCalls;
        if (agentConfigProp.Properties.ContainsKey("logcontext.tracking.enabled"))
          configMap["logcontext.tracking.enabled"] = LogContextTrackingEnabled;
        if (agentConfigProp.Properties.ContainsKey("capture.response.body.enabled"))
          configMap["capture.response.body.enabled"] = CaptureResponseBodyEnabled;
        if (agentConfigProp.Properties.ContainsKey("capture.request.body.enabled"))
          configMap["capture.request.body.enabled"] = CaptureRequestBodyEnabled;
        if (agentConfigProp.Properties.ContainsKey("enable.appfilter"))
          configMap["enable.appfilter"] = AppfilterEnabled;
        if (agentConfigProp.Properties.ContainsKey("forcestop.rum.injection"))
          configMap["forcestop.rum.injection"] = ForceStopRUMInjectionEnabled;
        if (agentConfigProp.Properties.ContainsKey("disable.presend.reqheaders"))
          configMap["disable.presend.reqheaders"] = DisablePreSendRequestHeadersEnabled;
        if (agentConfigProp.Properties.ContainsKey("aspnet.async.handler.tracking.enabled"))
          configMap["aspnet.async.handler.tracking.enabled"] = AspNetAsyncHandlerTrackingEnabled;
        return configMap;
      }
    }


    /// <summary>
    /// A null map resets the multiplier to 1 and logs only when that changes it; a map without the
    /// interval key leaves the multiplier untouched. A value of 3 turns a base interval of 5 into
    /// an effective 15. Convert.ToInt32 throws on non-numeric values and nothing here catches it.
    /// </summary>
    public void UpdateMultiplier(Hashtable multiplierMap) {
      if (multiplierMap == null) {
        if (samplingFactorMultiplier != 1 && AgentLogger.Instance.Log.IsDebugEnabled)
          AgentLogger.Instance.Log.DebugFormat("SamplingFactor multiplier reset to 1.");
        samplingFactorMultiplier = 1;
        return;
      } else {
        if (multiplierMap.ContainsKey("transaction.tracking.request.interval")) {
          int temp = Convert.ToInt32(multiplierMap["transaction.tracking.request.interval"]);
          if(temp != samplingFactorMultiplier) {
            samplingFactorMultiplier = temp;
            if (AgentLogger.Instance.Log.IsDebugEnabled)
              AgentLogger.Instance.Log.DebugFormat("SamplingFactor multiplier set to " + samplingFactorMultiplier);
          }
        }
      }
    }

    /// <summary>
    /// Applies a partial update: each key present overwrites one setting and absent keys leave the
    /// current value, except enable.httpcode.tracking and enable.trace.dropping, which fall back to
    /// true when absent. A conversion failure is rethrown wrapped, and settings assigned before the
    /// failing key keep their new values since nothing is rolled back. After a successful pass
    /// SetDebugModeConfig recomputes EnableTraceDropping and CallStackSize from the file reader, so
    /// those two hashtable values are replaced whenever a reader is held.
    /// </summary>
    public void UpdateConfiguration(Hashtable configMap) {
      // A null map does nothing at all; SetDebugModeConfig is not called either.
      if (configMap == null) return;

      try {
         if (AgentLogger.Instance.Log.IsDebugEnabled)
          AgentLogger.Instance.Log.DebugFormat("Updating Configuration for agent config...!");
      
        // License key, host and port go straight into collectorInfo; IsLicenseKeyAvailable and the
        // other availability flags are not recomputed here.
        if (configMap.ContainsKey("license.key"))
          collectorInfo.LicenseKey = Convert.ToString(configMap["license.key"]);
        if (configMap.ContainsKey("agent.server.port"))
          AgentServerPort = Convert.ToInt32(configMap["agent.server.port"]);
        if (configMap.ContainsKey("apm.host"))
          collectorInfo.ApmHost = Convert.ToString(configMap["apm.host"]);
        if (configMap.ContainsKey("apm.port"))
          collectorInfo.ApmPort = Convert.ToInt32(configMap["apm.port"]);
        if (configMap.ContainsKey("transaction.trace.enabled"))
          IsSTEnabled = Convert.ToBoolean(configMap["transaction.trace.enabled"]);
        // stt, apdexT, sqlTraceT and trackMetricInterval are written to their fields directly in
        // the raw unit; the getters scale them by 1000 later.
        if (configMap.ContainsKey("transaction.trace.threshold"))
          stt = Convert.ToSingle(configMap["transaction.trace.threshold"]);
        if (configMap.ContainsKey("application.name"))
          ApplicationName = Convert.ToString(configMap["application.name"]);
        if (configMap.ContainsKey("apdex.threshold")) {
          apdexT = Convert.ToSingle(configMap["apdex.threshold"]);
        }
        if (configMap.ContainsKey("sql.capture.enabled"))
          CanCaptureSql = Convert.ToBoolean(configMap["sql.capture.enabled"]);
        if (configMap.ContainsKey("transaction.trace.sql.stacktrace.threshold"))
          sqlTraceT = Convert.ToSingle(configMap["transaction.trace.sql.stacktrace.threshold"]);
        if (configMap.ContainsKey("calterio.log.level"))
          LogLevel = Convert.ToString(configMap["calterio.log.level"]);
        // Goes through the HttpsProtocol setter, so it lands in collectorInfo.IsHTTPS.
        if (configMap.ContainsKey("apm.protocol.https"))
          HttpsProtocol = Convert.ToBoolean(configMap["apm.protocol.https"]);
        if (configMap.ContainsKey("agent.polling.interval"))
          trackMetricInterval = Convert.ToSingle(configMap["agent.polling.interval"]);
        if (configMap.ContainsKey("enable.gc.collect"))
          EnableGCCollect = Convert.ToBoolean(configMap["enable.gc.collect"]);
        if (configMap.ContainsKey("gc.collect.interval"))
          GCCollectInterval = Convert.ToInt32(configMap["gc.collect.interval"]);

        // The same key feeds trackMetricInterval above and the collector's interval here scaled by
        // 1000: 60 becomes 60000.
        if (configMap.ContainsKey("agent.polling.interval"))
          collectorInfo.DataCollectionInterval = Convert.ToSingle(configMap["agent.polling.interval"]) * 1000;

        // Proxy values are written whenever their keys are present, regardless of the empty-host
        // check UpdateFromFile applies.
        if (configMap.ContainsKey("behind.proxy"))
          collectorInfo.IsBehindProxy = Convert.ToBoolean(configMap["behind.proxy"]);
        if (configMap.ContainsKey("proxy.server.host"))
          collectorInfo.ProxyServerHost = Convert.ToString(configMap["proxy.server.host"]);
        if (configMap.ContainsKey("proxy.server.port"))
          collectorInfo.ProxyServerPort = Convert.ToInt32(configMap["proxy.server.port"]);
        if (configMap.ContainsKey("proxy.auth.username"))
          collectorInfo.ProxyAuthUser = Convert.ToString(configMap["proxy.auth.username"]);
        if (configMap.ContainsKey("proxy.auth.password"))
          collectorInfo.ProxyAuthPassword = Convert.ToString(configMap["proxy.auth.password"]);
        if (configMap.ContainsKey("enable.logs"))
          EnableLogs = Convert.ToBoolean(configMap["enable.logs"]);

        // Sets only the base; the sampling multiplier is kept, so the effective interval becomes
        // the new base times the current multiplier.
        if (configMap.ContainsKey("transaction.tracking.request.interval"))
          transactionTrackingRequestInterval = Convert.ToInt32(configMap["transaction.tracking.request.interval"]);

        if (configMap.ContainsKey("metric.collection.threshold"))
          MetricCollectionThreshold = Convert.ToInt32(configMap["metric.collection.threshold"]);
        if (configMap.ContainsKey("metric.collection.rest.interval"))
          MetricCollectionRestInterval = Convert.ToInt32(configMap["metric.collection.rest.interval"]);
        if (configMap.ContainsKey("trace.collection.threshold"))
          TraceCollectionThreshold = Convert.ToInt32(configMap["trace.collection.threshold"]);
        if (configMap.ContainsKey("trace.collection.rest.interval"))
          TraceCollectionRestInterval = Convert.ToInt32(configMap["trace.collection.rest.interval"]);
        if (configMap.ContainsKey("enable.metric.trace.collection.optimisation"))
          EnableMetricTraceCollectionOptimisation = Convert.ToBoolean(configMap["enable.metric.trace.collection.optimisation"]);
        if (configMap.ContainsKey("metricstore.metric.bucket.size"))
          MetricStoreBucketSize = Convert.ToInt32(configMap["metricstore.metric.bucket.size"]);
        if (configMap.ContainsKey("metricstore.bgmetric.bucket.size"))
          BgMetricStoreBucketSize = Convert.ToInt32(configMap["metricstore.bgmetric.bucket.size"]);
        if (configMap.ContainsKey("metricstore.dbmetric.bucket.size"))
          DbMetricStoreBucketSize = Convert.ToInt32(configMap["metricstore.dbmetric.bucket.size"]);
        if (configMap.ContainsKey("transaction.tracestore.size"))
          TransactionStoreBucketSize = Convert.ToInt32(configMap["transaction.tracestore.size"]);
        if (configMap.ContainsKey("disable.finish.sequence"))
          DisableFinishSequence = Convert.ToBoolean(configMap["disable.finish.sequence"]);
        if (configMap.ContainsKey("transaction.skip.listening"))
          TransactionSkipListening = Convert.ToString(configMap["transaction.skip.listening"]);
        if (configMap.ContainsKey("transaction.trace.sql.parametrize"))
          TransactionTraceSqlParameterize = Convert.ToBoolean(configMap["transaction.trace.sql.parametrize"]);
        if (configMap.ContainsKey("show.abnormal.queries"))
          ShowAbnormalQueries = Convert.ToBoolean(configMap["show.abnormal.queries"]);
        if (configMap.ContainsKey("ignore.exception.transactions"))
          IgnoreExceptionTransactions = Convert.ToBoolean(configMap["ignore.exception.transactions"]);
        if (configMap.ContainsKey("direct.communication"))
          DirectCommunication = Convert.ToBoolean(configMap["direct.communication"]);
        if (configMap.ContainsKey("webtransaction.trace.input.params.ignore"))
          IgnoreKeys = Convert.ToString(configMap["webtransaction.trace.input.params.ignore"]);
        if (configMap.ContainsKey("webtransaction.trace.input.params.record"))
          RecordHttpParams = Convert.ToBoolean(configMap["webtransaction.trace.input.params.record"]);
        if (configMap.ContainsKey("webtransaction.trace.request.headers.ignore"))
          IgnoreHttpHeaderKeys = Convert.ToString(configMap["webtransaction.trace.request.headers.ignore"]);
        if (configMap.ContainsKey("webtransaction.trace.request.headers.record"))
          RecordHttpHeaders = Convert.ToBoolean(configMap["webtransaction.trace.request.headers.record"]);
        if (configMap.ContainsKey("normalize.seq.in.app.thread"))
          NormalizeSeqInAppThread = Convert.ToBoolean(configMap["normalize.seq.in.app.thread"]);
        if (configMap.ContainsKey("max.monitors.threshold"))
          MaxMonitors = Convert.ToInt32(configMap["max.monitors.threshold"]);
        if (configMap.ContainsKey("enable.error.tracking"))
          EnableErrorTracking = Convert.ToBoolean(configMap["enable.error.tracking"]);
        if (configMap.ContainsKey("external.servercall.enabled"))
          EnableExternalServerCall = Convert.ToBoolean(configMap["external.servercall.enabled"]);
        if (configMap.ContainsKey("methodtype.prepend.enabled"))
          EnablePrependMethodType = Convert.ToBoolean(configMap["methodtype.prepend.enabled"]);
        // Replaces the set contents. The value must be an ArrayList: any other type makes the
        // as-cast null, the foreach throws NullReferenceException, and it surfaces as the wrapped
        // exception after the set was cleared. Names are stored as given, without upper-casing.
        if (configMap.ContainsKey("include.component.names")) {
          componentNames.Clear();
          foreach (object s in configMap["include.component.names"] as ArrayList) {
            componentNames.Add(s);
          }
        }
        if (configMap.ContainsKey("instrument.native.apps"))
          InstrumentNativeApps = Convert.ToBoolean(configMap["instrument.native.apps"]);
        if (configMap.ContainsKey("firstchance.exception.enabled"))
          FirstChanceExceptionEnabled = Convert.ToBoolean(configMap["firstchance.exception.enabled"]);
        if (configMap.ContainsKey("component.trace.threshold"))
          ComponentTraceThreshold = Convert.ToInt64(configMap["component.trace.threshold"]);
        if (configMap.ContainsKey("cputime.threshold"))
          CPUTimeThreshold = Convert.ToInt64(configMap["cputime.threshold"]);
        if (configMap.ContainsKey("cputime.capture.enabled"))
          CPUTimeCaptureEnabled = Convert.ToBoolean(configMap["cputime.capture.enabled"]);
        if (configMap.ContainsKey("transaction.trace.duplicate"))
          TransactionTraceDuplicate = Convert.ToBoolean(configMap["transaction.trace.duplicate"]);
        if (configMap.ContainsKey("trace.collection.threshold.min"))
          TraceCollectionThresholdMin = Convert.ToInt32(configMap["trace.collection.threshold.min"]);
        // Absence resets this to true rather than keeping the current value; enable.trace.dropping
        // below works the same way, though SetDebugModeConfig overrides that one at the end when a
        // file reader is held.
        if (configMap.ContainsKey("enable.httpcode.tracking"))
          EnableHttpCodeTracking = Convert.ToBoolean(configMap["enable.httpcode.tracking"]);
        else
          EnableHttpCodeTracking = true;
        if (configMap.ContainsKey("enable.trace.dropping"))
          EnableTraceDropping = Convert.ToBoolean(configMap["enable.trace.dropping"]);
        else
          EnableTraceDropping = true;
        // DebugModeEnabled decides which branch SetDebugModeConfig takes at the end, and so which
        // fallbacks EnableTraceDropping and CallStackSize get.
        if (configMap.ContainsKey("debug.mode.enabled"))
          DebugModeEnabled = Convert.ToBoolean(configMap["debug.mode.enabled"]);
        if (configMap.ContainsKey("debug.mode.interval"))
          DebugModeInterval = Convert.ToInt64(configMap["debug.mode.interval"]);
        // Replaced at the end of this method by SetDebugModeConfig whenever a file reader exists:
        // the file value if present, else 20000 in debug mode or 1000 otherwise.
        if (configMap.ContainsKey("transaction.trackerstore.size"))
          CallStackSize = Convert.ToInt32(configMap["transaction.trackerstore.size"]);
        if (configMap.ContainsKey("thread.profiling.enabled"))
          ThreadProfilingEnabled = Convert.ToBoolean(configMap["thread.profiling.enabled"]);
        if (configMap.ContainsKey("scheduled.thread.profiling.enabled"))
          ScheduledThreadProfilingEnabled = Convert.ToBoolean(configMap["scheduled.thread.profiling.enabled"]);
        if (configMap.ContainsKey("thread.profile.duration"))
          ThreadProfilingDurationInSec = Convert.ToInt32(configMap["thread.profile.duration"]);
        if (configMap.ContainsKey("thread.sampling.interval"))
          ThreadSamplingIntervalInSec = Convert.ToInt32(configMap["thread.sampling.interval"]);
        if (configMap.ContainsKey("profiling.stacktrace.depth"))
          ProfilingStackTraceDepth = Convert.ToInt32(configMap["profiling.stacktrace.depth"]);
        if (configMap.ContainsKey("profiling.top.method.count"))
          ProfilingTopMethodCount = Convert.ToInt32(configMap["profiling.top.method.count"]);
        if (configMap.ContainsKey("enable.loop.detection"))
          EnableLoopDetection = Convert.ToBoolean(configMap["enable.loop.detection"]);
        if (configMap.ContainsKey("enable.recursive.detection"))
          EnableRecursiveDetection = Convert.ToBoolean(configMap["enable.recursive.detection"]);
        if (configMap.ContainsKey("minimum.tracker.duration"))
          MinimumTrackerDuration = Convert.ToInt32(configMap["minimum.tracker.duration"]);
        if (configMap.ContainsKey("tracedrop.reset.interval.mins"))
          TraceDropResetIntervalInMins = Convert.ToInt32(configMap["tracedrop.reset.interval.mins"]);
        if (configMap.ContainsKey("config.check.interval.secs"))
          ConfigCheckIntervalInSecs = Convert.ToInt32(configMap["config.check.interval.secs"]);
        if (configMap.ContainsKey("startup.debug.enabled"))
          StartUpDebugEnabled = Convert.ToBoolean(configMap["startup.debug.enabled"]);
        if (configMap.ContainsKey("exceptions.ignore"))
          ExceptionsIgnoreList = Convert.ToString(configMap["exceptions.ignore"]);
        if (configMap.ContainsKey("webtransaction.naming.use.requesturl"))
          UseRequestUrlEnabled = Convert.ToBoolean(configMap["webtransaction.naming.use.requesturl"]);
        if (configMap.ContainsKey("distributed.tracing.enabled"))
          DistributedTracingEnabled = Convert.ToBoolean(configMap["distributed.tracing.enabled"]);
          // Sits outside the distributed.tracing.enabled check above despite its indentation, so
          // it applies whenever its own key is present.
          if (configMap.ContainsKey("response.wcf.setheader"))
            SetResponseHeaderWcfEnabled = Convert.ToBoolean(configMap["response.wcf.setheader"]);
        if (configMap.ContainsKey("path.analysis.enabled"))
          PathAnalysisEnabled = Convert.ToBoolean(configMap["path.analysis.enabled"]);
        if (configMap.ContainsKey("custom.parameters.record"))
          RecordCustomParams = Convert.ToBoolean(configMap["custom.parameters.record"]);
        if (configMap.ContainsKey("query.param.append.enabled"))
          QueryParamAppendEnabled = Convert.ToBoolean(configMap["query.param.append.enabled"]);
        if (configMap.ContainsKey("query.param.append.key"))
          QueryParamAppendKey = Convert.ToString(configMap["query.param.append.key"]);
        if (configMap.ContainsKey("ignore.custom.instrumentation.server.config"))
          IsIgnoreCustomInstServerConfig = Convert.ToBoolean(configMap["ignore.custom.instrumentation.server.config"]);
        if (configMap.ContainsKey("process.data.parallel.enabled"))
          ProcessDataParallelEnabled = Convert.ToBoolean(configMap["process.data.parallel.enabled"]);
        if (configMap.ContainsKey("webtransaction.trace.request.headers.record"))
          RecordHttpHeaders = Convert.ToBoolean(configMap["webtransaction.trace.request.headers.record"]);
        if (configMap.ContainsKey("record.request.queue.time"))
          RecordRequestWaitTime = Convert.ToBoolean(configMap["record.request.queue.time"]);
        if (configMap.ContainsKey("track.background.sql.calls"))
          TrackBackgroundSqlCalls = Convert.ToBoolean(configMap["track.background.sql.calls"]);
       if (configMap.ContainsKey("logcontext.tracking.enabled"))
          LogContextTrackingEnabled = Convert.ToBoolean(configMap["logcontext.tracking.enabled"]);
       if (configMap.ContainsKey("capture.request.body.enabled"))
          CaptureRequestBodyEnabled = Convert.ToBoolean(configMap["capture.request.body.enabled"]);
       if (configMap.ContainsKey("capture.response.body.enabled"))
          CaptureResponseBodyEnabled = Convert.ToBoolean(configMap["capture.response.body.enabled"]);
        if (configMap.ContainsKey("enable.appfilter"))
           AppfilterEnabled = Convert.ToBoolean(configMap["enable.appfilter"]);
        if (configMap.ContainsKey("forcestop.rum.injection"))
           ForceStopRUMInjectionEnabled = Convert.ToBoolean(configMap["forcestop.rum.injection"]);
        if (configMap.ContainsKey("capture.all.traces"))
          CaptureAllTracesEnabled = Convert.ToBoolean(configMap["capture.all.traces"]);
        if (configMap.ContainsKey("old.format.enabled"))
          OldFormatEnabled = Convert.ToBoolean(configMap["old.format.enabled"]);
        // Enum.Parse accepts a member name or any numeric string; an unknown name throws
        // ArgumentException, which is wrapped like the other failures.
        if (configMap.ContainsKey("art.capture.span.type"))
          AllTracesCaptureSpanType = (AllTracesSpanType)Enum.Parse(typeof(AllTracesSpanType), configMap["art.capture.span.type"].ToString());
        // Re-parses the communication mode, but effectiveDefaults is not recomputed, so the
        // recording switches set in Initialize are unaffected by a mode change here.
        if (configMap.ContainsKey("WELREREL_COMMUNICATION_MODE")) {
          string communicationMode = Convert.ToString(configMap["WELREREL_COMMUNICATION_MODE"]);
          ParseAndSetCommunicationMode(communicationMode);
        }
        if (configMap.ContainsKey("http.errors.ignore"))
          IgnoreHttpStatusCodes = Convert.ToString(configMap["http.errors.ignore"]);
        if (configMap.ContainsKey("data.compression.enabled"))
          DataCompressionEnabled = Convert.ToBoolean(configMap["data.compression.enabled"]);
        if (configMap.ContainsKey("skip.transaction.with.extension"))
          SkipTransactionWithExtensionEnabled = Convert.ToBoolean(configMap["skip.transaction.with.extension"]);
        if (configMap.ContainsKey("helper.service.log.level"))
          HelperServiceLogLevel = Convert.ToString(configMap["helper.service.log.level"]);
        if (configMap.ContainsKey("log.cleanup.retention"))
          LogCleanUpRetentionInDays = Convert.ToInt32(configMap["log.cleanup.retention"]);
      } catch (Exception e) {
        // The original exception becomes InnerException; SetDebugModeConfig below is skipped on
        // this path.
        throw new System.Exception("Exception while updating configuration", e);
      }
      SetDebugModeConfig();
    }

    /// <summary>
    /// Prints raw fields (stt, apdexT, sqlTraceT and trackMetricInterval unscaled) beside the
    /// multiplied TransactionTrackingRequestInterval and the DataCollectionInterval already in
    /// milliseconds; the license key and proxy credentials are not included.
    /// </summary>
    public String PrintConfig() {
      return string.Format("AgentServerPort: {0}, ApmHost: {1}, ApmPort: {2}, IsSTEnabled: {3}, stt: {4}, ApplicationName: {5}, apdexT: {6}, CanCaptureSql: {7}, sqlTraceT: {8}, LogLevel: {9}, TrackMetricInterval: {10}, EnableGCCollect: {11}, GCCollectInterval: {12}, DataCollectionInterval {13}, HttpsProtocol {14}, EnableLogs {15}, TransactionRequestInterval {16}, RecordHttpParams {17}, IgnoredParamKeys {18}, RecordHttpHeaders {19}, IgnoreHttpHeaderKeys {20}, RecordCustomParams {21}, IgnoreHttpStatusCodes {22}",
          AgentServerPort,  collectorInfo.ApmHost,  collectorInfo.ApmPort,  IsSTEnabled,  stt, ApplicationName,  apdexT,  CanCaptureSql,  sqlTraceT, LogLevel, trackMetricInterval, EnableGCCollect, GCCollectInterval, collectorInfo.DataCollectionInterval, HttpsProtocol, EnableLogs, TransactionTrackingRequestInterval, RecordHttpParams, IgnoreKeys, RecordHttpHeaders, IgnoreHttpHeaderKeys, RecordCustomParams, IgnoreHttpStatusCodes);
    }

    /// <summary>
    /// If the file no longer exists the reader already held is re-applied, so UpdateFromFile
    /// restores file-derived settings from the old contents. confFile is not changed, so
    /// HiddenConfigMap and ChangeLicenseKey keep using the original path. Settings read only in
    /// Initialize, such as apdexT, stt and the recording switches, are not refreshed.
    /// </summary>
    public void UpdateConfiguration(string configFilePath) {
      if (File.Exists(configFilePath))
        agentConfigProp = PropertyFileReader.ReadFromFile(configFilePath);
      UpdateFromFile();
    }

    /// <summary>
    /// Copies settings from another config. The local samplingFactorMultiplier shadows the field:
    /// it holds the source's multiplier, used only to divide the source's effective interval back
    /// to its base, and this instance's own multiplier is left alone. An input that is not an
    /// IAgentConfig changes nothing.
    /// </summary>
    public void UpdateConfiguration(IConfig agentConfig) {
      IAgentConfig effectiveConfig = agentConfig as IAgentConfig;
      int samplingFactorMultiplier = 1;
      IAgentConfigMultiplier tempConfig = agentConfig as IAgentConfigMultiplier;
      if (tempConfig != null)
        samplingFactorMultiplier = tempConfig.SamplingFactorMultiplier;

      if (effectiveConfig != null) {
        AgentInstanceId = effectiveConfig.AgentInstanceId;
        // License and proxy values are copied into this instance's own collectorInfo rather than
        // sharing the source's object.
        collectorInfo.LicenseKey = effectiveConfig.CollectorInfo.LicenseKey;
        AgentServerPort = effectiveConfig.AgentServerPort;
        // The source getters return values times 1000, so dividing restores the raw unit: an
        // ApdexT of 500 becomes 0.5. stt, sqlTraceT and trackMetricInterval follow the same rule.
        apdexT = effectiveConfig.ApdexT / 1000;
        collectorInfo.ApmHost = effectiveConfig.CollectorInfo.ApmHost;
        collectorInfo.ApmPort = effectiveConfig.CollectorInfo.ApmPort;
        ApplicationName = effectiveConfig.ApplicationName;
        CanCaptureSql = effectiveConfig.CanCaptureSql;
        CanRemoveQueryLiterals = effectiveConfig.CanRemoveQueryLiterals;
        CanVerifyClass = effectiveConfig.CanVerifyClass;
        IsSTEnabled = effectiveConfig.IsSTEnabled;
        stt = effectiveConfig.STT / 1000;
        sqlTraceT = effectiveConfig.SqlTraceT / 1000;
        LogLevel = effectiveConfig.LogLevel;
        LogDir = effectiveConfig.LogDir;
        HttpsProtocol = effectiveConfig.HttpsProtocol;
        trackMetricInterval = effectiveConfig.TrackMetricInterval / 1000;
        EnableGCCollect = effectiveConfig.EnableGCCollect;
        GCCollectInterval = effectiveConfig.GCCollectInterval;
        // DataCollectionInterval is already in milliseconds on the source and is copied without
        // rescaling.
        collectorInfo.DataCollectionInterval = effectiveConfig.CollectorInfo.DataCollectionInterval;
        collectorInfo.IsBehindProxy = effectiveConfig.CollectorInfo.IsBehindProxy;
        collectorInfo.ProxyServerHost = effectiveConfig.CollectorInfo.ProxyServerHost;
        collectorInfo.ProxyServerPort = effectiveConfig.CollectorInfo.ProxyServerPort;
        collectorInfo.ProxyAuthUser = effectiveConfig.CollectorInfo.ProxyAuthUser;
        collectorInfo.ProxyAuthPassword = effectiveConfig.CollectorInfo.ProxyAuthPassword;
        EnableLogs = effectiveConfig.EnableLogs;
        IsLicenseKeyAvailable = effectiveConfig.IsLicenseKeyAvailable;
        IsApmHostAvailable = effectiveConfig.IsApmHostAvailable;
        IsApmPortAvailable = effectiveConfig.IsApmPortAvailable;
        IsProtocolAvailable = effectiveConfig.IsProtocolAvailable;
        // Integer division: an effective 15 with multiplier 3 gives base 5; a source without
        // IAgentConfigMultiplier is divided by 1.
        transactionTrackingRequestInterval = effectiveConfig.TransactionTrackingRequestInterval / samplingFactorMultiplier;
        MetricCollectionThreshold = effectiveConfig.MetricCollectionThreshold;
        MetricCollectionRestInterval = effectiveConfig.MetricCollectionRestInterval;
        TraceCollectionThreshold = effectiveConfig.TraceCollectionThreshold;
        TraceCollectionRestInterval = effectiveConfig.TraceCollectionRestInterval;
        EnableMetricTraceCollectionOptimisation = effectiveConfig.EnableMetricTraceCollectionOptimisation;
        MetricStoreBucketSize = effectiveConfig.MetricStoreBucketSize;
        BgMetricStoreBucketSize = effectiveConfig.BgMetricStoreBucketSize;
        DbMetricStoreBucketSize = effectiveConfig.DbMetricStoreBucketSize;
        TransactionStoreBucketSize = effectiveConfig.TransactionStoreBucketSize;
        DisableFinishSequence = effectiveConfig.DisableFinishSequence;
        TransactionSkipListening = effectiveConfig.TransactionSkipListening;
        ExceptionsIgnoreList = effectiveConfig.ExceptionsIgnoreList;
        TransactionTraceSqlParameterize = effectiveConfig.TransactionTraceSqlParameterize;
        IgnoreExceptionTransactions = effectiveConfig.IgnoreExceptionTransactions;
        DirectCommunication = effectiveConfig.DirectCommunication;
        RecordHttpParams = effectiveConfig.RecordHttpParams;
        IgnoreKeys = effectiveConfig.IgnoreKeys;
        RecordHttpHeaders = effectiveConfig.RecordHttpHeaders;
        IgnoreHttpHeaderKeys = effectiveConfig.IgnoreHttpHeaderKeys;
        RecordCustomParams = effectiveConfig.RecordCustomParams;
        NormalizeSeqInAppThread = effectiveConfig.NormalizeSeqInAppThread;
        ShowAbnormalQueries = effectiveConfig.ShowAbnormalQueries;
        EnableExternalServerCall = effectiveConfig.EnableExternalServerCall;
        EnablePrependMethodType = effectiveConfig.EnablePrependMethodType;
        EnableErrorTracking = effectiveConfig.EnableErrorTracking;
        // Clear then AddMany replaces the set; when the source is another instance of this class,
        // AddMany reads that instance's live set.
        componentNames.Clear();
        componentNames.AddMany(effectiveConfig.ComponentNames);
        InstrumentNativeApps = effectiveConfig.InstrumentNativeApps;
        FirstChanceExceptionEnabled = effectiveConfig.FirstChanceExceptionEnabled;
        ComponentTraceThreshold = effectiveConfig.ComponentTraceThreshold;
        CPUTimeThreshold = effectiveConfig.CPUTimeThreshold;
        CPUTimeCaptureEnabled = effectiveConfig.CPUTimeCaptureEnabled;
        TransactionTraceDuplicate = effectiveConfig.TransactionTraceDuplicate;
        TraceCollectionThresholdMin = effectiveConfig.TraceCollectionThresholdMin;
        EnableHttpCodeTracking = effectiveConfig.EnableHttpCodeTracking;
        DebugModeEnabled = effectiveConfig.DebugModeEnabled;
        DebugModeInterval = effectiveConfig.DebugModeInterval;
        CallStackSize = effectiveConfig.CallStackSize;
        ThreadProfilingDurationInSec = effectiveConfig.ThreadProfilingDurationInSec;
        ThreadProfilingEnabled = effectiveConfig.ThreadProfilingEnabled;
        ScheduledThreadProfilingEnabled = effectiveConfig.ScheduledThreadProfilingEnabled;
        ThreadSamplingIntervalInSec = effectiveConfig.ThreadSamplingIntervalInSec;
        ProfilingStackTraceDepth = effectiveConfig.ProfilingStackTraceDepth;
        ProfilingTopMethodCount = effectiveConfig.ProfilingTopMethodCount;
        EnableLoopDetection = effectiveConfig.EnableLoopDetection;
        EnableRecursiveDetection = effectiveConfig.EnableRecursiveDetection;
        MinimumTrackerDuration = effectiveConfig.MinimumTrackerDuration;
        TraceDropResetIntervalInMins = effectiveConfig.TraceDropResetIntervalInMins;
        ConfigCheckIntervalInSecs = effectiveConfig.ConfigCheckIntervalInSecs;
        StartUpDebugEnabled = effectiveConfig.StartUpDebugEnabled;
        UseRequestUrlEnabled = effectiveConfig.UseRequestUrlEnabled;
        DistributedTracingEnabled = effectiveConfig.DistributedTracingEnabled;
          SetResponseHeaderWcfEnabled = effectiveConfig.SetResponseHeaderWcfEnabled;
        PathAnalysisEnabled = effectiveConfig.PathAnalysisEnabled;
        QueryParamAppendEnabled = effectiveConfig.QueryParamAppendEnabled;
        QueryParamAppendKey = effectiveConfig.QueryParamAppendKey;
        IsIgnoreCustomInstServerConfig = effectiveConfig.IsIgnoreCustomInstServerConfig;
        ProcessDataParallelEnabled = effectiveConfig.ProcessDataParallelEnabled;
        IgnoreHttpStatusCodes = effectiveConfig.IgnoreHttpStatusCodes;
        SkipTransactionWithExtensionEnabled = effectiveConfig.SkipTransactionWithExtensionEnabled;
        HelperServiceLogLevel = effectiveConfig.HelperServiceLogLevel;
        LogCleanUpRetentionInDays = effectiveConfig.LogCleanUpRetentionInDays;
        IncludeNetCoreExtensions = effectiveConfig.IncludeNetCoreExtensions;
        EnableTraceDropping = effectiveConfig.EnableTraceDropping;
        // The copied value stands only when no file reader is held; otherwise SetDebugModeConfig
        // replaces it from PROTECTED_DEBUG_MODE or the file.
        ProtectedDebugMode = effectiveConfig.ProtectedDebugMode;
        SetDebugModeConfig();
      }
    }

    /// <summary>
    /// Order matters: the communication mode must be known before ComputeEffectiveDefaults, whose
    /// entries the three recording switches read; apdexT must be set before STT because the trace
    /// threshold falls back to ApdexSTT; collectorInfo must exist before UpdateFromFile. Values set
    /// here and not in UpdateFromFile come from the file only once.
    /// </summary>
    private void Initialize(string confFile) {
      this.confFile = confFile;
      // Otherwise the empty reader created below supplies every fallback that follows.
      if (!String.IsNullOrEmpty(confFile) && File.Exists(confFile)) {
        agentConfigProp = PropertyFileReader.ReadFromFile(confFile);
        IsInitialized = true;
      }
      if (agentConfigProp == null)
        agentConfigProp = new PropertyFileReader(new StringDictionary());
      ReadAgentCommunicationMode(agentConfigProp);
      ComputeEffectiveDefaults();
      IsSTEnabled = agentConfigProp.GetBooleanProperty("transaction.trace.enabled", true);
      apdexT = agentConfigProp.GetFloatProperty("apdex.threshold", 0.5f);
      // With no configured value stt becomes four times apdexT: 0.5 yields 2.0, which STT then
      // reports as 2000.
      STT = agentConfigProp.GetFloatProperty("transaction.trace.threshold", ApdexSTT);
      CanCaptureSql = agentConfigProp.GetBooleanProperty("sql.capture.enabled", true);
      sqlTraceT = agentConfigProp.GetFloatProperty("transaction.trace.sql.stacktrace.threshold", 3.0f);
      LogLevel = agentConfigProp.GetStringProperty("calterio.log.level", "CRITICAL");
      transactionTrackingRequestInterval = agentConfigProp.GetIntProperty("transaction.tracking.request.interval", 5);
      TransactionTraceSqlParameterize = agentConfigProp.GetBooleanProperty("transaction.trace.sql.parametrize", true);
      // The casts rely on ComputeEffectiveDefaults having added these keys; in ExporterService
      // mode the fallback is true, otherwise false.
      RecordHttpParams = agentConfigProp.GetBooleanProperty("webtransaction.trace.input.params.record", (bool)effectiveDefaults["webtransaction.trace.input.params.record"]);
      IgnoreKeys = agentConfigProp.GetStringProperty("webtransaction.trace.input.params.ignore", "password, authKey");
      RecordHttpHeaders = agentConfigProp.GetBooleanProperty("webtransaction.trace.request.headers.record", (bool)effectiveDefaults["webtransaction.trace.request.headers.record"]);
      IgnoreHttpHeaderKeys = agentConfigProp.GetStringProperty("webtransaction.trace.request.headers.ignore", string.Empty);
      RecordCustomParams = agentConfigProp.GetBooleanProperty("custom.parameters.record", (bool)effectiveDefaults["custom.parameters.record"]);
      ComponentTraceThreshold = agentConfigProp.GetIntProperty("component.trace.threshold", 30);
      CPUTimeThreshold = agentConfigProp.GetIntProperty("cputime.threshold", 60);
      CPUTimeCaptureEnabled = agentConfigProp.GetBooleanProperty("cputime.capture.enabled", false);
      // Without agent.polling.interval the two intervals get different fallbacks,
      // trackMetricInterval 50 and DataCollectionInterval 60 × 1000 = 60000; with the key both
      // derive from the same number.
      trackMetricInterval = agentConfigProp.GetFloatProperty("agent.polling.interval", 50.0f);
      // A fresh CollectorInfo is created here; UpdateFromFile then fills its proxy settings and
      // derives the availability flags from it.
      collectorInfo = new CollectorInfo();
      collectorInfo.DataCollectionInterval = agentConfigProp.GetFloatProperty("agent.polling.interval", 60) * 1000;
      MetricStoreBucketSize = agentConfigProp.GetIntProperty("metricstore.metric.bucket.size", 250);
      BgMetricStoreBucketSize = agentConfigProp.GetIntProperty("metricstore.bgmetric.bucket.size", 100);
      DbMetricStoreBucketSize = agentConfigProp.GetIntProperty("metricstore.dbmetric.bucket.size", 500);
      IgnoreHttpStatusCodes = agentConfigProp.GetStringProperty("http.errors.ignore", "");
      // The environment variable takes precedence: an empty value leaves the property null so
      // UpdateFromFile fills it from the file, while text Convert.ToBoolean cannot parse throws
      // FormatException out of the constructor.
      string processDataParallel = AgentUtility.ReadFromEnvironmentVariable("process_data_parallel_enabled", "");
      ProcessDataParallelEnabled = string.IsNullOrEmpty(processDataParallel) ? (bool?)null : Convert.ToBoolean(processDataParallel);
      UpdateFromFile();
      // Resets the multiplier to 1, so the effective request interval starts equal to the base.
      UpdateMultiplier(null);
    }

    /// <summary>
    /// Must run only once per instance, since Dictionary.Add throws on a repeated key. All three
    /// switches fall back to false and become true in ExporterService mode.
    /// </summary>
    private void ComputeEffectiveDefaults() {

      effectiveDefaults.Add("webtransaction.trace.request.headers.record", false);
      effectiveDefaults.Add("webtransaction.trace.input.params.record", false);
      effectiveDefaults.Add("custom.parameters.record", false);

      if (AgentCommunicationMode == CommunicationMode.ExporterService) {
        effectiveDefaults["webtransaction.trace.request.headers.record"] = true;
        effectiveDefaults["webtransaction.trace.input.params.record"] = true;
        effectiveDefaults["custom.parameters.record"] = true;
      }
    }

    /// <summary>
    /// Re-applies the file-backed settings from agentConfigProp, with built-in fallbacks for absent
    /// keys; it runs from Initialize and UpdateConfiguration(string) and ends with
    /// SetDebugModeConfig. Because most assignments are unconditional, it replaces values a
    /// hashtable update set earlier for the same settings.
    /// </summary>
    private void UpdateFromFile() {
      if (agentConfigProp == null)
        agentConfigProp = new PropertyFileReader(new StringDictionary());

      if (collectorInfo == null)
        collectorInfo = new CollectorInfo();

      // These flags reflect whatever collectorInfo already holds, since this method reads no
      // license key, host or port from the file; IsProtocolAvailable only checks whether the file
      // names the key.
      IsLicenseKeyAvailable = !string.IsNullOrEmpty(collectorInfo.LicenseKey);
      IsApmHostAvailable = !string.IsNullOrEmpty(collectorInfo.ApmHost);
      IsApmPortAvailable = (collectorInfo.ApmPort != 0);
      IsProtocolAvailable = (agentConfigProp.IsKeyAvailable("apm.protocol.https"));

      LogDir = agentConfigProp.GetStringProperty("calterio.log.dir", "");

      AgentServerPort = agentConfigProp.GetIntProperty("agent.server.port", 80);
      ApplicationName = agentConfigProp.GetStringProperty("application.name", ".NET Application");
      ShowAbnormalQueries = agentConfigProp.GetBooleanProperty("show.abnormal.queries", false);
      // The environment variable apm.protocol.https overrides the file value; text
      // Convert.ToBoolean rejects is swallowed by the empty catch, leaving the file value in
      // place.
      HttpsProtocol = agentConfigProp.GetBooleanProperty("apm.protocol.https", false);
      try {
        string httpsprotocol = AgentUtility.ReadFromEnvironmentVariable("apm.protocol.https", "");
        if (!string.IsNullOrEmpty(httpsprotocol)) {
          HttpsProtocol = Convert.ToBoolean(httpsprotocol);
        }
      } catch { }
      IncludeNetCoreExtensions = agentConfigProp.GetStringArrayProperty("include.netcore.extensions", BasicTypesConstants.INCLUDE_NETCORE_EXTENSIONS_DV);
      EnableGCCollect = agentConfigProp.GetBooleanProperty("enable.gc.collect", false);
      // Fallback is 10 × 60 × 1000 = 600000.
      GCCollectInterval = agentConfigProp.GetIntProperty("gc.collect.interval", 10 * 60 * 1000);

      // Guarded so that without the key the Initialize fallbacks (50 and 60000) survive; a value
      // of 30 sets trackMetricInterval to 30 and DataCollectionInterval to 30000.
      if (agentConfigProp.Properties.ContainsKey("agent.polling.interval"))
        trackMetricInterval = agentConfigProp.GetFloatProperty("agent.polling.interval");
      if (agentConfigProp.Properties.ContainsKey("agent.polling.interval"))
        collectorInfo.DataCollectionInterval = agentConfigProp.GetFloatProperty("agent.polling.interval") * 1000;

      // Proxy settings are loaded from the file only while no host is stored. The host fallback is
      // localhost, so once a non-empty host is stored later calls leave all five proxy values
      // untouched, including any set by a hashtable update.
      if (string.IsNullOrEmpty(collectorInfo.ProxyServerHost)) {
        collectorInfo.IsBehindProxy = agentConfigProp.GetBooleanProperty("behind.proxy", false);
        collectorInfo.ProxyServerHost = agentConfigProp.GetStringProperty("proxy.server.host", "localhost");
        collectorInfo.ProxyServerPort = agentConfigProp.GetIntProperty("proxy.server.port", 9090);
        collectorInfo.ProxyAuthUser = agentConfigProp.GetStringProperty("proxy.auth.username", "");
        collectorInfo.ProxyAuthPassword = agentConfigProp.GetStringProperty("proxy.auth.password", "");
      }

      EnableLogs = agentConfigProp.GetBooleanProperty("enable.logs", true);
      MetricCollectionThreshold = agentConfigProp.GetIntProperty("metric.collection.threshold", 50);
      MetricCollectionRestInterval = agentConfigProp.GetIntProperty("metric.collection.rest.interval", 1000);
      TraceCollectionThreshold = agentConfigProp.GetIntProperty("trace.collection.threshold", 50);
      TraceCollectionRestInterval = agentConfigProp.GetIntProperty("trace.collection.rest.interval", 1000);
      EnableMetricTraceCollectionOptimisation = agentConfigProp.GetBooleanProperty("enable.metric.trace.collection.optimisation", true);
      // Bucket sizes change only when the key exists, so otherwise the Initialize values (250,
      // 100, 500) or later hashtable updates survive.
      if (agentConfigProp.Properties.ContainsKey("metricstore.metric.bucket.size"))
        MetricStoreBucketSize = agentConfigProp.GetIntProperty("metricstore.metric.bucket.size", 250);
      if (agentConfigProp.Properties.ContainsKey("metricstore.bgmetric.bucket.size"))
        BgMetricStoreBucketSize = agentConfigProp.GetIntProperty("metricstore.bgmetric.bucket.size");
      if (agentConfigProp.Properties.ContainsKey("metricstore.dbmetric.bucket.size"))
        DbMetricStoreBucketSize = agentConfigProp.GetIntProperty("metricstore.dbmetric.bucket.size", 500);
      TransactionStoreBucketSize = agentConfigProp.GetIntProperty("transaction.tracestore.size", 30);
      DisableFinishSequence = agentConfigProp.GetBooleanProperty("disable.finish.sequence", false);
      TransactionSkipListening = agentConfigProp.GetStringProperty("transaction.skip.listening", "*.css,*.js,*.gif,*.jpg,*.jpeg,*.bmp,*.png,*.map");
      IgnoreExceptionTransactions = agentConfigProp.GetBooleanProperty("ignore.exception.transactions", true);
      DirectCommunication = agentConfigProp.GetBooleanProperty("direct.communication", false);
      NormalizeSeqInAppThread = agentConfigProp.GetBooleanProperty("normalize.seq.in.app.thread", true);
      MaxMonitors = agentConfigProp.GetIntProperty("max.monitors.threshold", 100);
      EnableExternalServerCall = agentConfigProp.GetBooleanProperty("external.servercall.enabled", true);
      EnablePrependMethodType = agentConfigProp.GetBooleanProperty("methodtype.prepend.enabled", false);
      EnableErrorTracking = agentConfigProp.GetBooleanProperty("enable.error.tracking", true);
      // The set is not cleared first, so names accumulate across calls; entries are upper-cased
      // but not trimmed, so "web, sql" adds "WEB" and " SQL".
      string componentNamesValue = agentConfigProp.GetStringProperty("include.component.names", "");
      if (!string.IsNullOrEmpty(componentNamesValue)) {
        foreach (string s in componentNamesValue.Split(',')) {
          componentNames.Add(s.ToUpper());
        }
      }
      InstrumentNativeApps = agentConfigProp.GetBooleanProperty("instrument.native.apps", false);
      FirstChanceExceptionEnabled = agentConfigProp.GetBooleanProperty("firstchance.exception.enabled", true);
      TransactionTraceDuplicate = agentConfigProp.GetBooleanProperty("transaction.trace.duplicate", false);
      TraceCollectionThresholdMin = agentConfigProp.GetIntProperty("trace.collection.threshold.min", 1);
      EnableHttpCodeTracking = agentConfigProp.GetBooleanProperty("enable.httpcode.tracking", true);
      DebugModeEnabled = agentConfigProp.GetBooleanProperty("debug.mode.enabled", false);
      DebugModeInterval = agentConfigProp.GetLongProperty("debug.mode.interval", 3);
      ThreadProfilingEnabled = agentConfigProp.GetBooleanProperty("thread.profiling.enabled", true);
      ScheduledThreadProfilingEnabled = agentConfigProp.GetBooleanProperty("scheduled.thread.profiling.enabled", false);
      ThreadProfilingDurationInSec = agentConfigProp.GetIntProperty("thread.profile.duration", 300);
      ThreadSamplingIntervalInSec = agentConfigProp.GetIntProperty("thread.sampling.interval", 60);
      ProfilingStackTraceDepth = agentConfigProp.GetIntProperty("profiling.stacktrace.depth", 30);
      ProfilingTopMethodCount = agentConfigProp.GetIntProperty("profiling.top.method.count", 10);
      EnableLoopDetection = agentConfigProp.GetBooleanProperty("enable.loop.detection", false);
      EnableRecursiveDetection = agentConfigProp.GetBooleanProperty("enable.recursive.detection", false);
      MinimumTrackerDuration = agentConfigProp.GetIntProperty("minimum.tracker.duration", 1);
      TraceDropResetIntervalInMins = agentConfigProp.GetIntProperty("tracedrop.reset.interval.mins", 1);
      ConfigCheckIntervalInSecs = agentConfigProp.GetIntProperty("config.check.interval.secs", 60);
      StartUpDebugEnabled = agentConfigProp.GetBooleanProperty("startup.debug.enabled", true);
      ExceptionsIgnoreList = agentConfigProp.GetStringProperty("exceptions.ignore", "");
      UseRequestUrlEnabled = agentConfigProp.GetBooleanProperty("webtransaction.naming.use.requesturl", false);
      WebTransactionRedirectionTrackingEnabled = agentConfigProp.GetBooleanProperty("webtransaction.redirection.enabled", false);
      DistributedTracingEnabled = agentConfigProp.GetBooleanProperty("distributed.tracing.enabled", true);
      SetResponseHeaderWcfEnabled = agentConfigProp.GetBooleanProperty("response.wcf.setheader", true);
      PathAnalysisEnabled = agentConfigProp.GetBooleanProperty("path.analysis.enabled", true);
      QueryParamAppendEnabled = agentConfigProp.GetBooleanProperty("query.param.append.enabled", false);
      QueryParamAppendKey = agentConfigProp.GetStringProperty("query.param.append.key", "");
      IsIgnoreCustomInstServerConfig = agentConfigProp.GetBooleanProperty("ignore.custom.instrumentation.server.config", false);
      // Taken from the file only while still null, so a value from the environment variable in
      // Initialize wins.
      if (!ProcessDataParallelEnabled.HasValue)
        ProcessDataParallelEnabled = agentConfigProp.GetBooleanProperty("process.data.parallel.enabled", false);
      RecordRequestWaitTime = agentConfigProp.GetBooleanProperty("record.request.queue.time", true);
      TrackBackgroundSqlCalls = agentConfigProp.GetBooleanProperty("track.background.sql.calls", false);
      LogContextTrackingEnabled = agentConfigProp.GetBooleanProperty("logcontext.tracking.enabled", false);
      CaptureRequestBodyEnabled = agentConfigProp.GetBooleanProperty("capture.request.body.enabled", false);
      CaptureResponseBodyEnabled = agentConfigProp.GetBooleanProperty("capture.response.body.enabled", false);
      ForceStopRUMInjectionEnabled = agentConfigProp.GetBooleanProperty("forcestop.rum.injection", false);
      DisablePreSendRequestHeadersEnabled = agentConfigProp.GetBooleanProperty("disable.presend.reqheaders", false);
      ReadAspNetAsyncHandlerTracking(agentConfigProp);
      CaptureAllTracesEnabled = agentConfigProp.GetBooleanProperty("capture.all.traces", false);
      OldFormatEnabled = agentConfigProp.GetBooleanProperty("old.format.enabled", true);
      // Read as an integer with fallback 3 and converted through its string form; Enum.Parse
      // accepts any integer here, even one with no named member.
      int allTracesCaptureSpanType = agentConfigProp.GetIntProperty("art.capture.span.type", 3);
      AllTracesCaptureSpanType = (AllTracesSpanType)Enum.Parse(typeof(AllTracesSpanType), allTracesCaptureSpanType.ToString());
      DataCompressionEnabled = agentConfigProp.GetBooleanProperty("data.compression.enabled", true);
      SkipTransactionWithExtensionEnabled = agentConfigProp.GetBooleanProperty("skip.transaction.with.extension", true);
      HelperServiceLogLevel = agentConfigProp.GetStringProperty("helper.service.log.level", "CRITICAL");
      LogCleanUpRetentionInDays = agentConfigProp.GetIntProperty("log.cleanup.retention", 7);

      // Runs last so the debug-mode choice sees the DebugModeEnabled just read from the file.
      SetDebugModeConfig();
    }

    /// <summary>
    /// The file value (fallback true) is the base; a non-blank environment variable overrides it
    /// after trimming and lower-casing. Accepted words are true/1/yes and false/0/no, so " Yes "
    /// enables tracking, while anything else such as "on" logs a warning and keeps the file value.
    /// </summary>
    private void ReadAspNetAsyncHandlerTracking(PropertyFileReader agentConfigProp) {
      bool enabled = agentConfigProp.GetBooleanProperty("aspnet.async.handler.tracking.enabled", true);

      string environmentValue = AgentUtility.ReadFromEnvironmentVariable("ASPNET_ASYNC_HANDLER_TRACKING_ENABLED", "");
      if (!String.IsNullOrWhiteSpace(environmentValue)) {
        switch (environmentValue.Trim().ToLowerInvariant()) {
          case "true":
          case "1":
          case "yes":
            enabled = true;
            break;
          case "false":
          case "0":
          case "no":
            enabled = false;
            break;
          default:
            AgentLogger.Instance.Log.WarnFormat("Ignoring invalid {0} value '{1}', using {2}={3}.",
              "ASPNET_ASYNC_HANDLER_TRACKING_ENABLED", environmentValue,
              "aspnet.async.handler.tracking.enabled", enabled);
            break;
        }
      }

      AspNetAsyncHandlerTrackingEnabled = enabled;
    }

    /// <summary>
    /// The environment variable wins over the file key of the same name; if both are absent the
    /// name of ExporterService is parsed.
    /// </summary>
    private void ReadAgentCommunicationMode(PropertyFileReader agentConfigProp) {
      //This is used for finding the communication of the agent through the exporter service or native.
      string communicationMode = AgentUtility.ReadFromEnvironmentVariable("WELREREL_COMMUNICATION_MODE","");
      if(string.IsNullOrEmpty(communicationMode))
      {
        communicationMode = agentConfigProp.GetStringProperty("WELREREL_COMMUNICATION_MODE", CommunicationMode.ExporterService.ToString());
      }
      ParseAndSetCommunicationMode(communicationMode);
    }

    /// <summary>
    /// TryParse ignores case and its result is not checked; on failure the out value is the enum's
    /// zero value, which is then stored and logged.
    /// </summary>
    private void ParseAndSetCommunicationMode(string value) {
      Enum.TryParse<CommunicationMode>(value, true, out CommunicationMode communicationMode);
      this.AgentCommunicationMode = communicationMode;
      AgentLogger.Instance.Log.DebugFormat("AgentCommunicationMode : {0}", AgentCommunicationMode.ToString());
    }

    /// <summary>
    /// Chooses fallbacks for EnableTraceDropping and CallStackSize by debug mode: debug gives false
    /// and 20000, otherwise SetDefaultConfig gives true and 1000, and a file value wins either way.
    /// It then sets ProtectedDebugMode, environment variable first, and passes it to PerfMonUtil.
    /// Without a reader it returns before any of this.
    /// </summary>
    private void SetDebugModeConfig() {
      if (agentConfigProp == null)
        return;

      if (DebugModeEnabled) {
        if (AgentLogger.Instance.Log.IsDebugEnabled) { AgentLogger.Instance.Log.Debug("Setting debug mode configuration.."); }
        EnableTraceDropping = agentConfigProp.GetBooleanProperty("enable.trace.dropping", false);
        CallStackSize = agentConfigProp.GetIntProperty("transaction.trackerstore.size", 20000);
      } else {
        SetDefaultConfig();
      }

      // A non-empty PROTECTED_DEBUG_MODE must be text Convert.ToBoolean accepts, otherwise
      // FormatException escapes to whichever update called this.
      string protectedDebugMode = AgentUtility.ReadFromEnvironmentVariable("PROTECTED_DEBUG_MODE", "");
      if(!string.IsNullOrEmpty(protectedDebugMode)) {
        ProtectedDebugMode = Convert.ToBoolean(protectedDebugMode);
      }
      else {
        ProtectedDebugMode = agentConfigProp.GetBooleanProperty("protected.debug.enabled", false);
      }
      PerfMonUtil.SetDebugMode(ProtectedDebugMode);
    }

    /// <summary>
    /// Delegates to CollectorInfo with the stored confFile path; for an instance copied from
    /// another config that path is empty.
    /// </summary>
    public void ChangeLicenseKey(string newLicenseKey) {
      if (collectorInfo != null)
        collectorInfo.ChangeLicenseKey(confFile, newLicenseKey);
    }

    /// <summary>
    /// Holds the non-debug fallbacks for the two settings SetDebugModeConfig manages; it is only
    /// called from there.
    /// </summary>
    private void SetDefaultConfig() {
      if (agentConfigProp == null)
        return;

      EnableTraceDropping = agentConfigProp.GetBooleanProperty("enable.trace.dropping", true);
      CallStackSize = agentConfigProp.GetIntProperty("transaction.trackerstore.size", 1000);
    }

    /// <summary>
    /// Public setter, but SetDebugModeConfig overwrites it on each run that has a file reader.
    /// </summary>
    public bool ProtectedDebugMode { get; set; }
    /// <summary>
    /// UpdateFromFile sets it from webtransaction.redirection.enabled with fallback false.
    /// </summary>
    public bool WebTransactionRedirectionTrackingEnabled { get; set; }
    public bool DistributedTracingEnabled { get; private set; }
    public bool PathAnalysisEnabled { get; private set; }
    public bool SetResponseHeaderWcfEnabled { get; private set; }

    public void UpdateConfigFile(Hashtable configMap) { }

    /// <summary>
    /// Nullable so that null means no environment value was given; Initialize and UpdateFromFile
    /// use that to let the environment variable take precedence over the file.
    /// </summary>
    public bool? ProcessDataParallelEnabled { get; private set; }

    /// <summary>
    /// UpdateFromFile reads it with fallback true; a hashtable or a copied config may change it
    /// afterwards.
    /// </summary>
    public bool RecordRequestWaitTime { get; private set; }
  }

}
