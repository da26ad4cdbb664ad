/*
 * Decides the name and type under which the agent reports the current process. The resolver
 * captures one context at construction (configuration, XML rule service, current process, platform
 * and application path) and tries the strategies in ascending Priority. The first strategy whose
 * CanResolve is true and whose Resolve returns a valid identity wins. A strategy that throws is
 * logged and skipped, and if none succeeds an unnamed DOTNET identity is returned. The sources, in
 * order, are environment variables, AppSettings, IIS hosting data, monitored service and desktop
 * maps, a workload variable, a properties file and the AppDomain name.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Hosting;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

namespace DotNetAgent.Config
{
    /// <summary>
    /// Stateless service for resolving application identity using a Chain of Responsibility pattern
    /// </summary>
    public class ApplicationNameResolver
    {
        private readonly List<IApplicationNameStrategy> _strategies;
        /// <summary>
        /// Built once and shared by every strategy, so the process, platform and path are those
        /// seen at construction.
        /// </summary>
        private readonly ApplicationContext _context;

        public ApplicationNameResolver(
            IConfigurationManager configManager,
            IXmlConfigurationService xmlConfigService)
        {
            _context = new ApplicationContext
            {
                ConfigManager = configManager,
                XmlConfigService = xmlConfigService,
                CurrentProcess = Process.GetCurrentProcess(),
                Platform = Environment.OSVersion.Platform,
                ApplicationPath = AgentUtility.GetApplicationPath()
            };

            _strategies = InitializeStrategies();
        }

        private List<IApplicationNameStrategy> InitializeStrategies()
        {
            // Priorities 1 to 7 and 100 are distinct, so sorting gives one fixed order even though
            // List.Sort is not stable; a new strategy with a duplicate priority could land on
            // either side of its twin.
            var strategies = new List<IApplicationNameStrategy>
            {
                new EnvironmentVariableStrategy(),
                new AppSettingsStrategy(),
                new IISWebApplicationStrategy(),
                new WindowsServiceStrategy(),
                new StandaloneDesktopStrategy(),
                new WorkloadNameStrategy(),                
                new ConfigFileStrategy(),
                new AppDomainFallbackStrategy()
            };

            // Ensure strategies are sorted by priority (should already be in order, but just to be safe)
            strategies.Sort((a, b) => a.Priority.CompareTo(b.Priority));

            return strategies;
        }

        /// <summary>
        /// Never returns null. Strategies read the current config on each call, so calling this
        /// again reflects config changes.
        /// </summary>
        public ApplicationIdentity ResolveApplicationIdentity()
        {
            foreach (var strategy in _strategies)
            {
                try
                {
                    if (strategy.CanResolve(_context))
                    {
                        var identity = strategy.Resolve(_context);
                        // Null results and identities that report themselves invalid fall through
                        // to the next strategy.
                        if (identity?.IsValid == true)
                        {
                            AgentLogger.Instance.Log.DebugFormat(
                                "Resolved application using {0}: {1}", 
                                strategy.GetType().Name, 
                                identity.ApplicationName);
                            return identity;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged and nothing is rethrown, so one failing source
                    // cannot stop the chain.
                    AgentLogger.Instance.Log.WarnFormat(
                        "Strategy {0} failed: {1}", 
                        strategy.GetType().Name, 
                        ex.Message);
                }
            }

            AgentLogger.Instance.Log.Warn("Failed to resolve application identity using all strategies");
            // The fallback sets only the type, leaving the name and path unset.
            return new ApplicationIdentity { ApplicationType = ApplicationType.DOTNET };
        }
    }

    /// <summary>
    /// Priority 1: Environment variables
    /// </summary>
    public class EnvironmentVariableStrategy : IApplicationNameStrategy
    {
        public int Priority => 1;

        /// <summary>
        /// Environment names are used only when the app filter is off; with it on, this step is
        /// skipped.
        /// </summary>
        public bool CanResolve(ApplicationContext context)
        {
            return !context.ConfigManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter;
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // The second variable is read when the first one is unset or empty; if both are
            // empty, null is returned below.
            string appName = AgentUtility.ReadFromEnvironmentVariable(
                "CALTERIO_APP_NAME", "");
            if (string.IsNullOrEmpty(appName))
                appName = AgentUtility.ReadFromEnvironmentVariable(
                "application.name", "");

            if (string.IsNullOrEmpty(appName))
                return null;

            return new ApplicationIdentity
            {
                ApplicationName = appName,
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET
            };
        }
    }

    /// <summary>
    /// Priority 2: App.config / Web.config AppSettings
    /// </summary>
    public class AppSettingsStrategy : IApplicationNameStrategy
    {
        public int Priority => 2;

        public bool CanResolve(ApplicationContext context)
        {
            return true; // Works for any .NET application
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            try
            {
                // The AppSettings indexer returns null for a missing key, which ends this strategy
                // with null.
                var appName = System.Configuration.ConfigurationManager.AppSettings["application.name"];
                if (string.IsNullOrEmpty(appName))
                    return null;

                return new ApplicationIdentity
                {
                    ApplicationName = appName,
                    ApplicationPath = context.ApplicationPath,
                    ApplicationType = ApplicationType.DOTNET
                };
            }
            catch
            {
                // Any failure reading the configuration counts as no answer.
                return null;
            }
        }
    }

    /// <summary>
    /// Priority 3: IIS Web Application
    /// </summary>
    public class IISWebApplicationStrategy : IApplicationNameStrategy
    {
        public int Priority => 3;

        public bool CanResolve(ApplicationContext context)
        {
            // Only IIS worker processes match; ProcessName carries no extension.
            return context.CurrentProcess.ProcessName == "w3wp";
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // Get basic IIS application info
            string appPath = HostingEnvironment.SiteName + HostingEnvironment.ApplicationVirtualPath;
            // Example: site "Default Web Site" and virtual path "/shop" give "Default Web
            // Site/shop", which is looked up as "default web site/shop". If both parts are empty,
            // the AppDomain name becomes the lookup key instead.
            string appDomainName = string.IsNullOrEmpty(appPath) 
                ? GeneralUtility.GetAppDomainName() 
                : appPath.ToLower();

            // Check if application is in monitored list
            var monitoredApps = context.ConfigManager
                .GetCurrentConfig<IAppFilterSettingsConfig>()
                .MonitoredAppNames;

            string resolvedName;
            if (monitoredApps?.ContainsKey(appDomainName) == true)
            {
                resolvedName = monitoredApps[appDomainName];
            }
            else
            {
                // Unmonitored apps get a name derived from the path: "Default Web Site/shop"
                // becomes "Default_Web_Site_shop", and a root app "Default Web Site/" becomes
                // "Default_Web_Site".
                resolvedName = appPath.TrimEnd('/').Replace("/", "_").Replace(' ', '_').Trim();
            }

            // Resolve IIS rule information (PUID, rule name)
            var ruleInfo = ResolveIISRuleInfo(context, appPath);

            // The rule name and PUID stay null when the rule file has no matching application or
            // leaves those attributes out.
            return new ApplicationIdentity
            {
                ApplicationName = resolvedName,
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET,
                IISApplicationPath = appPath,
                IISApplicationPool = context.AppPoolId,
                ProcessRuleName = ruleInfo.TryGetValue("RuleName", out var ruleName) 
                    ? ruleName : null,
                ProcessUID = ruleInfo.TryGetValue("PUID", out var puid) 
                    ? puid : null
            };
        }

        private Dictionary<string, string> ResolveIISRuleInfo(ApplicationContext context, string appPath)
        {
            var matchCriteria = new Dictionary<string, string>
            {
                { "ApplicationPath", appPath }
            };

            // Returns an empty dictionary, never null, when the file is missing or unreadable, or
            // has no application element whose ApplicationPath equals appPath ignoring case.
            return context.XmlConfigService.QueryXmlConfigMultiple(
                AgentUtility.GetDotNetCoreAgentIISAppFilterPath(),
                "application",
                matchCriteria,
                "RuleName",
                "PUID",
                "MonitorName");
        }
    }

    /// <summary>
    /// Priority 4: Windows Service
    /// </summary>
    public class WindowsServiceStrategy : IApplicationNameStrategy
    {
        public int Priority => 4;

        public bool CanResolve(ApplicationContext context)
        {
            // Excludes IIS workers and Unix hosts; any other process is tried as a service before
            // the desktop strategy.
            return context.CurrentProcess.ProcessName != "w3wp"
                   && context.Platform != PlatformID.Unix; // Windows Services only on Windows
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // Get Windows service name
            string windowsServiceName = AgentUtility.GetWindowsServiceName();
            // An empty service name ends this strategy, so the desktop strategy is tried next.
            if (string.IsNullOrEmpty(windowsServiceName))
                return null;

            // Build app key format: ServiceName_processname.exe_version
            string version = context.CurrentProcess.MainModule?.FileVersionInfo?.FileVersion;
            string fileName = context.CurrentProcess.ProcessName.ToLower() + ".exe";
            string exeNameWithVersion = string.IsNullOrEmpty(version) 
                ? fileName 
                : fileName + "_" + version;
            string appKey = windowsServiceName + "_" + exeNameWithVersion;

            // Check if service is monitored
            var monitoredWindowsServices = context.ConfigManager
                .GetCurrentConfig<IWindowsAppFilterConfig>()
                .MonitoredServiceNames;

            // The reported name is the value mapped to this key, not the key itself; an unmapped
            // service or a null map gives null.
            if (monitoredWindowsServices?.ContainsKey(appKey) != true)
                return null;

            return new ApplicationIdentity
            {
                ApplicationName = monitoredWindowsServices[appKey],
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET_SERVICE
            };
        }
    }

    /// <summary>
    /// Priority 5: Standalone Desktop Application
    /// </summary>
    public class StandaloneDesktopStrategy : IApplicationNameStrategy
    {
        public int Priority => 5;

        /// <summary>
        /// Same gate as the service strategy, so on non-Unix hosts this runs whenever that strategy
        /// returned null.
        /// </summary>
        public bool CanResolve(ApplicationContext context)
        {
            return context.CurrentProcess.ProcessName != "w3wp"
                   && context.Platform != PlatformID.Unix;
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // Build app key format: processname.exe_version
            string version = context.CurrentProcess.MainModule?.FileVersionInfo?.FileVersion;
            string fileName = context.CurrentProcess.ProcessName.ToLower() + ".exe";
            string exeNameWithVersion = string.IsNullOrEmpty(version) 
                ? fileName 
                : fileName + "_" + version;

            // Check if desktop app is monitored
            var monitoredStandaloneApps = context.ConfigManager
                .GetCurrentConfig<IStandaloneAppConfig>()
                .MonitoredAppNames;

            if (monitoredStandaloneApps?.ContainsKey(exeNameWithVersion) != true)
                return null;

            // DOTNET_DESKTOP marks the identity apart from services and web apps.
            return new ApplicationIdentity
            {
                ApplicationName = monitoredStandaloneApps[exeNameWithVersion],
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET_DESKTOP
            };
        }
    }

    /// <summary>
    /// Priority 6: Profiler Workload Name
    /// </summary>
    public class WorkloadNameStrategy : IApplicationNameStrategy
    {
        public int Priority => 6;

        public bool CanResolve(ApplicationContext context)
        {
            return true; // Works for any process launched by AutoProfiler
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // This variable is read whatever the app filter setting is, unlike in the priority-1
            // strategy.
            string workloadName = AgentUtility.ReadFromEnvironmentVariable(
                "CALTERIO_ENV_WORKLOAD_NAME", "");

            if (string.IsNullOrEmpty(workloadName))
                return null;

            AgentLogger.Instance.Log.InfoFormat(
                "Resolved application name from AutoProfiler workload name: {0}", 
                workloadName);

            return new ApplicationIdentity
            {
                ApplicationName = workloadName,
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET
            };
        }
    }

    /// <summary>
    /// Priority 7: calterio.conf file
    /// </summary>
    public class ConfigFileStrategy : IApplicationNameStrategy
    {
        public int Priority => 7;

        public bool CanResolve(ApplicationContext context)
        {
            return true;
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            string fileName = "calterio.conf";
            // The file is looked for only directly in the application path; a null path makes
            // Path.Combine throw, and the resolver logs that.
            string filePath = System.IO.Path.Combine(context.ApplicationPath, fileName);

            if (!System.IO.File.Exists(filePath))
                return null;

            var fileReader = PropertyFileReader.ReadFromFile(filePath);
            // An empty value is treated the same as a missing key.
            string appName = fileReader?.GetStringProperty("application.name", string.Empty);

            if (string.IsNullOrEmpty(appName))
                return null;

            return new ApplicationIdentity
            {
                ApplicationName = appName,
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET
            };
        }
    }

    /// <summary>
    /// Priority 100: Fallback to AppDomain name
    /// </summary>
    public class AppDomainFallbackStrategy : IApplicationNameStrategy
    {
        public int Priority => 100;

        public bool CanResolve(ApplicationContext context)
        {
            return true; // Always available as fallback
        }

        public ApplicationIdentity Resolve(ApplicationContext context)
        {
            // Last in the chain; an empty AppDomain name leaves the resolver with its unnamed
            // fallback.
            string appName = GeneralUtility.GetAppDomainName();

            if (string.IsNullOrEmpty(appName))
                return null;

            return new ApplicationIdentity
            {
                ApplicationName = appName,
                ApplicationPath = context.ApplicationPath,
                ApplicationType = ApplicationType.DOTNET
            };
        }
    }
}
