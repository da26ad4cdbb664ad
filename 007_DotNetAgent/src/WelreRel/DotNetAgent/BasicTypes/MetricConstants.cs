/*
 * Shared constants for metric names and paths; ALL_DB_OPERATIONS and ALL_DB_TABLES hold the same
 * value, all, and SPLITTER is a slash.
 */
namespace WelreRel.DotNetAgent.BasicTypes
{
    public class MetricConstants
    {
        public const string APDEX = "apdex";
        public const string TIME = "time";
        public const string DB = "db";
        public const string HTTP = "http";
        public const string SPLITTER = "/";
        public const string ALL_DB_OPERATIONS = "all";
        public const string ALL_DB_TABLES = "all";
        public const string DB_METRIC_NAMESPACE = "";
        public const string I_METRIC_NAMESPACE = "";
        public const int MetricSize = 1000;
    }
}
