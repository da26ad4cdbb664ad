using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DotNetAgent.Util
{
    /// <summary>
    /// The per-application folders inside an agent folder (every sub-folder but AgentLogs and
    /// Monitors).
    /// </summary>
    public static class AgentInstanceUtility
    {
        public static List<string> GetFolders(string agentPath)
        {
            if (!Directory.Exists(agentPath))
            {
                return new List<string>();
            }
            return Directory.GetDirectories(agentPath)
                .Where(folder => !Path.GetFileName(folder).Equals("AgentLogs", StringComparison.OrdinalIgnoreCase)
                    && !Path.GetFileName(folder).Equals("Monitors", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// The given file of each application folder that has one.
        /// </summary>
        public static List<string> GetConfigFiles(string agentPath, string configFileName)
        {
            return GetFolders(agentPath).Select(folder => Path.Combine(folder, configFileName)).Where(File.Exists).ToList();
        }
    }
}
