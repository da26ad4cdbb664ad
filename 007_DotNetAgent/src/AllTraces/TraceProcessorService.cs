using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.AllTraces;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.Util;
using DotNetAgent.Util.PerfMon;
using JSONAdaptor;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.AllTraces
{
	/// <summary>
	/// Service responsible for processing completed transaction data and
	/// sending it to the trace collector (exporter).
	///
	/// Each tracker in the call tree is converted to a flat span-info map
	/// (see GetSpanInfoMap). All metadata maps (application info, transaction info,
	/// method info, app parameters) are built here before the payload is sent.
	/// </summary>
	public class TraceProcessorService : ITraceProcessorService
	{
		// ---------------------------------------------------------------
		// JSON key constants — used when assembling the connect payload sent
		// to the exporter (ConnectToExporter).
		// ---------------------------------------------------------------

		/// <summary>JSON top-level key for configuration information in the connect payload.</summary>
		private const string CFG = "cfg";

		/// <summary>JSON key for the data-collection flag block inside the config map.</summary>
		private const string DATA = "data";

		/// <summary>JSON key for the trace flag inside the data block.</summary>
		private const string TRACE = "trace";

		/// <summary>JSON key for the health-check feature flag inside the data block.</summary>
		private const string HEALTH_CHECK = "health_check";

		/// <summary>JSON key for the agent-config-update feature flag inside the data block.</summary>
		private const string AGENT_CONFIG_UPDATE = "agent_config_update";

		/// <summary>JSON key for the trace-spans (all-traces) feature flag inside the data block.</summary>
		private const string TRACE_SPANS = "trace_spans";

		/// <summary>JSON key for the ARH flag block.</summary>
		private const string ARH = "arh";

		/// <summary>JSON key for the config-info map nested inside the data block.</summary>
		private const string CONFIG_INFO = "config_info";

		/// <summary>JSON key used by the exporter to enable capture-all-traces mode.</summary>
		private const string CAPTURE_ALL_TRACES = "capture.all.traces";

		/// <summary>
		/// Placeholder token in the cached connect payload that is replaced with the
		/// actual transaction name before each connect.
		/// </summary>
		private const string TXN_NAME_PLACE_HOLDER = "{TXN_NAME}";

		/// <summary>
		/// Number of send failures at which the service stops sending transactions
		/// to the exporter (circuit-breaker threshold).
		/// </summary>
		private const int EXPORTER_FAILED_COUNTER = 10;

		// ---------------------------------------------------------------
		// Fields
		// ---------------------------------------------------------------

		/// <summary>
		/// Reference epoch used to convert .NET <see cref="System.DateTime"/> values to
		/// milliseconds since the Unix epoch before serialisation.
		/// </summary>
		private readonly DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

		/// <summary>
		/// Handles the actual connection to the exporter and tracks
		/// <see cref="TraceProcessorConnector.SendFailedCounter"/>.
		/// </summary>
		private TraceProcessorConnector traceProcessorConnector = new TraceProcessorConnector();

		/// <summary>
		/// Injected configuration manager. Exposes current agent config at send time.
		/// </summary>
		private IConfigurationManager configManager = null;

		/// <summary>
		/// Cached JSON connect payload, built once and reused.
		/// Placeholder tokens are replaced with real transaction names on each use.
		/// </summary>
		private volatile string connectPayload = string.Empty;

		// ---------------------------------------------------------------
		// Constructor
		// ---------------------------------------------------------------

		/// <summary>
		/// Constructs the service with a configuration manager.
		/// </summary>
		/// <param name="configurationManager">
		/// Manager exposing the current <see cref="IAgentConfig"/>.
		/// </param>
		public TraceProcessorService(IConfigurationManager configurationManager)
		{
			configManager = configurationManager;
		}

		// ---------------------------------------------------------------
		// ITraceProcessorService — connect
		// ---------------------------------------------------------------

		/// <summary>
		/// Sends the agent's connect payload to the exporter.
		/// The payload includes the protocol-specific connection details, the exporter's
		/// config block (<paramref name="connectResponseInfo"/>) patched with agent flags,
		/// and misc. info (license key, txn placeholder).
		/// </summary>
		/// <param name="communicationProtocol">
		/// Protocol object that produces the transport-specific connection info.
		/// </param>
		/// <param name="connectResponseInfo">
		/// Optional response object received from a previous connect attempt.
		/// May be <c>null</c>.
		/// </param>
		/// <returns>
		/// The raw exporter response to this connect attempt,
		/// or <c>null</c> on failure.
		/// </returns>
		public object ConnectToExporter(ICommunicationProtocol communicationProtocol, object connectResponseInfo)
		{
			object responseInfo = null;
			try
			{
				IAgent agent = Agent.Instance;
				// Retrieve protocol-specific connection details.
				object protocolInfo = communicationProtocol.GetConnectionInfo(configManager.GetCurrentConfig<IAgentConfig>().ApplicationName, agent);
				responseInfo = SendConnectInfoToExporter(protocolInfo, connectResponseInfo, string.Empty);

				// Persist the connect payload to the agent's config directory.
				StoreConnectInfo();
			}
			catch (Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.ConnectToExporter: Failed to connect. {0}", e.ToString());
			}
			return responseInfo;
		}

		/// <summary>
		/// Writes the current connect payload (with TXN_NAME placeholder removed) to
		/// <c>connect_info.json</c> in the agent's config directory, if that directory exists.
		/// </summary>
		private void StoreConnectInfo()
		{
			try
			{
				// The stored file drops the placeholder so it holds no transaction name, while the
				// cached payload keeps it for later substitution.
				string payload = connectPayload.Replace(TXN_NAME_PLACE_HOLDER, string.Empty);
				string filePath = System.IO.Path.Combine(configManager.ConfigDirPath, "connect_info.json");
				// The file is written only into an existing directory; the directory is never
				// created here.
				if (System.IO.Directory.Exists(configManager.ConfigDirPath))
					System.IO.File.WriteAllText(filePath, payload);
			}
			catch (Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.StoreConnectInfo: Failed to write connect info to file. Path={0}, Error={1}",
					configManager.ConfigDirPath, e.Message);
			}
		}

		/// <summary>
		/// Sends the cached connect payload for a specific transaction,
		/// with the transaction name substituted for the placeholder.
		/// </summary>
		/// <param name="transactionName">
		/// Name of the transaction (txn) requesting registration with the exporter.
		/// </param>
		/// <returns>The raw exporter response, or <c>null</c> on failure.</returns>
		public object ConnectToExporter(string transactionName)
		{
			// Passes null/null for protocol info and response — the cached connectPayload
			// is reused to avoid rebuilding it for each new transaction.
			return SendConnectInfoToExporter(null, null, transactionName);
		}

		/// <summary>
		/// Internal helper that builds (or reuses) the connect payload and delegates to
		/// <see cref="TraceProcessorConnector.Connect"/>.
		/// The <c>{TXN_NAME}</c> placeholder in the cached payload is replaced on each call.
		/// </summary>
		/// <param name="connectInfo">Protocol-specific connection info.</param>
		/// <param name="connectResponseInfo">Response from a prior connect attempt; may be <c>null</c>.</param>
		/// <param name="transactionName">Transaction name to substitute into the payload, or empty string.</param>
		/// <returns>Raw exporter response, or <c>null</c> on failure.</returns>
		private object SendConnectInfoToExporter(object connectInfo, object connectResponseInfo, string transactionName)
		{
			object returnInfo = null;
			try
			{
				// Build the payload only while none is cached; subsequent calls reuse the cache.
				if (string.IsNullOrEmpty(this.connectPayload))
				{
					// The payload is cached only when non-empty. A call with null connect info
					// (the per-transaction overload) builds nothing, so until a full connect
					// succeeds every per-transaction connect sends an empty payload and retries
					// the build next time.
					this.connectPayload = GetConnectPayload(configManager.GetCurrentConfig<IAgentConfig>(), connectInfo, connectResponseInfo);
				}
				// Replace the txn-name placeholder so the exporter registers the right name.
				string payload = this.connectPayload.Replace(TXN_NAME_PLACE_HOLDER, transactionName);
				returnInfo = TraceProcessorConnector.Connect(configManager.GetCurrentConfig<IAgentConfig>(), payload, connectResponseInfo);
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.SendConnectInfoToExporter: Failed for transaction={0}. {1}",
					transactionName ?? "N/A", ex.ToString());
			}
			return returnInfo;
		}

		/// <summary>
		/// Builds the full connect payload string as a JSON-serialised Hashtable
		/// containing three sections:
		///   <c>connect_info</c> — protocol-specific transport details
		///   <c>cfg</c>          — exporter config response with all-traces flags
		///   <c>misc_info</c>    — license key and transaction-name placeholder
		/// </summary>
		/// <param name="agentConfig">Current agent configuration object.</param>
		/// <param name="connectInfo">Protocol-specific connect info; an empty payload is returned when <c>null</c>.</param>
		/// <param name="connectResponseInfo">
		/// Exporter's response from a prior connect; embedded as the <c>cfg</c> block
		/// after <see cref="SetAllTracesConfig"/> has patched it.
		/// </param>
		/// <returns>JSON string ready to send to the exporter. Empty string on error.</returns>
		private static string GetConnectPayload(IAgentConfig agentConfig, object connectInfo, object connectResponseInfo)
		{
			string payload = string.Empty;
			// Without connect info nothing is built, and the empty result keeps the cache in
			// SendConnectInfoToExporter unfilled.
			if (connectInfo == null) return string.Empty;
			try
			{
				Hashtable connectMap = new Hashtable();

				// Section 1: transport details from the protocol layer.
				connectMap.Add("connect_info", connectInfo);

				// Section 2: exporter's own config response, with all-traces flags patched in.
				if (connectResponseInfo != null)
				{
					// Patching happens in place before embedding, so the caller's response object
					// also carries the agent flags afterwards.
					SetAllTracesConfig(agentConfig, connectResponseInfo);
					connectMap.Add(CFG, connectResponseInfo);
				}

				// Section 3: license key and txn-name placeholder.
				Hashtable miscInfoMap = GetMiscInfo(agentConfig.CollectorInfo);
				connectMap.Add("misc_info", miscInfoMap);

				payload = JSONFormatter.Instance.ToJSON(connectMap);
			}
			// Swallows exceptions so a payload-build failure does not abort the connect.
			catch (Exception) { }
			return payload;
		}

		/// <summary>
		/// Builds the <c>misc_info</c> section of the connect payload.
		/// Contains only the license key (from collector info) and the txn-name placeholder.
		/// </summary>
		private static Hashtable GetMiscInfo(ICollectorInfo collectorInfo)
		{
			Hashtable miscInfoMap = new Hashtable();
			if (collectorInfo != null)
			{
				miscInfoMap.Add("license.key", collectorInfo.LicenseKey);
				// Replaced with the actual txn name per request.
				miscInfoMap.Add("txn.name", TXN_NAME_PLACE_HOLDER);
			}
			return miscInfoMap;
		}

		/// <summary>
		/// Patches the exporter's connect response Hashtable with agent-side
		/// config: the capture-all-traces flag and the ARH flag block.
		/// Modifies <paramref name="connectResponseInfo"/> in-place.
		/// </summary>
		/// <param name="agentConfig">Current agent configuration (source of truth).</param>
		/// <param name="connectResponseInfo">
		/// Hashtable representing the exporter's config response
		/// (<c>data → config_info → capture.all.traces</c>).
		/// </param>
		private static void SetAllTracesConfig(IAgentConfig agentConfig, object connectResponseInfo)
		{
			try
			{
				Hashtable hashTable;
				// Each level is checked with "as", so a response of another shape is left
				// untouched rather than throwing.
				if ((hashTable = (connectResponseInfo as Hashtable)) != null)
				{
					Hashtable dataMap;
					if ((dataMap = (hashTable[DATA] as Hashtable)) != null)
					{
						Hashtable cfgInfoMap;
						if ((cfgInfoMap = (dataMap[CONFIG_INFO] as Hashtable)) != null)
						{
							// Override exporter's capture flag with the agent's actual setting.
							cfgInfoMap[CAPTURE_ALL_TRACES] = agentConfig.CaptureAllTracesEnabled;
						}
						// Flags are on unless the old format is enabled outside exporter-service mode.
						bool flag = !agentConfig.OldFormatEnabled || agentConfig.AgentCommunicationMode == CommunicationMode.ExporterService;
						Hashtable arhMap = new Hashtable
						{
							{ DATA, flag },
							{ TRACE, flag },
							{ HEALTH_CHECK, flag },
							{ AGENT_CONFIG_UPDATE, flag },
							// Trace-spans (all-traces) flag follows the agent config.
							{ TRACE_SPANS, agentConfig.CaptureAllTracesEnabled }
						};
						// Add throws if "arh" already exists, so patching the same response twice
						// lands in the catch and only logs; the config_info change above is
						// already applied by then.
						dataMap.Add(ARH, arhMap);
					}
				}
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.SetAllTracesConfig: Failed to set all-traces config. CaptureAllTraces={0}, CommunicationMode={1}, Error={2}",
					agentConfig.CaptureAllTracesEnabled, agentConfig.AgentCommunicationMode, ex.Message);
			}
		}

		// ---------------------------------------------------------------
		// ITraceProcessorService — CollectAllTrace
		// ---------------------------------------------------------------

		/// <summary>
		/// Entry point called whenever a transaction completes.
		/// Delegates to <see cref="ProcessAndSendToExporter"/> if the
		/// exporter failure threshold has not been reached; otherwise logs and
		/// drops the transaction.
		/// </summary>
		/// <param name="transaction">
		/// Completed transaction snapshot.
		/// </param>
		public void CollectAllTrace(ITransaction transaction)
		{
			try
			{
				// Circuit-breaker: stop sending once the exporter failure limit has been reached.
				if (this.traceProcessorConnector.SendFailedCounter >= EXPORTER_FAILED_COUNTER)
				{
					// The threshold log is written once per dropped transaction, not only when the
					// limit is first hit.
					AgentLogger.Instance.Log.CriticalErrorFormat(
						"TraceProcessorService: Exporter failure threshold reached (FailedCount={0}, Limit={1}). Dropping transaction. Check exporter service at {2}:{3}.",
						this.traceProcessorConnector.SendFailedCounter, EXPORTER_FAILED_COUNTER,
						configManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.ExporterHost,
						configManager.GetCurrentConfig<IAgentConfig>().CollectorInfo.ExporterDataPort);
					return;
				}
				ProcessAndSendToExporter(transaction);
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.ErrorFormat("TraceProcessorService.CollectAllTrace: Failed to collect trace. {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Converts a completed <see cref="ITransaction"/> into the nested Dictionary
		/// structure expected by the exporter and dispatches it via <see cref="Send"/>.
		///
		/// Steps performed:
		///   1. Walks the span tree iteratively (stack-based) building a flat <c>span_info</c> list.
		///   2. Fills <c>transaction_info</c> map (timing, HTTP data, DT count, CPU time).
		///   3. Fills <c>application_info</c> map.
		///   4. Optionally fills <c>app_parameters</c> (sum/avg Application Params).
		///   5. Wraps everything under the <c>apm</c> root key and sends via <see cref="Send"/>.
		///
		/// The transaction is disposed afterwards in all cases.
		/// </summary>
		/// <param name="transaction">
		/// Completed transaction snapshot.
		/// </param>
		private void ProcessAndSendToExporter(ITransaction transaction)
		{
			// Diagnostic log confirming that the processing path is reached.
			if (AgentLogger.Instance.Log.IsDebugEnabled)
				AgentLogger.Instance.Log.DebugFormat(
					"TraceProcessorService: Processing transaction for exporter. TxnName={0}, TxnId={1}",
					transaction.TransactionMetaData.TransactionName?.RawTransactionName ?? "NULL",
					transaction.TransactionMetaData.TransactionId ?? "NULL");

			// Top-level map sent to the exporter; "apm" is the agent-data envelope key.
			Dictionary<string, object> root = new Dictionary<string, object>();

			// --- Intermediate info maps ---
			// "apm" wraps the metadata maps expected by the exporter's parser.
			Dictionary<string, object> apm = new Dictionary<string, object>();
			// Application/host metadata.
			Dictionary<string, object> applicationInfoMap = new Dictionary<string, object>();
			// Per-transaction timing, HTTP, and DT data.
			Dictionary<string, object> transactionInfoMap = new Dictionary<string, object>();
			// Flat span graph (list in order of visit).
			Dictionary<string, object> methodInfoMap = new Dictionary<string, object>();
			Dictionary<string, object> appParametersMap = new Dictionary<string, object>();

			List<object> spanInfoList = new List<object>();
			string appName = null;
			try
			{
				appName = Agent.Instance.ApplicationName;
			}
			catch { }
			bool perfPulsed = false;
			try
			{
				ITracker rootTracker = transaction.TransactionMetaData.RootTracker;
				ITransactionMetricData transactionMetricData = transaction.TransactionMetricData;
				// Guard: root tracker may be null if the transaction aborted before tracking started.
				if (rootTracker == null) return;

				// Walk the span tree and populate spanInfoList + methodInfoMap["span_info"].
				FillMethodInfoMap(rootTracker, transaction.TransactionMetaData, transactionMetricData, spanInfoList, methodInfoMap);

				// Populate timing, HTTP, DT, and identity fields.
				FillTransactionInfoMap(transactionInfoMap, transaction);

				// Application info — added by the shared ExporterUtility helper.
				ExporterUtility.FillApplicationInfoMap(applicationInfoMap);

				// Debug log: verifies the maps were populated before sending.
				if (AgentLogger.Instance.Log.IsDebugEnabled)
					AgentLogger.Instance.Log.DebugFormat(
						"TraceProcessorService: Maps populated. SpanCount={0}, HasAppParams={1}",
						spanInfoList.Count,
						Agent.Instance.AgentManager.ApplicationDataManager.AppParams.Count > 0);

				// The "data" flag is set even when a fill step failed and logged, so partially
				// filled maps can still be sent.
				apm.Add("data", true);
				apm.Add("application_info", applicationInfoMap);
				apm.Add("transaction_info", transactionInfoMap);
				apm.Add("method_info", methodInfoMap);

				// Application Params are optional; only included when any are registered.
				if (Agent.Instance.AgentManager.ApplicationDataManager.AppParams.Count > 0)
				{
					FillAppParametersMap(appParametersMap);
					apm.Add("app_parameters", appParametersMap);
				}

				root.Add("apm", apm);

				// Log per-transaction dispatch statistics.
				if (AgentLogger.Instance.Log.IsWarnEnabled)
					AgentLogger.Instance.Log.WarnFormat(
						"TraceProcessorService: EXPORTER_SEND | TxnName={0} | TxnId={1} | IsWeb={2} | Duration={3}ms | SpanCount={4} | HasError={5} | DTCount={6} | ThreadId={7}",
						(transaction.TransactionMetaData.TransactionName?.RawTransactionName ?? "NULL"),
						(transaction.TransactionMetaData.TransactionId ?? "NULL"),
						transaction.TransactionMetaData.IsWeb,
						transaction.TransactionMetricData.TotalDurationInMilliSeconds,
						spanInfoList.Count,
						transaction.TransactionMetaData.HasError,
						transaction.TransactionMetricData.DistributedTraceCallsCount,
						transaction.TransactionMetaData.CurrentManagedThreadId);

				Send(root);
				// Set after Send returns; Send swallows its own exceptions, so a failed send still
				// counts as sent for both counters.
				perfPulsed = true;
				PerfMonUtil.IncrementCounter("14-Exporter Data Sent", appName);
			}
			catch (Exception e)
			{
				// Diagnostic logging of the failed transaction.
				string txnName = "UNKNOWN";
				string txnId = "UNKNOWN";
				long duration = -1;
				bool hasError = false;
				bool isWeb = false;
				// The list is created before the try and is never null here, so this reports the
				// spans gathered before the failure.
				int spanCount = spanInfoList?.Count ?? -1;
				try
				{
					if (transaction != null)
					{
						txnName = transaction.TransactionMetaData?.TransactionName?.RawTransactionName ?? "NULL";
						txnId = transaction.TransactionMetaData?.TransactionId ?? "NULL";
						duration = transaction.TransactionMetricData?.TotalDurationInMilliSeconds ?? -1;
						hasError = transaction.TransactionMetaData?.HasError ?? false;
						isWeb = transaction.TransactionMetaData?.IsWeb ?? false;
					}
				}
				catch (Exception metaEx)
				{
					AgentLogger.Instance.Log.WarnFormat("TraceProcessorService: Failed to extract diagnostic data for error log. {0}", metaEx.Message);
				}

				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService: EXPORTER_DATA_EXCEPTION | TxnName={0} | TxnId={1} | IsWeb={2} | Duration={3}ms | SpanCount={4} | HasError={5} | Exception={6} | StackTrace={7}",
					txnName, txnId, isWeb, duration, spanCount, hasError, e.Message, e.StackTrace);
			}
			finally
			{
				// Release map references and dispose the transaction to prevent
				// memory accumulation across large transaction volumes.
				root = null;
				apm = null;
				// Disposal runs on every path, including the early return for a missing root
				// tracker, so the caller must not use the transaction afterwards.
				transaction.Dispose();
				transaction = null;
				if (perfPulsed)
					PerfMonUtil.IncrementCounter("15-Exporter Transaction Cleared", appName);
			}
		}

		/// <summary>
		/// Populates the <c>app_parameters</c> section of the payload.
		/// Splits the registered Application Params into two sub-maps:
		///   <c>sum</c>     — application params of type "sum".
		///   <c>average</c> — application params of type "avg".
		/// </summary>
		/// <param name="appParametersMap">
		/// Destination map that receives the <c>sum</c> and <c>average</c> sub-maps.
		/// </param>
		private void FillAppParametersMap(Dictionary<string, object> appParametersMap)
		{
			try
			{
				Dictionary<string, object> sumMap = new Dictionary<string, object>();
				Dictionary<string, object> averageMap = new Dictionary<string, object>();
				FillAppParameterValuesMap(sumMap, averageMap);
				appParametersMap[DATA] = true;
				appParametersMap["sum"] = sumMap;
				appParametersMap["average"] = averageMap;
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.FillAppParametersMap: Failed to fill app parameters. {0}", ex.Message);
			}
		}

		/// <summary>
		/// Reads all registered <see cref="IAppParamData"/> objects from the
		/// application data manager and routes each into either the sum or average map
		/// based on its declared <c>ParamType</c> ("sum" or "avg").
		/// Parameters that are neither "sum" nor "avg" are ignored.
		/// </summary>
		/// <param name="sumMap">Destination map for sum-type params.</param>
		/// <param name="avgMap">Destination map for average-type params.</param>
		/// <returns>An empty Dictionary.</returns>
		private Dictionary<string, object> FillAppParameterValuesMap(Dictionary<string, object> sumMap, Dictionary<string, object> avgMap)
		{
			// The returned map is never filled; results go only into sumMap and avgMap.
			Dictionary<string, object> map = new Dictionary<string, object>();
			try
			{
				IDictionary<string, IAppParamData> appParams = Agent.Instance.AgentManager.ApplicationDataManager.AppParams;
				foreach (IAppParamData data in appParams.Values)
				{
					switch (data.ParamType)
					{
						// Assigning by key means a later parameter with the same key and type
						// overwrites the earlier one.
						case "sum":   sumMap[data.Key]     = data.ListValues; break;
						case "avg":   avgMap[data.Key]     = data.ListValues; break;
					}
				}
			}
			catch (Exception ex)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.FillAppParameterValuesMap: Failed to process app param values. ParamCount={0}, Error={1}",
					Agent.Instance.AgentManager.ApplicationDataManager.AppParams?.Count ?? -1, ex.Message);
			}
			return map;
		}

		/// <summary>
		/// Populates the <c>transaction_info</c> map with the per-transaction fields
		/// required by the exporter. Fields covered:
		///   <c>t_name</c>          — transaction name string.
		///   <c>s_time / e_time</c> — start/end timestamps in ms since Unix epoch.
		///   <c>transaction_type</c>— 1 for web, 0 for background.
		///   <c>dt_count</c>        — number of distributed-trace calls made.
		///   <c>thread_id</c>       — managed thread ID.
		///   <c>cputime</c>         — CPU time in ms.  (<c>memalloc</c> is always zero.)
		///   <c>trace_id</c>        — unique transaction ID.
		///   <c>origin</c>          — inbound-origin info (async flag + flow) when path
		///                            analysis is enabled and the txn has an inbound origin.
		///   <c>http_host /
		///       http_method_name /
		///       http_query_str /
		///       http_input_params /
		///       http_headers /
		///       http_resp_headers /
		///       httpcode</c>    — HTTP request/response snapshot (when a request is present).
		///   <c>custom_params</c> — user-defined name-value pairs (if any are registered).
		/// </summary>
		/// <param name="transactionInfoMap">Destination map to populate.</param>
		/// <param name="transaction">Source transaction containing metadata and metrics.</param>
		private void FillTransactionInfoMap(Dictionary<string, object> transactionInfoMap, ITransaction transaction)
		{
			try
			{
				// Core identity and timing.
				transactionInfoMap["t_name"] = transaction.TransactionMetaData.TransactionName.RawTransactionName;
				// baseTime has Kind Unspecified, so the subtraction ignores time zone; the ms
				// value matches Unix time only when StartTime is in UTC. Example: 1970-01-01
				// 00:00:01 gives 1000.
				transactionInfoMap["s_time"] = (long)(transaction.TransactionMetaData.StartTime - baseTime).TotalMilliseconds;
				transactionInfoMap["e_time"] = (long)(transaction.TransactionMetaData.EndTime - baseTime).TotalMilliseconds;
				// Bytes in/out are not measured — always 0.
				transactionInfoMap["bytes_in"] = 0;
				transactionInfoMap["bytes_out"] = 0;
				// Converts the bool: true gives 1, false gives 0.
				transactionInfoMap["transaction_type"] = Convert.ToInt32(transaction.TransactionMetaData.IsWeb);

				// Distributed-trace call count and CPU attribution.
				transactionInfoMap["dt_count"] = transaction.TransactionMetricData.DistributedTraceCallsCount;
				transactionInfoMap["thread_id"] = transaction.TransactionMetaData.CurrentManagedThreadId;
				// Fractional milliseconds are truncated by the cast, e.g. 12.9 ms becomes 12.
				transactionInfoMap["cputime"] = (long)transaction.TransactionMetaData.CPUTime.TotalMilliseconds;
				// Memory allocation is not tracked at this level — always 0.
				transactionInfoMap["memalloc"] = 0;
				transactionInfoMap["trace_id"] = transaction.TransactionMetaData.TransactionId;

				// Inbound-origin information is only sent when path analysis is enabled.
				if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().PathAnalysisEnabled
					 && transaction.TransactionMetaData.HasInboundOrigin)
				{
					Dictionary<string, object> origin = new Dictionary<string, object>();
					origin["async"] = transaction.TransactionMetaData.InboundOriginAsync;
					origin["flow"]  = transaction.TransactionMetaData.InboundOriginFlow;
					transactionInfoMap["origin"] = origin;
				}

				// HTTP request snapshot — only present when an HTTP request was recorded.
				if (transaction.TransactionMetaData.HttpRequest != null)
				{
					transactionInfoMap["http_host"]        = transaction.TransactionMetaData.HttpRequest.Host;
					transactionInfoMap["http_method_name"] = transaction.TransactionMetaData.HttpRequest.MethodType;
					transactionInfoMap["http_query_str"]   = transaction.TransactionMetaData.HttpRequest.QueryString;
					Dictionary<string, object> postParamMap = new Dictionary<string, object>();
					transaction.TransactionMetaData.HttpRequest.AddPostParamDataForAllTrace(postParamMap);
					transactionInfoMap["http_input_params"] = postParamMap;
					Dictionary<string, object> requestHeaderMap = new Dictionary<string, object>();
					transaction.TransactionMetaData.HttpRequest.AddRequestHeaderForAllTrace(requestHeaderMap);
					transactionInfoMap["http_headers"] = requestHeaderMap;
					Dictionary<string, object> responseHeaderMap = new Dictionary<string, object>();
					transaction.TransactionMetaData.HttpRequest.AddResponseHeaderDataForAllTrace(responseHeaderMap);
					transactionInfoMap["http_resp_headers"] = responseHeaderMap;
					transactionInfoMap["httpcode"] = transaction.TransactionMetaData.HttpRequest.HttpResponseCode;
				}

				// User-defined custom params.
				// Each param value is wrapped in a List so multi-value params are handled uniformly.
				if (transaction.TransactionMetaData.CustomParams != null && transaction.TransactionMetaData.CustomParams.Count > 0)
				{
					Dictionary<string, object> customParamMap = new Dictionary<string, object>();
					// Add throws on duplicate names only if the source allowed them; a thrown
					// error would leave the earlier fields set and skip custom_params.
					foreach (string name in transaction.TransactionMetaData.CustomParams.Keys)
					{
						string customParam = transaction.TransactionMetaData.CustomParams[name];
						List<object> paramList = new List<object>();
						// A single value is wrapped in a one-element list to keep the exporter's
						// multi-value shape.
						paramList.Add(customParam);
						customParamMap.Add(name, paramList);
					}
					transactionInfoMap["custom_params"] = customParamMap;
				}
			}
			catch (Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.FillTransactionInfoMap: Failed to build transaction info. TxnName={0}, Error={1}",
					transaction.TransactionMetaData?.TransactionName?.RawTransactionName ?? "UNKNOWN", e.ToString());
			}
		}

		/// <summary>
		/// Entry point for span-graph serialisation. Delegates to <see cref="FillSpanInfo"/>
		/// and writes the resulting flat span list into <c>methodInfoMap["span_info"]</c>.
		/// Any exception is caught and logged.
		/// </summary>
		/// <param name="rootTracker">Root (entry) tracker of the transaction's span tree.</param>
		/// <param name="metaData">Transaction metadata (used for parent-span-id resolution).</param>
		/// <param name="metricData">Transaction metric data (incremented with DT call count).</param>
		/// <param name="spanInfoList">Output list that accumulates span dictionaries during traversal.</param>
		/// <param name="methodInfoMap">Destination map that receives the <c>span_info</c> key.</param>
		private void FillMethodInfoMap(ITracker rootTracker, ITransactionMetaData metaData, ITransactionMetricData metricData, List<object> spanInfoList, Dictionary<string, object> methodInfoMap)
		{
			try
			{
				FillSpanInfo(rootTracker, metaData, metricData, spanInfoList);
				// Assigned only when traversal returns normally; FillSpanInfo catches per-span
				// errors, so a partial list is still published.
				methodInfoMap["span_info"] = spanInfoList;
			}
			catch (Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat("TraceProcessorService.FillMethodInfoMap: Failed to build span tree. TxnId={0}, Error={1}",
					metaData?.TransactionId ?? "UNKNOWN", e.ToString());
			}
		}

		/// <summary>
		/// Iteratively performs a depth-first walk of the span tree using an explicit stack
		/// and appends a serialised span-info Dictionary for each node to <paramref name="spanInfoList"/>.
		/// Children are pushed in reverse order so that the left-most child is popped (and
		/// therefore processed) first, preserving the natural order of the span list.
		/// Also increments the distributed-trace call count for
		/// each tracker that made a distributed-trace call.
		/// </summary>
		/// <param name="rootTracker">Root tracker; traversal starts here.</param>
		/// <param name="metaData">Transaction metadata (parent span info).</param>
		/// <param name="metricData">Metric accumulator (DT call count incremented here).</param>
		/// <param name="spanInfoList">List that receives one Dictionary per visited tracker node.</param>
		private void FillSpanInfo(ITracker rootTracker, ITransactionMetaData metaData, ITransactionMetricData metricData, List<object> spanInfoList)
		{
			// Use a stack instead of recursion: tracker trees can be arbitrarily deep
			// and recursion would risk StackOverflowException.
			Stack<ITracker> trackerStack = new Stack<ITracker>();
			// A null root would be pushed and then fail inside GetSpanInfoMap; the caller returns
			// earlier when the root is null.
			trackerStack.Push(rootTracker);
			while (trackerStack.Count > 0)
			{
				// A null child popped here is caught below and logged, and its subtree is lost
				// along with it.
				ITracker topTracker = trackerStack.Pop();
				try
				{
					// GetSpanInfoMap catches its own errors and always returns a map, so a span
					// that failed midway is still added with whatever keys were set.
					Dictionary<string, object> spanInfoMap = GetSpanInfoMap(metaData, topTracker);
					// The count grows on each traversal, so serialising the same transaction twice
					// would double dt_count.
					if (topTracker.HasDistributedTrace)
						metricData.IncrementDistributedTraceCallCount();
					spanInfoList.Add(spanInfoMap);
					// Push children in reverse so they are processed left-to-right.
					if (topTracker.Children != null)
					{
						// Pushing the last child first makes the first child pop next, giving
						// pre-order: parent, then children left to right.
						for (int i = topTracker.Children.Count - 1; i >= 0; i--)
						{
							trackerStack.Push(topTracker.Children[i]);
						}
					}
				}
				catch (Exception e)
				{
					AgentLogger.Instance.Log.ErrorFormat("TraceProcessorService.FillSpanInfo: Failed to process span. Method={0}, SpanId={1}, Error={2}",
						topTracker?.Signature?.MethodName ?? "UNKNOWN", topTracker?.SpanId ?? "UNKNOWN", e.Message);
				}
			}
		}

		/// <summary>
		/// Serialises a single <see cref="ITracker"/> node into the flat Dictionary
		/// format expected by the exporter's span-graph parser.
		///
		/// Keys written:
		///   <c>st / et</c>  — start/end timestamps in ms since Unix epoch.
		///   <c>pr</c>       — "selected" flag, based on the <see cref="AllTracesSpanType"/>
		///                     setting in agent config.
		///   <c>ar</c>       — async flag.
		///   <c>fn</c>       — formatted method name.
		///   <c>cn</c>       — component name from tracker signature.
		///   <c>si</c>       — unique span ID.
		///   <c>psi</c>      — parent span ID (resolved via GetEffectiveParentSpanId).
		///   <c>if</c>       — 1 if exception info present.
		///   <c>ei</c>       — list of exception info maps (type, file, line, level, message).
		///   <c>mst</c>      — stack-trace JSON map.
		///   <c>ex</c>       — 1 if HasExternalCall is true.
		///   For DB trackers:    <c>hn / pn / dn / qs / qp / dbid</c>.
		///   For other external calls: <c>hn / pn / erqh / ersh / esc</c>.
		/// </summary>
		/// <param name="metaData">Transaction metadata, used by <see cref="GetEffectiveParentSpanId"/>.</param>
		/// <param name="tracker">Tracker node to serialise.</param>
		/// <returns>Populated span-info Dictionary ready to be added to the span list.</returns>
		private Dictionary<string, object> GetSpanInfoMap(ITransactionMetaData metaData, ITracker tracker)
		{
			Dictionary<string, object> spanInfo = new Dictionary<string, object>();
			try
			{
				spanInfo["st"] = (long)(tracker.StartTime - baseTime).TotalMilliseconds;
				spanInfo["et"] = (long)(tracker.EndTime - baseTime).TotalMilliseconds;
				// Config is read once per span, so a config change during traversal can mark spans
				// of one transaction differently.
				AllTracesSpanType spanType = Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().AllTracesCaptureSpanType;
				switch (spanType)
				{
					case AllTracesSpanType.ROOT:
						// "pr" is only ever set to 1; an unselected span omits the key rather than
						// writing 0.
						if (tracker.IsRootTracker) spanInfo["pr"] = 1;
						break;
					case AllTracesSpanType.EXT:
						if (tracker.HasExternalCall) spanInfo["pr"] = 1;
						break;
					case AllTracesSpanType.ROOT_EXT:
						if (tracker.IsRootTracker || tracker.HasExternalCall) spanInfo["pr"] = 1;
						break;
					case AllTracesSpanType.ALL:
						spanInfo["pr"] = 1;
						break;
				}
				// "ar" is written only as true, never false, so consumers must treat a missing key
				// as not async.
				if (tracker.IsAsync && tracker.IsReturnObjAvailable) spanInfo["ar"] = true;

				// Also mark spans that run on a different thread than their parent,
				// when the parent has no return object available.
				var parentTracker = tracker.ParentTracker;
				// A child pushed on a different thread than its parent is marked async when the
				// parent exposes no return object, even if the child itself is not flagged async.
				if (parentTracker != null
				    && !parentTracker.IsReturnObjAvailable
				    && tracker.CallStackPushThreadId != parentTracker.CallStackPushThreadId)
				{
					spanInfo["ar"] = true;
				}

				// ExportInfo runs before the fixed keys, so any of fn, cn, si or psi it writes is
				// overwritten by the values below.
				tracker.ExportInfo(spanInfo);
				spanInfo["fn"] = tracker.GetFormattedMethodName();
				spanInfo["cn"] = tracker.Signature.ComponentName;
				spanInfo["si"] = tracker.SpanId;
				string parentSpanId = GetEffectiveParentSpanId(tracker, metaData);
				// A root span with no trace parent span ID gets no "psi" key at all.
				if (!string.IsNullOrEmpty(parentSpanId)) spanInfo["psi"] = parentSpanId;
				// Exception info block — only written when an exception was recorded on this span.
				if (tracker.Exception != null)
				{
					try
					{
						spanInfo["if"] = 1;
						List<object> errorList = new List<object>();
					Dictionary<string, object> errorMap = new Dictionary<string, object>();
					errorMap["err_clz"] = tracker.Exception.ExceptionType;
					IStackTrace stackTrace = tracker.Exception.StackTraceModel;
					if (stackTrace != null)
					{
						// Top frame gives the exception-origin file and line number.
						errorMap["filename"] = tracker.Exception.StackTraceModel.Frames[0].FileName;
						errorMap["linenumber"] = tracker.Exception.StackTraceModel.Frames[0].FileLineNumber;
					}
					errorMap["time"] = (long)(tracker.StartTime - baseTime).TotalMilliseconds;
					// The level is the exception type name, the same value as err_clz.
					errorMap["level"] = tracker.Exception.ExceptionType;
					errorMap["str"] = tracker.Exception.Message;
					errorList.Add(errorMap);
					spanInfo["ei"] = errorList;
					// Full stack-trace map.
					if (stackTrace != null)
						spanInfo["mst"] = tracker.Exception.StackTraceModel.GetJsonMapForAllTrace();
					}
					catch (Exception ex)
					{
						AgentLogger.Instance.Log.ErrorFormat("TraceProcessorService.GetSpanInfoMap: Failed to build exception info for span. SpanId={0}, ExType={1}, Error={2}",
							tracker?.SpanId ?? "UNKNOWN", tracker?.Exception?.ExceptionType ?? "UNKNOWN", ex.Message);
					}
				}
				// External call block (DB or other).
				// Flag the span and enrich it with host/port and call-specific diagnostics.
				if (tracker.HasExternalCall)
				{
					spanInfo["ex"] = 1;
					IDbCommandTracker dbCommandTracker = tracker as IDbCommandTracker;
					if (dbCommandTracker != null)
					{
						// DB command trackers are checked before connection trackers; a tracker
						// implementing both is treated as a command.
						FillDbHostPort(spanInfo, tracker.ConnectionInfo, dbCommandTracker.ConnectionString, dbCommandTracker.Host, dbCommandTracker.Port);
						if (!string.IsNullOrEmpty(dbCommandTracker.DatabaseName))    spanInfo["dn"] = dbCommandTracker.DatabaseName;
						if (!string.IsNullOrEmpty(dbCommandTracker.SqlQuery))        spanInfo["qs"] = dbCommandTracker.SqlQuery;
						if (dbCommandTracker.CommandParameters != null)              spanInfo["qp"] = dbCommandTracker.CommandParameters;
						if (!string.IsNullOrEmpty(dbCommandTracker.TransactionSpanId)) spanInfo["dbid"] = dbCommandTracker.TransactionSpanId;
					}
					else
					{
						IDbConnectionTracker dbConnectionTracker = tracker as IDbConnectionTracker;
						if (dbConnectionTracker != null)
						{
							FillDbHostPort(spanInfo, tracker.ConnectionInfo, dbConnectionTracker.ConnectionString, dbConnectionTracker.Host, dbConnectionTracker.Port);
							if (!string.IsNullOrEmpty(dbConnectionTracker.DatabaseName)) spanInfo["dn"] = dbConnectionTracker.DatabaseName;
						}
						else
						{
							IHttpConnectionInfo httpConnectionInfo = tracker.HttpConnectionInfo;
							IConnectionInfo connectionInfo = tracker.ConnectionInfo;
							// Prefer ExternalUrl (full URL) over host+port.
							if (!string.IsNullOrEmpty(httpConnectionInfo?.ExternalUrl))
							{
								// When the URL is used, no port is written even if the connection
								// info has one.
								spanInfo["hn"] = httpConnectionInfo?.ExternalUrl;
							}
							else if (connectionInfo != null && !string.IsNullOrEmpty(connectionInfo.HostNameOrIP))
							{
								spanInfo["hn"] = connectionInfo.HostNameOrIP;
								if (connectionInfo.Port > 0) spanInfo["pn"] = connectionInfo.Port;
							}
							// Extra diagnostics for HTTP calls: request/response header params and HTTP status code.
							if (httpConnectionInfo != null)
							{
								// The config is cast to IHttpConfig without a check; if it does
								// not implement it, the cast throws and the outer catch drops the
								// rest of this span's keys.
								if (((IHttpConfig)Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>()).RecordHttpHeaders)
								{
									if (httpConnectionInfo.RequestHeaderParam != null)
									{
										Dictionary<string, object> reqHeaderMap = new Dictionary<string, object>();
										httpConnectionInfo.RequestHeaderParam.AddParamDataForAllTrace(reqHeaderMap, true);
										// Empty header maps are omitted rather than sent as empty
										// objects.
										if (reqHeaderMap.Count > 0) spanInfo["erqh"] = reqHeaderMap;
									}
									if (httpConnectionInfo.ResponseHeaderParam != null)
									{
										Dictionary<string, object> respHeaderMap = new Dictionary<string, object>();
										httpConnectionInfo.ResponseHeaderParam.AddParamDataForAllTrace(respHeaderMap, true);
										if (respHeaderMap.Count > 0) spanInfo["ersh"] = respHeaderMap;
									}
								}
								if (Agent.Instance.ConfigManager.GetCurrentConfig<IAgentConfig>().PathAnalysisEnabled
									 && httpConnectionInfo.ResponseCode > -1)
									spanInfo["esc"] = httpConnectionInfo.ResponseCode;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat("TraceProcessorService.GetSpanInfoMap: Failed to build span info. Method={0}, SpanId={1}, IsExternal={2}, Error={3}",
					tracker?.Signature?.MethodName ?? "UNKNOWN", tracker?.SpanId ?? "UNKNOWN", tracker?.HasExternalCall ?? false, e.Message);
			}
			return spanInfo;
		}

		/// <summary>
		/// Writes DB host and port into <paramref name="spanInfoMap"/>, choosing
		/// between the connection info's host/port (preferred) and the
		/// explicitly provided fallback values. Skips writing <c>pn</c> if port is not positive.
		/// </summary>
		/// <param name="spanInfoMap">Destination span map.</param>
		/// <param name="connectionInfo">Tracker connection info.</param>
		/// <param name="connectionString">Raw connection string from the tracker; never written to the map.</param>
		/// <param name="fallbackHost">Host to use if no other source is available.</param>
		/// <param name="fallbackPort">Port to use if no other source is available.</param>
		private static void FillDbHostPort(Dictionary<string, object> spanInfoMap, IConnectionInfo connectionInfo, string connectionString, string fallbackHost, int fallbackPort)
		{
			string host = string.Empty;
			int port = 0;

			// When a connection string is present, report the connection info's host, or the tracker's host if that is empty.
			if (connectionInfo != null && !string.IsNullOrEmpty(connectionString))
			{
				host = !string.IsNullOrEmpty(connectionInfo.HostNameOrIP) ? connectionInfo.HostNameOrIP : (fallbackHost ?? string.Empty);
				port = connectionInfo.Port;
			}
			// Fall back to the host/port on the connection info object.
			else if (connectionInfo != null && !string.IsNullOrEmpty(connectionInfo.HostNameOrIP))
			{
				host = connectionInfo.HostNameOrIP;
				port = connectionInfo.Port;
			}
			// Last resort: use the host/port from the tracker itself.
			else 
			{
				// Example: no connection info, host null, port 0 writes neither "hn" nor "pn".
				host = fallbackHost ?? string.Empty;
				port = fallbackPort;
			}
			if (!string.IsNullOrEmpty(host))  spanInfoMap["hn"] = host;
			if (port > 0)                      spanInfoMap["pn"] = port;
		}

		/// <summary>
		/// Sends the payload to the exporter via <see cref="TraceProcessorConnector.Send"/>.
		/// Exceptions are caught and logged.
		/// </summary>
		/// <param name="data">
		/// JSON-serialisable object (normally a <c>Dictionary&lt;string, object&gt;</c>
		/// with root key <c>"apm"</c>).
		/// </param>
		/// <returns>The raw exporter response object, or <c>null</c> on failure.</returns>
		private object Send(object data)
		{
			object response = null;
			try
			{
				// The connector is expected to maintain SendFailedCounter; this method does not
				// change it, it only reads it for the log.
				response = traceProcessorConnector.Send(configManager.GetCurrentConfig<IAgentConfig>(), data);
			}
			catch (Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat(
					"TraceProcessorService.Send: Failed to send payload to exporter. FailedCount={0}, Error={1}",
					traceProcessorConnector.SendFailedCounter, e.ToString());
			}
			return response;
		}

		/// <summary>
		/// Resolves the parent span ID for a tracker: the immediate parent's span ID,
		/// or the transaction's trace parent span ID when the tracker has no parent.
		/// </summary>
		/// <param name="tracker">The span whose parent is being resolved.</param>
		/// <param name="metaData">Transaction metadata; supplies the trace parent span ID.</param>
		/// <returns>
		/// The span ID string of the effective parent, or <c>null</c> if none exists.
		/// </returns>
		private static string GetEffectiveParentSpanId(ITracker tracker, ITransactionMetaData metaData)
		{
			// Only the immediate parent counts; a root span falls back to the incoming trace
			// parent, which may be null or empty.
			string parentSpanId = tracker.ParentTracker?.SpanId ?? metaData.TraceParentSpanId;
			return parentSpanId;
		}
	}
}
