namespace DotNetAgent.BulkInstall.Models
{
    using DotNetAgent.Util;
    using WelreRel.DotNetAgent.BasicTypes.Logging;
    using System;
    using System.IO;

    /// <summary>
    /// Where the bulk installer logs: the agent's log folder, one file named after the program.
    /// </summary>
    public class AgentLoggerConfig : ILoggerConfig
    {
        public AgentLoggerConfig()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            this.LogDefaultPath = Path.Combine(appDataPath, "DotNetAgent", "AgentLogs");
            this.ApplicationName = GeneralUtility.GetAppDomainName();
        }

        public string LogDefaultPath { get; private set; }

        public string ApplicationName { get; private set; }
    }
}
