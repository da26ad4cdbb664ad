/*
 * Handles a "-diag <folder>" command line by writing DotNetAgentDiagnostics.zip into that folder
 * through Utility.MakeDiagnosticZipFile, built from the agent's log and common application data
 * folders. The folder is created if it does not exist. Any exception is logged at Info level and
 * not rethrown.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.IO;
using System.IO.Compression;

namespace DotNetAgent.HealthMonitor.Util
{
    public class CommandLineUtil
    {
        public static void HandleCommand(string[] args)
        {
            // Any other argument count, or a first argument other than "-diag", does nothing.
            if (args.Length == 2)
            {
                string cmd = args[0];
                string zipPath = args[1];

                if (cmd == "-diag")
                {
                    // Only trailing double quotes are removed, so C:\out" becomes C:\out while a
                    // leading quote stays.
                    zipPath = zipPath.TrimEnd('\"');
                    MakeDiagnosticZip(zipPath);
                }
            }
        }

        private static void MakeDiagnosticZip(string zipPath)
        {
            // Add logs folder
            try
            {
                // Both DotNetAgent and DotNetCoreAgent folders under CommonApplicationData are
                // passed on; the logs come from DotNetAgent\AgentLogs.
                string commonAppDataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DotNetAgent");
                string commonAppDataPath2 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DotNetCoreAgent");
                
                string logsFolder = System.IO.Path.Combine(commonAppDataPath, "AgentLogs");
                if (!System.IO.Directory.Exists(zipPath))
                    System.IO.Directory.CreateDirectory(zipPath);
                string zipFilePath = System.IO.Path.Combine(zipPath + "\\", "DotNetAgentDiagnostics.zip");
                Utility.MakeDiagnosticZipFile(null, zipFilePath, false, false, logsFolder, commonAppDataPath, commonAppDataPath, commonAppDataPath2);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Info("Ex: " + ex.ToString());
            }
        }

    }
}
