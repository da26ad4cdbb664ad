/*
 * Gathers the agent's shared literals in one sealed class: setting key names, values paired with
 * those keys, environment-variable names, JSON and wire field names, status words, host names and
 * fixed limits. The usual pattern is a key constant followed, sometimes much further down, by a
 * twin ending in _DV that holds the value paired with it, and sometimes by an _ENV twin naming an
 * environment variable. No member holds state or runs code. Every member but one is const, so its
 * value is copied into any code compiled against it, and a changed value reaches that code only
 * once it is rebuilt. The System import supplies DayOfWeek and the Communication import supplies
 * the enum behind the communication-mode member.
 */
namespace DotNetAgent.BasicTypes
{
	using System;
	using DotNetAgent.BasicTypes.Communication;

	/// <summary>
	/// Being sealed rather than static, the class can still be created through its implicit public
	/// constructor, but an instance has nothing to offer, since every member is reached through the
	/// type name.
	/// </summary>
	public sealed class BasicTypesConstants
    {

        /// <summary>
        /// AGENT_VERSION and AGENT_VERSION_INFO are key names, while the two _NUMBER members are
        /// the values stored under them. In the shown values, the three-part info number begins
        /// with the two-part number.
        /// </summary>
        public const string AGENT_VERSION = "agent.version";
        public const string AGENT_VERSION_NUMBER = "7.3";
        //This info version added to call out the latest release version. 
        public const string AGENT_VERSION_INFO = "agent.version.info";
        public const string AGENT_VERSION_INFO_NUMBER = "7.3.1";

        /// <summary>
        /// Each version setting appears twice: once as a dotted lowercase key and once as an
        /// uppercase name, so a change to one spelling leaves the other as it is.
        /// </summary>
        public const string AUTO_PROFILER_VERSION = "auto.profiler.version";
        public const string OPERATOR_VERSION = "operator.version";

        public const string AUTOPROFILER_VERSION_KEY = "AUTOPROFILER_VERSION";
        public const string OPERATOR_VERSION_KEY = "OPERATOR_VERSION";
        public const string POD_NAME = "podname";

        /// <summary>
        /// The _ENV member names an environment variable beside the dotted key; the same pairing
        /// recurs for the APM host and port, the SSL check, protected debug mode, parallel
        /// processing and async handler tracking.
        /// </summary>
        public const string K8S_NODE_NAME = "k8s.nodename";
        public const string K8S_NODE_NAME_ENV = "CALTERIO_ENV_NODE_NAME";

        public const string CALTERIO_ENV_WORKLOAD_NAME = "CALTERIO_ENV_WORKLOAD_NAME";

        /// <summary>
        /// In each of these strings the text is spelled exactly like the identifier, so a rename
        /// that touches only one of the two makes them disagree.
        /// </summary>
        public const string TrackerManager = "TrackerManager";
        public const string SequenceManager = "SequenceManager";
        public const string MetricsManager = "MetricsManager";
        public const string SequenceTrackManager = "SequenceTrackManager";
        public const string TrackerFactory = "TrackerFactory";
        public const string DefaultTracker = "DefaultTracker";
        public const string CountMetric = "CountMetric";
        public const string ApdexMetric = "ApdexMetric";
        public const string ResponseTimeMetric = "ResponseTimeMetric";
        public const string OVERFLOW = "0verf10w"; // Changed to 1 in V5
        /// <summary>
        /// ConfigFile, CONFIG_FILENAME and CONFIG_FILE have near-identical names but three
        /// different texts, so picking the wrong one yields a different file or key with no compile
        /// error.
        /// </summary>
        public const string ConfigFile = "AgentConfig.config";
		public const string CALTERIO_HOME = "calterio.home";
        public const string MULTI_MONITORS ="multimonitor";
		public const string CALTERIO_APPNAME = "calterio.appname";
        public const string SINGLE_INSTANCE_AGENTID = "single_instance_agentid";
        public const string CALTERIO_SINGLE_INSTANCE = "calterio.single.instance";
        /// <summary>
        /// The paired values for IISRESET, STARTSERVICE and MULTI_MONITORS sit far below, as
        /// IISRESET_DV false and STARTSERVICE_DV and MULTI_MONITORS_DV true, next to none of their
        /// keys.
        /// </summary>
        public const string IISRESET = "iisreset";
        public const string STARTSERVICE = "startservice";        
        public const string PERSISTAPMKEYS = "persistapmkeys";
        public const string HOSTNAME = "hostname";
        public const string FQDN = "fqdn";
        public const string PORT = "port";
        /// <summary>
        /// INSTANCE_ID uses an underscore and INSTANCEID a dot, so the two are distinct keys
        /// despite naming the same idea.
        /// </summary>
        public const string INSTANCE_ID = "instance_id";
        public const string INSTANCEID = "instance.id";
        public const string APP_ID = "app.id";
        public const string WEBTRANSACTION_RUM_SNIPPET = "webtransaction.rum.snippet";
        public const string DATA = "data";
        public const string VALUE = "value";
        public const string CONNECT = "connect";
		public const string RESULT = "result";
        public const string RESPONSE_CODE = "response-code";
        // URL related constants
        public const string ERROR_ST = "err_st";
        public const string UPDATE = "update";
        // Key Constants
        public const string TRANSACTION_NAME = "t_name";
        public const string EXACT_URL = "exact_url";
        public const string EXT_COMPONENTS = "ext_components";
        public const string SUCCESS = "success";
        public const string INTR_EXCEPTIONS = "intr_exceptions";
        public const string START_TIME = "s_time";
        public const string TRACE_DURATION = "r_time";
        public const string HTTP_METHOD = "http_method_name";
        public const string HTTP_QUERY_STR = "http_query_str";
        public const string HTTP_INPUT_PARAMS = "http_input_params";
        public const string HTTP_POST_PARAMS = "http_post_params";
        public const string HTTP_HEADERS = "http_headers";
        public const string HTTP_RESP_HEADERS = "http_resp_headers";
        public const string CUSTOM_PARAMS = "custom_params";
        public const string QUERY = "query";
        public const string STACKTRACE = "stacktrace";
        public const string EXCEPTION_ST = "exception_st";
        public const string ROWS = "rows";
        public const string DB_OPN = "db_opn";

        // File name related constants
        public const string CONFIG_FILENAME = "calterio.conf";
        /// <summary>
        /// This info file name is separate from INFO_FILE and INFO_FILE_BKP further down; the three
        /// texts differ.
        /// </summary>
        public const string AGENTINFO_FILENAME = "calterio.info";

        //Info related constants.
        public const string AGENT_ID = "agent.id";
        public const string AGENT_ENABLED = "agent.enabled";
        public const string APPLICATION_TYPE = "application.type";
        public const string APPLICATION_NAME = "application.name";

        public const string IIS_APPLICATION_PATH = "iis.application.path";
        public const string IIS_APPLICATION_POOL = "iis.application.pool";

        /// <summary>
        /// SERVER_MONITOR_KEY is a dotted key, while SERVER_KEY_AUTO_PROFILER holds an uppercase
        /// underscored text; a lookup by one never matches the other.
        /// </summary>
        public const string SERVER_MONITOR_KEY = "server.monitor.key";        
        public const string IIS_MONITOR_KEY = "iis.monitor.key"; // name of the attribute to be consider access the monitorkey for IIS monitor .Added in 7.0.3.5
        public const string PROCESS_UID = "process.uid"; // added in version 7.3
        public const string PROCESS_MONITORING_RULE_NAME = "process.monitoring.rule.name"; // added in version 7.3
        public const string SERVER_KEY_AUTO_PROFILER = "SERVER_MONITOR_KEY";

