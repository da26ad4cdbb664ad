/*
 * Holds shared string, bool and GUID values for the health monitor: key names, file and service
 * names, default host values, and CLR profiler environment variable names. Public const values are
 * copied into every assembly that uses them when it compiles, so changing one means rebuilding
 * those assemblies.
 */
namespace DotNetAgent.HealthMonitor
{
    public  class  Constants
    {

        /// <summary>
        /// APPLICATION_NAME_DV holds a readable default, while APPLICATION_NAME holds a dotted key
        /// name; several later constants follow the same _DV pairing.
        /// </summary>
        public const string APPLICATION_NAME_DV = "My Application";
        public const string APPLICATION_NAME = "application.name";

        /// <summary>
        /// These dotted lowercase names have the same form as LOG_DIR, which App.OnStartup passes
        /// to PropertyFileReader.GetStringProperty.
        /// </summary>
        public const string LICENSE_KEY = "license.key";
        public const string APM_HOST = "apm.host";
        public const string APM_PORT = "apm.port";
        public const string USE_HTTPS = "apm.protocol.https";
        public const string USE_APP_FILTERS = "use.app.filters";
        public const string ENABLE_WINDOWS_SERVICES = "enable.windows.services";
        public const string INCLUDE_APP_NAMES = "include.app.names";
        public const string INCLUDE_SERVICE_NAMES = "include.service.names";
        /// <summary>
        /// App.OnStartup reads this key from calterio.conf. An empty or missing value keeps the
        /// AgentLogs folder under the CommonApplicationData DotNetAgent folder.
        /// </summary>
        public const string LOG_DIR = "calterio.log.dir";
        public const string LOG_LEVEL = "calterio.log.level";
        /// <summary>
        /// Uses underscores rather than dots, unlike the keys around it.
        /// </summary>
        public const string WELREREL_COMMUNICATION_MODE = "welrerel_communication_mode";

        public const string BEHIND_PROXY = "behind.proxy";
        public const string PROXY_SERVER_HOST = "proxy.server.host";
        public const string PROXY_SERVER_PORT = "proxy.server.port";
        public const string PROXY_AUTH_USERNAME = "proxy.auth.username";
        public const string PROXY_AUTH_PASSWORD = "proxy.auth.password";

        /// <summary>
        /// These are file names only; App.OnStartup joins CALTERIO_CONF_FILE with the DotNetAgent
        /// folder under CommonApplicationData to get the full path.
        /// </summary>
        public const string CALTERIO_INFO_FILE = "calterio.net.info";
        public const string CALTERIO_INFO_FILE_BKP = "calterio_bkp.net.info";
        public const string CALTERIO_CONF_FILE = "calterio.conf";
        public const string SERVICE_CONF_FILE = "service.conf";
        

        public const string X64 = "x64";
        public const string X86 = "x86";
        /// <summary>
        /// Stored as braced GUID text rather than Guid values, so any comparison against them is a
        /// string comparison in which braces and letter case count.
        /// </summary>
        public const string PRODUCTCODEX64 = "{2D70B8C3-3D59-4FD7-802A-98F075643693}";
        public const string PRODUCTCODEX86 = "{DD8AD364-0E1E-4D40-97C3-1B83C9315A3D}";
        public const string SERVERAGENT_PRODUCTCODE = "{0C16B7BE-0473-4345-B182-E61A209699D4}";
        public const string PROFILERGUID = "{989D151B-3F31-482E-926F-2E95D274BD36}";
        public const string CORECLR_PROFILERGUID = "{9D363A5F-ED5F-4AAC-B456-75AFFA6AA0C8}";
        /// <summary>
        /// 1 is the value the runtime's enable-profiling environment variables take to turn
        /// profiling on.
        /// </summary>
        public const string PROFILER_ENABLE = "1";
        public const string SERVICENAME = "welrereldotnetagent";
        public const string EXPORTERSERVICENAME = "AppManagerDataExporter";
        public const string W3SVCSERVICENAME = "W3SVC";
        public const string EVENTLOGS_CMDLINE = "eventlogs";
        public const string SERVERLOGS_CMDLINE = "serverlogs";
        public const string MONITORS_PATH = "Monitors";
        public const string CALTERIO_MONITOR = "calterio.monitor";
        public const string MONITOR_ENABLED = "monitor.enabled";
        public const string APPFILTER_CONF_FILE = "appfilter.conf";
        public const string WINDOWS_APPFILTER_CONF_FILE = "windows_appfilter.conf";
        public const string ENCRYPTIONKEY = "CHANGEME";
        public const string PROCESS_FINDER_EXE = "DotNetAgent.ProcessFinder.exe";
		
		
		/// <summary>
		/// Default host names, one per constant, differing only in the label after apm-.
		/// </summary>
		public const string EVSAVO_HOST_DV = "apm-us.example";
        public const string EVSAVO_EU_HOST_DV = "apm-eu.example";
        public const string EVSAVO_CN_HOST_DV = "apm-cn.example";
        public const string EVSAVO_IN_HOST_DV = "apm-in.example";
        public const string EVSAVO_AU_HOST_DV = "apm-au.example";
        public const string EVSAVO_JP_HOST_DV = "apm-jp.example";
        public const string EVSAVO_LOCALGRID_HOST_DV = "apm-local.example";
        public const string EVSAVO_CA_HOST_DV = "apm-ca.example";
        public const string EVSAVO_UK_HOST_DV = "apm-uk.example";
        public const string EVSAVO_SA_HOST_DV = "apm-sa.example";
        public const string EVSAVO_SG_HOST_DV = "apm-sg.example";
        public const string EVSAVO_TORRELIA_HOST_DV = "apm-partner1.example";
        public const string EVSAVO_ZENTAFEN_HOST_DV = "apm-partner2.example";

