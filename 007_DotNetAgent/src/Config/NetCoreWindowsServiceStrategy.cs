using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Util;

namespace DotNetAgent.Config
{
    /// <summary>
    /// Strategy for naming applications based on Windows Service configuration for DOTNET_CORE applications.
    /// This strategy uses the service name API to determine the application name.
    /// </summary>
    public class NetCoreWindowsServiceStrategy : IApplicationNameStrategy
    {
        /// <summary>
        /// Priority level 4 - applicable for Windows Services.
        /// Checked second among .NET Core strategies (after IIS).
        /// </summary>
        public int Priority => 4;

        /// <summary>
        /// Only the platform is checked here; whether the process is really a service is decided in
        /// Resolve.
        /// </summary>
        public bool CanResolve(ApplicationContext context)
        {
            return context.Platform != PlatformID.Unix;
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // A null or empty name means the process id is not mapped to a service, and this
            // strategy yields.
            string serviceName = ServiceHelper.GetServiceName(context.CurrentProcess.Id);
            if (string.IsNullOrEmpty(serviceName))
                return null;

            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                { "ServiceName", serviceName }
            };

            // Matches a "windowsService" entry by ServiceName; no match or an empty MonitorName
            // returns null.
            string monitorName = context.XmlConfigService.QueryXmlConfig(
                AgentUtility.GetDotNetCoreWindowsServiceConfigPath(),
                "windowsService",
                properties,
                "MonitorName");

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
