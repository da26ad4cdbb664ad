/*
 * Keeps the agent folder, an observable list of monitors with one selected, and a refresh command
 * that calls the subclass's Refresh. Its static helpers turn an application folder's files into a
 * MonitorViewModel and look up the state of a Windows service. SetServiceStatus then combines that
 * service state with the monitor's own status. ReadMonitor returns null on any failure, so callers
 * must skip null results.
 */
using DotNetAgent.HealthMonitor.Commands;
using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Model;
using DotNetAgent.HealthMonitor.Util;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;

namespace DotNetAgent.HealthMonitor.ViewModel
{
    /// <summary>
    /// What the applications and the services screens share: the agent folder, the list of
    /// monitors with its selection, and the reading of an application folder.
    /// </summary>
    public abstract class MonitorListViewModel : INotifyPropertyChanged
    {
        private MonitorViewModel selectedMonitor;

        public event PropertyChangedEventHandler PropertyChanged;

        protected MonitorListViewModel(string dotnetAgentPath)
        {
            this.DotNetAgentPath = dotnetAgentPath;
            this.Monitors = new ObservableCollection<MonitorViewModel>();
            // The command is always enabled and only forwards to the abstract Refresh, so each
            // subclass decides what a refresh reloads.
            this.RefreshCommand = new DelegateCommand(p => Refresh(), p => true);
        }

        /// <summary>
        /// Path.Combine of the all-users application data folder and Utility.DOTNETAGENT, for
        /// example C:\ProgramData followed by that folder name.
        /// </summary>
        protected static string DefaultAgentPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Utility.DOTNETAGENT); }
        }

        public string DotNetAgentPath { get; private set; }

        public ObservableCollection<MonitorViewModel> Monitors { get; private set; }

        public MonitorViewModel SelectedMonitor
        {
            get { return selectedMonitor; }
            // Raises the change notice on every set, even when the same monitor is assigned again.
            set
            {
                selectedMonitor = value;
                OnPropertyChanged("SelectedMonitor");
            }
        }

        public DelegateCommand RefreshCommand { get; private set; }

        public abstract void Refresh();

        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Reads one application folder: calterio.net.info gives the id and the status code, the
        /// folder's own calterio.conf the name and log level. A folder named "name#type" gives the
        /// application type.
        /// </summary>
        internal static MonitorViewModel ReadMonitor(string folder, string serviceName, string fullName, string defaultLogLevel)
        {
            try
            {
                // Unlike the conf file, the info file has no existence check here; if reading it
                // fails, the catch below returns null for the whole folder.
                PropertyFileReader info = PropertyFileReader.ReadFromFile(Path.Combine(folder, Constants.CALTERIO_INFO_FILE));
                string confFile = Path.Combine(folder, Constants.CALTERIO_CONF_FILE);
                PropertyFileReader conf = File.Exists(confFile) ? PropertyFileReader.ReadFromFile(confFile) : null;
                // Only the first two parts are used: "Shop#IIS" gives the fallback name "Shop" and
                // type "IIS", while a plain "Shop" gives type null.
                string[] nameParts = Path.GetFileName(folder).Split('#');

                MonitorStatusModel status = new MonitorStatusModel();
                // A missing monitor.status key reads as 0, which is cast to the enum directly.
                status.Status = (MonitorStatus)info.GetIntProperty("monitor.status", 0);
                // Only NotStarted is replaced, and only when instancemanaged is explicitly false,
                // since a missing key counts as true.
                if (status.Status == MonitorStatus.NotStarted && !info.GetBooleanProperty("instancemanaged", true))
                {
                    status.Status = MonitorStatus.UnManaged;
                }
                status.LogLevel = GetProperty(conf, Constants.LOG_LEVEL, defaultLogLevel);

                MonitorViewModel monitor = new MonitorViewModel(GetProperty(conf, Constants.APPLICATION_NAME, nameParts[0]), fullName, serviceName,
                    nameParts.Length > 1 ? nameParts[1] : null, status);
                monitor.ID = info.GetStringProperty("instance_id", string.Empty);
                monitor.MonitorFolderPath = folder;
                return monitor;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception reading monitor folder {0}: {1}", folder, ex);
                return null;
            }
        }

        /// <summary>
        /// A monitor that has sent nothing while the service it runs under is down is NotRunning,
        /// which asks for a restart of that service.
        /// </summary>
        internal static void SetServiceStatus(MonitorViewModel monitor, WindowsServiceStatus serviceStatus)
        {
            monitor.WindowsServiceStatus = serviceStatus;
            // Any service state other than Running counts, for example StartPending. Monitors in
            // any other status keep it.
            if (serviceStatus != WindowsServiceStatus.Running && monitor.MonitorStatus == MonitorStatus.NotStarted)
            {
                monitor.MonitorStatus = MonitorStatus.NotRunning;
            }
        }

        /// <summary>
        /// A service that is not installed, or a service manager that can't be asked, counts as stopped.
        /// </summary>
        internal static WindowsServiceStatus GetServiceStatus(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    // The cast maps by numeric value, so WindowsServiceStatus members must match
                    // ServiceControllerStatus's numbers.
                    return (WindowsServiceStatus)sc.Status;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.InfoFormat("Status of service {0} unknown: {1}", serviceName, ex.Message);
                return WindowsServiceStatus.Stopped;
            }
        }

        /// <summary>
        /// Empty values fall back too: with "log.level=" in the file, or no conf file at all (null
        /// reader), defaultValue is returned.
        /// </summary>
        internal static string GetProperty(PropertyFileReader reader, string key, string defaultValue)
        {
            string value = reader != null ? reader.GetStringProperty(key, defaultValue) : defaultValue;
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// Returns only the user's answer from Utility.ShowMessage; the caller performs any
        /// restart.
        /// </summary>
        internal static bool AskRestart(string name)
        {
            return Utility.ShowMessage(string.Format("Restart {0} now?", name), "Restart");
        }
    }
}