        // Proxy Url configuration
        public const string PROXY_URL = "CALTERIO_PROXY_URL";

        // 2949 Changes - Start

        public const string APM_HOST = "apm.host";
        /// <summary>
        /// The APM host and port each have a dotted key and an uppercase environment name, and
        /// their paired values come later as APM_HOST_DV and APM_PORT_DV.
        /// </summary>
        public const string APM_PORT = "apm.port";
        public const string APM_HOST_ENV = "CALTERIO_HOST";
        public const string APM_PORT_ENV = "CALTERIO_PORT";
        public const string CALTERIO_SECURE = "calterio.secure";
        /// <summary>
        /// The paired value is the Single 0.5 in APDEX_THRESHOLD_DV. Multiplied by
        /// TRACE_APDEX_RATIO of 4, it gives 2, the same figure as TRANSACTION_TRACE_THRESHOLD_DV.
        /// </summary>
        public const string APDEX_THRESHOLD = "apdex.threshold";
        public const string TRANSACTION_TRACE_ENABLED = "transaction.trace.enabled";
        public const string AGENT_SERVER_PORT = "agent.server.port";
        public const string TRANSACTION_TRACE_THRESHOLD = "transaction.trace.threshold";
        public const string SQL_CAPTURE_ENABLED = "sql.capture.enabled";
        public const string TRANSACTION_TRACE_SQL_PARAMETRIZE = "transaction.trace.sql.parametrize";
        /// <summary>
        /// The identifier leaves out the transaction.trace prefix that the text carries; its paired
        /// value is SQL_STACKTRACE_THRESHOLD_DV, a Single of 3.
        /// </summary>
        public const string SQL_STACKTRACE_THRESHOLD = "transaction.trace.sql.stacktrace.threshold";
        public const string SHOW_ABNORMAL_QUERIES = "show.abnormal.queries";
        public const string INCLUDE_PACKAGES = "include.packages";
        public const string BACKGROUND_TRANSACTION = "background.transaction";
        public const string LOG_LEVEL = "calterio.log.level";
        public const string LOG_DIR = "calterio.log.dir";
        public const string INSTANCE_ID_DV = "";
        public const string APM_PROTOCOL_HTTPS = "apm.protocol.https";
        public const string TRACK_METRIC_INTERVAL = "agent.polling.interval";
        public const string GC_COLLECT_INTERVAL = "gc.collect.interval";
        public const string ENABLE_GC_COLLECT = "enable.gc.collect";
        public const string DATA_COLLECTION_INTERVAL = "agent.polling.interval";
        public const string BEHIND_PROXY = "behind.proxy";
        public const string PROXY_SERVER_HOST = "proxy.server.host";
        public const string PROXY_SERVER_PORT = "proxy.server.port";
        public const string PROXY_AUTH_USERNAME = "proxy.auth.username";
        public const string PROXY_AUTH_PASSWORD = "proxy.auth.password";
        public const string ENABLE_LOGS = "enable.logs";
        public const string LICENSE_KEY = "license.key";
        /// <summary>
        /// The same environment variable name is also held by CYTATEC_LICENSE_KEY, so a change to
        /// one string must be matched in the other.
        /// </summary>
        public const string LICENSE_KEY_ONEAGENT = "CALTERIO_LICENSEKEY";
        /// <summary>
        /// This lowercase one-word key is unrelated in text to the file name constants above,
        /// despite the similar identifier.
        /// </summary>
        public const string CONFIG_FILE = "configfile";
        public const string CUSTOM_CONFIG_INFO = "custom_config_info";
        public const string CONFIG_INFO = "config_info";
        public const string CUSTOM_REWRITE_INFO = "custom_rewrite_info";
        public const string LAST_MODIFIED_TIME = "last.modified.time";
      
        /// <summary>
        /// C# does not allow arrays as const, so this list is static readonly and is read at run
        /// time rather than copied into callers. All users share this single array instance. Unlike
        /// TRANSACTION_SKIP_LISTENING_DV, its two entries carry no leading dot or wildcard.
        /// </summary>
        public static readonly String[] INCLUDE_NETCORE_EXTENSIONS_DV = new String[] { "aspx", "asmx" };
        /// <summary>
        /// String and string name the same System.String type, as Boolean with bool and Single with
        /// float do, so the mixed spellings across this class change nothing.
        /// </summary>
        public const String INCLUDE_COMPONENT_NAMES = "include.component.names";
        public const String INCLUDE_COMPONENT_NAMES_DV = "";

		/// <summary>
		/// The key and its bool paired value sit together here, unlike most groups above.
		/// </summary>
		public const String INSTRUMENT_NATIVE_APPS = "instrument.native.apps";
		public const bool INSTRUMENT_NATIVE_APPS_DV = false;

		public const String FIRSTCHANCE_EXCEPTION_ENABLED = "firstchance.exception.enabled";
        public const bool FIRSTCHANCE_EXCEPTION_ENABLED_DV = true; // changed to true in v7
		public const String TRANSACTION_TRACKING_REQUEST_INTERVAL = "transaction.tracking.request.interval";
        public const String SAMPLING_FACTOR = "sampling.factor";

        /// <summary>
        /// The paired values appear further down: 50 for each collection threshold and 1000 for
        /// each rest interval.
        /// </summary>
        public const string METRIC_COLLECTION_THRESHOLD = "metric.collection.threshold";
        public const string METRIC_COLLECTION_REST_INTERVAL = "metric.collection.rest.interval";
        public const string TRACE_COLLECTION_THRESHOLD = "trace.collection.threshold";
        public const string TRACE_COLLECTION_REST_INTERVAL = "trace.collection.rest.interval";

        public const String ENABLE_METRIC_TRACE_COLLECTION_OPTIMISATION = "enable.metric.trace.collection.optimisation";
        
