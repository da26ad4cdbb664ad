/*
 * Holds the shared names and helpers used by the service. It resolves the two agent folders under
 * the common application data directory, creating them when absent. It also appends exception
 * details to a per-process log file. The constants are the configuration keys, file names and
 * service names that StartService reads and writes.
 */
using DotNetAgent.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using JSONAdaptor;

namespace DotNetAgent.WindowsServiceNew
{
    internal class Utility
    {

        private static string DOTNETAGENT = "DotNetAgent";
        private static string DOTNETCOREAGENT = "DotNetCoreAgent";

        public const string CALTERIO_CONF = "calterio.conf";
        public const string LICENSE_KEY = "license.key";
        public const string LOG_DIR = "calterio.log.dir";
        /// <summary>
        /// The salt and IV values are stored under these keys in the agent configuration. They are
        /// copied into the exporter JSON under EXPORTER_SALT_KEY and EXPORTER_IV.
        /// </summary>
        public const string SALT_KEY = "CALTERIO_AGENT_START_TIME";
        public const string IV = "CALTERIO_AGENT_ID";
        public const string EXPORTER_SALT_KEY = "agent.start.time";
        public const string EXPORTER_IV = "agent.id";
        public const string EVSAVO_APM_INSTALL_PATH = "EVSAVO_APM_INSTALL_PATH";
        public const string CONFIGURATION_JSON = "configuration.json";
        public const string DATA_EXPORTER_SERVICE_NAME = "S247DataExporter";
        public const string SERVICENAME_CALTERIO = "calteriodotnetagent";

        /// <summary>
        /// Creates the folder as a side effect, so callers can write into the returned path without
        /// checking it.
        /// </summary>
        public static string GetDotNetAgentPath()
        {

            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string foldername = DOTNETAGENT;
            path = Path.Combine(path, foldername);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public static string GetDotNetCoreAgentPath()
        {

            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string foldername = DOTNETCOREAGENT;
            path = Path.Combine(path, foldername);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Never throws, so it is safe to call from a catch block; any failure while logging is
        /// discarded.
        /// </summary>
        public static void LogException(Exception ex)
        {
            try
            {
                String dir = Utility.GetDotNetAgentPath();
                String logsDir = Path.Combine(Utility.GetDotNetAgentPath(), "AgentLogs");

                if (!Directory.Exists(logsDir))
                {
                    Directory.CreateDirectory(logsDir);
                }

                // The process id makes the log file name unique per process, so each service run
                // appends to its own file.
                int pid = Process.GetCurrentProcess().Id;

                using (StreamWriter sw = new StreamWriter(Path.Combine(logsDir, $"WindowsServiceLog_{pid}.log"), append: true))
                {
                    sw.WriteLine("-------------------------------------------------");
                    sw.WriteLine($"Time (UTC): {DateTime.UtcNow}");
                    sw.WriteLine("Exception Type: " + ex.GetType().FullName);
                    sw.WriteLine("Message: " + ex.Message);
                    sw.WriteLine("StackTrace:");
                    sw.WriteLine(ex.StackTrace);

                    // Writing the inner exception uses its ToString, which includes its type,
                    // message and stack trace.
                    if (ex.InnerException != null)
                    {
                        sw.WriteLine("Inner Exception:");
                        sw.WriteLine(ex.InnerException);
                    }

                    sw.WriteLine("-------------------------------------------------");
                    sw.WriteLine();
                }
            }
            catch
            {
                // Silently fail — logging should never throw
            }
        }
    }
}
