/*
 * Checks whether each application known to the agents is up and, for each one that is, sends its
 * stored connect payload through the inherited Connect. SendMonitoredApplicationStatus walks the
 * application folders under the .NET and .NET Core agent directories and reads each folder's app
 * name from calterio.conf. That name is matched against the IIS monitored-apps config first, then
 * the Windows service filter file, then the standalone app filter file. The first source that
 * matches decides how liveness is checked: IIS site and pool state, service controller status, or
 * a process by name. Filter files are re-read on every lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.HelperService.Managers;
using DotNetAgent.HelperService.Util;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using WebServerManager;

namespace DotNetAgent.HelperService.Managers
{
    public class AppHealthManager : HelperBaseManager
    {
        /// <summary>
        /// Element and attribute names read from the two XML filter files. EXE is four characters
        /// long, which the extension strip in IsProcessRunningByMonitorName relies on.
        /// </summary>
        const string EXECUTABLE = "executable";
        const string WINDOWS_SERVICE = "windowsService";
        const string MONITOR_NAME = "MonitorName";
        const string SERVICE_NAME = "ServiceName";
        const string APPLICATION = "application";
        const string NAME = "name";
        const string EXE = ".exe";

        IConfigurationManager configManager = null;

        /// <summary>
        /// The agent directories and the filter-file paths built from them are fixed at
        /// construction, so a later change to the agent location needs a new instance.
        /// </summary>
        private string dotNetAgentPath = string.Empty;
        private string dotNetCoreAgentPath = string.Empty;
        string windowsServiceAppFilterPath = string.Empty;
        string standAloneAppFilterPath = string.Empty;

        public AppHealthManager(IConfigurationManager configManager)
        {
            dotNetAgentPath = AgentUtility.GetDotNetAgentPath();
            dotNetCoreAgentPath = AgentUtility.GetDotNetCoreAgentPath();
            // The service filter sits under the .NET Core agent directory and the standalone
            // filter under the .NET agent directory, whichever directory the folder being checked
            // came from.
            windowsServiceAppFilterPath = Path.Combine(dotNetCoreAgentPath, "windowsservice_appfilter.config");
            standAloneAppFilterPath = Path.Combine(dotNetAgentPath, "standalone_appfilter.xml");

            this.configManager = configManager;
        }

        ///<summary>
        /// Sends the monitored application status (up/down) to the APM server.
        ///</summary>
        public void SendMonitoredApplicationStatus(object state)
        {
            // Each directory is handled inside its own try block in SendApplicationStatus, so an
            // exception while handling the first still lets the second run.
            SendApplicationStatus(dotNetAgentPath);
            SendApplicationStatus(dotNetCoreAgentPath);
        }

        private void SendApplicationStatus(string configDir)
        {
            try
            {
                // An empty path or a directory that does not exist is skipped without logging.
                if (string.IsNullOrEmpty(configDir)) return;
                if (System.IO.Directory.Exists(configDir))
                {
                    List<string> applicationFolders = Utility.GetApplicationFolders(configDir);
                    foreach (var folder in applicationFolders)
                    {
                        string connectInfoPath = Path.Combine(folder, "connect_info.json");
                        string calteRioConfig = Path.Combine(folder, "calterio.conf");
                        // Folders lacking either file are skipped, since the payload and the app
                        // name are both required.
                        if (System.IO.File.Exists(connectInfoPath) && System.IO.File.Exists(calteRioConfig))
                        {
                            // The app name from calterio.conf is the key used for every filter
                            // lookup. When the property is absent, the fallback name is matched
                            // instead.
                            var readerObj = PropertyFileReader.ReadFromFile(calteRioConfig);
                            string appName = readerObj.GetStringProperty("application.name", ".NET Application");

                            bool activeStatus = false;

                            KeyValuePair<string, string> appFilter;
                            // Order matters here. An IIS match settles the outcome even when that
                            // app is down, so a same-named service or standalone filter is never
                            // consulted for it.
                            if (TryGetIISApplication(appName, out appFilter))
                            {
                                if (IsIISApplicationUp(appFilter))
                                {
                                    activeStatus = true;
                                }
                            }
                            else
                            {
                                XElement metaInfoEle;
                                // A service filter match likewise stops the standalone lookup
                                // below from running.
                                if (TryGetWindowsServiceFilter(appName, out metaInfoEle))
                                {
                                    if (IsServiceRunningByMonitorName(metaInfoEle))
                                    {
                                        activeStatus = true;
                                    }
                                    else
                                    {
                                        AgentLogger.Instance.Log.WarnFormat("{0} service is not running.", appName);
                                    }
                                }
                                else if (TryGetStandAloneAppFilter(appName, out metaInfoEle))
                                {
                                    if (IsProcessRunningByMonitorName(metaInfoEle))
                                    {
                                        activeStatus = true;
                                    }
                                    else
                                    {
                                        AgentLogger.Instance.Log.WarnFormat("{0} process is not running.", appName);
                                    }
                                }
                            }
                            // Only a live app produces a connect call. A down or unmatched app
                            // sends nothing and leaves only the warning, if any, in the log.
                            if (activeStatus)
                            {
                                string connectPayload = System.IO.File.ReadAllText(connectInfoPath);
                                if (!string.IsNullOrEmpty(connectPayload))
                                {
                                    // Config is fetched on each call so current agent settings
                                    // apply, and the value Connect returns is not used.
                                    Connect(configManager.GetCurrentConfig<IAgentConfig>(), connectPayload);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as malformed filter XML or an unreadable file, abandons the
                // remaining folders of this directory and is logged.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while sending application status : {0}", e.ToString());
            }
        }

        private bool TryGetWindowsServiceFilter(string applicationName, out XElement windowsAppFilter)
        {
            windowsAppFilter = null;
            if (!System.IO.File.Exists(windowsServiceAppFilterPath)) return false;
            // Loaded on every call, so edits to the filter file take effect on the next status
            // pass.
            XElement root = XElement.Load(windowsServiceAppFilterPath);

            // Matches the MonitorName attribute case-sensitively. An element without that
            // attribute casts to null and never equals the app name read from file.
            windowsAppFilter = root.Descendants(WINDOWS_SERVICE).FirstOrDefault(x => (string)x.Attribute(MONITOR_NAME) == applicationName);
            if (windowsAppFilter == null) return false;
            return true;
        }
        public bool IsServiceRunningByMonitorName(XElement serviceElement)
        {
            try
            {
                string serviceName = (string)serviceElement.Attribute(SERVICE_NAME);
                // Service names are compared case-insensitively across the services
                // ServiceController.GetServices returns.
                var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));

                if (service == null) return false;

                return service.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                // Any controller error counts as not running, so it does not abort the folder
                // loop.
                return false;
            }
        }
        private bool TryGetStandAloneAppFilter(string applicationName, out XElement standAloneAppFilter)
        {
            standAloneAppFilter = null;
            if (!System.IO.File.Exists(standAloneAppFilterPath)) return false;
            XElement root = XElement.Load(standAloneAppFilterPath);
            // Takes the first application element, at any depth, whose name attribute equals the
            // app name exactly.
            standAloneAppFilter = root.Descendants(APPLICATION).FirstOrDefault(x => (string)x.Attribute(NAME) == applicationName);
            if (standAloneAppFilter == null) return false;
            return true;
        }
        public bool IsProcessRunningByMonitorName(XElement appElement)
        {
            try
            {
                string executableName = (string)appElement.Attribute(EXECUTABLE);
                if (string.IsNullOrWhiteSpace(executableName)) return false;
                // Example: executable "Worker_2.exe" splits to "Worker", which has no extension,
                // so "Worker" is searched. "Agent.exe" has no underscore and loses its last four
                // characters to become "Agent".
                string resolvedName = executableName.Split(new[] { '_' })[0];
                string processName = resolvedName.EndsWith(EXE, StringComparison.OrdinalIgnoreCase)
                            ? resolvedName.Substring(0, resolvedName.Length - 4)
                            : resolvedName;

                // GetProcessesByName expects the name without its extension, and a single matching
                // process counts as running.
                return Process.GetProcessesByName(processName).Any();
            }
            catch
            {
                return false;
            }
        }

        private bool TryGetIISApplication(string applicationName, out KeyValuePair<string, string> appFilter)
        {
            var monitoredIISApps = configManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames;
            // Entries map a site name (key) to an app name (value), so the site is found by value.
            // When several entries match, the first one wins.
            appFilter = monitoredIISApps.FirstOrDefault(x => x.Value == applicationName);
            // When nothing matches, FirstOrDefault yields a pair whose members are both null, so
            // inequality with the default pair signals a hit.
            return !appFilter.Equals(default(KeyValuePair<string, string>));
        }
        private bool IsIISApplicationUp(KeyValuePair<string, string> appFilter)
        {
            // Checks run from broadest to narrowest: web service, then site, then application
            // pool. The first failing check is logged and ends the test.
            bool isIISServiceActive = IISManager.IsW3SVCRunning();
            if (!isIISServiceActive)
            {
                AgentLogger.Instance.Log.Warn("W3SVC service is not running.");
                return false;
            }
            string siteName = appFilter.Key;
            bool isSiteActive = IISManager.IsSiteActive(siteName,null);
            if (!isSiteActive)
            {
                AgentLogger.Instance.Log.WarnFormat("Site for the application {0} is not active.", siteName);
                return false;
            }
            // The pool is looked up by the site name, the same key used for the site check.
            bool isAPActive = IISManager.IsApplicationPoolActive(siteName);
            if (!isAPActive)
            {
                AgentLogger.Instance.Log.WarnFormat("Application pool for the application {0} is not active.", siteName);
                return false;
            }
            return true;
        }
    }
}