        /// <summary>
        /// Trace store size pairs with 30, and the metric bucket size pairs with 250 further down;
        /// the background and database bucket sizes have their own keys and values.
        /// </summary>
        public const string TRANSACTION_TRACESTORE_SIZE = "transaction.tracestore.size";
        public const string METRICSTORE_METRIC_BUCKET_SIZE = "metricstore.metric.bucket.size";
        public const string DISABLE_FINISH_SEQUENCE = "disable.finish.sequence";
        /// <summary>
        /// The paired value for this key is the wildcard list TRANSACTION_SKIP_LISTENING_DV,
        /// declared much further down.
        /// </summary>
        public const String TRANSACTION_SKIP_LISTENING = "transaction.skip.listening";
        public const string INCLUDE_NETCORE_EXTENSIONS = "include.netcore.extensions";
        public const string EXCEPTIONS_IGNORE = "exceptions.ignore";
        public const string EXCEPTIONS_IGNORE_DV = "";
        public const string IGNORE_EXCEPTION_TRANSACTIONS = "ignore.exception.transactions";
        public const string DIRECT_COMMUNICATION = "direct.communication";
        /// <summary>
        /// The texts of these four keys run under webtransaction.trace rather than echoing their
        /// HTTP_ identifiers; both record flags pair with false.
        /// </summary>
        public const string HTTP_RECORD_PARAMS = "webtransaction.trace.input.params.record";
        public const string HTTP_IGNORE_KEYS = "webtransaction.trace.input.params.ignore";
        public const string HTTP_RECORD_HEADERS = "webtransaction.trace.request.headers.record";
        public const string HTTP_IGNORE_HEADER_KEYS = "webtransaction.trace.request.headers.ignore";
        public const string RECORD_REQUEST_QUEUE_TIME = "record.request.queue.time";
        public const Boolean RECORD_REQUEST_QUEUE_TIME_DV = true;
        public const string CUSTOM_PARAMS_RECORD = "custom.parameters.record";
        public const Boolean CUSTOM_PARAMS_RECORD_DV = false;
        /// <summary>
        /// MONITORED_APP_NAMES holds include.app.names while APP_NAMES holds app.names; the two are
        /// separate keys.
        /// </summary>
        public const string MONITORED_APP_NAMES = "include.app.names";
        public const string APP_NAMES = "app.names";
        public const string MONITORED_SERVICE_NAMES = "include.service.names";
        public const string MONITORED_STANDALONEAPP_NAMES = "standalone.app.names";
        public const string MONITORED_SERVICE_NAMES_DV = "";
        public const string INSTANCESHUTDOWN = "instanceshutdown";
        public const string INSTANCE_MANAGED = "instancemanaged";
        public const string USE_CALTERIO_APPNAMES = "use.calterio.appnames";
        public const string INCLUDE_DEFAULT_APPS = "include.default.apps";
        /// <summary>
        /// The text uses the plural monitors although the identifier is singular, and its paired
        /// value is 100.
        /// </summary>
        public const string MAX_MONITOR_THRESHOLD = "max.monitors.threshold";
        public const string USE_APP_FILTER = "use.app.filters";
        public const string ENABLE_WINDOWS_SERVICES = "enable.windows.services";
        public const Boolean ENABLE_WINDOWS_SERVICES_DV = false;
        public const Boolean BACKGROUND_TRANSACTION_DV = false;
        public const Boolean AGENT_ENABLED_DV = true;
        public const Single APDEX_THRESHOLD_DV = 0.5f;
        public const Boolean TRANSACTION_TRACE_ENABLED_DV = true;
        /// <summary>
        /// 80 is the standard HTTP port, while the APM and proxy ports pair with 9090 and the
        /// regional service port with 443, the standard HTTPS port.
        /// </summary>
        public const int AGENT_SERVER_PORT_DV = 80;
        public const Single TRANSACTION_TRACE_THRESHOLD_DV = 2f;
        public const Boolean SQL_CAPTURE_ENABLED_DV = true;
        public const Boolean SQL_CAPTURED_PARAMETRIZE_DV = true;
        public const string APM_HOST_DV = "localhost";
        /// <summary>
        /// This URL is a literal and is not built from APM_HOST_DV and APM_PORT_DV. Its host and
        /// port match theirs now, but changing either of those leaves this text as it was.
        /// </summary>
        public const string APM_HOST_URL_DV = "https://localhost:9090"; //NO i18N       
        /// <summary>
        /// The regional service host names line up by suffix with the download hosts below. There
        /// are eleven host entries against ten download entries: the unsuffixed host corresponds to
        /// the US download entry, and the local-grid host has no download counterpart.
        /// </summary>
        public const string EVSAVO_HOST_DV = "plusinsight.evsavo.com";
        public const string EVSAVO_EU_HOST_DV = "plusinsight.evsavo.eu";
        public const string EVSAVO_CN_HOST_DV = "plusinsight.evsavo.cn";
        public const string EVSAVO_IN_HOST_DV = "plusinsight.evsavo.in";

        public const string EVSAVO_AU_HOST_DV = "plusinsight.evsavo.net.au";

        public const string EVSAVO_JP_HOST_DV = "plusinsight.evsavo.jp";
        public const string EVSAVO_CA_HOST_DV = "plusinsight.evsavo.ca";
        public const string EVSAVO_UK_HOST_DV = "plusinsight.evsavo.uk";
        public const string EVSAVO_SA_HOST_DV = "plusinsight.evsavo.sa";

        public const string EVSAVO_SG_HOST_DV = "plusinsight.evsavo.sg";

        public const string EVSAVO_LOCALGRID_HOST_DV = "plusinsight.localevsavo.com";

        /// <summary>
        /// The regions here follow the same order as the regional service hosts above, which keeps
        /// the pairing easy to check when a region is added to one group.
        /// </summary>
        public const string STATICDOWNLOADS_US = "staticdownloads.evsavo.com";
        public const string STATICDOWNLOADS_EU = "staticdownloads.evsavo.eu";
        public const string STATICDOWNLOADS_CN = "staticdownloads.evsavo.cn";
        public const string STATICDOWNLOADS_IN = "staticdownloads.evsavo.in";
        public const string STATICDOWNLOADS_AU = "staticdownloads.evsavo.net.au";
        public const string STATICDOWNLOADS_JP = "staticdownloads.evsavo.jp";
        public const string STATICDOWNLOADS_CA = "staticdownloads.evsavo.ca";
        public const string STATICDOWNLOADS_UK = "staticdownloads.evsavo.uk";
        public const string STATICDOWNLOADS_SA = "staticdownloads.evsavo.sa";
        public const string STATICDOWNLOADS_SG = "staticdownloads.evsavo.sg";

        public const Single SQL_STACKTRACE_THRESHOLD_DV = 3f;
        public const Boolean SHOW_ABNORMAL_QUERIES_DV = false;
        public const string LOG_DIR_DV = "";
        public const string INCLUDE_PACKAGES_DV = "";
        public const int APM_PORT_DV = 9090;
        public const int EVSAVO_PORT_DV = 443;
        /// <summary>
        /// TRACK_COUNT, MAX_SEQUENCESPROCESSOR and MAX_TRACEMETRICPROCESSOR are plain numbers with
        /// no key text beside them.
        /// </summary>
        public const int TRACK_COUNT = 50;
        public const string TRACE = "trace";
        public const string AGENT_CONFIG_UPDATE = "agent_config_update";
        /// <summary>
        /// Two separate application-name fallbacks exist, and code chooses between them by
        /// identifier.
        /// </summary>
        public const string APPLICATION_NAME_DV = ".NET Application";
        public const string APPLICATION_NAME_DV_MY_APP = "My Application";
        /// <summary>
        /// HELPER_SERVICE_LOG_LEVEL_DV further down holds the same text but is a separate constant,
        /// so changing one leaves the other at its current value.
        /// </summary>
        public const string LOG_LEVEL_DV = "CRITICAL";
        public const int MAX_SEQUENCESPROCESSOR = 100;
        public const int MAX_TRACEMETRICPROCESSOR = 100;
        public const Boolean APM_PROTOCOL_HTTPS_DV = false;
        public const Boolean BEHIND_PROXY_DV = false;
        public const int TRACK_METRIC_INTERVAL_DV = 50;

        public const Boolean ENABLE_GC_COLLECT_DV = false;
        /// <summary>
        /// 600000 milliseconds is 600 seconds, or ten minutes between collections when the feature
        /// is on; ENABLE_GC_COLLECT_DV pairs with false.
        /// </summary>
        public const int GC_COLLECT_INTERVAL_DV = 600000;  //miliseconds
        public const float DATA_COLLECTION_INTERVAL_DV = 60f;
        public const string PROXY_SERVER_HOST_DV = "localhost";
        public const int PROXY_SERVER_PORT_DV = 9090;
        public const string PROXY_AUTH_USERNAME_DV = "";
        public const string PROXY_AUTH_PASSWORD_DV = "";
        // added in 3.5.4.0
        public const string APPMANAG = "APPMANAG";
        public const Boolean ENABLE_LOGS_DV = true;
        public const string LICENSE_KEY_DV = "";
        public const int TRANSACTION_TRACKING_REQUEST_INTERVAL_DV = 5;
        public const int METRIC_STORE_CAPACITY = 480;

        public const int METRIC_COLLECTION_THRESHOLD_DV = 50;
        public const int METRIC_COLLECTION_REST_INTERVAL_DV = 1000;
        public const int TRACE_COLLECTION_THRESHOLD_DV = 50;
        public const int TRACE_COLLECTION_REST_INTERVAL_DV = 1000;
        public const Boolean ENABLE_METRIC_TRACE_COLLECTION_THRESHOLD_DV = false;

