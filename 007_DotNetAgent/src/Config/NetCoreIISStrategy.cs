using System;
using System.Collections.Generic;
using DotNetAgent;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.Util;

namespace DotNetAgent.Config
{
    /// <summary>
    /// Strategy for naming applications based on IIS configuration for DOTNET_CORE applications.
    /// This strategy reads IIS application configuration to determine the application name.
    /// </summary>
    public class NetCoreIISStrategy : IApplicationNameStrategy
    {
        /// <summary>
        /// Priority level 3 - only applicable when an application pool id is known.
        /// Checked first among .NET Core strategies.
        /// </summary>
        public int Priority => 3;

        /// <summary>
        /// Requires a non-empty app pool id and a non-Unix platform; otherwise a lower-priority
        /// strategy gets the chance.
        /// </summary>
        public bool CanResolve(ApplicationContext context)
        {
            // Check if AppPoolId is set and we're not on Unix platform
            return !string.IsNullOrEmpty(context.AppPoolId) && context.Platform != PlatformID.Unix;
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            Dictionary<string, string> props = new Dictionary<string, string>
            {
                { "AppPoolName", context.AppPoolId }
            };

            // Looks up the "application" entry whose AppPoolName matches the pool id, reading the
            // monitor name, rule name and PUID together.
            Dictionary<string, string> multipleResult = context.XmlConfigService.QueryXmlConfigMultiple(
                AgentUtility.GetDotNetCoreAgentIISAppFilterPath(),
                "application",
                props,
                new string[] { "MonitorName", "RuleName", "PUID" });

            // A missing MonitorName means no entry matched, so null lets the next strategy try.
            if (!multipleResult.ContainsKey("MonitorName"))
                return null;

            // If either variable is unset, string concatenation treats the null as empty; with
            // site "Default" and path "/api" the result is "Default/api".
            string iisMonitorSiteName = Environment.GetEnvironmentVariable("ASPNETCORE_IIS_SITE_NAME");
            string iisVirtualAppPath = Environment.GetEnvironmentVariable("ASPNETCORE_IIS_APPLICATION_VIRTUAL_PATH");

            string processRuleName;
            // RuleName and PUID are optional; TryGetValue leaves them null when absent.
            multipleResult.TryGetValue("RuleName", out processRuleName);

            string processUID;
            multipleResult.TryGetValue("PUID", out processUID);

            return new ApplicationIdentity
            {
                ApplicationName = multipleResult["MonitorName"],
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET_CORE,
                IISApplicationPath = iisMonitorSiteName + iisVirtualAppPath,
                IISApplicationPool = context.AppPoolId,
                ProcessRuleName = processRuleName,
                ProcessUID = processUID
            };
        }
    }
}
