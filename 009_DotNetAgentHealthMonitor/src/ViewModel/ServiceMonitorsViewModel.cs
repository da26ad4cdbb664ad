/*
 * Lists the Windows services named in the include list of the Windows application filter
 * configuration. Each service gets its own MonitorViewModel, carrying its display name and the
 * state of its own service. A key is turned into a folder name by stripping its exe suffix. When
 * that folder has a status file, ReadMonitor reads it; otherwise a placeholder model is built. The
 * restart command is enabled only while a selected monitor has a service name.
 */
using DotNetAgent.HealthMonitor.Commands;
using DotNetAgent.HealthMonitor.Util;
using DotNetAgent.Util;
using JSONAdaptor;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace DotNetAgent.HealthMonitor.ViewModel
{
    /// <summary>
    /// View model of the Windows services screens: one MonitorViewModel per service that
    /// windows_appfilter.conf includes, with the state of the service and the status file of the
    /// application folder named after the service.
    /// </summary>
    public class ServiceMonitorsViewModel : MonitorListViewModel
    {
        public ServiceMonitorsViewModel()
            : this(DefaultAgentPath)
        {
        }

        public ServiceMonitorsViewModel(string dotnetAgentPath)
            : base(dotnetAgentPath)
        {
            // CanExecute is false with no selection or a selection that has no service name, so
            // RestartService never sees a null SelectedMonitor.
            this.RestartServiceCommand = new DelegateCommand(p => RestartService(), p => SelectedMonitor != null && !string.IsNullOrEmpty(SelectedMonitor.ServiceName));
            Refresh();
        }

        public DelegateCommand RestartServiceCommand { get; private set; }

        /// <summary>
        /// include.service.names holds a JSON object keyed "service_exe[_version]" (lower case) with
        /// the display name as value.
        /// </summary>
        public override void Refresh()
        {
            // Cleared before anything else, so a missing filter file or unparsable JSON leaves the
            // list empty.
            Monitors.Clear();
            string filterFile = Path.Combine(DotNetAgentPath, Constants.WINDOWS_APPFILTER_CONF_FILE);
            if (!File.Exists(filterFile))
            {
                return;
            }

            string logLevel = string.Empty;
            string confFile = Path.Combine(DotNetAgentPath, Constants.CALTERIO_CONF_FILE);
            if (File.Exists(confFile))
            {
                // Without the configuration file every monitor gets an empty log level.
                logLevel = GetProperty(PropertyFileReader.ReadFromFile(confFile), Constants.LOG_LEVEL, string.Empty);
            }

            // Anything that does not parse to a Hashtable, including an empty property, becomes
            // null through the as-cast.
            Hashtable services = JSONFormatter.Instance.ToObject(PropertyFileReader.ReadFromFile(filterFile).GetStringProperty(Constants.INCLUDE_SERVICE_NAMES, string.Empty)) as Hashtable;
            if (services == null)
            {
                return;
            }

            foreach (DictionaryEntry service in services)
            {
                string fullName = Convert.ToString(service.Key);
                // Strips the last "_name.exe" and anything after it: "my_svc_host.exe_2" and
                // "my_svc_host.exe" both give "my_svc". A key without ".exe" is kept whole.
                string serviceName = Regex.Replace(fullName, @"_[^_]+\.exe(_.*)?$", string.Empty);
                string folder = Path.Combine(DotNetAgentPath, serviceName);
                // A placeholder built from the display name, the key and the service name, with
                // only the log level set.
                MonitorViewModel monitor = File.Exists(Path.Combine(folder, Constants.CALTERIO_INFO_FILE))
                    ? ReadMonitor(folder, serviceName, fullName, logLevel)
                    : new MonitorViewModel(Convert.ToString(service.Value), fullName, serviceName, null, new Model.MonitorStatusModel() { LogLevel = logLevel });
                if (monitor != null)
                {
                    // Set in both cases, so the display name from the filter replaces whatever
                    // ReadMonitor set.
                    monitor.Name = Convert.ToString(service.Value);
                    SetServiceStatus(monitor, GetServiceStatus(serviceName));
                    Monitors.Add(monitor);
                }
            }
        }

        private void RestartService()
        {
            // Unlike the restart in MonitorsViewModel, this Refresh runs only after the restart is
            // confirmed.
            if (AskRestart(SelectedMonitor.ServiceName))
            {
                Utility.RestartWindowsService(SelectedMonitor.ServiceName);
                Refresh();
            }
        }
    }
}
