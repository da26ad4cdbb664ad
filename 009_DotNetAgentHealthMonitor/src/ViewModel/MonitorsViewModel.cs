/*
 * Holds the status window's state, which Refresh rebuilds from the agent's configuration file, the
 * status files of its application folders, the Windows service states, the registry and cloud
 * detection. Refresh runs from the constructor and again after each restart command. Refresh
 * raises change events for Application, HostType and HostName, because their setters are private
 * and the values are replaced wholesale. The diagnostics, backup and restore commands ask for a
 * zip path on the UI thread, then run their work as a task that is not awaited. A cancelled dialog
 * gives no path, and then nothing runs.
 */
using DotNetAgent.HealthMonitor.Commands;
using DotNetAgent.HealthMonitor.Converters;
using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Interfaces;
using DotNetAgent.HealthMonitor.Model;
using DotNetAgent.HealthMonitor.Util;
using DotNetAgent.HealthMonitor.Util.Cloud;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DotNetAgent.HealthMonitor.ViewModel
{
    /// <summary>
    /// View model of the status window: the agent and exporter state, the server communication,
    /// the host identity and one MonitorViewModel per application folder of the agent, each read
    /// from its calterio.net.info status file. Also runs the diagnostics, backup and restore.
    /// </summary>
    public class MonitorsViewModel : MonitorListViewModel
    {
        /// <summary>
        /// Backing fields of the progress properties, which notify bindings on every set.
        /// </summary>
        private int diagnosticsProgressCount;
        private int restoreConfigProgressCount;

        public MonitorsViewModel()
            : this(DefaultAgentPath)
        {
        }

        public MonitorsViewModel(string dotnetAgentPath)
            : base(dotnetAgentPath)
        {
            // Refresh runs whether or not the restart was confirmed.
            this.RestartServiceCommand = new DelegateCommand(p => { if (AskRestart(Constants.SERVICENAME)) Utility.RestartWindowsService(Constants.SERVICENAME); Refresh(); }, p => true);
            this.ResetIISCommand = new DelegateCommand(p => { if (AskRestart("IIS")) Utility.ResetIIS(); Refresh(); }, p => true);
            this.RegisterProfilerCommand = new DelegateCommand(p => RegisterProfiler(), p => true);
            // AskSavePath runs as the command executes, before the work is handed off. Only the
            // zip writing leaves the UI thread.
            this.DiagnosticsCommand = new DelegateCommand(p => RunInBackground(AskSavePath("DotNetAgentDiagnostics.zip"), MakeDiagnostics), p => true);
            this.BackUpConfigCommand = new DelegateCommand(p => RunInBackground(AskSavePath("DotNetAgentConfig.zip"), f => Utility.MakeBackUpConfigFile(f, DotNetAgentPath)), p => true);
            // Receives this view model along with the chosen zip and the agent path.
            this.RestoreConfigCommand = new DelegateCommand(p => RunInBackground(AskOpenPath(), f => Utility.RestoreConfigFiles(this, f, DotNetAgentPath)), p => true);
            // Run here so the bound properties hold values before the window first reads them.
            Refresh();
        }

        public IApplication Application { get; private set; }

        public string HostType { get; private set; }

        public string HostName { get; private set; }

        public string LogsDirectory { get; private set; }

        /// <summary>
        /// Read by MakeDiagnostics when it builds the zip.
        /// </summary>
        public bool IncludeEventLogs { get; set; }

        public int DiagnosticsProgressCount
        {
            get { return diagnosticsProgressCount; }
            set
            {
                diagnosticsProgressCount = value;
                OnPropertyChanged("DiagnosticsProgressCount");
            }
        }

        public int RestoreConfigProgressCount
        {
            get { return restoreConfigProgressCount; }
            set
            {
                restoreConfigProgressCount = value;
                OnPropertyChanged("RestoreConfigProgressCount");
            }
        }

        public DelegateCommand RestartServiceCommand { get; private set; }
        public DelegateCommand ResetIISCommand { get; private set; }
        public DelegateCommand RegisterProfilerCommand { get; private set; }
        public DelegateCommand DiagnosticsCommand { get; private set; }
        public DelegateCommand BackUpConfigCommand { get; private set; }
        public DelegateCommand RestoreConfigCommand { get; private set; }

        /// <summary>
        /// Re-reads calterio.conf, the service states and every application folder (all sub-folders
        /// except AgentLogs and Monitors that hold a calterio.net.info).
        /// </summary>
        public override void Refresh()
        {
            string confFile = Path.Combine(DotNetAgentPath, Constants.CALTERIO_CONF_FILE);
            // conf stays null when the file is missing. The later checks (conf != null) then count
            // as no configuration and fall back to defaults.
            PropertyFileReader conf = File.Exists(confFile) ? PropertyFileReader.ReadFromFile(confFile) : null;
            string licenseKey = GetProperty(conf, Constants.LICENSE_KEY, string.Empty);
            string apmHost = GetProperty(conf, Constants.APM_HOST, string.Empty);
            // Without a configured host the agent talks to the data centre that the key's prefix names.
            if (string.IsNullOrEmpty(apmHost))
            {
                apmHost = Utility.GetSite24x7DataCentreHost(licenseKey);
            }

            string logLevel = GetProperty(conf, Constants.LOG_LEVEL, string.Empty);
            string logDir = GetProperty(conf, Constants.LOG_DIR, string.Empty);
            // With no configured log directory, the logs are taken to be in AgentLogs under the
            // agent path.
            LogsDirectory = string.IsNullOrEmpty(logDir) ? Path.Combine(DotNetAgentPath, "AgentLogs") : logDir;

            WindowsServiceStatus agentServiceStatus = GetServiceStatus(Constants.SERVICENAME);
            // Rebuilt from scratch each time, so folders that have disappeared drop out of the
            // list.
            Monitors.Clear();
            foreach (string infoFile in AgentInstanceUtility.GetConfigFiles(DotNetAgentPath, Constants.CALTERIO_INFO_FILE))
            {
                string folder = Path.GetDirectoryName(infoFile);
                // Gets a null service name and the folder's own name. ReadMonitor may return null,
                // and such folders are skipped.
                MonitorViewModel monitor = ReadMonitor(folder, null, Path.GetFileName(folder), logLevel);
                if (monitor != null)
                {
                    // Every application folder shows the state of the single agent service.
                    SetServiceStatus(monitor, agentServiceStatus);
                    Monitors.Add(monitor);
                }
            }

            // A status code at or above 700 is the collector's answer, so the server was reached.
            CommunicationStatusModel communication = new CommunicationStatusModel(apmHost, GetProperty(conf, Constants.APM_PORT, "443"), licenseKey);
            // Connected counts as any monitor at Started or beyond, or any monitor whose status
            // reports alive.
            communication.IsServerConnected = Monitors.Any(m => m.MonitorStatus >= MonitorStatus.Started || m.Status.IsAlive);
            communication.IsLicenseCountExceeded = Monitors.Any(m => m.MonitorStatus == MonitorStatus.LicenseExceeded);
            // The first monitor whose status is past Started supplies the error text. The enum's
            // description is produced by calling the converter directly, outside a binding. With
            // no such monitor the text is empty.
            MonitorViewModel refused = Monitors.FirstOrDefault(m => m.MonitorStatus > MonitorStatus.Started);
            communication.LastKnownError = refused != null ? (string)new EnumToDescription().Convert(refused.MonitorStatus, typeof(string), null, null) : string.Empty;

            string installPath = Environment.GetEnvironmentVariable(Utility.SITE24X7_APM_INSTALL_PATH, EnvironmentVariableTarget.Machine);
            // The exporter counts as installed only when the machine-level variable is set and a
            // "Data Exporter" folder exists under it.
            bool isExporterInstalled = !string.IsNullOrEmpty(installPath) && Directory.Exists(Path.Combine(installPath, "Data Exporter"));
            // Arguments, in order: configuration present, exporter installed, agent service
            // running, exporter service running, application filters on (false without conf), and
            // the communication state.
            Application = new ApplicationModel(new ApplicationStatusModel(conf != null, isExporterInstalled,
                agentServiceStatus == WindowsServiceStatus.Running, GetServiceStatus(Constants.EXPORTERSERVICENAME) == WindowsServiceStatus.Running,
                conf != null && conf.GetBooleanProperty(Constants.USE_APP_FILTERS, false), communication));
            // A failed registry read is only logged, and InstalledVersion keeps the value the
            // model already had.
            try
            {
                // The installer registers the agent under its product code, with the version it installed.
                using (RegistryUtility reg = new RegistryUtility())
                {
                    // The uninstall key is chosen by the operating system's bitness, using the
                    // 64-bit product code on a 64-bit system.
                    Application.Status.InstalledVersion = reg.GetString(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"
                        + (ProcessUtility.Is64BitOperatingSystem ? Constants.PRODUCTCODEX64 : Constants.PRODUCTCODEX86), "DisplayVersion");
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.InfoFormat("Installed version unknown: {0}", ex.Message);
            }

            // With cloud detection switched off, host type and name come from the configuration.
            // The name falls back to the DNS host name.
            if (conf != null && conf.GetBooleanProperty(Constants.IGNORE_CLOUD_DETECTION, Constants.IGNORE_CLOUD_DETECTION_DV))
            {
                HostType = GetProperty(conf, Constants.AGENT_HOST_TYPE, Constants.AGENT_HOST_TYPE_DV);
                HostName = GetProperty(conf, Constants.AGENT_HOST_NAME, System.Net.Dns.GetHostName());
            }
            else
            {
                // The detector is disposed as soon as both values have been read.
                using (CloudDetector detector = new CloudDetector())
                {
                    HostType = detector.GetHostIdentifier();
                    HostName = detector.GetHostName();
                }
            }

            OnPropertyChanged("Application");
            OnPropertyChanged("HostType");
            OnPropertyChanged("HostName");
        }

        /// <summary>
        /// Zips the agent folders, logs and system info into saveFile, as HealthMonitor.exe -diag does.
        /// </summary>
        public void MakeDiagnostics(string saveFile)
        {
            // The .NET Core agent is looked for beside the agent folder: for example,
            // C:\X\DotNetAgent gives C:\X\DotNetCoreAgent.
            string dotNetCoreAgentPath = Path.Combine(Path.GetDirectoryName(DotNetAgentPath), "DotNetCoreAgent");
            Utility.MakeDiagnosticZipFile(this, saveFile, IncludeEventLogs, false, LogsDirectory, DotNetAgentPath, DotNetAgentPath, dotNetCoreAgentPath);
        }

        /// <summary>
        /// A null or empty file (a cancelled dialog) starts nothing. Otherwise the action runs on
        /// the thread pool, and the caller returns at once.
        /// </summary>
        internal static void RunInBackground(string file, Action<string> action)
        {
            if (!string.IsNullOrEmpty(file))
            {
                Task.Run(() => action(file));
            }
        }

        /// <summary>
        /// Registers the 32-bit profiler and, on a 64-bit system, the 64-bit one too.
        /// </summary>
        private void RegisterProfiler()
        {
            // One try covers both calls, so if the 32-bit registration throws, the 64-bit one is
            // not attempted. The error is then logged and shown.
            try
            {
                Utility.RegisterProfiler(null, false);
                if (ProcessUtility.Is64BitOperatingSystem)
                {
                    Utility.RegisterProfiler(null, true);
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception registering the profiler: {0}", ex);
                System.Windows.MessageBox.Show(ex.Message, "Register profiler");
            }
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, so a cancelled dialog or a null result gives null.
        /// </summary>
        private static string AskSavePath(string fileName)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = "Zip files|*.zip" };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private static string AskOpenPath()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Zip files|*.zip" };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
