/*
 * Deletes old agent log files at most once per local calendar day, in both the .NET Framework
 * agent folder and the .NET Core agent folder. CleanOldLogs is the per-interval callback: it reads
 * the retention days, returns if it already ran today, and otherwise resolves each log folder and
 * removes files older than the retention period. All failures are logged, not thrown.
 */
using System;
using DotNetAgent.HelperService.Util;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using System.IO;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.HelperService.Managers
{
    public class AgentLogManager
    {
        IConfigurationManager configManager = null;
        /// <summary>
        /// Date of the last run; MinValue ensures the first call goes ahead.
        /// </summary>
        DateTime _lastRunDate = DateTime.MinValue;
        public AgentLogManager(IConfigurationManager configManager)
        {
            this.configManager = configManager;
        }
        /// <summary>
        /// Called once per interval of the helper loop (60 seconds by default), but the date check
        /// lets at most one cleanup through per local calendar day.
        /// </summary>
        public void CleanOldLogs(object state)
        {
            int daysToKeep = configManager.GetCurrentConfig<IAgentConfig>().LogCleanUpRetentionInDays;

            if (_lastRunDate.Date == DateTime.Now.Date)
            {
                AgentLogger.Instance.Log.DebugFormat("Last Ran date is : {0}", _lastRunDate.Date);
                return;
            }
            CleanUpLogPath(daysToKeep);
            // The date is recorded even when retention is zero or less or the cleanup logged an
            // error, so neither case runs again until the next day.
            _lastRunDate = DateTime.Now.Date;
        }

        private void CleanUpLogPath(int daysToKeep)
        {
            try
            {
                // A retention of zero or less turns cleanup off.
                if (daysToKeep > 0)
                {
                    string agentPath = AgentUtility.GetDotNetAgentPath();
                    string logFolder = GetAgentLogPath(agentPath);
                    CleanUpLogs(logFolder, daysToKeep);

                    // The Core agent folder uses the same retention; failures inside CleanUpLogs
                    // are caught there, so a failure in one folder does not stop the other.
                    var agentPathCore = AgentUtility.GetDotNetCoreAgentPath();
                    var logFolderCore = GetAgentLogPath(agentPathCore);
                    CleanUpLogs(logFolderCore, daysToKeep);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while cleaning logs : {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Defaults to AgentLogs under the agent home. A non-empty calterio.log.dir in
        /// calterio.conf overrides it. If the file cannot be read, the default is kept.
        /// </summary>
        private string GetAgentLogPath(string agentHomePath)
        {
            string logPath = Path.Combine(agentHomePath, "AgentLogs");
            try
            {
                string confFilePath = Path.Combine(agentHomePath, "calterio.conf");
                PropertyFileReader reader = PropertyFileReader.ReadFromFile(confFilePath);
                string dirPath = reader.GetStringProperty("calterio.log.dir", string.Empty);
                if (!string.IsNullOrEmpty(dirPath))
                    logPath = dirPath;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in GetAgentLogPath : {0}", ex.ToString());
            }
            return logPath;
        }

        private void CleanUpLogs(string logFolderPath, int daysToKeep)
        {
            try
            {
                if (!Directory.Exists(logFolderPath))
                    return;

                // The search covers all subfolders, so files nested under the log path are removed
                // too; the folders themselves are kept.
                var files = System.IO.Directory.GetFiles(logFolderPath, "*.*", System.IO.SearchOption.AllDirectories);
                DateTime CurrentDate = System.DateTime.Now;
                foreach (var item in files)
                {
                    DateTime lastModified = System.IO.File.GetLastWriteTime(item);
                    // The file must be strictly older than the retention: with 7 days, a file last
                    // written 7 days and 1 hour ago is deleted and one written exactly 7 days ago
                    // is kept. Both times are local.
                    if ((CurrentDate - lastModified) > TimeSpan.FromDays(daysToKeep))
                    {
                        try
                        {
                            File.Delete(item);
                        }
                        catch
                        {
                            //Ignored - deleting could be failed if another process already use the file.
                        }
                    }
                }
                AgentLogger.Instance.Log.DebugFormat("Cleaned log files in the path: {0}", logFolderPath);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while cleaning logs : {0}", ex.ToString());
            }
        }
    }
}
