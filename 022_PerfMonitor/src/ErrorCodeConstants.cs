/*
 * Defines the integer codes used for status reporting: raw run states 0 to 3, service states, IIS
 * status codes built by adding a run state to a category base, and negative failure codes. For
 * example SITE_RUNNING is SITES + STARTED = 20008 + 1 = 20009, and WAS_STOPPED is 21000 + 3 =
 * 21003.
 */
namespace PerfMonitor
{
    class ErrorCodeConstants
    {
        // Run states
        public const int STARTING = 0;
        public const int STARTED = 1;
        public const int STOPPING = 2;
        public const int STOPPED = 3;
        public const int UNKNOWN = 4;

        // Service states
        public const int SERVICE_STOPPED = 1;
        public const int SERVICE_STARTING = 2;
        public const int SERVICE_STOPPING = 3;
        public const int SERVICE_STARTED = 4;
        public const int SERVICE_CONTINUING = 5;
        public const int SERVICE_PAUSING = 6;
        public const int SERVICE_PAUSED = 7;

        // IIS
        public const int W3SVC = 20000;
        public const int APPPOOLS = 20004;
        public const int SITES = 20008;
        public const int APPLICATIONS = 20012;

        public const int W3SVC_STARTING = W3SVC + STARTING;
        public const int W3SVC_RUNNING = W3SVC + STARTED;
        public const int W3SVC_STOPPING = W3SVC + STOPPING;
        public const int W3SVC_STOPPED = W3SVC + STOPPED;

        /// <summary>
        /// Application codes reuse the run-state offsets 0, 1 and 3, giving 20012, 20013 and 20015.
        /// </summary>
        public const int APPLICATION_RUNNING = APPLICATIONS;
        public const int APPLICATION_IDLE = APPLICATIONS + 1;
        public const int APPLICATION_STOPPED = APPLICATIONS + 3;

        public const int SITE_STARTING = SITES + STARTING;
        public const int SITE_RUNNING = SITES + STARTED;
        public const int SITE_STOPPING = SITES + STOPPING;
        public const int SITE_STOPPED = SITES + STOPPED;

        public const int APPPOOL_STARTING = APPPOOLS + STARTING;
        public const int APPPOOL_RUNNING = APPPOOLS + STARTED;
        public const int APPPOOL_STOPPING = APPPOOLS + STOPPING;
        public const int APPPOOL_STOPPED = APPPOOLS + STOPPED;

        public const int UNKNOWN_ERROR_CODE = 20020;

        /// <summary>
        /// Failure codes are negative, so they cannot be mistaken for any of the positive status
        /// codes above.
        /// </summary>
        public const int METRIC_READ_FAILED = -1 * 1;
        public const int METRIC_ACCESS_DENIED = -1 * 5;
        public const int METRIC_COUNTER_NOT_FOUND = -1 * 101;
        public const int METRIC_CATEGORY_NOT_FOUND = -1 * 201;
        public const int METRIC_INSTANCE_NOT_FOUND = -1 * 301;
        public const int IIS_NOT_FOUND = -1 * 401;
        public const int IIS_READ_FAILED = -1 * 402;

        public const int WAS = 21000;
        // WAS
        public const int WAS_STOPPED = WAS + STOPPED;
    }
}
