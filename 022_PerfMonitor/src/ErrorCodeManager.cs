/*
 * Turns raw states of the WAS and w3svc services, application pools, sites and applications into
 * codes from ErrorCodeConstants, and supplies a message for each code. The constructor fills a
 * code-to-status dictionary once. A lookup for a code missing from that dictionary gets a fresh
 * status with an empty message instead of failing. The composite methods test WAS first, then
 * w3svc, so a stopped parent service hides the state of the pool, site or application beneath it.
 * For those parent arguments, callers pass 0 for stopped and any other value for not stopped.
 */
using System.Collections.Generic;

namespace PerfMonitor
{
    internal class ErrorCodeManager
    {
        /// <summary>
        /// Filled only by PopulateErrorCodes during construction and only read afterwards.
        /// </summary>
        private Dictionary<int, IErrorCodeStatus> errorCodes = new Dictionary<int, IErrorCodeStatus>();

        public ErrorCodeManager()
        {
            PopulateErrorCodes();
        }

        /// <summary>
        /// Never returns null: an unregistered code such as SITE_STARTING (20008) yields a new
        /// ErrorCodeStatus with an empty message, which is not added to the dictionary.
        /// </summary>
        public IErrorCodeStatus GetErrorCodeStatus(int errCode)
        {
            IErrorCodeStatus errInstance;
            if (!errorCodes.TryGetValue(errCode, out errInstance))
            {
                errInstance = new ErrorCodeStatus(errCode, string.Empty);
            }

            return errInstance;
        }

        /// <summary>
        /// Running codes are registered with empty messages, so an empty reason means either
        /// healthy or unregistered; for example 20011 gives "Site is stopped" while 20009 gives an
        /// empty string.
        /// </summary>
        public string GetErrorCodeReason(int errCode)
        {
            return GetErrorCodeStatus(errCode).Message;
        }

        /// <summary>
        /// The category match is exact and case-sensitive; any other category, or a state the
        /// chosen mapper does not know, gives UNKNOWN_ERROR_CODE (20020). "w3svc" expects a service
        /// status from 1 to 7, while the other two expect a run state from 0 to 3.
        /// </summary>
        public int GetErrorCode(int state, string category)
        {
            var errCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            switch (category)
            {
                case "w3svc":
                    errCode = GetServiceErrorCode(state);
                    break;
                case "ApplicationPools":
                    errCode = GetAppPoolErrorCode(state);
                    break;
                case "Sites":
                    errCode = GetSiteErrorCode(state);
                    break;
            }
            return errCode;
        }

        /// <summary>
        /// Each argument is a flag where 0 means down, tested in the order WAS, w3svc, application
        /// pool, site, worker process; the first 0 decides the result, so the pool is checked
        /// before the site despite the parameter order. Every branch assigns a code, so the initial
        /// UNKNOWN_ERROR_CODE is never returned. Example: all flags 1 except appPoolStatus 0 gives
        /// APPPOOL_STOPPED (20007).
        /// </summary>
        public int GetApplicationErrorCode(int wasStatus, int w3svcStatus, int siteStatus, int appPoolStatus, int workerProcessStatus)
        {
            var errCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            if (wasStatus == 0)
            {
                errCode = ErrorCodeConstants.WAS_STOPPED;
            }
            else
            {
                if (w3svcStatus == 0)
                {
                    errCode = ErrorCodeConstants.W3SVC_STOPPED;
                }
                else
                {
                    if (appPoolStatus == 0)
                    {
                        errCode = ErrorCodeConstants.APPPOOL_STOPPED;
                    }
                    else
                    {
                        if (siteStatus == 0)
                        {
                            errCode = ErrorCodeConstants.SITE_STOPPED;
                        }
                        else
                        {
                            if (workerProcessStatus == 0)
                            {
                                errCode = ErrorCodeConstants.APPLICATION_IDLE;
                            }
                            else
                            {
                                errCode = ErrorCodeConstants.APPLICATION_RUNNING;
                            }
                        }
                    }
                }
            }
            return errCode;
        }

        /// <summary>
        /// Collapses the seven service states into four: continuing counts as starting, paused as
        /// stopped and pausing as stopping. For example status 4 gives W3SVC_RUNNING (20001), while
        /// 0, which GetServiceStatus returns on failure, gives 20020.
        /// </summary>
        private int GetServiceErrorCode(int serviceCode)
        {
            var errCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            switch (serviceCode)
            {
                case ErrorCodeConstants.SERVICE_STARTING:
                case ErrorCodeConstants.SERVICE_CONTINUING:
                    errCode = ErrorCodeConstants.W3SVC_STARTING;
                    break;
                case ErrorCodeConstants.SERVICE_STARTED:
                    errCode = ErrorCodeConstants.W3SVC_RUNNING;
                    break;
                case ErrorCodeConstants.SERVICE_STOPPED:
                case ErrorCodeConstants.SERVICE_PAUSED:
                    errCode = ErrorCodeConstants.W3SVC_STOPPED;
                    break;
                case ErrorCodeConstants.SERVICE_STOPPING:
                case ErrorCodeConstants.SERVICE_PAUSING:
                    errCode = ErrorCodeConstants.W3SVC_STOPPING;
                    break;
            }
            return errCode;
        }