        /// <summary>
        /// The default paired by name with AGENT_HOST_TYPE.
        /// </summary>
        public const string AGENT_HOST_TYPE_DV= "WINDOWS";
        public const string AGENT_HOST_TYPE = "host.type";
        public const string AGENT_HOST_NAME = "host.name";

        public const string IGNORE_CLOUD_DETECTION = "ignore.cloud.detection";
        /// <summary>
        /// A bool const, unlike the string defaults around it, so it can be used directly where a
        /// bool is expected.
        /// </summary>
        public const bool IGNORE_CLOUD_DETECTION_DV = false;

        /// <summary>
        /// Upper-case host-type values, of the same form as AGENT_HOST_TYPE_DV above.
        /// </summary>
        public const string AGENT_HOST_TYPE_AZURE = "AZURE_VM";
        public const string AGENT_HOST_TYPE_AWS = "AWS";
        public const string AGENT_HOST_TYPE_DIGITALOCEAN = "DIGITALOCEAN";
        public const string AGENT_HOST_TYPE_GCE = "GOOGLECLOUD";
        public const string AGENT_HOST_NAME_DV = "";

        public const string S247_LICENSE_KEY = "S247_LICENSE_KEY";


        /// <summary>
        /// These are static fields rather than const: they are read at run time, are not copied
        /// into other assemblies, and can be reassigned inside this assembly.
        /// </summary>
        internal static string APM_SERVICE_ENABLED = "APM_SERVICE_ENABLED";
        internal static string APM_APP_NAME = "APM_APP_NAME";

        /// <summary>
        /// These hold the same GUID text as PROFILERGUID and CORECLR_PROFILERGUID respectively.
        /// </summary>
        public const string PROFILER_CLSID = "{989D151B-3F31-482E-926F-2E95D274BD36}";
        public const string CORECLR_PROFILER_CLSID = "{9D363A5F-ED5F-4AAC-B456-75AFFA6AA0C8}";

        /// <summary>
        /// Names of the environment variables the CLR reads to attach a profiler: COR_ ones for
        /// .NET Framework and CORECLR_ ones for .NET Core, each with separate 32-bit and 64-bit
        /// path variables.
        /// </summary>
        public const string COR_PROFILER = "COR_PROFILER";
        public const string COR_PROFILER_PATH_64 = "COR_PROFILER_PATH_64";
        public const string COR_PROFILER_PATH_32 = "COR_PROFILER_PATH_32";
        public const string COR_ENABLE_PROFILING = "COR_ENABLE_PROFILING";
        public const string CORECLR_ENABLE_PROFILING = "CORECLR_ENABLE_PROFILING";
        public const string CORECLR_PROFILER = "CORECLR_PROFILER";
        public const string CORECLR_PROFILER_PATH_64 = "CORECLR_PROFILER_PATH_64";
        public const string CORECLR_PROFILER_PATH_32 = "CORECLR_PROFILER_PATH_32";
        /// <summary>
        /// The variable .NET Core reads to load startup hook assemblies before Main.
        /// </summary>
        public const string DOTNET_STARTUP_HOOKS = "DOTNET_STARTUP_HOOKS";
        public const string PROFILER_DLL = "ClrProfilerAgent.dll";
        /// <summary>
        /// Framework labels; NETSTANDARD2_0 uses the target framework moniker spelling.
        /// </summary>
        public const string NETFRAMEWORK = "netframework";
        public const string NETCORE = "netcore";
        public const string NETSTANDARD2_0 = "netstandard2.0";
        public const string DOTNETAGENT_LOADER_DLL = "DotNetAgent.Loader.dll";

    }
}
