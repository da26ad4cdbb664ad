/*
 * Lists the machine's Windows services whose executables pass a .NET Framework or .NET Core check,
 * lets the user mark which to monitor, and saves those choices. Initialize hands the saved
 * monitored-service dictionary, a maximum count and an enable flag to the base class's background
 * worker. Its Worker_DoWork builds one row per distinct process and seeds each row's Monitored
 * flag from that dictionary. Row changes feed app_PropertyChanged, which recomputes the tri-state
 * MonitorAll and the threshold warning. Save copies the row flags back into the dictionary, then
 * updates each service's registry environment, then rewrites the windows-service app-filter XML.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using DotNetAgent.BasicTypes;
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.SettingsUI.Utilities;
using DotNetAgent.Util;
using WebServerManager.EventArgs;
using Convert = System.Convert;

namespace DotNetAgent.SettingsUI.ViewModel
{
    public class WindowsAppFiltersViewModel : BaseAppFilterViewModel
    {
        public const string MONITOREDSERVICES = "MonitoredServices";
        public const string USECALTERIONAMES = "UseCalteRioNames";
        public const string MONITORALL = "MonitorAll";
        public const string ROOT = "ROOT";
        public const string APPFILTERTHRESHOLD = "AppFilterMaxThreshold";
        public const string CANCHANGEAPMKEYS = "CanChangeApmKeys";
        public const string MAXTHRESHOLDREACHED = "MaxThresholdReached";
        public const string MAXTHRESHOLDREACHEDMESSAGE = "MaxThresholdReachedMessage";
        private const string WINDOWSAPPFILTERS = "WindowsAppFilters";

        /// <summary>
        /// One row per distinct ProcessFullName; the list stays null until the background worker
        /// has run.
        /// </summary>
        private List<WindowsAppFilterModel> windowsAppFilters;
        private List<string> appNameFilters;
        /// <summary>
        /// Maps lower-cased ProcessFullName to service display name. It supplies the initial
        /// Monitored flags and receives the row flags when saving.
        /// </summary>
        private Dictionary<string, string> monitoredServices;
        /// <summary>
        /// Backing value for MonitorAll: true, false, or null for the mixed state reported by
        /// GetMonitorState.
        /// </summary>
        private bool? selectAll;
        /// <summary>
        /// Set while SetSelectAll changes rows in bulk; UpdateAppFilters and
        /// UpdateAppFilterThreshold return at once while it is true, so their work runs once after
        /// the loop.
        /// </summary>
        private bool appFilterUpdate;
        private int appFilterMaxThreshold;
        private bool maxThresholdReached;

        public event EventHandler<ExceptionEventArgs> OnError;

        public List<WindowsAppFilterModel> WindowsAppFilters
        {
          get { return windowsAppFilters; }
          private set { windowsAppFilters = value; }
        }

        public Dictionary<string, string> MonitoredServices
        {
            get
            {
                return monitoredServices;
            }
            set
            {
                OnPropertyChanged(MONITOREDSERVICES);
            }
        } 

        public bool EnableWindowsService { get; set; }
        
        public bool? MonitorAll
        {
            get
            {
                return selectAll;
            }
            set
            {
                // Only an actual change is pushed down to the rows; assigning null changes no row
                // and just raises the MonitorAll notification.
                if (selectAll != value)
                {
                    selectAll = value;
                    SetSelectAll(value);
                }
            }
        }

        public int AppFilterMaxThreshold
        {
            get
            {
                return appFilterMaxThreshold;
            }
            set
            {
                // Changing the limit immediately re-raises the threshold notifications and
                // recomputes MaxThresholdReached.
                appFilterMaxThreshold = value;
                UpdateAppFilterThreshold();
            }
        }

        public string MaxThresholdReachedMessage
        {
            get
            {
                // The resource string is used as a format pattern with the current threshold as
                // its single argument.
                return string.Format(Convert.ToString(Application.Current.Resources["MonitoredAppsMaxCountWarning"]),
                                                                       AppFilterMaxThreshold);
            }
        } 
        
        public bool MaxThresholdReached
        {
            get
            {
                return maxThresholdReached;
            }
            set
            {
                maxThresholdReached = value;
                OnPropertyChanged(MAXTHRESHOLDREACHED);
            }
        } 

        private char[] SEPARATOR = new char[] {','};

        public WindowsAppFiltersViewModel()
        {
        }

        /// <summary>
        /// The flag picks the direction. True rebuilds the dictionary from rows: A monitored and B
        /// not gives {a's lower-cased name: A's display name}. False pushes the dictionary into the
        /// rows. An empty row list leaves the dictionary untouched, and an empty dictionary leaves
        /// row flags untouched.
        /// </summary>
        private void UpdateAppFilters(bool bAppFilterUpdate = true)
        {
            if (appFilterUpdate) return;
            
            if (bAppFilterUpdate)
            { 
                if (windowsAppFilters != null && windowsAppFilters.Count > 0)
                {
                    MonitoredServices.Clear();
                    windowsAppFilters.ForEach(p =>
                    {
                        if (p.Monitored)
                            MonitoredServices[p.ProcessFullName.ToLower()] = p.ServiceDisplayName;
                    });
                }                
            }
            else
            {
                if (MonitoredServices != null && MonitoredServices.Count > 0)
                {
                    windowsAppFilters.ForEach(p => p.Monitored = MonitoredServices.ContainsKey(p.ProcessFullName.ToLower()));
                }
            }

            UpdateAppFilterThreshold();
        }        

        private void UpdateMonitoredAppNames(bool bAppFilterUpdate = true)
        {
            // True clears appNameFilters and copies dictionary into rows; false (used by Save)
            // copies rows into dictionary and notifies bindings.
            if (bAppFilterUpdate)
            {
                appNameFilters.Clear();
                UpdateAppFilters(false);
            }
            else
            {   
                UpdateAppFilters();
                OnPropertyChanged(MONITOREDSERVICES);
            }
        }

        private void SetSelectAll(bool? bSelect = true)
        {
            if (bSelect.HasValue)
            {
                // Only rows whose flag differs from the target are changed; if none differ, only
                // the MonitorAll notification is raised.
                var containsRemainingSelection = windowsAppFilters.FindAll(p => p.Monitored != bSelect.Value);
                
                if (containsRemainingSelection.Count > 0)
                {
                    appFilterUpdate = true;
                    for (int ctr = 0; ctr < containsRemainingSelection.Count; ctr++)
                    {
                        containsRemainingSelection[ctr].Monitored = bSelect.Value;
                    }

                    OnPropertyChanged(MONITOREDSERVICES);
                    appFilterUpdate = false;
                    // Runs after the guard is cleared, so the threshold check happens once for the
                    // whole batch.
                    UpdateAppFilterThreshold();
                }
            }

            OnPropertyChanged(MONITORALL);
        }

        internal void UpdateServiceStatus()
        {
            OnPropertyChanged(MONITORALL);
        }       

        public bool CanSave(object parameter)
        {
            // Refreshes the MonitorAll binding each time the command state is queried; saving is
            // always allowed.
            UpdateServiceStatus();

            return true;
        }

        public void Save(object parameter)
        {
            try
            {   
                // Order matters: the dictionary is synced from the rows first, then registry, then
                // XML. An exception is reported through OnError and rethrown, and steps already
                // done are not undone.
                UpdateMonitoredAppNames(false);
                UpdateRegistryEnvironment();
                SaveToDotNetCoreAgentWinAppFiltersData();
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
        }

        private void SaveToDotNetCoreAgentWinAppFiltersData()
        {
            string dotNetCoreAgentWinAppFilterPath = ConfigUtility.GetDotNetCoreAgentWinAppFilterPath(); ;

            // The file is only updated when it already exists. The root "windowsServices" element
            // gets enable.appfilter as "True" or "False", and all its children are replaced by one
            // windowsService element per monitored row.
            if (File.Exists(dotNetCoreAgentWinAppFilterPath))
            {
                XDocument document = XDocument.Load(dotNetCoreAgentWinAppFilterPath);
                
                var rootElement = document.Element("windowsServices");
                rootElement.SetAttributeValue("enable.appfilter", EnableWindowsService.ToString());

                rootElement.RemoveNodes();
                foreach (var item in WindowsAppFilters)
                {
                    if (item.Monitored)
                    {
                        var element = new XElement("windowsService", new XAttribute("ServiceName", item.ServiceName.ToLower()),
                                                                     new XAttribute("ServiceDisplayName", item.ServiceDisplayName),
                                                                     new XAttribute("MonitorName", item.MonitorName));
                        rootElement.Add(element);
                    }
                }

                document.Save(dotNetCoreAgentWinAppFilterPath);   
            }
        }

        private void AddPackagesForCustomInstrumentation()
        {
            // Builds a space-separated list of quoted paths of monitored rows, e.g. "\"C:\a.exe\"
            // \"C:\b.exe\" ". The tool runs hidden, and the call blocks until it exits; when
            // nothing is monitored, it is not started.
            var builder = new StringBuilder();

            foreach (var item in windowsAppFilters)
            {
                if(item.Monitored)
                    builder.AppendFormat("\"{0}\" ",item.ServicePath);
            }

            if (builder.Length > 0)
            {
                try
                {
                    var startInfo = new Process();
                    startInfo.StartInfo.FileName = SettingsUtility.CustomInstrumentationToolPath;
                    startInfo.StartInfo.Arguments = builder.ToString();
                    startInfo.StartInfo.UseShellExecute = false;
                    startInfo.StartInfo.CreateNoWindow = true;
                    startInfo.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.Start();
                    startInfo.WaitForExit();
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }
            }
        }

        private void UpdateRegistryEnvironment()
        {
            try
            {
                foreach (var item in windowsAppFilters)
                {
                    var key = item.ServiceName;

                    // Each row gets its environment set only when it is monitored and the global
                    // flag is on. Turning EnableWindowsService off therefore removes the
                    // environment from every listed service.
                    if (item.Monitored && EnableWindowsService)
                    {
                        SettingsUtility.SetServiceRegistryEnvironment(item.ServiceName);
                    }
                    else
                    {
                        SettingsUtility.RemoveServiceRegistryEnvironment(item.ServiceName);
                    }                    
                }
            }
            catch
            {
                throw;
            }
        }        

        public bool CanSelectAll(object application)
        {
            return true;
        }        

        public void SelectAll(object application)
        {
            SetSelectAll(true);
            UpdateAppFilters();
        }

        public bool CanDeSelectAll(object application)
        {
            // Deselection is offered only while at least one row is monitored.
            return windowsAppFilters.Exists(p => p.Monitored); 
        }

        public void DeselectAll(object application)
        {
        }

        private void app_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var windowsAppFilter = sender as WindowsAppFilterModel;
            if (windowsAppFilter == null) return;
            // Only Monitored changes matter; other row property changes are ignored.
            if (e.PropertyName == "Monitored")
            {
                MonitorAll = GetMonitorState();
                UpdateAppFilterThreshold();
            }
        }

        public void Initialize(IReadOnlyStringDictionary monitoredApps, int maxMonitorCount, bool enableWindowsService)
        {
            var appFilterParamModel = new AppFilterParamModel(monitoredApps, maxMonitorCount, enableWindowsService,
                                                              WINDOWSAPPFILTERS);
            // The work runs on the base class's background worker, and the arguments arrive in
            // Worker_DoWork through DoWorkEventArgs.Argument.
            InitializeListInBackground(appFilterParamModel);
        }

        protected override void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var appFilterParamModel = e.Argument as AppFilterParamModel;
            // The dictionary and threshold must be set before InitializeApplication, because each
            // new row's Monitored flag is looked up in monitoredServices.
            appNameFilters = new List<string>();
            monitoredServices = (appFilterParamModel.MonitoredApps as ReadOnlyStringDictionary).ToDictionary();
            appFilterMaxThreshold = appFilterParamModel.MaxMonitorCount;
            UpdateServiceStatus();
            InitializeApplication();
            UpdateAppFilterThreshold();
            // Set after the rows are built; the final notification tells bindings the row list is
            // ready.
            EnableWindowsService = appFilterParamModel.EnableMonitoring;
            OnPropertyChanged(WINDOWSAPPFILTERS);
        }

        private void InitializeApplication()
        {
            try
            {
                // Services are skipped when they have no ImagePath, when the path is under a
                // Windows system folder (checked on lower-cased text), or when the name matches
                // the listed exclusions. They are also skipped when neither .NET check passes.
                // Rows are de-duplicated by ProcessFullName, so the first service with a key wins.
                var applicationNameCache = new List<string>();
                windowsAppFilters = new List<WindowsAppFilterModel>();
                var services = ServiceController.GetServices();
                foreach (var service in services)
                {
                    var imagePath = GetImagePath(service.ServiceName);
                    if(string.IsNullOrEmpty(imagePath))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        if (!imagePath.ToLower().Contains("%systemroot%") && //ignore services in sysroot
                            !imagePath.ToLower().Contains("\\system32\\") &&
                            !imagePath.ToLower().Contains("\\syswow64\\") &&
                            !imagePath.ToLower().Contains("\\windows\\") &&
                            service.ServiceName.ToLower() != "calteriohelperservice" && //ignore any evsavo service
                            !service.ServiceName.ToLower().Contains("evsavo") &&
                            !service.ServiceName.ToLower().Contains("welrerel"))
                        {
                            var exePath = string.Empty;

                            //this operation can throw exception of arg out of range
                            try
                            {
                                // Keeps only the text inside leading quotes: "\"C:\Program
                                // Files\App\app.exe\" -svc" becomes C:\Program Files\App\app.exe.
                                // Unquoted paths are left as they are.
                                imagePath = Regex.Replace(imagePath, "^\"([^\"]*)\".*$", "$1");
                                exePath = Path.GetFileName(imagePath);
                            }
                            catch (Exception exception)
                            {
                                LogException(exception);
                                continue;
                            }
                        
                            if (!string.IsNullOrEmpty(imagePath))
                            {
                                if (!IsDotNetProgram(imagePath) && !IsDotNetCoreProgram(imagePath))
                                {
                                    continue;
                                }
                            }                           

                            var fileVersion = string.Empty;
                            try
                            {
                                // Version lookup is best-effort; on an exception it is logged and
                                // the version stays empty.
                                var fileVersionInfo = FileVersionInfo.GetVersionInfo(imagePath.Trim());
                                if (fileVersionInfo != null) fileVersion = fileVersionInfo.FileVersion;
                            }
                            catch (Exception ex)
                            {
                                LogException(ex);
                            }                           

                            var windowsAppFilter = new WindowsAppFilterModel(service.ServiceName.ToLower().Trim(), 
                                                                             service.DisplayName,imagePath.Trim(), 
                                                                             exePath, fileVersion); 
                            var appKey = windowsAppFilter.ProcessFullName;
                        
                            if (!applicationNameCache.Contains(appKey))
                            {
                                windowsAppFilter.Monitored = monitoredServices.ContainsKey(appKey);
                                windowsAppFilters.Add(windowsAppFilter);
                                windowsAppFilter.PropertyChanged += app_PropertyChanged;
                                applicationNameCache.Add(appKey);
                            }
                        }
                    }
                }

                // An exception anywhere above is logged, and the rows added so far are kept.
                MonitorAll = GetMonitorState();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        private bool IsDotNetProgram(String filePath)
        {
            try
            {
                // A file must start with the "MZ" executable signature;
                // AssemblyName.GetAssemblyName then throws for native images, and any exception
                // yields false.
                using (var fileStream = File.OpenRead(filePath))
                {
                    if (fileStream.ReadByte() != 'M')
                        return false;
                    if (fileStream.ReadByte() != 'Z')
                        return false;

                    fileStream.Close();
                }
                var assemblyName = AssemblyName.GetAssemblyName(filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsDotNetCoreProgram(string path)
        {
            // .NET Core detection looks for a sibling runtime config: C:\Svc\worker.exe is
            // accepted if C:\Svc\worker.runtimeconfig.json exists.
            var directory = Path.GetDirectoryName(path);
            var assemblyname = Path.GetFileNameWithoutExtension(path);
            var runtimeConfigPath = Path.Combine(directory, assemblyname + ".runtimeconfig.json");
            return File.Exists(runtimeConfigPath) ;
        }
        
        private string GetImagePath(string serviceName)
        {
            string registryPath = @"System\CurrentControlSet\services\" + serviceName;
            string imagePath = null;
            using(var registryUtil = new RegistryUtility())
            {
                // Any read failure leaves imagePath null, and the caller then skips the service.
                try
                {
                    imagePath = registryUtil.GetString(registryPath, @"ImagePath");
                }
                catch
                {
                }
            }
            return imagePath;
        }

        private bool? GetMonitorState()
        {
            // Returns false when no row is monitored. It returns true when any row is monitored
            // and none is Skipped, so [monitored, unmonitored] gives true. When rows are monitored
            // and any row is Skipped, it returns null.
            var state = windowsAppFilters.Exists(p => p.Monitored);
            bool? selectAll = state;
            if (selectAll.Value)
            {
                selectAll = windowsAppFilters.Exists(p => p.Skipped) ? (bool?)null : selectAll;
            }

            return selectAll;
        }

        private void UpdateAppFilterThreshold()
        {
            // Suppressed during bulk selection. Otherwise both notifications are always raised,
            // and MaxThresholdReached is recomputed only when rows exist: a limit of 5 with 5
            // monitored gives true, because the comparison is >=.
            if (appFilterUpdate) return;

            OnPropertyChanged(APPFILTERTHRESHOLD);
            OnPropertyChanged(MAXTHRESHOLDREACHEDMESSAGE);
            
            if (WindowsAppFilters != null && WindowsAppFilters.Count > 0)
                MaxThresholdReached = WindowsAppFilters.FindAll(p => p.Monitored).Count >= appFilterMaxThreshold;
        }

        private void LogException(ExceptionEventArgs e)
        {
            // Errors are only forwarded when a handler is attached; otherwise they are dropped.
            if (OnError != null) OnError(this, e);
        }
    }
}
