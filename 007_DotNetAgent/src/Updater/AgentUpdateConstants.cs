/*
 * String constants for the updater: a scheduler batch file name, the keys of its arguments
 * (autocopy, cleanup, uri, pcode and others), and the names of its status, debug, proxy, config
 * and log files.
 */
namespace DotNetAgent.Updater
{
    public class AgentUpdateConstants
    {
        public const string UPDATE_SCHEDULER = "autoUpdaterTask.bat";
        public const string DOTNETAGENT = "DotNetAgent";
        /// <summary>
        /// The argument keys are bare words with no prefix or separator, so any code that matches
        /// them has to compare these exact strings.
        /// </summary>
        public const string AUTOCOPY_ARGS = "autocopy";
        public const string CLEANUP_ARGS = "cleanup";
        public const string URI_ARGS = "uri";
        public const string FILENAME_ARGS = "filename";
        public const string INSTALLER_ARGS = "params";
        public const string URI_METHOD_ARGS = "method";
        public const string UPDATE_DATA_ARGS = "uridata";
        public const string SERVICE_NAME_ARGS = "servicename";
        public const string VERSION_ARGS = "version";
        public const string PCODE_ARGS = "pcode";
        public const string UPDATE_STATUS = "update.status";
        public const string DEBUG_INFO = "debug.enabled";
        public const string PROXY_CONFIG = "proxy.config";
        public const string INSTALLER_UPDATE = "installerupdate";
        public const string UPDATE_CONF = "update.conf";
        public const string TEMP_LOG = "temp.log";
        public const string UPDATER_LOG = "Updater.log";
    }
}