        public const int TRANSACTION_TRACESTORE_SIZE_DV = 30;
        public const int METRICSTORE_METRIC_BUCKET_SIZE_DV = 250;
        public const Boolean DISABLE_FINISH_SEQUENCE_DV = false;
        /// <summary>
        /// This list holds eight patterns (css, js, gif, jpg, jpeg, bmp, png and map), each written
        /// as a star, a dot and an extension, separated by commas without spaces.
        /// </summary>
        public const String TRANSACTION_SKIP_LISTENING_DV = "*.css,*.js,*.gif,*.jpg,*.jpeg,*.bmp,*.png,*.map";
        /// <summary>
        /// The identifier says CALLSTACK while the key text says trackerstore; its paired value is
        /// 1000.
        /// </summary>
        public const String CALLSTACK_SIZE = "transaction.trackerstore.size";
        public const int CALLSTACK_SIZE_DV = 1000;
        public const String MINIMUM_TRACKER_DURATION = "minimum.tracker.duration";
        public const int MINIMUM_TRACKER_DURATION_DV = 1;
        
        public const String STARTUP_DEBUG_ENABLED = "startup.debug.enabled";
        public const Boolean STARTUP_DEBUG_ENABLED_DV = true;
        public const Boolean TRANSACTION_TRACE_SQL_PARAMETRIZE_DV = true;
        public const Boolean IGNORE_EXCEPTION_TRANSACTIONS_DV = true;
        public const Boolean DIRECT_COMMUNICATION_DV = false;
        public const Boolean HTTP_RECORD_PARAMS_DV = false;
        /// <summary>
        /// Entries here are separated by a comma and a space. Splitting on the comma alone leaves a
        /// leading space on every entry after the first, for example " authKey", so each item needs
        /// trimming before it is compared.
        /// </summary>
        public const String HTTP_IGNORE_KEYS_DV = "password, authKey";  // passwords will be ignored by default
        public const Boolean HTTP_RECORD_HEADERS_DV = false;
        /// <summary>
        /// This list uses the same comma-and-space layout, with six header names. Two of them,
        /// Cache-Control and Accept-Encoding, contain hyphens, so any split has to be on the comma
        /// only.
        /// </summary>
        public const String HTTP_IGNORE_HEADER_KEYS_DV = "Accept, Cookie, Cache-Control, Connection, Host, Accept-Encoding";
        public const string MONITORED_APP_NAMES_DV = "";
        public const Boolean INSTANCE_MANAGED_DV = true;
        public const int MAX_MONITOR_THRESHOLD_DV = 100;
        public const Boolean USE_CALTERIO_APPNAMES_DV = true;
        public const Boolean INCLUDE_DEFAULT_APPS_DV = true;
        public const Boolean USE_APP_FILTER_DV = true;
        public const Boolean USE_WIN_APP_FILTER_DV = false;
        /// <summary>
        /// These limits and PROFILING_STACKTRACE_DEPTH_DV are all 30, but each is a separate
        /// constant, so raising one changes none of the others.
        /// </summary>
        public const int MAX_STACK_FRAME_COUNT = 30;
        public const int MAX_EXCEPTION_CHAIN_DEPTH = 30;
        public const Boolean STARTSERVICE_DV = true;
        public const Boolean MULTI_MONITORS_DV = true;
        public const Boolean IISRESET_DV = false;

        public const string NORMALIZE_SEQ_IN_APP_THREAD = "normalize.seq.in.app.thread";
        public const Boolean NORMALIZE_SEQ_IN_APP_THREAD_DV = true;

        public const String USE_REQUEST_URL = "webtransaction.naming.use.requesturl";
        public const Boolean USE_REQUEST_URL_DV = false;

        /// <summary>
        /// A one-character text with no paired value in this class.
        /// </summary>
        public const String URL_PATTERN_KEY = "~";

        /// <summary>
        /// Both list caps are 200, and each sits just above the key of the list it goes with.
        /// </summary>
        public const int REWRITE_CONFIG_MAXSIZE = 200;
        public const String URL_REWRITE_LIST = "urlrewrite.list";

        public const int SEQUENCE_DROPCONFIG_MAXSIZE = 200;
        public const String TRANSACTION_SKIP_PATTERNS = "transaction.skip.patterns";

        /// <summary>
        /// Each background key is followed by its paired value. The trace threshold Single of 2
        /// equals the web one, while the tracking interval pairs with 1 against 5 for
        /// TRANSACTION_TRACKING_REQUEST_INTERVAL_DV.
        /// </summary>
        public const string BGTRANSACTION_TRACKING_ENABLED = "bgtransaction.tracking.enabled";
        public const string BGTRANSACTION_TRACE_ENABLED = "bgtransaction.trace.enabled";
        public const string BGTRANSACTION_TRACE_THRESHOLD = "bgtransaction.trace.threshold";
        public const string BGTRANSACTION_TRACKING_REQUEST_INTERVAL = "bgtransaction.tracking.request.interval";
        public const string BGTRANSACTION_ENABLE_WEB_SERVICES = "bgtransaction.enable.web.services";
        public const bool BGTRANSACTION_TRACKING_ENABLED_DV = true;
        public const bool BGTRANSACTION_TRACE_ENABLED_DV = true;
        public const Single BGTRANSACTION_TRACE_THRESHOLD_DV = 2f;
        public const int BGTRANSACTION_TRACKING_REQUEST_INTERVAL_DV = 1;
        public const bool BGTRANSACTION_ENABLE_WEB_SERVICES_DV = false;
        // Define our constants

        public const String AGENT_CONFIG = "AgentConfig";
        public const String REWRITE_CONFIG = "RewriteConfig";
        public const String APPFILTER_CONF = "appfilter.conf";
        /// <summary>
        /// The key text says autoupgrade and the schedule key is the undotted scheduledtime, so
        /// neither follows its identifier.
        /// </summary>
        public const String ENABLE_AUTOUPDATE = "autoupgrade.enabled";
        public const Boolean ENABLE_AUTOUPDATE_DV = false;
        public const String AUTOUPDATE_SCHEDULE = "scheduledtime";
        /// <summary>
        /// The value is written as hours and minutes, matching SCHEDULED_TIME_FORMAT further down,
        /// which keeps only the hour.
        /// </summary>
        public const String AUTOUPDATE_SCHEDULE_DV = "00:00";
        public const String UPDATE_STATUS = "update.status";
        public const int UPDATE_STATUS_DV = 0;
        public const String UPDATE_VERSION = "update.version";
        public const String UPDATE_EXCEPTION_INFO = "exception.info";
        public const String SOURCE_IIS = "source.iis";
        public const bool SOURCE_IIS_DV = false;
        public const String CLOUD_DETECTION_ENABLED = "cloud.detection.enabled";
        public const Boolean CLOUD_DETECTION_ENABLED_DV = true;
        public const String SEND_CONFIG = "send.config";
        public const bool SEND_CONFIG_DV = false;
        public const String ENABLE_ERROR_TRACKING = "enable.error.tracking";
        public const bool ENABLE_ERROR_TRACKING_DV = true;
        //7.0.2 configuration
        public const String EXTERNAL_SERVERCALL_ENABLED = "external.servercall.enabled";
        public const Boolean EXTERNAL_SERVERCALL_ENABLED_DV = true;
        public const String METHODTYPE_PREPEND_ENABLED = "methodtype.prepend.enabled";
        public const Boolean METHODTYPE_PREPEND_ENABLED_DV = false;
        // Auto update reponse keys and status
        public const String TYPE = "type";
        /// <summary>
        /// Like RESPONSE_CODE, these keys use hyphens rather than dots or underscores.
        /// </summary>
        public const String STATUS_MESSAGE = "status-message";
        public const String STATUS_CODE = "status-code";
        public const String UPDATE_AVAILABLE = "agent_update_available";
        public const String UPDATE_CANCELLED = "agent_update_cancelled";
		public const String NEW_LICENSE_KEY = "new.license.key";

