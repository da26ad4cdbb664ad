/*
 * Builds the list of standalone .NET executables a user can tick for monitoring, and writes the
 * ticked set back to disk. Initialize packs the saved selections, a cap and an enable flag into a
 * parameter model for InitializeListInBackground, and Worker_DoWork consumes it. That work queries
 * WMI for running processes and service hosts, keeps non-system, non-service .NET executables, and
 * ticks those whose key is in the saved dictionary; saved keys with no running process are
 * appended as ticked rows. Every row's Monitored change feeds the tri-state MonitorAll and the cap
 * warning. Save first rebuilds monitoredApplications from the ticked rows, then writes the filter
 * XML, sets the attribute in the .NET Core filter file and, when enabled, runs the custom
 * instrumentation tool on the ticked paths.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Windows;
using System.Xml.Linq;
using System.Reflection;
using System.Management;
using WebServerManager.EventArgs;
using System.Runtime.InteropServices;
using DotNetAgent.Util.Models;
using DotNetAgent.SettingsUI.Utilities;

namespace DotNetAgent.SettingsUI.ViewModel
{
    /// <summary>
    /// View model for standalone application filters
    /// </summary>
    public class StandAloneAppFiltersViewModel : BaseAppFilterViewModel
    {

        #region Public Event

        /// <summary>
        /// On Error event
        /// </summary>
        public event EventHandler<ExceptionEventArgs> OnError;

        #endregion

        #region Private Variable

        /// <summary>
        /// Private variable for Standalone AppFilter list
        /// </summary>
        private List<StandAloneAppFilterModel> standAloneAppFilters;

        /// <summary>
        /// Private variable for ProcessName list
        /// </summary>
        private List<string> processNames;

        /// <summary>
        /// Private variable for AppNameFilter list
        /// </summary>
        private List<string> appNameFilters;

        /// <summary>
        /// Private variable for MonitoredApplications list
        /// </summary>
        private Dictionary<string, string> monitoredApplications;

        /// <summary>
        /// Private variable for UseCalteRioNames
        /// </summary>
        private bool useCalteRioNames;

        /// <summary>
        /// Private variable for SelectAll
        /// </summary>
        private bool? selectAll = null;

        /// <summary>
        /// Private variable for AppFilterUpdate
        /// </summary>
        private bool appFilterUpdate = false;

        /// <summary>
        /// Private variable for AppFilterMaxThreshols
        /// </summary>
        private int appFilterMaxThreshold = 0;

        /// <summary>
        /// Private variable for MaxThresholdReached
        /// </summary>
        private bool maxThresholdReached = false;

        #endregion

        #region Public Variable

        /// <summary>
        /// MONITOREDAPPLICATIONS
        /// </summary>
        public const string MONITOREDAPPLICATIONS = "MonitoredApplications";

        /// <summary>
        /// USECALTERIONAMES
        /// </summary>
        public const string USECALTERIONAMES = "UseCalteRioNames";

        /// <summary>
        /// MONITORALL
        /// </summary>
        public const string MONITORALL = "MonitorAll";

        /// <summary>
        /// ROOT
        /// </summary>
        public const string ROOT = "ROOT";

        /// <summary>
        /// APPFILTERTHRESHOLD
        /// </summary>
        public const string APPFILTERTHRESHOLD = "AppFilterMaxThreshold";

        /// <summary>
        /// CANCHANGEAPMKEYS
        /// </summary>
        public const string CANCHANGEAPMKEYS = "CanChangeApmKeys";

        /// <summary>
        /// MAXTHRESHOLDREACHED
        /// </summary>
        public const string MAXTHRESHOLDREACHED = "MaxThresholdReached";

        /// <summary>
        /// MAXTHRESHOLDREACHEDMESSAGE
        /// </summary>
        public const string MAXTHRESHOLDREACHEDMESSAGE = "MaxThresholdReachedMessage";

        /// <summary>
        /// STANDALONEAPPFILTERS
        /// </summary>
        public const string STANDALONEAPPFILTERS = "StandAloneAppFilters";

        #endregion

        #region  Public Property 

        /// <summary>
        /// Gets or sets StandAloneAppFilters
        /// </summary>
        public List<StandAloneAppFilterModel> StandAloneAppFilters { get { return standAloneAppFilters; } private set { standAloneAppFilters = value; } }

        /// <summary>
        /// Gets or sets MonitoredApplications
        /// </summary>
        public Dictionary<string, string> MonitoredApplications
        {
            // Keys are process full names (lower-cased "name.exe", plus "_version" when a file
            // version was read); values are the display names written as the name attribute on
            // save.
            get { return monitoredApplications; }
            set
            {
                OnPropertyChanged(MONITOREDAPPLICATIONS);
            }
        }

        /// <summary>
        /// Gets or sets UseCalteRioNames
        /// </summary>
        public bool UseCalteRioNames { get { return useCalteRioNames; } set { SetUseCalteRioNames(value); } }

        /// <summary>
        /// Gets or sets EnableStandAloneApplication
        /// </summary>
        public bool EnableStandAloneApplication { get; set; }

        /// <summary>
        /// Gets or sets EnableCompetitorWarning
        /// </summary>
        public bool EnableCompetitorWarning { get; set; }

        /// <summary>
        /// Gets or sets MonitorAll
        /// </summary>
        public bool? MonitorAll
        {
            get { return selectAll; }
            set
            {
                // Comparing first means a repeated assignment, such as app_PropertyChanged
                // recomputing an unchanged state, does not run SetSelectAll again.
                if (selectAll != value)
                {
                    // The field is stored before SetSelectAll runs, so MonitorAll assignments made
                    // by row handlers during its loop compare against the new value.
                    selectAll = value;
                    SetSelectAll(value);
                }
            }
        }

        /// <summary>
        /// Gets or sets AppFilterMaxThreshold
        /// </summary>
        public int AppFilterMaxThreshold
        {
            get { return appFilterMaxThreshold; }
            set
            {
                // Stored before the update so the comparison in UpdateAppFilterThreshold uses the
                // new cap; with cap 5 and five ticked rows MaxThresholdReached becomes true.
                appFilterMaxThreshold = value;
                UpdateAppFilterThreshold();
            }
        }

        /// <summary>
        /// Gets or sets MaxThresholdReachedMessage
        /// </summary>
        public string MaxThresholdReachedMessage
        {
            get
            {
                // The resource text is used as a format pattern with the cap as its single
                // argument; with cap 10, a {0} placeholder shows 10.
                return string.Format(Convert.ToString(Application.Current.Resources["MonitoredAppsMaxCountWarning"]), this.AppFilterMaxThreshold);
            }
        }

        /// <summary>
        /// Gets or sets MaxThresholdReached
        /// </summary>
        public bool MaxThresholdReached
        {
            get { return maxThresholdReached; }
            set
            {
                // Stored without comparing, so each UpdateAppFilterThreshold call raises the
                // notification even when the flag is unchanged.
                maxThresholdReached = value;
                OnPropertyChanged(MAXTHRESHOLDREACHED);
            }
        }

        #endregion

        #region Private Variable

        /// <summary>
        /// SEPARATOR
        /// </summary>
        private char[] SEPARATOR = new char[] { ',' };

        #endregion  

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public StandAloneAppFiltersViewModel()
        {

        }

        #endregion

        #region Private Method

        /// <summary>
        /// Handles UpdateAppFilters event
        /// </summary>
        /// <param name="bAppFilterUpdate">bAppFilterUpdate value</param>
        private void UpdateAppFilters(bool bAppFilterUpdate = true)
        {
            // appFilterUpdate is true only while SetSelectAll flips rows in bulk; during that
            // window this method does nothing.
            if (appFilterUpdate) return;

            // true copies ticked rows into the dictionary (rows to dictionary); false sets each
            // row's Monitored from the dictionary keys (dictionary to rows).
            if (bAppFilterUpdate)
            {
                if (standAloneAppFilters != null && standAloneAppFilters.Count > 0)
                {
                    // Cleared and refilled so unticked rows drop out; with a null or empty row
                    // list the dictionary is left unchanged.
                    MonitoredApplications.Clear();
                    standAloneAppFilters.ForEach(p =>
                    {
                        // Rows sharing a ProcessFullName collapse to one entry, and the later
                        // row's display name wins.
                        if (p.Monitored) MonitoredApplications[p.ProcessFullName] = p.CalteRioName;
                    });
                }
            }
            else
            {
                if (MonitoredApplications != null && MonitoredApplications.Count > 0)
                {
                    // A row is ticked only if its full name is a key; with an empty dictionary
                    // this branch is skipped and rows keep their current flags.
                    standAloneAppFilters.ForEach(p => p.Monitored = MonitoredApplications.ContainsKey(p.ProcessFullName));
                }
            }

            // Runs in both directions so the cap warning follows the new tick count.
            UpdateAppFilterThreshold();
        }

        /// <summary>
        /// Handles UpdateMonitoredAppNames event
        /// </summary>
        /// <param name="bAppFilterUpdate">bAppFilterUpdate value</param>
        private void UpdateMonitoredAppNames(bool bAppFilterUpdate = true)
        {
            // true clears appNameFilters and pulls the dictionary onto the rows; false pushes the
            // rows into the dictionary and notifies bindings.
            if (bAppFilterUpdate)
            {
                appNameFilters.Clear();
                UpdateAppFilters(false);
            }
            else
            {
                UpdateAppFilters();
                // Raised after the rebuild so views bound to MonitoredApplications re-read the new
                // content.
                OnPropertyChanged(MONITOREDAPPLICATIONS);
            }
        }

        /// <summary>
        /// Handles SetUseCalteRioNames event
        /// </summary>
        /// <param name="value">value</param>
        private void SetUseCalteRioNames(bool value)
        {
            // Only an actual change triggers a resync; the resync copies each ticked row's current
            // CalteRioName into the dictionary.
            if (useCalteRioNames != value)
            {
                useCalteRioNames = value;
                UpdateAppFilters();
                OnPropertyChanged(USECALTERIONAMES);
            }
        }

        /// <summary>
        /// Handles SetSelectAll event
        /// </summary>
        /// <param name="bSelect">bSelect value</param>
        private void SetSelectAll(bool? bSelect = true)
        {
            // A null (indeterminate) value changes no row and only raises the MonitorAll
            // notification.
            if (bSelect.HasValue)
            {
                // Only rows whose flag differs are touched, so selecting an already uniform list
                // raises no row events and skips the threshold update.
                var allValues = standAloneAppFilters.FindAll(p => p.Monitored != bSelect.Value);
                if (allValues.Count > 0)
                {
                    // Suppresses UpdateAppFilters and UpdateAppFilterThreshold while rows change;
                    // each row's app_PropertyChanged handler still runs and recomputes MonitorAll.
                    appFilterUpdate = true;
                    for (int index = 0; index < allValues.Count; index++)
                    {
                        allValues[index].Monitored = bSelect.Value;
                    }
                    OnPropertyChanged(MONITOREDAPPLICATIONS);
                    // The flag is cleared before the threshold update, so the check runs once for
                    // the whole batch; ticking 12 rows with cap 10 sets MaxThresholdReached once
                    // instead of per row.
                    appFilterUpdate = false;
                    UpdateAppFilterThreshold();
                }
            }
            OnPropertyChanged(MONITORALL);
        }

        /// <summary>
        /// Handles UpdateApplicationStatus event
        /// </summary>
        internal void UpdateApplicationStatus()
        {
            // Only raises notifications so bindings re-read these values; no state changes here.
            OnPropertyChanged(CANCHANGEAPMKEYS);
            OnPropertyChanged(USECALTERIONAMES);
            OnPropertyChanged(MONITORALL);
        }

        /// <summary>
        /// Handles CanSave event
        /// </summary>
        /// <param name="parameter">parameter</param>
        /// <returns>bool True/False</returns>
        public bool CanSave(object parameter)
        {
            // Always allows saving, and refreshes the status notifications each time it is
            // queried.
            UpdateApplicationStatus();
            return true;
        }

        /// <summary>
        /// Handles Save event
        /// </summary>
        /// <param name="parameter">parameter</param>
        public void Save(object parameter)
        {
            try
            {
                // Rows are pushed into the dictionary first so the XML written next matches the
                // current ticks.
                UpdateMonitoredAppNames(false);
                SaveToAppData();
                // Runs after the filter XML is written; its own failures are reported through
                // OnError without stopping Save.
                SaveToDotNetCoreNetCoreAppFiltersData();
                // The instrumentation tool runs only when standalone monitoring is enabled.
                if (EnableStandAloneApplication)
                {
                    AddPackagesForCustomInstrumentation();
                }
            }
            catch (Exception ex)
            {
                // Reports through OnError and then rethrows, so the caller also sees the failure.
                LogException((ExceptionEventArgs)ex);
                throw;
            }
        }

        /// <summary>
        /// Handles SaveToDotNetCoreNetCoreAppFiltersData event 
        /// </summary>
        private void SaveToDotNetCoreNetCoreAppFiltersData()
        {
            try
            {
                string sConfigurationFile = ConfigUtility.GetDotNetCoreNetCoreAppFilterPath();
                // A missing .NET Core filter file is not created; the method just returns.
                if (!File.Exists(sConfigurationFile)) return;

                XDocument xdoc = XDocument.Load(sConfigurationFile);
                // Element returns null when the root element is not named "processes", and the
                // following call then throws into the catch below.
                XElement processElement = xdoc.Element("processes");
                // The value is bool.ToString output, "True" or "False".
                processElement.SetAttributeValue("enable.appfilter", EnableStandAloneApplication.ToString());
                xdoc.Save(sConfigurationFile);
            }
            catch (Exception ex)
            {
                // Failures are reported through OnError and not rethrown, so Save carries on.
                LogException((ExceptionEventArgs)ex);
            }
        }

        /// <summary>
        /// Handles SaveToAppData event
        /// </summary>
        private void SaveToAppData()
        {
            try
            {
                // The file is rebuilt from scratch on every save, replacing any earlier content.
                string sApplicationFilePath = Path.Combine(AgentUtility.GetDotNetAgentPath(), "standalone_appfilter.xml");
                XmlDocument xDocument = new XmlDocument();

                // The root element gets an enabled attribute ("True"/"False") and two
                // namespace-prefix declarations.
                XmlNode standAloneNode = xDocument.CreateElement("site24x7");

                XmlAttribute EnableAppFilterDefaultAttribute = xDocument.CreateAttribute("enabled");
                EnableAppFilterDefaultAttribute.Value= EnableStandAloneApplication.ToString();
                standAloneNode.Attributes.Append(EnableAppFilterDefaultAttribute);

                XmlAttribute xmlnsxsianAttribute = xDocument.CreateAttribute("xmlns:xsi");
                xmlnsxsianAttribute.Value = "http://www.w3.org/2001/XMLSchema-instance";
                standAloneNode.Attributes.Append(xmlnsxsianAttribute);

                XmlAttribute xmlnsxsdAttribute = xDocument.CreateAttribute("xmlns:xsd");
                xmlnsxsdAttribute.Value = "http://www.w3.org/2001/XMLSchema";
                standAloneNode.Attributes.Append(xmlnsxsdAttribute);

                xDocument.AppendChild(standAloneNode);

                XmlNode applications = xDocument.CreateElement("applications");
                standAloneNode.AppendChild(applications);

                foreach (string fullName in MonitoredApplications.Keys)
                {
                    string calteRioName = MonitoredApplications[fullName];
                    XmlNode standAloneFilterNode = xDocument.CreateElement("application");

                    XmlAttribute xExecutableAttribute = xDocument.CreateAttribute("executable");
                    xExecutableAttribute.Value = fullName;
                    standAloneFilterNode.Attributes.Append(xExecutableAttribute);

                    XmlAttribute xNameAttribute = xDocument.CreateAttribute("name");
                    xNameAttribute.Value = calteRioName;
                    standAloneFilterNode.Attributes.Append(xNameAttribute);
                    
                    applications.AppendChild(standAloneFilterNode);
                }

                // Tab indentation, platform newlines and UTF-8 without a byte-order mark.
                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "\t",
                    NewLineChars = Environment.NewLine,
                    NewLineHandling = NewLineHandling.Replace,
                    Encoding = new UTF8Encoding(false)
                };

                // The using block flushes and closes the writer so the file is complete when it
                // ends.
                using (XmlWriter xWriter = XmlWriter.Create(sApplicationFilePath, settings))
                {
                    xDocument.Save(xWriter);
                }
            }
            catch (Exception)
            {
                // Rethrows to Save, which reports the error through OnError and rethrows again.
                throw;
            }
        }

        /// <summary>
        /// Handles EnableMonitoringInProcessPath event
        /// </summary>
        private void EnableMonitoringInProcessPath()
        {
            // For each row, ticked rows get an agent config created or modified at their process
            // path with the display name and agent enabled; unticked rows have that config
            // deleted.
            foreach (StandAloneAppFilterModel app in StandAloneAppFilters)
            {
                var processPath = app.ProcessPath;

                if (app.Monitored)
                {
                    AgentAppConfigModel agentAppConfigModel = new AgentAppConfigModel();
                    agentAppConfigModel.ApplicationConfig = new ApplicationConfigModel();
                    agentAppConfigModel.ApplicationConfig.ApplicationName = app.CalteRioName;
                    agentAppConfigModel.IsAgentEnabled = true;

                    ConfigUtility.CreateOrModifyConfig(agentAppConfigModel, processPath);
                }
                else
                {
                    ConfigUtility.DeleteConfig(processPath);
                }
            }
        }

        /// <summary>
        /// Handles AddPackagesForCustomInstrumentation event
        /// </summary>
        private void AddPackagesForCustomInstrumentation()
        {
            // Collects the quoted paths of ticked rows that have a path; two rows give
            // "C:\a\x.exe" "C:\b\y.exe" followed by a trailing space.
            var strPaths = new StringBuilder();
            foreach (StandAloneAppFilterModel app in standAloneAppFilters)
            {
                if (app.Monitored && !string.IsNullOrEmpty(app.ProcessPath))
                    strPaths.AppendFormat("\"{0}\" ", app.ProcessPath);
            }
            // The tool is launched only when at least one path was collected.
            if (strPaths.Length > 0)
            {
                try
                {
                    var process = new Process();
                    process.StartInfo.FileName = SettingsUtility.CustomInstrumentationToolPath;
                    process.StartInfo.Arguments = strPaths.ToString();
                    // No shell and no window, so the tool runs hidden.
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    // Blocks the calling thread until the tool exits; the exit code is not read.
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    // Launch failures are only logged, so Save does not fail because of the tool.
                    AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Handles CanSelectAll event
        /// </summary>
        /// <param name="application">application</param>
        /// <returns></returns>
        public bool CanSelectAll(object application)
        {
            return true;
        }

        /// <summary>
        /// Handles SelectAll event
        /// </summary>
        /// <param name="application">application</param>
        public void SelectAll(object application)
        {
            // Calls SetSelectAll directly, so the MonitorAll field changes only through row change
            // handlers; UpdateAppFilters then copies the ticked rows into the dictionary.
            SetSelectAll(true);
            UpdateAppFilters();
        }

        /// <summary>
        /// Handles CanDeSelectAll event
        /// </summary>
        /// <param name="application">application</param>
        /// <returns>bool</returns>
        public bool CanDeSelectAll(object application)
        {
            // Deselect is offered only while at least one row is ticked.
            return standAloneAppFilters.Exists(p => p.Monitored);
        }

        /// <summary>
        /// Handles DeselectAll event 
        /// </summary>
        /// <param name="application">application</param>
        public void DeselectAll(object application)
        {
        }

        /// <summary>
        /// Handles app_PropertyChanged event 
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">PropertyChangedEventArgs</param>
        private void app_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            StandAloneAppFilterModel application = sender as StandAloneAppFilterModel;
            // Only StandAloneAppFilterModel senders are handled; any other sender is ignored.
            if (application == null) return;

            // Only Monitored changes matter here; other row property changes are ignored.
            if (e.PropertyName == "Monitored")
            {
                // Assigned through the MonitorAll property, so an unchanged state stops in its
                // setter.
                MonitorAll = GetMonitorState();
                UpdateAppFilterThreshold();
            }
        }

        /// <summary>
        /// Handles Initialize event
        /// </summary>
        /// <param name="monitoredApps">monitoredApps</param>
        /// <param name="maxMonitorCount">maxMonitorCount</param>
        /// <param name="enableStandAloneApplication">enableStandAloneApplication</param>
        public void Initialize(IReadOnlyStringDictionary monitoredApps, int maxMonitorCount, bool enableStandAloneApplication)
        {
            // The STANDALONEAPPFILTERS tag travels with the arguments; the list itself is built in
            // Worker_DoWork.
            AppFilterParamModel appFilterParamModel = new AppFilterParamModel(monitoredApps, maxMonitorCount, enableStandAloneApplication, STANDALONEAPPFILTERS);
            InitializeListInBackground(appFilterParamModel);
        }

        /// <summary>
        /// Handles DoWork event
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">DoWorkEventArgs</param>
        protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The argument is cast to AppFilterParamModel, and its MonitoredApps to
                // ReadOnlyStringDictionary, then copied into a mutable dictionary.
                var appFilterParamModel = e.Argument as AppFilterParamModel;
                appNameFilters = new List<string>();
                monitoredApplications = (appFilterParamModel.MonitoredApps as ReadOnlyStringDictionary).ToDictionary();
                // Going through the property calls UpdateAppFilters before any rows exist; its
                // null-or-empty guard leaves the fresh dictionary untouched.
                UseCalteRioNames = true;
                // Set on the field, so no threshold update runs yet; that happens after the rows
                // are loaded.
                appFilterMaxThreshold = appFilterParamModel.MaxMonitorCount;
                UpdateApplicationStatus();
                InitializeApplication();
                UpdateAppFilterThreshold();
                // Set after loading; the STANDALONEAPPFILTERS notification that follows tells the
                // view the list is ready.
                EnableStandAloneApplication = appFilterParamModel.EnableMonitoring;
                OnPropertyChanged(STANDALONEAPPFILTERS);
            }
            catch (Exception ex)
            {
                // Any failure during loading is reported through OnError and the worker ends
                // normally.
                LogException((ExceptionEventArgs)ex);
            }
        }

        /// <summary>
        /// Handles InitializeApplication event
        /// </summary>
        private void InitializeApplication()
        {
            // Both lists are recreated on every run, so earlier rows and their handlers are
            // dropped.
            try
            {
                processNames = new List<string>();
                standAloneAppFilters = new List<StandAloneAppFilterModel>();

                List<int> serviceProcessIds = null;
                // Collects the nonzero PIDs that host Windows services so those processes are
                // skipped below.
                var serviceQuery = @"SELECT ProcessId FROM Win32_Service where ProcessId<>0";
                using (var searcher = new ManagementObjectSearcher(serviceQuery))
                {
                    using (var collection = searcher.Get())
                    {
                        // WMI reports ProcessId as uint32, so it is unboxed as uint before
                        // converting to int.
                        serviceProcessIds = collection.Cast<ManagementObject>().Select(p => (int)(uint)p["ProcessId"]).ToList();
                    }
                }

                var query = @"SELECT ExecutablePath, ProcessId, Name FROM Win32_Process";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    using (var collection = searcher.Get())
                    {
                        // Joins live Process objects with WMI rows by PID, ordered by WMI Name; a
                        // process seen in only one snapshot drops out of the join.
                        var processes = (from p in Process.GetProcesses()
                                         join mo in collection.Cast<ManagementObject>()
                                         on p.Id equals (int)(uint)mo["ProcessId"]
                                         select new { Process = p, Mo = mo })
                                .OrderBy(d => d.Mo["Name"])
                                .Select(d => new { ProcessName = d.Process.ProcessName, ProcessId = d.Mo["ProcessId"], Path = (string)d.Mo["ExecutablePath"] });

                        if (serviceProcessIds == null) serviceProcessIds = new List<int>();
                        foreach (var process in processes)
                        {
                            string path = process.Path;
                            string processName = process.ProcessName;
                            string version = string.Empty ;
                            int processId =(int)(uint) process.ProcessId;
                            {
                                // Processes for which WMI gives no executable path are skipped.
                                if (string.IsNullOrEmpty(path))
                                {
                                    continue;
                                }
                                else
                                {
                                    if (serviceProcessIds.Contains(processId))
                                    {
                                        continue;
                                    }
                                }
                                var monitored = path.ToLower();
                                // Excludes paths under Windows or system folders or containing
                                // %systemroot%, paths containing three specific product folder
                                // names, and files that are not .NET assemblies.
                                if (!(monitored.Contains("%systemroot%") || monitored.Contains(@"\system32\") || monitored.Contains(@"\syswow64\") || monitored.Contains(@"\windows\"))
                                    && !monitored.ToLower().Contains("site24x7")
                                    && !monitored.ToLower().Contains("microsoft visual studio")
                                    && !monitored.ToLower().Contains("apm insight .net agent")
                                    && IsDotNetProgram(monitored))
                                {
                                    // The display file name comes from the process name plus
                                    // ".exe", not from the file name in the path.
                                    var processFileName = string.Format("{0}.exe", processName.Trim());
                                    
                                    
                                    
                                    try
                                    {
                                        // A version read failure is logged and the row is then
                                        // keyed without a version.
                                        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(path);
                                        if (fileVersionInfo != null)
                                            version = fileVersionInfo.FileVersion;
                                    }
                                    catch (Exception ex)
                                    {
                                        AgentLogger.Instance.Log.Error(ex.ToString());
                                    }
                                    var processFullName = string.Format("{0}{1}", processFileName.ToLower(), (string.IsNullOrEmpty(version) ? string.Empty : "_" + version));
                                    string calteRioName = $"{processName.Trim()}";
                                    // A saved display name replaces the default of the trimmed
                                    // process name.
                                    if (monitoredApplications.ContainsKey(processFullName))
                                    {
                                        calteRioName = monitoredApplications[processFullName];
                                    }
                                    var app = new StandAloneAppFilterModel(processFileName, calteRioName, path, processId, version);
                                    // Several instances of the same executable and version produce
                                    // a single row, the first in name order.
                                    if (!processNames.Contains(processFullName))
                                    {
                                        app.Monitored = monitoredApplications.ContainsKey(processFullName);
                                        standAloneAppFilters.Add(app);
                                        processNames.Add(processFullName);
                                        // Subscribed after setting Monitored, so the initial flag
                                        // does not fire the handler.
                                        app.PropertyChanged += app_PropertyChanged;
                                    }
                                }
                            }
                        }
                        // Saved entries with no running process are appended after all live rows.
                        ReadFromConfigFile();
                        // The tri-state is computed only once the full list, live and saved, is
                        // present.
                        MonitorAll = GetMonitorState();
                    }
                }

            }
            catch (Exception ex)
            {
                LogException((ExceptionEventArgs)ex);
            }
        }
        /// <summary>
        /// Adds a ticked row built from key and display name only for each saved key not matched by
        /// a running process; any exception is swallowed and leaves the rows added so far.
        /// </summary>
        private void ReadFromConfigFile()
        {
            try
            {
                foreach (var monitoredApp in MonitoredApplications.Keys)
                {
                    // Keys are compared after trimming; appended rows are not added to
                    // processNames.
                    if (!processNames.Contains(monitoredApp.Trim()))
                    {
                        var calteRioName = MonitoredApplications[monitoredApp];
                        var app = new StandAloneAppFilterModel(monitoredApp, calteRioName);
                        app.Monitored = true;
                        standAloneAppFilters.Add(app);
                        app.PropertyChanged += app_PropertyChanged;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Check whether given file is a .NET program
        /// </summary>
        /// <param name="filePath">filePath</param>
        /// <returns>bool True/False</returns>
        private bool IsDotNetProgram(string filePath)
        {
            try
            {
                using (var fileStream = File.OpenRead(filePath))
                {
                    // A file not starting with the two bytes "MZ" is rejected without loading it
                    // as an assembly.
                    if (fileStream.ReadByte() != 'M' || fileStream.ReadByte() != 'Z')
                    {
                        fileStream.Close();
                        return false;
                    }
                    fileStream.Close();
                }
                // GetAssemblyName throws for files without .NET metadata, which the catch turns
                // into false.
                var fileName = AssemblyName.GetAssemblyName(filePath);
                return true;
            }
            catch
            {
                // Unreadable, locked or missing files also yield false.
                return false;
            }
        }

        /// <summary>
        /// Check whether given file is a .NET program
        /// </summary>
        /// <param name="process">process</param>
        /// <returns>bool True/False</returns>
        public bool IsDotNetProcess(Process process)
        {
            // True when any loaded module name starts with "mscor", ignoring case; reading another
            // process's module list can throw, and nothing here catches it.
            IEnumerable<ProcessModule> dotNetModules =
                from ProcessModule pm in process.Modules
                where pm.ModuleName.StartsWith("mscor", StringComparison.InvariantCultureIgnoreCase)
                select pm;
            return dotNetModules.Any();
        }

        /// <summary>
        /// Get the current monitored state
        /// </summary>
        /// <returns>True/False</returns>
        private bool? GetMonitorState()
        {
            // false when no row is ticked, null when some row is ticked and any row is Skipped,
            // otherwise true; three rows with one ticked and none skipped give true.
            return standAloneAppFilters.Exists(p => p.Monitored) ? standAloneAppFilters.Exists(p => p.Skipped) ? null : (bool?)true : false;
        }

        /// <summary>
        /// Handles UpdateAppFilterThreshold event
        /// </summary>
        private void UpdateAppFilterThreshold()
        {
            // Skipped during SetSelectAll's bulk update, which calls this once afterwards.
            if (appFilterUpdate) return;
            OnPropertyChanged(APPFILTERTHRESHOLD);
            OnPropertyChanged(MAXTHRESHOLDREACHEDMESSAGE);
            // Only evaluated when rows exist, otherwise the previous flag stays; cap 10 with 10
            // ticked rows gives true, since the test is >=.
            if (this.StandAloneAppFilters != null && this.StandAloneAppFilters.Count > 0)
                this.MaxThresholdReached = this.StandAloneAppFilters.FindAll(p => p.Monitored).Count >= appFilterMaxThreshold;
        }

        /// <summary>
        /// Handles LogException event
        /// </summary>
        /// <param name="ex">ex</param>
        private void LogException(ExceptionEventArgs ex)
        {
            // With no subscribers the error is dropped silently.
            if (OnError != null) OnError(this, ex);

        }

        #endregion
    }
}
