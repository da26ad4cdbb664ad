/*
 * Collects the string keys and names used by the metrics code for metric names, namespaces, JSON
 * fields and component attributes, plus one integer size constant.
 */
using System;
using System.Collections.Generic;
using Measurement = System.Collections.Generic.Dictionary<string, object>;
using MetricName = System.Collections.Generic.Dictionary<string, object>;

namespace DotNetAgent.Metrics
{
    /* SETTING CONFIGURATION
    */
    public sealed class MetricConstants
    {
        // consider these constants to be the default configuration for metrics.
        public const String APDEX = "apdex";
        /// <summary>
        /// RESPONSETIME and TIME share the value "time"; GlobalMetrics and MetricJSONConverter name
        /// response time data with RESPONSETIME.
        /// </summary>
        public const String RESPONSETIME = "time";
        public const String DB = "db";
        public const String HTTP = "http";
        public const String NON_HTTP = "non-http";
        public const String SPLITTER = "/";
        /// <summary>
        /// The all-operations and all-tables markers have the same value "all".
        /// </summary>
        public const String ALL_DB_OPERATIONS = "all";
        public const String ALL_DB_TABLES = "all";
        /// <summary>
        /// Empty namespace value; GlobalMetrics passes a literal empty string instead of these
        /// constants.
        /// </summary>
        public const String DB_METRIC_NAMESPACE = "";
        /// <summary>
        /// MetricJSONConverter switches on this value to pick the background parsing path.
        /// </summary>
        public const String BACKGROUND = "bckgrnd";
        /// <summary>
        /// ERROR and ERR_CT share the value "error".
        /// </summary>
        public const String ERROR = "error";
        public const String INSTANCE_ID = "instance.id";
        public const String I_METRIC_NAMESPACE = "";
        public const int MetricSize = 1000;
        public const String TIME = "time";

        public const String CNAMES = "cnames";
        public const String CWAGES = "cwages";
        public const String CCOUNT = "ccount";
        public const String COMPONENTS = "components";

        public const String LOGMETRIC = "logmetric";
        public const String FATAL = "fatal";
        public const String WARNING = "warning";
        public const String NAME = "name";
        public const String CT = "ct";
        public const String RT = "rt";

        public const string ISEXT = "isExt";
        public const string IP = "ip";
        public const string HOST = "host";
        public const string PORT = "port";
        public const string HTTP_RESPONSE_CODE = "httpcode";
        public const string DT_COUNT = "dt_count";
        public const string METHOD_COUNT = "method_count";
        public const string TRACE_ID = "trace_id";
        public const string SITE24x7_SYNTHETIC_KEY = "Site24x7SyntheticKey";
        public const string ERR_CT = "error";

        /// <summary>
        /// AVERAGE and SUM combine with APPPARAM_NAMESPACE to name the two app parameter composite
        /// metrics in GlobalMetrics.
        /// </summary>
        public const string AVERAGE = "average";
        public const string SUM = "sum";

        public const string APPPARAM_NAMESPACE = "appparam";
    }
}
