/*
 * Shared constants for the monitor: sentinel readings, short JSON keys for IIS and error data,
 * service names, attribute values, configuration file names and filter setting keys with their
 * defaults.
 */
namespace PerfMonitor
{
        internal class Constants
        {
            /// <summary>
            /// Because the not-found value is 0.0, a real reading of zero cannot be told apart from
            /// it by value alone; a failed read is marked with -1.0.
            /// </summary>
            internal const double VALUE_NOT_FOUND        = 0.0;
            internal const double VALUE_READ_FAILED      = -1.0;

            /// <summary>
            /// Gets the IIS constant.
            /// </summary>
            public const string APPPOOLS                = "ApplicationPools";
            /// <summary>
            /// These short strings serve as keys, so renaming any of them changes the output that
            /// readers of that data expect.
            /// </summary>
            public const string APPLICATIONS            = "Applications";
            public const string AUTOSTART               = "Auto";
            public const string BINDINGS                = "B";
            public const string FAILEDRT                = "FRT";
            public const string IDLETIMEOUT             = "ITO";
            public const string IIS                     = "IIS";
            public const string IS32BIT                 = "x86";
            public const string MAXPROCESSES            = "MP";
            public const string PATH                    = "Path";
            public const string PIDS                    = "PIDs";
            public const string PROTOCOLS               = "TPs";
            public const string RUNTIME                 = "RT";
            public const string SITES                   = "Sites";
            public const string STATUS                  = "ST";

            public const string ERRORCODE               = "EC";
            public const string REASON                  = "Re";

            /// <summary>
            /// Gets the service constants.
            /// </summary>
            public const string W3SVC                   = "w3svc";
            public const string WAS                     = "was";
            /// <summary>
            /// Groups attribute values such as service kinds, the json strategy name and the
            /// localhost host name.
            /// </summary>
            public class AttributeConstants {
                public const string PERFMONSERVICE      = "PerfMon";
                public const string IISMONSERVICE       = "IIS";
                public const string JSONSTRATEGY        = "json";
                public const string LOCALHOST           = "localhost";
            }

            public const string GLOBAL                  = "Total";
            public const string LONG_TYPE               = "long";
            public const string FLOAT_TYPE              = "float";
            public const string DEFAULT_GROUP           = "default";

            /// <summary>
            /// Default upper limit on instances per category.
            /// </summary>
            internal const int MAX_INSTANCES_DV         = 500;
            internal const string MONITOR_CONFIG_DV     = "default.conf";
            internal const string IIS_MONITOR_CONFIG_DV = "iis.conf";
            /// <summary>
            /// ParseConfig uses this as its default file; since it is a bare name, it is resolved
            /// against the application base directory.
            /// </summary>
            internal const string METRICS_CONFIG_DV     = "MetricsConfig.xml";
            internal const string USE_APP_FILTER        = "use.app.filters";
            internal const string INCLUDE_APP_NAMES     = "include.app.names";
            internal const string USE_SMART_FILTER      = "use.smart.filter";
            /// <summary>
            /// This is a setting key, while MAX_INSTANCES_DV above is the matching default value.
            /// </summary>
            internal const string MAX_INSTANCES         = "max.instances";
            internal const string ERROR_INFO            = "Err";
            internal const string ERROR_CODES           = "ErrCode";
            internal const string ERROR_MESSAGE         = "Msg";

            internal const string INSTANCE_ID           = "id";
            /// <summary>
            /// The default instance id is an empty string.
            /// </summary>
            internal const string INSTANCE_ID_DV        = "";
            internal const string DELETED_INSTANCE      = "deleted";

            internal const string APPS_SITE             = "site";
            internal const string APPS_POOL             = "Pool";
        }

    }
