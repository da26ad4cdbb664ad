using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Util;

namespace DotNetAgent.Config
{
    /// <summary>
    /// Strategy for naming applications based on simple process configuration for DOTNET_CORE applications.
    /// This is the fallback strategy that matches processes by executable name.
    /// </summary>
    public class NetCoreStandaloneStrategy : IApplicationNameStrategy
    {
        /// <summary>
        /// Priority level 5 - fallback strategy for any .NET Core application.
        /// The lowest of the .NET Core strategies.
        /// </summary>
        public int Priority => 5;

        /// <summary>
        /// Always applicable, so it serves as the last resort when the higher-priority strategies
        /// return null.
        /// </summary>
        public bool CanResolve(ApplicationContext context)
        {
            return true;
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // The configured names are matched in lower case with ".exe" appended, so a process
            // named "MyApp" is looked up as "myapp.exe" even on Unix.
            string processName = context.CurrentProcess.ProcessName.ToLower() + ".exe";

            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                { "Name", processName }
            };

            string monitorName = context.XmlConfigService.QueryXmlConfig(
                AgentUtility.GetDotNetCoreAppConfigPath(),
                "process",
                properties,
                "MonitorName");

            // An empty or missing MonitorName leaves the application unnamed by this strategy.
            if (string.IsNullOrEmpty(monitorName))
                return null;

            return new ApplicationIdentity
            {
                ApplicationName = monitorName,
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET_CORE
            };
        }
    }
}