        /// <summary>
        /// After the WAS and w3svc gates it goes through GetErrorCode, which reaches the private
        /// single-argument overload below. Example: appPoolStatus 1 with both flags 1 gives
        /// APPPOOL_RUNNING (20005).
        /// </summary>
        public int GetAppPoolErrorCode(int appPoolStatus, int w3svcStatus, int wasStatus)
        {
            if (wasStatus == 0)
            {
                return ErrorCodeConstants.WAS_STOPPED;
            }

            if (w3svcStatus == 0)
            {
                return ErrorCodeConstants.W3SVC_STOPPED;
            }

            return GetErrorCode(appPoolStatus, "ApplicationPools");
        }

        /// <summary>
        /// Maps run states 0 to 3 onto 20004 to 20007; any other value gives 20020.
        /// </summary>
        private int GetAppPoolErrorCode(int appPoolStatus)
        {
            var errCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            switch (appPoolStatus)
            {
                case ErrorCodeConstants.STARTING:
                    errCode = ErrorCodeConstants.APPPOOL_STARTING;
                    break;
                case ErrorCodeConstants.STARTED:
                    errCode = ErrorCodeConstants.APPPOOL_RUNNING;
                    break;
                case ErrorCodeConstants.STOPPING:
                    errCode = ErrorCodeConstants.APPPOOL_STOPPING;
                    break;
                case ErrorCodeConstants.STOPPED:
                    errCode = ErrorCodeConstants.APPPOOL_STOPPED;
                    break;
            }
            return errCode;
        }

        /// <summary>
        /// Same gating as GetAppPoolErrorCode, after which run states 0 to 3 map onto the site
        /// codes 20008 to 20011 through GetSiteErrorCode.
        /// </summary>
        public int GetHttpSiteErrorCode(int siteStatus, int w3svcStatus, int wasStatus)
        {
            if (wasStatus == 0)
            {
                return ErrorCodeConstants.WAS_STOPPED;
            }

            if (w3svcStatus == 0)
            {
                return ErrorCodeConstants.W3SVC_STOPPED;
            }

            return GetErrorCode(siteStatus, "Sites");
        }

        private int GetSiteErrorCode(int siteStatus)
        {
            var errCode = ErrorCodeConstants.UNKNOWN_ERROR_CODE;
            switch (siteStatus)
            {
                case ErrorCodeConstants.STARTING:
                    errCode = ErrorCodeConstants.SITE_STARTING;
                    break;
                case ErrorCodeConstants.STARTED:
                    errCode = ErrorCodeConstants.SITE_RUNNING;
                    break;
                case ErrorCodeConstants.STOPPING:
                    errCode = ErrorCodeConstants.SITE_STOPPING;
                    break;
                case ErrorCodeConstants.STOPPED:
                    errCode = ErrorCodeConstants.SITE_STOPPED;
                    break;
            }
            return errCode;
        }

        /// <summary>
        /// Registers messages only for running, idle, stopped and unknown codes; starting and
        /// stopping codes fall through to the empty-message fallback in GetErrorCodeStatus. The
        /// ContainsKey guards keep Dictionary.Add from throwing if two constants ever share a
        /// value, so the first registration wins.
        /// </summary>
        private void PopulateErrorCodes()
        {
            if (!errorCodes.ContainsKey(ErrorCodeConstants.W3SVC_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.W3SVC_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.W3SVC_RUNNING, string.Empty));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPPOOL_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.APPPOOL_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.APPPOOL_RUNNING, string.Empty));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.SITE_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.SITE_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.SITE_RUNNING, string.Empty));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPLICATION_RUNNING))
            {
                errorCodes.Add(ErrorCodeConstants.APPLICATION_RUNNING, new ErrorCodeStatus(ErrorCodeConstants.APPLICATION_RUNNING, string.Empty));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPLICATION_IDLE))
            {
                errorCodes.Add(ErrorCodeConstants.APPLICATION_IDLE, new ErrorCodeStatus(ErrorCodeConstants.APPLICATION_IDLE, "Application Idle"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.W3SVC_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.W3SVC_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.W3SVC_STOPPED, "World Wide Web publishing service is stopped"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPPOOL_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.APPPOOL_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.APPPOOL_STOPPED, "Application pool is stopped"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.SITE_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.SITE_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.SITE_STOPPED, "Site is stopped"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.APPLICATION_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.APPLICATION_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.APPLICATION_STOPPED, "Worker process not running"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.UNKNOWN_ERROR_CODE))
            {
                errorCodes.Add(ErrorCodeConstants.UNKNOWN_ERROR_CODE, new ErrorCodeStatus(ErrorCodeConstants.UNKNOWN_ERROR_CODE, "Unknown error occured"));
            }

            if (!errorCodes.ContainsKey(ErrorCodeConstants.WAS_STOPPED))
            {
                errorCodes.Add(ErrorCodeConstants.WAS_STOPPED, new ErrorCodeStatus(ErrorCodeConstants.WAS_STOPPED, "Windows Process Activation service is stopped"));
            }
        }
    }
}