        // Activity Status related constants
        public const string AGENT_REQUEST = "AGENT_REQUEST";
        /// <summary>
        /// UPDATE_SCHEDULE_CANCELLED holds SCHEDULE_CANCELLED without the UPDATE_ prefix, so its
        /// text does not follow its identifier.
        /// </summary>
        public const string DOWNLOAD_SUCCESS = "DOWNLOAD_SUCCESS";
        public const string ERROR_OCCURRED = "ERROR_OCCURRED";
        public const string ERROR_INVALID_SCHEDULE = "ERROR_INVALID_SCHEDULE";
        public const string UPDATE_SCHEDULE_CANCELLED = "SCHEDULE_CANCELLED";
        public const string UPDATE_SCHEDULED = "UPDATE_SCHEDULED";
        public const string UPDATE_SCHEDULE_FAILED = "UPDATE_SCHEDULE_FAILED";
        // Added for 3.5
        public const string SCHEDULED_TIME_FORMAT = "HH:00";
        /// <summary>
        /// In .NET custom formats, HH is the 24-hour hour and a 0 is copied literally, so 14:37
        /// renders as 14:00. The / and : characters are replaced by the separators of the culture
        /// the caller formats with.
        /// </summary>
        public const string SCHEDULED_DATE_FORMAT = "yyyy/MM/dd HH:00";
        public const string SCHEDULED_DAY_OF_WEEK = "scheduleddayofweek";
        /// <summary>
        /// Sunday is the first member of System.DayOfWeek; this import is what makes the type
        /// available here.
        /// </summary>
        public const DayOfWeek SCHEDULED_DAY_OF_WEEK_DV = DayOfWeek.Sunday;

        // Configuration Update Types
        public const String AGENT_SPECIFIC_CONFIG = "agent_specific_info";
        /// <summary>
        /// These two texts use underscores, unlike the dotted setting keys.
        /// </summary>
        public const String TRANSACTION_SPECIFIC_CONFIG = "transaction_specific_config";
        // Added for RUM
        public const String RUM_APP_KEYS = "rum.app.keys";

        // Debug mode
        public const String DEBUG_ENABLED = "debug.enabled";
        public const String SKIP_SSL_CHECK = "skip.ssl.verify";
        public const String SKIP_SSL_CHECK_ENV = "SKIP_SSL_VERIFY";
        public const Boolean DEBUG_ENABLED_DV = true;
        public const Boolean SKIP_SSL_CHECK_DV = true;

        // Add for 2.5 release
        public const String MONITOR_STATUS = "monitor.status";
        /// <summary>
        /// This int paired value sits with a key text that contains a dot, and
        /// COMPONENT_TRACE_THRESHOLD pairs with 30.
        /// </summary>
        public const int MONITOR_STATUS_DV = 0;
        public const String COMPONENT_TRACE_THRESHOLD = "component.trace.threshold";

        public const int COMPONENT_TRACE_THRESHOLD_DV = 30;

        public const String FATAL = "fatal";
        public const String WARNING = "warning";
        public const String TRACE_REASON = "trace_reason";

        //CPU Time Related Constants Added 3.2
        public const String CPU_TIME = "cputime";
        /// <summary>
        /// The threshold pairs with 60, and the capture switch uses the key text
        /// cputime.capture.enabled, which differs from its identifier CPU_TIME_ENABLED.
        /// </summary>
        public const String CPU_TIME_THRESHOLD = "cputime.threshold";
        public const int CPU_TIME_THRESHOLD_DV = 60;
        public const String THREAD_ID = "thread_id";
        public const String THREAD_NAME = "thread_name";
        public const String CPU_TIME_ENABLED = "cputime.capture.enabled";
        public const bool CPU_TIME_ENABLED_DV = false;
        /// <summary>
        /// Declared as float but written as the integer literal 4, which converts without loss.
        /// With APDEX_THRESHOLD_DV of 0.5, the product is 2.
        /// </summary>
        public const float TRACE_APDEX_RATIO = 4;
        public const bool ENABLE_METRIC_TRACE_COLLECTION_OPTIMISATION_DV = true;
        public const String TRANSACTION_TRACE_DUPLICATE = "transaction.trace.duplicate";
        public const Boolean TRANSACTION_TRACE_DUPLICATE_DV = false;

        // IIS Agent configurations
        public const String ENABLE_IIS_AGENT = "enable_iis_agent";
        /// <summary>
        /// The agent and IIS entries come as parallel pairs, one download path and one checksum key
        /// each.
        /// </summary>
        public const String AGENT_DOWNLOAD_PATH = "agent.download.path";
        public const String IIS_DOWNLOAD_PATH = "iis.download.path";
        public const String AGENT_CHECKSUM = "agent.checksum";
        public const String IIS_CHECKSUM = "iis.checksum";
        /// <summary>
        /// IIS_AGENT_DOWNLOADED holds a text ending in DOWNLOAD_SUCCESS, not DOWNLOADED, so
        /// comparisons must use the constant rather than a text guessed from its name.
        /// </summary>
        public const string IIS_AGENT_INSTALLED = "IIS_AGENT_INSTALLED";
        public const string IIS_AGENT_REQUEST = "IIS_AGENT_REQUEST";
        public const string IIS_AGENT_DOWNLOADED = "IIS_AGENT_DOWNLOAD_SUCCESS";
        public const string IIS_AGENT_UPDATE_FAILED = "IIS_AGENT_UPDATE_FAILED";

        /// <summary>
        /// No key text for this value is declared in the class.
        /// </summary>
        public const Boolean IS_CLOUD_DV = false;
        public const string IS_AUTOSCALE_ENVIRONMENT = "is.autoscale.environment";

        /// <summary>
        /// The minimum pairs with 1, while TRACE_COLLECTION_THRESHOLD_DV pairs with 50.
        /// </summary>
        public const String TRACE_COLLECTION_THRESHOLD_MIN = "trace.collection.threshold.min";
        public const int TRACE_COLLECTION_THRESHOLD_MIN_DV = 1;

        /// <summary>
        /// These are short field names, and MAX_LOG_INFO_COUNT is a plain cap of 20 with no key.
        /// </summary>
        public const string LOGINFO = "loginfo";
        public const string LOGINFO_TIME = "time";
        public const string LEVEL = "level";
        public const string ERR_CLZ = "err_clz";
        public const string ST = "st";
        public const string STR = "str";
        public const int MAX_LOG_INFO_COUNT = 20;
        public const string CYTATEC_LICENSE_KEY = "CALTERIO_LICENSEKEY";
        public const string CALTERIO_AUTOPROFILER_CONF_FILEPATH = "CALTERIO_AUTOPROFILER_CONF_FILEPATH";
        public const string IIS_MONITOR_KEY_ENV = "IIS_MONITOR_KEY";
        /// <summary>
        /// Each of these names comes as an uppercase environment name plus a dotted twin.
        /// EXPORTER_IV holds the same text as AGENT_ID, so a lookup under either name reaches the
        /// same entry.
        /// </summary>
        public const string SALT_KEY = "CALTERIO_AGENT_START_TIME";
        public const string EXPORTER_SALT_KEY = "agent.start.time";
        public const string SALT_KEY_DV = "";
        public const string IV = "CALTERIO_AGENT_ID";
        public const string EXPORTER_IV = "agent.id";
        public const string ENABLE_HEALTH_CHECK = "enable.health.check";
        public const string IV_DV = "";

