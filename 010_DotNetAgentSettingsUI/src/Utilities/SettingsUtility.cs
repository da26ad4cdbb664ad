using System;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.SettingsUI.Utilities
{
    /// <summary>
    /// Turns the agent on or off for one Windows service through the Environment multi-string of
    /// its service key, and names the custom instrumentation tool.
    /// </summary>
    public static class SettingsUtility
    {
        private const string SERVICES = "System\\CurrentControlSet\\services\\";
        private const string ENVIRONMENT = "Environment";
        private const string APM_SERVICE_ENABLED = "APM_SERVICE_ENABLED";
        private const string APM_APP_NAME = "APM_APP_NAME";

        /// <summary>
        /// The API manager, which adds the assemblies given on its command line to custom
        /// instrumentation: &lt;install&gt;\AgentApi beside this program's &lt;install&gt;\DotNetAgent.
        /// </summary>
        public static string CustomInstrumentationToolPath
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "AgentApi", "DotNetAgent.Api.Manager.exe")); }
        }

        public static void SetServiceRegistryEnvironment(string serviceName)
        {
            UpdateProfilerRegistry(serviceName, true);
        }

        public static void RemoveServiceRegistryEnvironment(string serviceName)
        {
            UpdateProfilerRegistry(serviceName, false);
        }

        /// <summary>
        /// Removing from a service that has no Environment value creates nothing; an empty list
        /// deletes the value. Failures are logged, so one bad key never stops a loop over services.
        /// </summary>
        private static void UpdateProfilerRegistry(string serviceName, bool addProfiler)
        {
            try
            {
                string key = SERVICES + serviceName;
                using (RegistryUtility reg = new RegistryUtility())
                {
                    List<string> environment = reg.GetMultiSzString(key, ENVIRONMENT);
                    if (!addProfiler && environment == null)
                        return;
                    environment = environment ?? new List<string>();
                    // The agent's four entries go first; the service's own entries stay.
                    environment.RemoveAll(p => p.StartsWith("COR_ENABLE_PROFILING=") || p.StartsWith("COR_PROFILER=")
                        || p.StartsWith(APM_SERVICE_ENABLED + "=") || p.StartsWith(APM_APP_NAME + "="));
                    if (addProfiler)
                    {
                        environment.Add("COR_ENABLE_PROFILING=1");
                        environment.Add("COR_PROFILER={989D151B-3F31-482E-926F-2E95D274BD36}");
                        environment.Add(APM_SERVICE_ENABLED + "=1");
                        environment.Add(APM_APP_NAME + "=" + serviceName);
                    }
                    if (environment.Count > 0)
                        reg.SetMultiszString(key, ENVIRONMENT, environment);
                    else
                        reg.RemoveRegistryKey(key, ENVIRONMENT);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("exception at registry update of service {0}: {1}", serviceName, ex);
            }
        }
    }
}
