using DotNetAgent.BasicTypes;
using DotNetAgent.SettingsUI.Commands;
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.SettingsUI.Utilities;
using DotNetAgent.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Input;
using WebServerManager;
using WebServerManager.EventArgs;
using WebServerManager.Model;

namespace DotNetAgent.SettingsUI.ViewModel
{
    /// <summary>
    /// What every window and view binds to: the agent's configuration files of the agent folder
    /// loaded into one ConfigModel, the IIS, standalone and Windows-service application filters,
    /// the transaction names, and the commands that save them.
    /// </summary>
    public class ConfigViewModel : INotifyPropertyChanged
    {
        private const string TRANSACTION_MERGE_PATTERNS = "transaction_merge_patterns.conf";

        private readonly List<string> errors = new List<string>();
        private readonly string transactionNamesFile;
        private IISManager serverManager;
        private ICommand languageCommand;

        public event PropertyChangedEventHandler PropertyChanged;

        public ConfigViewModel()
        {
            string agentPath = AgentUtility.GetDotNetAgentPath();
            Model = new ConfigModel();
            Model.Initialize(AgentUtility.GetConfigPath());
            Model.InitializeServiceConfiguration(AgentUtility.GetServiceConfigPath());
            Model.InitializeBackgroundConfiguration(Path.Combine(agentPath, "background_transaction.conf"));
            Model.InitializeAppFilterConfiguration(Path.Combine(agentPath, "appfilter.conf"), ConfigUtility.GetDotNetCoreAgentIISAppFilterPath());
            Model.InitializeWindowsAppFilterConfiguration(Path.Combine(agentPath, "windows_appfilter.conf"));
            Model.InitializeStandAloneAppFilterConfiguration(Path.Combine(agentPath, "standalone_appfilter.xml"));
            Model.InitializeUpdateConfig(AgentUtility.GetUpdateConfigPath());

            // Pools are recycled after a save only while the agent service runs.
            try
            {
                using (ServiceController controller = new ServiceController(AgentUtility.NewAgentServiceName))
                {
                    AppFilterModel.ServiceRunning = controller.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                OnError(this, ex);
            }
            LoadApplications();
            transactionNamesFile = Path.Combine(agentPath, TRANSACTION_MERGE_PATTERNS);
            UrlRewrites = LoadTransactionNames(transactionNamesFile);

            SaveCommand = new SaveCommand(Model);
            SaveCommand.OnError += OnError;
            SaveIISCommand = new SaveIISCommand(serverManager);
            SaveTransactionNamesCommand = new SaveTransactionNamesCommand(transactionNamesFile);
            ServiceControllerCommand = new ServiceControllerCommand(AgentUtility.NewAgentServiceName);
            SaveAllCommand = new DelegateCommand(Save, CanSave);

            int maxMonitors = Model.AgentSettingsConfig != null ? Model.AgentSettingsConfig.MaxMonitors : 0;
            StandAloneAppFilters = new StandAloneAppFiltersViewModel();
            StandAloneAppFilters.OnError += OnError;
            StandAloneAppFilters.Initialize(Model.StandAloneAppFilterConfig.MonitoredApplicationNames, maxMonitors,
                                            Model.StandAloneAppFilterConfig.EnableStandAloneApplication);
            WindowsAppFilters = new WindowsAppFiltersViewModel();
            WindowsAppFilters.OnError += OnError;
            WindowsAppFilters.Initialize(Model.WindowsAppFilterConfig.MonitoredServiceNames, maxMonitors,
                                         Model.WindowsAppFilterConfig.EnableWindowsService);
        }

        #region Properties

        public ConfigModel Model { get; private set; }

        public StandAloneAppFiltersViewModel StandAloneAppFilters { get; private set; }

        public WindowsAppFiltersViewModel WindowsAppFilters { get; private set; }

        /// <summary>
        /// The IIS applications; empty where there is no IIS.
        /// </summary>
        public List<AppFilterModel> AppFilters { get; private set; }

        public ObservableCollection<UrlRewriteViewModel> UrlRewrites { get; private set; }

        public SaveCommand SaveCommand { get; private set; }

        public SaveIISCommand SaveIISCommand { get; private set; }

        public SaveTransactionNamesCommand SaveTransactionNamesCommand { get; private set; }

        public ServiceControllerCommand ServiceControllerCommand { get; private set; }

        /// <summary>
        /// The Save button: every edit of every view to its files.
        /// </summary>
        public ICommand SaveAllCommand { get; private set; }

        /// <summary>
        /// Made on first use: it needs the running App.
        /// </summary>
        public ICommand LanguageCommand
        {
            get { return languageCommand ?? (languageCommand = new LanguageCommand()); }
        }

        /// <summary>
        /// The licence key as typed. A new key replaces the stored encrypted one, which the save
        /// would otherwise write back unchanged.
        /// </summary>
        public string LicenseKey
        {
            get { return Model.ApmConfig.LicenseKey; }
            set
            {
                if (value == Model.ApmConfig.LicenseKey) return;
                Model.ApmConfig.LicenseKey = value;
                Model.ApmConfig.EncryptedLicenseKey = null;
                OnPropertyChanged("LicenseKey");
            }
        }

        /// <summary>
        /// What went wrong while loading or saving, one error a line (shown by the error window).
        /// </summary>
        public string ErrorMessage
        {
            get { lock (errors) return string.Join(Environment.NewLine, errors); }
        }

        public bool HasErrors
        {
            get { lock (errors) return errors.Count > 0; }
        }

        #endregion

        #region Save

        public bool CanSave(object parameter)
        {
            return SaveCommand.CanExecute(parameter);
        }

        /// <summary>
        /// The filter lists' edits go into the model first, since SaveCommand writes the filter
        /// files and the profiler environment from the model; then the configuration files and
        /// the transaction names are written. A failure ends the save and is shown as an error.
        /// </summary>
        public void Save(object parameter)
        {
            try
            {
                UpdateApplications();
                WindowsAppFilters.Save(parameter);
                Model.WindowsAppFilterConfig.EnableWindowsService = WindowsAppFilters.EnableWindowsService;
                if (WindowsAppFilters.MonitoredServices != null)
                    Model.WindowsAppFilterConfig.MonitoredServiceNames.CopyFrom(new Hashtable(WindowsAppFilters.MonitoredServices), true);
                StandAloneAppFilters.Save(parameter);
                Model.StandAloneAppFilterConfig.EnableStandAloneApplication = StandAloneAppFilters.EnableStandAloneApplication;
                SaveCommand.Execute(parameter);

                // A new command each time, so rows deleted since the last save are not written again.
                SaveTransactionNamesCommand = new SaveTransactionNamesCommand(transactionNamesFile);
                SaveTransactionNamesCommand.OnError += OnError;
                SaveTransactionNamesCommand.Initialize(UrlRewrites.Where(p => !string.IsNullOrEmpty(p.UrlMatchPattern)).Select(p => p.Model).ToArray());
                if (SaveTransactionNamesCommand.CanExecute(parameter))
                    SaveTransactionNamesCommand.Execute(parameter);
            }
            catch (Exception ex)
            {
                OnError(this, ex);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// One row per IIS application, monitored when the filter is off or lists it (keyed by
        /// site and path, valued by the name it is reported under).
        /// </summary>
        private void LoadApplications()
        {
            AppFilters = new List<AppFilterModel>();
            Model.AppFilterConfig.RecycleApps = new Dictionary<string, string>();
            try
            {
                if (!IISManager.IsIISCompatible()) return;
                serverManager = new IISManager();
                serverManager.LoadIIS();
                IReadOnlyStringDictionary monitored = Model.AppFilterConfig.MonitoredAppNames;
                foreach (ApplicationModel application in serverManager.GetApplications() ?? new List<ApplicationModel>())
                {
                    AppFilterModel app = new AppFilterModel(application);
                    app.Monitored = !Model.AppFilterConfig.UseAppFilter || monitored.ContainsKey(app.FullPath);
                    app.CalteRioName = monitored.ContainsKey(app.FullPath) ? monitored[app.FullPath] : app.Name;
                    // A listener makes the row note its own changes (IsRecycleNeeded).
                    app.PropertyChanged += delegate { };
                    AppFilters.Add(app);
                }
            }
            catch (Exception ex)
            {
                OnError(this, ex);
            }
        }

        /// <summary>
        /// The IIS rows back into the model: the monitored list, and the changed rows' pools to
        /// recycle. Without IIS rows the loaded list stays.
        /// </summary>
        private void UpdateApplications()
        {
            if (AppFilters.Count == 0) return;
            Hashtable monitored = new Hashtable();
            foreach (AppFilterModel app in AppFilters)
            {
                if (app.Monitored) monitored[app.FullPath] = app.CalteRioName;
                if (app.IsRecycleNeeded) Model.AppFilterConfig.RecycleApps[app.FullPath] = app.AppPoolName;
            }
            Model.AppFilterConfig.MonitoredAppNames.CopyFrom(monitored, true);
        }

        /// <summary>
        /// transaction_merge_patterns.conf holds one "URL pattern=transaction name" a line.
        /// </summary>
        private static ObservableCollection<UrlRewriteViewModel> LoadTransactionNames(string file)
        {
            ObservableCollection<UrlRewriteViewModel> rows = new ObservableCollection<UrlRewriteViewModel>();
            PropertyFileReader reader = PropertyFileReader.ReadFromFile(file);
            if (reader != null)
            {
                foreach (string pattern in reader.Properties.Keys)
                {
                    rows.Add(new UrlRewriteViewModel { UrlMatchPattern = pattern, UrlName = reader.Properties[pattern] });
                }
            }
            return rows;
        }

        private void OnError(object sender, ExceptionEventArgs e)
        {
            lock (errors) errors.Add(e.ToString());
            OnPropertyChanged("ErrorMessage");
            OnPropertyChanged("HasErrors");
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