        // add for onedotnet
        public const string EVSAVO_APP_NAME = "CALTERIO_APP_NAME";
        /// <summary>
        /// These environment names sit beside the dotted PROCESS_UID and
        /// PROCESS_MONITORING_RULE_NAME keys declared earlier.
        /// </summary>
        public const string CALTERIO_PROCESS_UID_ENV = "CALTERIO_PROCESS_UID";
		public const string CALTERIO_PROCESS_MONITORING_RULE_NAME_ENV = "CALTERIO_PROCESS_MONITORING_RULE_NAME";

        // Added on 18-12-2019
        public const int HTTP_RESPONSE_CODE_DV = 200;
        /// <summary>
        /// HTTP_RESPONSE_CODE_DV is 200, the standard HTTP success status.
        /// </summary>
        public const String ENABLE_HTTPCODE_TRACKING = "enable.httpcode.tracking";
        public const Boolean ENABLE_HTTPCODE_TRACKING_DV = true;

        //Added on 16-12-2019
        public const string AGENT_HOST_TYPE = "host.type";
        /// <summary>
        /// AGENT_HOST_TYPE_DV is the WINDOWS text, while the other host-type texts, LINUX and the
        /// cloud ones, stand as separate constants.
        /// </summary>
        public const string AGENT_HOST_TYPE_DV = "WINDOWS";
        public const string AGENT_HOST_TYPE_LINUX = "LINUX";
        public const string CLOUD_INSTANCE_ID = "cloud.instance.id";
        public const string AGENT_HOST_LOCATION = "host.location";
        public const string AGENT_HOST_LOCATION_DV = "";
        public const string AGENT_HANDLER_LOCATION = "handler.location";
        public const string AGENT_HANDLER_LOCATION_DV = "";
        public const string AGENT_HOST_NAME = "host.name";
        public const string AGENT_HOST_NAME_DV = "";
        public const bool AGENT_AUTOSCALE_ENABLED_DV = false;
        public const string AGENT_HOST_TYPE_AZURE = "AZURE";
        /// <summary>
        /// The casing of these values is mixed: the two VM extension texts are lowercase, while
        /// AZURE_WEBEXT and the other types are uppercase. Exact comparisons must therefore use
        /// these strings as written.
        /// </summary>
        public const string AGENT_HOST_TYPE_VMEXT = "azurevmextncalterio";
        public const string AGENT_HOST_TYPE_VMEXT_CLASSIC = "azurevmextncalterioclassic";
        public const string AGENT_HOST_TYPE_WEBEXT = "AZURE_WEBEXT";
        public const string AGENT_HOST_TYPE_AWS = "AWS";
        public const string AGENT_HOST_TYPE_DIGITALOCEAN = "DIGITALOCEAN";
        public const string AGENT_HOST_TYPE_GCE = "GOOGLECLOUD";
        public const string AGENT_HOST_TYPE_DOCKER = "DOCKER";

        //Added on 18-12-2019 for trace drop feature
        public const string IS_DATA_RECEIVED = "IsDataReceived";
        /// <summary>
        /// Trace dropping pairs with true, and its reset interval pairs with 1 under a key whose
        /// text ends in mins.
        /// </summary>
        public const string ENABLE_TRACE_DROPPING = "enable.trace.dropping";
        public const bool ENABLE_TRACE_DROPPING_DV = true;

        //Added on 05-03-2020 for debug enhancements
        public const string DEBUG_MODE_ENABLED = "debug.mode.enabled";
        public const bool DEBUG_MODE_ENABLED_DV = false;
        //Added for tool updates
        public const string DEBUG_MODE_INTERVAL = "debug.mode.interval";
        /// <summary>
        /// Three minutes is 180 seconds. The value is typed long, as are the API limits just below.
        /// </summary>
        public const long DEBUG_MODE_INTERVAL_DV = 3;//in minutes
        //API Feature Limit
        public const long API_CUSTOM_PARAMETERS_LIMIT = 50;
        /// <summary>
        /// The per-sequence limit of 50 and the overall limit of 100 are independent constants; 100
        /// is exactly two per-sequence limits.
        /// </summary>
        public const long API_APP_PARAMETERS_LIMIT_PER_SEQUENCE = 50;
        public const long API_APP_PARAMETERS_LIMIT = 100;


        //For Thread Profiler
        public const String THREAD_PROFILER = "thread_profiler";
        /// <summary>
        /// Plain profiling pairs with true, while the scheduled variant pairs with false.
        /// </summary>
        public const string THREAD_PROFILING_ENABLED = "thread.profiling.enabled";
        public const Boolean THREAD_PROFILING_ENABLED_DV = true;
        public const string SCHEDULED_THREAD_PROFILING_ENABLED = "scheduled.thread.profiling.enabled"; //Added for feature flag kind of implementation //Added on 05-03-2020
        public const Boolean SCHEDULED_THREAD_PROFILING_ENABLED_DV = false;
        public const string THREAD_PROFILE_DURATION = "thread.profile.duration";
        /// <summary>
        /// If duration and sampling interval are read in the same unit, one profile spans five
        /// sampling intervals, since 300 divided by 60 is 5.
        /// </summary>
        public const int THREAD_PROFILE_DURATION_DV = 300;
        public const string THREAD_SAMPLING_INTERVAL = "thread.sampling.interval";
        public const int THREAD_SAMPLING_INTERVAL_DV = 60;
        public const string PROFILING_STACKTRACE_DEPTH = "profiling.stacktrace.depth";
        public const int PROFILING_STACKTRACE_DEPTH_DV = 30;
        public const string PROFILING_TOP_METHOD_COUNT = "profiling.top.method.count";
        public const int PROFILING_TOP_METHOD_COUNT_DV = 10;
        /// <summary>
        /// These are JSON field names whose texts are camelCase or single words, unlike the dotted
        /// keys.
        /// </summary>
        public const string THREADID = "threadID";
        public const string CURR_METHOD = "currMethod";
        public const string COUNT = "count";
        public const string ASSEMBLY = "assembly";
        public const string CLASS = "class";
        public const string METHOD = "method";
        public const string MEMALLOC = "memalloc"; //Added on 05-11-2020 for memory daignostics

        /// <summary>
        /// Loop and recursion detection both pair with false.
        /// </summary>
        public const String ENABLE_LOOP_DETECTION = "enable.loop.detection";
        public const bool ENABLE_LOOP_DETECTION_DV = false;
        public const String ENABLE_RECURSIVE_DETECTION = "enable.recursive.detection";
        public const bool ENABLE_RECURSIVE_DETECTION_DV = false;

        //added 10-06-2020
        public const string CALTERIO_ENABLED = "calterio.enabled";
        /// <summary>
        /// The background bucket pairs with 100 and the database bucket with 500, against 250 for
        /// METRICSTORE_METRIC_BUCKET_SIZE_DV.
        /// </summary>
        public const string BG_METRICSTORE_METRIC_BUCKET_SIZE = "metricstore.bgmetric.bucket.size";
        public const int BG_METRICSTORE_METRIC_BUCKET_SIZE_DV = 100;
        public const string DB_METRICSTORE_METRIC_BUCKET_SIZE = "metricstore.dbmetric.bucket.size";
        public const int DB_METRICSTORE_METRIC_BUCKET_SIZE_DV = 500;

        //For Special Instrumentation
        public const string ERROR_COMPONENT_DV = "HandledException";
        public const string ERROR = "error";
        public const string AVG = "avg";
        public const string SUM = "sum";

