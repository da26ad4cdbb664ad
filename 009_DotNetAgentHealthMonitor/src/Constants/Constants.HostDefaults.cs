/*
 * Supplies string constants to the shared partial Constants class: collector host names, host-type
 * strings, an executable file name and a few uppercase names. Both parts compile into one class,
 * so a name added here must not repeat a member of the other part.
 */
namespace DotNetAgent.HealthMonitor.Constants
{
    public partial class Constants
    {
        public const string PROCESS_FINDER_EXE = "DotNetAgent.ProcessFinder.exe";
        public const string EVSAVO_HOST_DV = "collector.apm.example";
        public const string EVSAVO_EU_HOST_DV = "collector.apm-eu.example";
        public const string EVSAVO_CN_HOST_DV = "collector.apm-cn.example";
        public const string EVSAVO_IN_HOST_DV = "collector.apm-in.example";
        public const string EVSAVO_AU_HOST_DV = "collector.apm-au.example";
        public const string EVSAVO_JP_HOST_DV = "collector.apm-jp.example";
        public const string EVSAVO_LOCALGRID_HOST_DV = "collector.apm-local.example";
        public const string AGENT_HOST_TYPE_DV = "WINDOWS";
        public const string AGENT_HOST_TYPE = "host.type";
        public const string AGENT_HOST_NAME = "host.name";
        public const string AGENT_HOST_TYPE_AZURE = "AZURE_VM";
        public const string AGENT_HOST_TYPE_AWS = "AWS";
        public const string AGENT_HOST_TYPE_DIGITALOCEAN = "DIGITALOCEAN";
        public const string AGENT_HOST_TYPE_GCE = "GOOGLECLOUD";
        public const string AGENT_HOST_NAME_DV = "";
        public const string S247_LICENSE_KEY = "S247_LICENSE_KEY";
        /// <summary>
        /// Unlike the const members above, these two are mutable static fields. Readers get the
        /// value at run time instead of a copy inlined at compile time, and any code in the
        /// assembly can reassign them.
        /// </summary>
        internal static string APM_SERVICE_ENABLED = "APM_SERVICE_ENABLED";
        internal static string APM_APP_NAME = "APM_APP_NAME";
   }
}
