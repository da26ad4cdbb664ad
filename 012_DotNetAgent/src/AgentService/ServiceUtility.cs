/*
 * Builds paths under the agent base directory returned by AgentUtility.GetDotNetCoreAgentPath,
 * optionally inside a per-application subfolder.
 */
using System;

using System.IO;
using DotNetAgent.Util;

namespace DotNetAgent.AgentService
{
    /// <summary>
    /// Utility class to handle service functionalities like app path, config file path.
    /// </summary>
    public class ServiceUtility
    {

        private const string DOTNETCOREAGENT = "DotNetCoreAgent";

        public static string GetDotNetCoreAgentAppPath(string applicationName)
        {
            string appPath = AgentUtility.GetDotNetCoreAgentPath();
            if (!string.IsNullOrEmpty(applicationName))
                appPath = Path.Combine(appPath, applicationName);

            // Only this method creates the folder; with a null or empty name it ensures that the
            // base directory itself exists.
            if (!Directory.Exists(appPath))
                Directory.CreateDirectory(appPath);

            return appPath;
        }

        /// <summary>
        /// Unlike GetDotNetCoreAgentAppPath, this creates nothing, so the returned file path may
        /// point into a folder that does not exist yet.
        /// </summary>
        public static string GetNetCoreConfigFilePath(string configFile, String appName)
        {
            string agentAppPath = AgentUtility.GetDotNetCoreAgentPath();
            if (!string.IsNullOrEmpty(appName))
                agentAppPath = Path.Combine(agentAppPath, appName);
            return Path.Combine(agentAppPath, configFile);
        }

        public static string GetNetCoreUpdateInfoPath()
        {
            return Path.Combine(AgentUtility.GetDotNetCoreAgentPath(), "update.info");
        }


    }
}
