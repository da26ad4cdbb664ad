/*
 * Shared string constants: tracker and component type labels, fallback host and address values,
 * short category codes, names of per-request counters and the header key under which request queue
 * time is recorded.
 */
namespace DotNetAgent.Trackers
{
    public class TrackerConstants
    {
        public const string MVC = "MVC";

        public const string ASPX = "ASPX";

        public const string MYSQL = "MYSQL";

        public const string MSSQL = "MSSQL";

		public const string ORACLE = "ORACLE";

		public const string WCF = "WCF";

		public const string ASMX = "ASMX";

        public const string REDIS = "REDIS";

        public const string WEBREQUEST = "WEBREQUEST";

        public const string DATAUPLOAD = "DATAUPLOAD";

        public const string CASSANDRA = "CASSANDRA";

        public const string POCO = "POCO";

        /// <summary>
        /// The social login labels carry an _AUTHENTICATION suffix, and MICROSOFT maps to a
        /// LIVE_AUTHENTICATION value rather than its own name.
        /// </summary>
        public const string GOOGLE = "GOOGLE_AUTHENTICATION";

        public const string FACEBOOK = "FACEBOOK_AUTHENTICATION";

        public const string TWITTER = "TWITTER_AUTHENTICATION";

        public const string MICROSOFT = "LIVE_AUTHENTICATION";

        public const string HANDLE_REQUEST = "HANDLE_REQUEST";

        public const string PROCESS_REQUEST = "PROCESS_REQUEST";

        public const string HANDLED_EXCEPTIONS = "HANDLED_EXCEPTIONS";

        public const string OLEDB = "OLEDB";

        /// <summary>
        /// Fallback values for a host name or address that is not known; LOCAL_IP is the IPv4
        /// loopback address.
        /// </summary>
        public const string UNKNOWN_HOST = "UnknownHost";

        public const string UNKNOWN_IP = "0.0.0.0";

        public const string LOCAL_IP = "127.0.0.1";

        public const string LOCALDB = "(localdb)";

        public const string DATABASE = "DB";
        
        public const string WEBSERVICE = "WS";

        public const string KEYVALUEPAIR = "KP";

        public const string AZURE_SQL = "AZURE_SQL";
        
        public const string AZURE_REDIS = "AZURE_REDIS";

        public const string WEB_API = "WEB_API";

        /// <summary>
        /// Names for per-request counters like those in TrackerCountInfo; exceptions are split into
        /// SQL and other, matching the two ErrorCountInfo record methods.
        /// </summary>
        public const string METHOD_COUNT = "MethodCount";

        public const string SQL_COUNT = "SqlCount";

        public const string WEBSERVICE_COUNT = "WebServiceCount";

        public const string HTTPREQUEST_COUNT = "HttpRequestCount";

        public const string CACHECALL_COUNT = "CacheCallCount";

        public const string CLOUDCALL_COUNT = "CloudCallCount";

        public const string SQLEXCEPTION_COUNT = "SqlExceptionCount";

        public const string OTHEREXCEPTION_COUNT = "OtherExceptionCount";

        /// <summary>
        /// Same text as the header key under which HttpRequestAdaptor writes the queue time, so the
        /// two must change together.
        /// </summary>
        public const string REQUEST_QUEUE_TIME = "Request Queue Time (ms)";
    }
}