        //added on 19-5-2020
        public const String PROTECTED_DEBUG_MODE = "protected.debug.enabled";
        /// <summary>
        /// An uppercase environment twin sits beside the dotted key, and the flag pairs with false.
        /// </summary>
        public const String PROTECTED_DEBUG_MODE_ENV = "PROTECTED_DEBUG_MODE";
        public const Boolean PROTECTED_DEBUG_MODE_DV = false;

        // Added on 04-06-2020
        public const String WEBTRANSACTIONS_REDIRECTION_TRACING_ENABLED = "webtransaction.redirection.enabled";
        public const Boolean WEBTRANSACTIONS_REDIRECTION_TRACING_ENABLED_DV = false;

        /// <summary>
        /// Each GLOBAL_ text is identical to its identifier.
        /// </summary>
        public const string GLOBAL_COMPOSITE = "GLOBAL_COMPOSITE";
        public const string GLOBAL_BG_COMPOSITE = "GLOBAL_BG_COMPOSITE";
        public const string GLOBAL_RESPONSE_TIME = "GLOBAL_RESPONSE_TIME";
        public const string GLOBAL_SUM_COMPOSITE = "GLOBAL_SUM_COMPOSITE";
        public const string GLOBAL_AVG_COMPOSITE = "GLOBAL_AVG_COMPOSITE";

        //Telemetry
        public const String DOTNET_CLI_TELEMETRY_PROFILE = "DOTNET_CLI_TELEMETRY_PROFILE";

        // azure kudu
        public const String AZUREKUDU = "azurekudu";
        
        //Distributed Tracing
        public const String DTDATA = "dtdata";

        //download path configuration keys
        public const string AGENT_DOWNLOAD_URL = "agent.download.url";
        /// <summary>
        /// Both download keys are dotted and carry no paired value in this class.
        /// </summary>
        public const string CHECKSUM_FETCH_URL = "checksum.fetch.url";
        
        //Distributed Tracing configuration
        public const string DISTRIBUTED_TRACING_ENABLED = "distributed.tracing.enabled";
        public const Boolean DISTRIBUTED_TRACING_ENABLED_DV = true;
        /// <summary>
        /// The key text is response.wcf.setheader, which differs from its identifier, and it pairs
        /// with true.
        /// </summary>
        public const string WCF_RESPONSE_HEADER = "response.wcf.setheader";
        public const Boolean WCF_RESPONSE_HEADER_DV = true;

        // Path Analysis
        public const String PATH_ANALYSIS_ENABLED = "path.analysis.enabled";
        public const Boolean PATH_ANALYSIS_ENABLED_DV = true;

        // Custom Instrumentation
        public const string CUSTOM_INSTRUMENTATION = "custom.instrumentation";
        public const string IGNORE_CUSTOM_INSTRUMENTATION_SERVER_CONFIG = "ignore.custom.instrumentation.server.config";
        public const Boolean IGNORE_CUSTOM_INSTRUMENTATION_SERVER_CONFIG_DV = false;
        /// <summary>
        /// 255 is a plain upper bound with no key text.
        /// </summary>
        public const int CUSTOM_TRANSACTION_NAME_MAX_LIMIT = 255;

        // Trace Drop
        public const string TRACEDROP_RESET_INTERVAL_INMINS = "tracedrop.reset.interval.mins";
        public const int TRACEDROP_RESET_INTERVAL_INMINS_DV = 1;

        // Append Query Params to request name
        public const string QUERY_PARAM_APPEND_ENABLED = "query.param.append.enabled";
        public const Boolean QUERY_PARAM_APPEND_ENABLED_DV = false;
        /// <summary>
        /// The append switch pairs with false, and the key name it goes with is a separate setting.
        /// </summary>
        public const string QUERY_PARAM_APPEND_KEY = "query.param.append.key";
        public const string QUERY_PARAM_APPEND_KEY_DV = "";

        // Host License
        public const string HOSTLICENSE_APPLY = "hostlicense.apply";
        public const Boolean HOSTLICENSE_APPLY_DV = false;

        // Using Agent Downloadhost
        public const string AGENT_DOWNLOAD_HOST = "agent.download.host";
        public const string AGENT_DOWNLOAD_HOST_DV = "";

        // Process Data Parallel
        public const string PROCESS_DATA_PARALLEL_ENABLED = "process.data.parallel.enabled";
        public const string PROCESS_DATA_PARALLEL_ENABLED_ENV = "process_data_parallel_enabled"; // kept lowercase to avoid any issues in containerized envs, don't change
        public const Boolean PROCESS_DATA_PARALLEL_ENABLED_DV = false;

        // Info files
        public const string INFO_FILE = "calterio.net.info";
        /// <summary>
        /// The backup name differs from INFO_FILE by an extra segment before the extension.
        /// </summary>
        public const string INFO_FILE_BKP = "calterio_bkp.net.info";

        // Track Background SQL Calls
        public const string TRACK_BG_SQL_CALLS = "track.background.sql.calls";
        public const bool TRACK_BG_SQL_CALLS_DV = false;

        //Track Log Context
        public const string LOGCONTEXT_TRACKING_ENABLED = "logcontext.tracking.enabled";
        public const bool LOGCONTEXT_TRACKING_ENABLED_DV = false;

        // Response Body Capturing
        public const string CAPTURE_RESPONSE_BODY_ENABLED = "capture.response.body.enabled";
        public const bool CAPTURE_RESPONSE_BODY_ENABLED_DV = false;

        // Reuqest Body Capturing
        public const string CAPTURE_REQUEST_BODY_ENABLED = "capture.request.body.enabled";
        public const bool CAPTURE_REQUEST_BODY_ENABLED_DV = false;

        /// <summary>
        /// An enum value can be declared const because enums are compile-time integral values; this
        /// member is what needs the Communication import.
        /// </summary>
        public const string WELREREL_COMMUNICATION_MODE = "WELREREL_COMMUNICATION_MODE";
        /// <summary>
        /// Unless WELREREL_COMMUNICATION_MODE is set, data goes through the exporter service.
        /// </summary>
        public const CommunicationMode WELREREL_COMMUNICATION_MODE_DV = CommunicationMode.ExporterService;

        public const string FORCESTOP_RUM_INJECTION = "forcestop.rum.injection";
        public const bool FORCESTOP_RUM_INJECTION_DV = false;

        public const string DISABLE_PRESEND_REQHEADERS = "disable.presend.reqheaders";
        public const bool DISABLE_PRESEND_REQHEADERS_DV = false;


        /// <summary>
        /// The dotted key and the uppercase environment name are separate texts for the same flag,
        /// which pairs with true.
        /// </summary>
        public const string ASPNET_ASYNC_HANDLER_TRACKING = "aspnet.async.handler.tracking.enabled"; 
        // Added for v7 release for backward compatibility
        public const string ASPNET_ASYNC_HANDLER_TRACKING_ENV = "ASPNET_ASYNC_HANDLER_TRACKING_ENABLED";
        public const bool ASPNET_ASYNC_HANDLER_TRACKING_DV = true; 

        /// <summary>
        /// These texts contain a space and capitals, unlike the keys around them.
        /// </summary>
        public const string RESPONSE_BODY = "Response Body";
        public const string REQUEST_BODY = "Request Body";

        //appfilter
        public const string ENABLE_APPFILTER = "enable.appfilter";
        public const Boolean ENABLE_APPFILTER_DV = true;

        // ImmersiveView Injection
        public const string RUM_AUTOINJECTION = "rum.autoinjection";

        // Capture All Traces
        public const string CAPTURE_ALL_TRACES = "capture.all.traces";
        public const bool CAPTURE_ALL_TRACES_DV = false;

