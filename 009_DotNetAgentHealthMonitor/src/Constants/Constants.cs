/*
 * Declares the second part of the Constants class, grouped into agent, file and common regions. It
 * holds dotted lowercase strings, file names, architecture strings, brace-wrapped GUID strings,
 * service names and monitor names. Every member here is a public const, so its value is copied
 * into each caller at compile time. Callers in other assemblies keep the old value until they are
 * rebuilt. The using directive lets members be typed as String, which is the same type as string.
 */
using System;

namespace DotNetAgent.HealthMonitor.Constants
{
    public partial class Constants
    {
        #region Agent Constants
        /// <summary>
        /// APPLICATION_NAME_DV is the only entry in this region with spaces and mixed case; the
        /// rest are dotted lowercase strings.
        /// </summary>
        public const String APPLICATION_NAME_DV = "My Application";
        public const String APPLICATION_NAME = "application.name";
        public const String LICENSE_KEY = "license.key";
        public const String APM_HOST = "apm.host";
        public const String APM_PORT = "apm.port";
        public const String USE_HTTPS = "apm.protocol.https";
        public const String USE_APP_FILTERS = "use.app.filters";
        public const String INCLUDE_APP_NAMES = "include.app.names";
        public const String INCLUDE_SERVICE_NAMES="include.service.names";
        public const String LOG_DIR = "calterio.log.dir";
        public const String LOG_LEVEL = "calterio.log.level";
        public const String BEHIND_PROXY = "behind.proxy";
        public const String PROXY_SERVER_HOST = "proxy.server.host";
        public const String PROXY_SERVER_PORT = "proxy.server.port";
        public const String PROXY_AUTH_USERNAME = "proxy.auth.username";
        public const String PROXY_AUTH_PASSWORD = "proxy.auth.password";
        #endregion

        #region File Constants

        /// <summary>
        /// The backup name differs from the info file name only by its suffix before the extension.
        /// </summary>
        public const string CALTERIO_INFO_FILE = "calterio.net.info";
        public const string CALTERIO_INFO_FILE_BKP = "calterio_bkp.net.info";
        public const string CALTERIO_CONF_FILE = "calterio.conf";
        public const string SERVICE_CONF_FILE = "service.conf";

        #endregion

        #region Common Constants

        /// <summary>
        /// Both are lowercase, and string equality in C# is ordinal and case-sensitive by default,
        /// so "X64" would not match.
        /// </summary>
        public const String X64 = "x64";
        public const String X86 = "x86";
        public const String PRODUCTCODEX64 = "{2D70B8C3-3D59-4FD7-802A-98F075643693}";
        public const String PRODUCTCODEX86 = "{DD8AD364-0E1E-4D40-97C3-1B83C9315A3D}";
        public const String SERVERAGENT_PRODUCTCODE = "{0C16B7BE-0473-4345-B182-E61A209699D4}";
        public const String PROFILERGUID = "{989D151B-3F31-482E-926F-2E95D274BD36}";
        /// <summary>
        /// This is the text "1", not a number, so it equals only that exact string.
        /// </summary>
        public const string PROFILER_ENABLE = "1";
        public const string SERVICENAME = "welrereldotnetagent";
        public const string W3SVCSERVICENAME = "W3SVC";
        public const string EVENTLOGS_CMDLINE = "eventlogs";
        public const string SERVERLOGS_CMDLINE = "serverlogs";
        public const string MONITORS_PATH = "Monitors";
        public const string CALTERIO_MONITOR = "calterio.monitor";
        public const string MONITOR_ENABLED = "monitor.enabled";
        public const string APPFILTER_CONF_FILE = "appfilter.conf";
        public const string WINDOWS_APPFILTER_CONF_FILE = "windows_appfilter.conf";

        public const string ENCRYPTIONKEY = "CHANGEME";

        /// <summary>
        /// These two values are identical to their own member names, unlike most constants here.
        /// </summary>
        public const string COR_ENABLE_PROFILING = "COR_ENABLE_PROFILING";
        public const string COR_PROFILER = "COR_PROFILER";

    #endregion
 }
}