        // Data Compression Enabled
        public const string DATA_COMPRESSION_ENABLED = "data.compression.enabled";
        public const bool DATA_COMPRESSION_ENABLED_DV = true;

        // Skip Transaction with extension 
        public const string SKIP_TRANSACTION_WITH_EXTENSION = "skip.transaction.with.extension";        
        public const bool SKIP_TRANSACTION_WITH_EXTENSION_DV = true;

        // Old Format
        public const string OLD_FORMAT_ENABLED = "old.format.enabled";
        public const bool OLD_FORMAT_ENABLED_DV = true;
        /// <summary>
        /// This int is a code rather than a name, and the existing note lists the four values it
        /// may take.
        /// </summary>
        public const string ART_CAPTURE_SPAN_TYPE = "art.capture.span.type";
        public const int ART_CAPTURE_SPAN_TYPE_DV = 3; //(0 - LOCAL, 1 - IN, 2-OUT, 3 - BOTH)

        // AllTraces
        public const string APPLICATION_INFO = "application_info";
        /// <summary>
        /// These are underscore-style section names, in contrast to the dotted configuration keys.
        /// </summary>
        public const string TRANSACTION_INFO = "transaction_info";
        public const string METHOD_INFO = "method_info";
        public const string APP_PARAMETERS = "app_parameters";
        public const string APM = "apm";
        public const string AVERAGE = "average";

        // ALLTRACE JSON FIELDS
        public const string HTTP_HOST = "http_host";
        /// <summary>
        /// These field texts drop the ALLTRACE_ prefix, so they match APPLICATION_TYPE and
        /// APPLICATION_NAME only in words, not in punctuation.
        /// </summary>
        public const string ALLTRACE_APPLICATION_TYPE = "application_type";
        public const string ALLTRACE_APPLICATION_NAME = "application_name";
        public const string E_TIME = "e_time";
        public const string BYTES_IN = "bytes_in";
        public const string BYTES_OUT = "bytes_out";
        public const string TRANSACTION_TYPE = "transaction_type";
        public const string SPAN_INFO = "span_info";
        /// <summary>
        /// Most of these codes are the lowercase form of their identifier, but TSI holds dbid, so
        /// the field written under TSI is dbid.
        /// </summary>
        public const string ET = "et";
        public const string FN = "fn";
        public const string PR = "pr";
        public const string AR = "ar";
        public const string DT = "dt";
        public const string CN = "cn";
        public const string SI = "si";
        public const string PSI = "psi";
        public const string TSI = "dbid";
        public const string IF = "if";
        public const string FILENAME = "filename";
        public const string LINENUMBER = "linenumber";
        public const string EI = "ei";
        public const string MST = "mst";
        public const string EX = "ex";
        public const string HN = "hn";
        public const string PN = "pn";
        public const string DN = "dn";
        public const string QS = "qs";
        public const string QP = "qp";
        public const string ERQH = "erqh";
        public const string ERSH = "ersh";
        public const string ESC = "esc";
        public const string ORIGIN = "origin";
        public const string FLOW = "flow";        
        public const string ASYNC = "async";

        // HTTP Status code Ignore
        public const string HTTP_STATUS_CODE_IGNORE = "http.errors.ignore";
        /// <summary>
        /// The key text says http.errors.ignore while the identifier says status code.
        /// </summary>
        public const string HTTP_STATUS_CODE_IGNORE_DV = "";

        //Welrerel data exporter constants

        public const string APM_EXPORTER_HOST = "APM_EXPORTER_HOST";
        /// <summary>
        /// The exporter settings use uppercase underscored names, each followed by its paired
        /// value.
        /// </summary>
        public const string APM_EXPORTER_HOST_DV = "localhost";

        public const string APM_EXPORTER_STATUS_PORT = "APM_EXPORTER_STATUS_PORT";
        /// <summary>
        /// The status, data and file ports are three consecutive numbers, 20021 to 20023, so moving
        /// one may collide with its neighbours.
        /// </summary>
        public const int APM_EXPORTER_STATUS_PORT_DV = 20021;

        public const string APM_EXPORTER_DATA_PORT = "APM_EXPORTER_DATA_PORT";
        public const int APM_EXPORTER_DATA_PORT_DV = 20022;

        public const string APM_EXPORTER_FILE_PORT = "APM_EXPORTER_FILE_PORT";
        public const int APM_EXPORTER_FILE_PORT_DV = 20023;

        public const string APM_EXPORTER_STATUS_PIPE_NAME = "APM_EXPORTER_STATUS_PIPE_NAME";
        /// <summary>
        /// Both pipe names share one prefix and differ only in status and data.
        /// </summary>
        public const string APM_EXPORTER_STATUS_PIPE_NAME_DV = "me_exporter_status_pipe";

        public const string APM_EXPORTER_DATA_PIPE_NAME = "APM_EXPORTER_DATA_PIPE_NAME";
        public const string APM_EXPORTER_DATA_PIPE_NAME_DV = "me_exporter_data_pipe";

        public const string APM_EXPORTER_CHANNEL_TYPE = "APM_EXPORTER_CHANNEL_TYPE";
        /// <summary>
        /// The channel type value is written with a capital T and lowercase cp, so exact
        /// comparisons must keep that casing.
        /// </summary>
        public const string APM_EXPORTER_CHANNEL_TYPE_DV = "Tcp";

        //Add Proxy in APM Exporter
        public const string DATA_EXPORTER_PROXY_URL = "proxy.url";
        /// <summary>
        /// These are installer file names, kept apart from the download path keys.
        /// </summary>
        public const string CALTERIO_DOTNETAGENT_MSI = "calterio-dotnetagent.msi";
        public const string EVSAVOWINDOWSAGENT_MSI = "EvsavoWindowsAgent.msi";

        public const string CONNECT_INFO = "connect_info";
        public const string MISC_INFO = "misc_info";
        public const string APPLICATION_CONFIG = "application_config";
        public const string AGENT_UPDATE_INFO = "agent_update_info";

        public const string TXN_NAME = "txn.name";
        /// <summary>
        /// The JSON file name extends the text of CONNECT_INFO with a .json extension.
        /// </summary>
        public const string CONNECT_INFO_JSON_FILE = "connect_info.json";
        public const string HELPER_SERVICE_LOG_LEVEL = "helper.service.log.level";
        /// <summary>
        /// Holds the same text as LOG_LEVEL_DV, but is declared separately.
        /// </summary>
        public const string HELPER_SERVICE_LOG_LEVEL_DV = "CRITICAL";


        /// <summary>
        /// This is the lowercase header name used by W3C Trace Context for distributed tracing.
        /// </summary>
        public const string TRACEPARENT = "traceparent";

        // Normalized Txn Name Support
        public const string INSTANCE_STATUS = "instance.status";
        public const string NORMALISED_TXN_NAME = "normalised.txn.name";
        /// <summary>
        /// The two X- header names differ in casing; HTTP treats header names without regard to
        /// case, but plain string lookups may not.
        /// </summary>
        public const string X_EVSAVO_ID = "X-EVSAVO-ID";
        public const string X_EVSAVO_ORIGIN = "X-Evsavo-Origin";

        //Configuration re-loader
        public const string CONFIG_CHECK_INTERVAL_SECS = "config.check.interval.secs";
        /// <summary>
        /// Sixty seconds, so one check per minute.
        /// </summary>
        public const int CONFIG_CHECK_INTERVAL_SECS_DV = 60; // seconds

        //Log Cleanup Service
        public const string LOG_CLEANUP_RETENTION = "log.cleanup.retention";
        /// <summary>
        /// Seven days, or one week of retained logs.
        /// </summary>
        public const int LOG_CLEANUP_RETENTION_DV = 7; // days
    }
}
