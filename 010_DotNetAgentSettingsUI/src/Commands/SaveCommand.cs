/*
 * Turns the settings held in a ConfigModel into agent files and machine state when the user saves.
 * Execute runs five steps in a fixed order: the main and filter property files, service settings,
 * background transaction and updater files, then machine-wide profiler environment variables. Each
 * step builds a StringDictionary of key=value pairs from the model and hands it to SaveToAppData,
 * SaveToMonitors or the .NET Core path, which all lead to WriteToFile; that either merges
 * properties through PropertyFileWriter or rewrites the file's non-comment lines. File errors are
 * collected in Exceptions and raised through OnError rather than thrown, while failures outside
 * those helpers escape Execute. Two smaller commands save IIS changes and transaction rename
 * patterns.
 */
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.SettingsUI.Utilities;
using DotNetAgent.Util;
using JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Input;
using System.Xml.Linq;
using WebServerManager;
using WebServerManager.EventArgs;
using WebServerManager.Util;

namespace DotNetAgent.SettingsUI.Commands
{
    /// <summary>
    /// One instance keeps the model reference and the Exceptions list across calls; Exceptions is
    /// never cleared, so a second Execute on the same instance also reports the errors of the first
    /// run.
    /// </summary>
    public class SaveCommand : ICommand
    {
        private const string SERVICES = "System\\CurrentControlSet\\services\\";
        /// <summary>
        /// File name of the JSON config that SaveToDataExporterConfig reads and rewrites under the
        /// install path's Data Exporter\conf folder.
        /// </summary>
        private const string CONFIGURATION_JSON = "configuration.json";
        /// <summary>
        /// Name of the environment variable holding the install root; SaveToDataExporterConfig
        /// reads it from the process environment, SetProfilerEnvironment at machine scope and
        /// throws if it is unset while enabling.
        /// </summary>
        private const string SITE24X7_APM_INSTALL_PATH = "SITE24X7_APM_INSTALL_PATH";

        //Reference model to get the latest model updates from UI.
        public ConfigModel configModel;

        /// <summary>
        /// Errors caught by the write helpers, in first-seen order with repeats of the same
        /// instance skipped; callers have to inspect this after Execute because those errors are
        /// not rethrown.
        /// </summary>
        public List<Exception> Exceptions { get; private set; }

        public SaveCommand(ConfigModel configModel)
        {
            this.configModel = configModel;
            Exceptions = new List<Exception>();
        }

        /// <summary>
        /// Only a null model disables the command; SaveTransactionNamesCommand passes null to the
        /// constructor and overrides this check.
        /// </summary>
        public virtual bool CanExecute(object parameter)
        {
            return (configModel != null);
        }

        /// <summary>
        /// Never raised by this class, so bound controls keep the CanExecute value they first read.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The order matters: app config, then service, background transaction and update config,
        /// then the profiler environment; any exception escaping here is logged and rethrown to
        /// the caller.
        /// </summary>
        public virtual void Execute(object parameter)
        {
            try
            {
                // GetProperties, called inside this step, also changes registry settings; if this
                // step throws, all later steps, including the profiler variables, are skipped.
                SaveAppConfig();
                SaveServiceConfig();
                SaveBgTransactionConfig();
                SaveUpdaterConfig();
                // When enabling, this step throws if the install path variable is missing, after
                // every file above has already been written.
                SetProfilerEnvironment();
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception during property file save: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Targets one file in the .NET agent folder; a null dictionary is a no-op, and with
        /// reWrite set a missing file is left untouched by ReWriteToFile.
        /// </summary>
        protected void SaveToAppData(StringDictionary dictionary, string configFileName, bool reWrite = false)
        {
            if (dictionary == null)
                return;

            string configFile = Path.Combine(AgentUtility.GetDotNetAgentPath(), configFileName);

            WriteToFile(configFile, dictionary, reWrite);
        }

        /// <summary>
        /// Same as SaveToAppData for the .NET Core agent folder, but only when the file already
        /// exists, so it never creates a config there.
        /// </summary>
        private void SaveToDotNetCoreAgentAppData(StringDictionary dictionary, string configFileName, bool reWrite = false)
        {
            if (dictionary == null)
                return;

            string configFile = Path.Combine(ConfigUtility.GetDotNetCoreAgentPath(), configFileName);
            if (File.Exists(configFile))
                WriteToFile(configFile, dictionary, reWrite);
        }

        /// <summary>
        /// Rebuilds the .NET Core IIS filter XML from the model: sets the root's enable flag, drops
        /// all child nodes, then adds one application element per monitored .NET Core app. Nothing
        /// happens if the file is absent, and errors here are not caught.
        /// </summary>
        private void SaveToDotNetCoreAgentAppFiltersData()
        {
            string filtersFile = ConfigUtility.GetDotNetCoreAgentIISAppFilterPath();
            if (File.Exists(filtersFile))
            {
                XDocument document = XDocument.Load(filtersFile);
                XElement filters = document.Element("applications");
                filters.SetAttributeValue("enable.appfilter", configModel.AppFilterConfig.UseAppFilter.ToString());
                // RemoveNodes clears child elements and comments but keeps attributes, so the flag
                // set just above survives.
                filters.RemoveNodes();

                foreach (AppFilterModelCore appFilterModel in configModel.AppFilterConfig.MonitoredAppNamesNetCore.Values)
                {
                    // Application paths are lowercased before storing, e.g. /Shop/API becomes
                    // /shop/api; pool and monitor names are kept as entered.
                    var filter = new XElement("application", new XAttribute("ApplicationPath", appFilterModel.ApplicationPath.ToLower()),
                                                             new XAttribute("AppPoolName", appFilterModel.AppPoolName),
                                                             new XAttribute("MonitorName", appFilterModel.MonitorName));

                    filters.Add(filter);
                }
                document.Save(filtersFile);
            }
        }

        /// <summary>
        /// Applies the same dictionary to each per-monitor copy of the file that
        /// AgentInstanceUtility finds under the agent folder; an empty list writes nothing.
        /// </summary>
        protected void SaveToMonitors(StringDictionary dictionary, string configFileName, bool reWrite = false)
        {
            if (dictionary == null)
                return;

            List<string> configFiles = AgentInstanceUtility.GetConfigFiles(AgentUtility.GetDotNetAgentPath(), configFileName);
            int fileCount = configFiles.Count;

            for (int i = 0; i < fileCount; i++)
            {
                WriteToFile(configFiles[i], dictionary, reWrite);
            }
        }

        /// <summary>
        /// Central write path: reWrite replaces all property lines, otherwise PropertyFileWriter
        /// replaces matching properties in the file. Any exception is recorded through LogException
        /// instead of propagating, so one failing file does not stop the others.
        /// </summary>
        protected virtual void WriteToFile(string fileName, StringDictionary dictionary, bool reWrite = false)
        {
            try
            {
                if (dictionary == null)
                    return;

                if (reWrite)
                    ReWriteToFile(fileName, dictionary);
                else
                {
                    PropertyFileWriter writer = new PropertyFileWriter(dictionary, fileName);
                    writer.ReplaceProperties(fileName, false);
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }
        
        /// <summary>
        /// Keeps lines starting with # and empty lines in their original order, deletes every other
        /// line, then appends one key=value line per dictionary entry. Example: lines "# x", "a=1",
        /// "" with {b=2} become "# x", "", "b=2". A missing file is left alone.
        /// </summary>
        protected void ReWriteToFile(string fileName, StringDictionary dictionary)
        {
            if (dictionary == null)
                return;

            try
            {
                if (File.Exists(fileName))
                {
                    List<string> lines = new List<string>(File.ReadAllLines(fileName));
                    // A whitespace-only line is not empty, so it counts as a property line and is
                    // removed.
                    lines.RemoveAll(p => !p.StartsWith("#") && !string.IsNullOrEmpty(p));
                    // StringDictionary stores keys in lower case and enumerates them in hash
                    // order, so written keys appear lowercased and not in insertion order.
                    foreach (string key in dictionary.Keys)
                    {
                        lines.Add(string.Format("{0}={1}", key, dictionary[key]));
                    }
                    File.WriteAllLines(fileName, lines.ToArray());
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }
        
        /// <summary>
        /// Records an error once per exception instance and notifies OnError subscribers; a null
        /// exception is ignored.
        /// </summary>
        protected void LogException(Exception ex)
        {
            if (ex == null)
                return;

            if (Exceptions != null && !Exceptions.Contains(ex))
            {
                Exceptions.Add(ex);
            }

            if (OnError != null)
                OnError(this, ex);
        }

        /// <summary>
        /// Raised for every logged exception, including repeats of an instance already held in
        /// Exceptions.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> OnError;

        /// <summary>
        /// Builds the main property set from the model. The license key prefers the stored
        /// encrypted value and falls back to the plain one; EncryptLicenseKey returns the value to
        /// write plus the security key, start time and agent id used below. Optional groups
        /// (exporter, proxy, collection tuning) are only added when their switch is on.
        /// </summary>
        private StringDictionary GetProperties()
        {
            StringDictionary configModels = new StringDictionary();

            string desLicenKey = string.Empty;
            string encLicenKey = string.Empty;
            string securityKey = string.Empty;

            desLicenKey = configModel.ApmConfig.EncryptedLicenseKey;
            if (string.IsNullOrEmpty(desLicenKey))
                desLicenKey = configModel.ApmConfig.LicenseKey;

            configModels["apm.host"] = configModel.ApmConfig.ApmHost;
            configModels["apm.port"] = configModel.ApmConfig.ApmPort.ToString();
            configModels["apm.protocol.https"] = configModel.AgentSettingsConfig.HttpsProtocol.ToString();

            string configPath = AgentUtility.GetConfigPath();
            string startTime, agentId;
            bool generateNewId;
            encLicenKey = AgentUtility.EncryptLicenseKey(configPath, desLicenKey, out securityKey, out startTime, out agentId, out generateNewId);

            configModels["CALTERIO_AGENT_START_TIME"] = startTime;
            configModels["CALTERIO_AGENT_ID"] = agentId;

            configModels["license.key"] = encLicenKey;
            // Exporter mode adds the exporter host and both ports; direct mode writes only the
            // mode name taken from the Communication enum.
            if (configModel.ApmConfig.EnableExporter)
            {
                configModels["WELREREL_COMMUNICATION_MODE"] = "ExporterService";
                configModels["APM_EXPORTER_HOST"] = configModel.ApmConfig.ExporterHost;
                configModels["APM_EXPORTER_DATA_PORT"] = configModel.ApmConfig.ExporterDataPort.ToString();
                configModels["APM_EXPORTER_STATUS_PORT"] = configModel.ApmConfig.ExporterStatusPort.ToString();
            }
            else
                configModels["WELREREL_COMMUNICATION_MODE"] = BasicTypes.Communication.CommunicationMode.Direct.ToString();

            configModels["behind.proxy"] = configModel.ApmConfig.IsBehindProxy.ToString();
            if (configModel.ApmConfig.IsBehindProxy)
            {
                configModels["proxy.server.host"] = configModel.ApmConfig.ProxyServerHost;
                configModels["proxy.server.port"] = configModel.ApmConfig.ProxyServerPort.ToString();
                configModels["proxy.auth.username"] = configModel.ApmConfig.ProxyAuthUser;
                // The password is AES-encrypted with the security key returned by
                // EncryptLicenseKey above, so it depends on that call having run first.
                configModels["proxy.auth.password"] = PasswordConverter.EncryptPasswordAES(configModel.ApmConfig.ProxyAuthPassword, securityKey, "");
            }

            configModels["apdex.threshold"] = configModel.AgentSettingsConfig.ApdexT.ToString();
            configModels["transaction.skip.listening"] = configModel.AgentSettingsConfig.TransactionSkipListening;

            configModels["sql.capture.enabled"] = configModel.SqlConfig.CanCaptureSql.ToString();
            configModels["transaction.trace.sql.stacktrace.threshold"] = configModel.SqlConfig.SqlTraceT.ToString();
            configModels["transaction.trace.sql.parametrize"] = configModel.SqlConfig.TransactionTraceSqlParameterize.ToString();

            configModels["webtransaction.trace.input.params.record"] = configModel.HttpParamsConfig.RecordHttpParams.ToString();
            configModels["webtransaction.trace.input.params.ignore"] = configModel.HttpParamsConfig.IgnoreKeys;

            configModels["enable.logs"] = configModel.LogConfig.EnableLogs.ToString();
            configModels["calterio.log.dir"] = configModel.LogConfig.LogDir;
            configModels["calterio.log.level"] = configModel.LogConfig.LogLevel;

            configModels["disable.finish.sequence"] = configModel.PerformanceConfig.DisableFinishSequence.ToString();
            configModels["enable.metric.trace.collection.optimisation"] = configModel.PerformanceConfig.EnableMetricTraceCollectionOptimisation.ToString();
            // The seven tuning values below are only written when the optimisation switch is on.
            if (configModel.PerformanceConfig.EnableMetricTraceCollectionOptimisation)
            {
                configModels["metric.collection.rest.interval"] = configModel.PerformanceConfig.MetricCollectionRestInterval.ToString();
                configModels["metric.collection.threshold"] = configModel.PerformanceConfig.MetricCollectionThreshold.ToString();
                configModels["metricstore.metric.bucket.size"] = configModel.PerformanceConfig.MetricStoreBucketSize.ToString();

                configModels["trace.collection.rest.interval"] = configModel.PerformanceConfig.TraceCollectionRestInterval.ToString();
                configModels["trace.collection.threshold"] = configModel.PerformanceConfig.TraceCollectionThreshold.ToString();
                configModels["transaction.tracestore.size"] = configModel.PerformanceConfig.TransactionStoreBucketSize.ToString();
                configModels["trace.collection.threshold.min"]= configModel.PerformanceConfig.TraceCollectionThresholdMin.ToString();
            }
            configModels["transaction.trace.enabled"] = configModel.SequenceTrackConfig.IsSTEnabled.ToString();
            configModels["transaction.trace.threshold"] = configModel.SequenceTrackConfig.STT.ToString();
            configModels["transaction.tracking.request.interval"] = configModel.TransactionTrackingRequestInterval.ToString();
            configModels["component.trace.threshold"] = configModel.SequenceTrackConfig.ComponentTraceThreshold.ToString();

            configModels["cputime.threshold"] = configModel.SequenceTrackConfig.CPUTimeThreshold.ToString();
            configModels["cputime.capture.enabled"] = configModel.SequenceTrackConfig.CPUTimeCaptureEnabled.ToString();

            // Changes registry state rather than the dictionary, and runs on every save before any
            // main config file is written.
            SetLoaderOptimization(configModel.ApmConfig.MultiDomainSupport);

            return configModels;
        }

        /// <summary>
        /// For both the W3SVC and WAS service keys, adds COMPLUS_LoaderOptimization=1 when bSet is
        /// true and removes it otherwise.
        /// </summary>
        private void SetLoaderOptimization(bool bSet)
        {
            string[] registries = new string[] { "System\\CurrentControlSet\\services\\W3SVC", "System\\CurrentControlSet\\services\\WAS" };
            foreach (string hkey in registries)
            {
                if (bSet)
                    RegistryUIUtility.SetLoaderOptimizationForRegistryPath(hkey, "COMPLUS_LoaderOptimization=1");
                else
                    RegistryUIUtility.RemoveLoaderOptimizationForRegistryPath(hkey);
            }
        }

        /// <summary>
        /// Returns an empty dictionary when IIS is not compatible or reading the filter fails;
        /// since it is not null, SaveToAppData then rewrites appfilter.conf with no properties,
        /// keeping only its comment and empty lines.
        /// </summary>
        private StringDictionary GetAppFilterProperties()
        {
            StringDictionary properties = new StringDictionary();
            try
            {
                if (IsIISCompatible())
                {
                    properties["use.app.filters"] = configModel.AppFilterConfig.UseAppFilter.ToString();
                    // The as-cast gives null for any other dictionary type; the app names are
                    // stored as a single JSON object string.
                    properties["include.app.names"] = JSONFormatter.Instance.ToJSON(((configModel.AppFilterConfig.MonitoredAppNames as ReadOnlyStringDictionary)).ToHashTable());
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return properties;
        }

        /// <summary>
        /// Same pattern for Windows services, without the IIS compatibility check.
        /// </summary>
        private StringDictionary GetWinAppFilterProperties()
        {
            StringDictionary properties = new StringDictionary();
            try
            {
                properties["enable.windows.services"] = configModel.WindowsAppFilterConfig.EnableWindowsService.ToString();
                properties["include.service.names"] = JSONFormatter.Instance.ToJSON(((configModel.WindowsAppFilterConfig.MonitoredServiceNames as ReadOnlyStringDictionary)).ToHashTable());
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return properties;
        }

        /// <summary>
        /// Writes the main settings to the agent folder, the .NET Core folder and every monitor,
        /// mirrors part of them into the exporter JSON, then rewrites the IIS and Windows filter
        /// files. App pools are recycled only when AppFilterModel reports the service running.
        /// </summary>
        private void SaveAppConfig()
        {
            StringDictionary dict = GetProperties();

            SaveToAppData(dict, "calterio.conf");
            SaveToDotNetCoreAgentAppData(dict, "calterio.conf");
            SaveToMonitors(dict, "calterio.conf");

            SaveToDataExporterConfig(dict);

            StringDictionary appFilterDict = GetAppFilterProperties();
            SaveToAppData(appFilterDict, "appfilter.conf", true);
            SaveToDotNetCoreAgentAppFiltersData();
            SaveToMonitors(appFilterDict, "appfilter.conf", true);

            StringDictionary winAppFilterDict = GetWinAppFilterProperties();
            SaveToAppData(winAppFilterDict, "windows_appfilter.conf", true);
            SaveToMonitors(winAppFilterDict, "windows_appfilter.conf", true);

            if (AppFilterModel.ServiceRunning)
                RecycleAppPools();
        }

        /// <summary>
        /// Copies license, host, start time, agent id and proxy settings into the exporter's JSON
        /// file when the install path variable is set and the exporter folder exists; a file that
        /// does not yield a Hashtable is left unchanged, and any failure is logged, not thrown.
        /// </summary>
        private void SaveToDataExporterConfig(StringDictionary dict)
        {
            try
            {
                string appHome = Environment.GetEnvironmentVariable(SITE24X7_APM_INSTALL_PATH);
                if (!string.IsNullOrEmpty(appHome))
                {
                    string dataExporterPath = Path.Combine(appHome, "Data Exporter");

                    if (Directory.Exists(dataExporterPath))
                    {
                        string conf = Path.Combine(dataExporterPath, "conf");
                        string configuration = Path.Combine(conf, CONFIGURATION_JSON);
                        Object data = JSONFormatter.Instance.ReadObjectFromFile(configuration);
                        Hashtable hash = data as Hashtable;
                        if (hash != null)
                        {
                            // StringDictionary lookups ignore case, so these keys find the entries
                            // GetProperties stored.
                            hash["license.key"] = dict["license.key"];
                            hash["apm.host"] = dict["apm.host"];
                            hash["agent.start.time"] = dict["CALTERIO_AGENT_START_TIME"];
                            hash["agent.id"] = dict["CALTERIO_AGENT_ID"];
                            // Stored as a JSON boolean rather than the "True"/"False" text from
                            // bool.ToString; Convert.ToBoolean parses that text ignoring case.
                            bool behindProxy = Convert.ToBoolean(dict["behind.proxy"]);
                            hash["behind.proxy"] = behindProxy;
                            // Read and map proxy values if present in the dictionary
                            if (behindProxy)
                            {
                                string proxyHost = dict["proxy.server.host"];
                                string proxyPort = dict["proxy.server.port"];
                                string proxyUser = dict["proxy.auth.username"];
                                string encryptedpassword = dict["proxy.auth.password"];

                                string urlFormat = string.Empty;
                                if (!string.IsNullOrEmpty(proxyUser) && !string.IsNullOrEmpty(encryptedpassword))
                                {
                                    urlFormat = "http://" + proxyUser + ":" + encryptedpassword + "@" + proxyHost + ":" + proxyPort;
                                }
                                else
                                {
                                    urlFormat = "http://" + proxyHost + ":" + proxyPort;
                                }
                                hash["proxy.url"] = urlFormat;
                            }
                            else
                            {
                                 // Turning the proxy off deletes any earlier proxy URL so no stale
                                 // value stays in the file.
                                 if (hash.ContainsKey("proxy.url"))
                                      hash.Remove("proxy.url");
                            }
                            string jsonFormat = JSONFormatter.Instance.ToJSON(hash);
                            File.WriteAllText(configuration, jsonFormat);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        private void AddAppNames(StringDictionary properties)
        {
            try
            {
                string appNames = string.Empty;
                string[] appNameArray = new string[configModel.WindowsAppFilterConfig.MonitoredServiceNames.Keys.Count];
                configModel.WindowsAppFilterConfig.MonitoredServiceNames.Keys.CopyTo(appNameArray, 0);
                appNames = string.Join(",", appNameArray);
                properties["app.names"] = appNames;
            }
            catch
            { }
        }

        /// <summary>
        /// Two cases: if filtering was already on and stays on, only the distinct pools in
        /// RecycleApps are recycled; if it has just been turned on, the monitored app names are
        /// passed with the extra true flag. Turning filtering off recycles nothing.
        /// </summary>
        private void RecycleAppPools()
        {
            if (configModel.AppFilterConfig.PreviousUseAppFilter && configModel.AppFilterConfig.UseAppFilter)
            {
                List<string> recycleAppPool = new List<string>();
                foreach (string appName in configModel.AppFilterConfig.RecycleApps.Keys)
                {
                    string appPoolName = configModel.AppFilterConfig.RecycleApps[appName];
                    // Several apps can share a pool, e.g. two apps in one pool yield a single
                    // entry, so each pool is recycled once.
                    if (!recycleAppPool.Contains(appPoolName))
                        recycleAppPool.Add(appPoolName);
                }

                RecycleUtility.RecycleAppPools(recycleAppPool);
            }
            else if (configModel.AppFilterConfig.UseAppFilter)
            {
                List<string> recycleAppPool = new List<string>(((configModel.AppFilterConfig.MonitoredAppNames)).Keys);
                RecycleUtility.RecycleAppPools(recycleAppPool, true);
            }
        }

        /// <summary>
        /// Writes three service flags. A missing file is first created empty and then written with
        /// reWrite, which appends the lines; an existing file has the values merged in. If the
        /// create fails, the error is logged and the rewrite finds no file and writes nothing.
        /// </summary>
        private void SaveServiceConfig()
        {
            // The local shadows the field, which is reached as this.configModel in this method.
            StringDictionary configModel = new StringDictionary();
            if (this.configModel.ServiceConfig != null)
            {
                configModel.Add("multimonitor", this.configModel.ServiceConfig.IsMultiMonitorSupported.ToString());
                configModel.Add("iisreset", this.configModel.ServiceConfig.IISReset.ToString());
                configModel.Add("startservice", this.configModel.ServiceConfig.CanServiceAutoStart.ToString());
                bool missing = !File.Exists(this.configModel.ServiceConfigFile);
                if (missing)
                {
                    try
                    {
                        File.WriteAllText(this.configModel.ServiceConfigFile, string.Empty);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }
                WriteToFile(this.configModel.ServiceConfigFile, configModel, missing);
            }
        }

        /// <summary>
        /// Sets or removes machine-wide profiler variables for .NET Framework and .NET Core
        /// according to the stand-alone application switch. Machine-scope writes need rights to
        /// change the machine environment, and only processes started afterwards see the new
        /// values.
        /// </summary>
        private void SetProfilerEnvironment()
        {
            bool enable = configModel.StandAloneAppFilterConfig.EnableStandAloneApplication;
            List<string> profilerVariables = new List<string>
            {
                "COR_ENABLE_PROFILING",
                "COR_PROFILER",
                "COR_PROFILER_PATH_64",
                "COR_PROFILER_PATH_32",
                "CORECLR_ENABLE_PROFILING",
                "CORECLR_PROFILER",
                "CORECLR_PROFILER_PATH_64",
                "CORECLR_PROFILER_PATH_32",
                "DOTNET_STARTUP_HOOKS"
            };

            // Read before any change so the disable branch can tell whether profiling is currently
            // switched on.
            string corEnabledProfiling = Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING", EnvironmentVariableTarget.Machine);

            if (enable)
            {
                string installPath = Environment.GetEnvironmentVariable(SITE24X7_APM_INSTALL_PATH, EnvironmentVariableTarget.Machine);
                // Checked before any variable is set, so a missing install path leaves the
                // environment unchanged and makes Execute fail.
                if (string.IsNullOrEmpty(installPath))
                    throw new InvalidOperationException(string.Format(
                        "Machine environment variable {0} is not set; cannot configure profiler environment.", SITE24X7_APM_INSTALL_PATH));

                Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", "1", EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("COR_PROFILER", "{989D151B-3F31-482E-926F-2E95D274BD36}", EnvironmentVariableTarget.Machine);
                // The 64-bit Framework DLL sits in an x64 subfolder while the 32-bit one sits
                // directly under DotNetAgent; the Core DLLs use x64 and x86 folders.
                string nativeDLL = Path.Combine(installPath, "netframework", "DotNetAgent", "x64", "ClrProfilerAgent.dll");
                Environment.SetEnvironmentVariable("COR_PROFILER_PATH_64", nativeDLL, EnvironmentVariableTarget.Machine);
                string nativeDLLPath32 = Path.Combine(installPath, "netframework", "DotNetAgent", "ClrProfilerAgent.dll");
                Environment.SetEnvironmentVariable("COR_PROFILER_PATH_32", nativeDLLPath32, EnvironmentVariableTarget.Machine);
                //for core 
                Environment.SetEnvironmentVariable("CORECLR_ENABLE_PROFILING", "1", EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("CORECLR_PROFILER", "{9D363A5F-ED5F-4AAC-B456-75AFFA6AA0C8}", EnvironmentVariableTarget.Machine);
                string nativeCoreDLLPath64 = Path.Combine(installPath, "netcore", "x64", "ClrProfilerAgent.dll");
                Environment.SetEnvironmentVariable("CORECLR_PROFILER_PATH_64", nativeCoreDLLPath64, EnvironmentVariableTarget.Machine);
                string nativeCoreDLLPath32 = Path.Combine(installPath, "netcore", "x86", "ClrProfilerAgent.dll");
                Environment.SetEnvironmentVariable("CORECLR_PROFILER_PATH_32", nativeCoreDLLPath32, EnvironmentVariableTarget.Machine);

                string agentHook = Path.Combine(installPath, "netcore", "netstandard2.0", "DotNetAgent.Loader.dll");
                // Startup hooks set by other tools are kept; only an earlier copy of this agent's
                // loader is replaced.
                string existingHooks = Environment.GetEnvironmentVariable("DOTNET_STARTUP_HOOKS", EnvironmentVariableTarget.Machine);
                Environment.SetEnvironmentVariable("DOTNET_STARTUP_HOOKS",
                    MergeStartupHook(existingHooks, agentHook), EnvironmentVariableTarget.Machine);
            }
            else
            {
                // Cleanup runs only when COR_ENABLE_PROFILING is exactly "1"; any other value,
                // such as "0" or " 1", leaves every variable and the startup hook list as they
                // are.
                if (!string.IsNullOrEmpty(corEnabledProfiling))
                {
                    if (corEnabledProfiling == "1")
                    {
                        Environment.SetEnvironmentVariable("COR_ENABLE_PROFILING", null, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("COR_PROFILER", null, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("COR_PROFILER_PATH_64", null, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("COR_PROFILER_PATH_32", null, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("CORECLR_ENABLE_PROFILING", null, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("CORECLR_PROFILER", null, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("CORECLR_PROFILER_PATH_64", null, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("CORECLR_PROFILER_PATH_32", null, EnvironmentVariableTarget.Machine);
                        RemoveAgentStartupHook();
                    }
                }
            }
        }

        /// <summary>
        /// Matches by path suffix, ignoring case and slash direction, so the loader is recognised
        /// under any install root, e.g. C:/x/netcore/netstandard2.0/DotNetAgent.Loader.dll.
        /// </summary>
        private static bool IsAgentStartupHook(string hook)
        {
            string normalized = hook.Trim().Replace('/', '\\');
            return normalized.EndsWith(Path.Combine("netcore", "netstandard2.0", "DotNetAgent.Loader.dll"),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits on semicolons, drops blank entries and any entry that is this agent's loader,
        /// trims the rest and appends agentHook last. Example: "A.dll;
        /// D:\old\netcore\netstandard2.0\DotNetAgent.Loader.dll" becomes "A.dll;" followed by
        /// agentHook, so repeated saves never add a second copy.
        /// </summary>
        private static string MergeStartupHook(string existing, string agentHook)
        {
            List<string> kept = new List<string>();
            if (!string.IsNullOrEmpty(existing))
            {
                foreach (string part in existing.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(part) && !IsAgentStartupHook(part))
                        kept.Add(part.Trim());
                }
            }
            kept.Add(agentHook);
            return string.Join(";", kept);
        }

        /// <summary>
        /// Removes only this agent's loader from the machine hook list, and deletes the variable
        /// when no other entry remains.
        /// </summary>
        private static void RemoveAgentStartupHook()
        {
            string existing = Environment.GetEnvironmentVariable("DOTNET_STARTUP_HOOKS", EnvironmentVariableTarget.Machine);
            if (string.IsNullOrEmpty(existing)) return;

            List<string> kept = new List<string>();
            foreach (string part in existing.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(part) && !IsAgentStartupHook(part))
                    kept.Add(part.Trim());
            }
            Environment.SetEnvironmentVariable("DOTNET_STARTUP_HOOKS",
                kept.Count > 0 ? string.Join(";", kept) : null, EnvironmentVariableTarget.Machine);
        }

        /// <summary>
        /// Background trace is written as enabled only when both its own switch and the main
        /// sequence trace switch are on, e.g. True and False gives False. This file goes to the
        /// agent folder and monitors, not to the .NET Core folder.
        /// </summary>
        private void SaveBgTransactionConfig()
        {
            StringDictionary configModel = new StringDictionary();
            if (this.configModel.BgTransactionConfig != null)
            {
                configModel.Add("bgtransaction.trace.enabled", (this.configModel.BgTransactionConfig.IsTraceEnabled & this.configModel.SequenceTrackConfig.IsSTEnabled).ToString());
                configModel.Add("bgtransaction.tracking.enabled", this.configModel.BgTransactionConfig.IsTrackingEnabled.ToString());
                configModel.Add("bgtransaction.trace.threshold", this.configModel.BgTransactionConfig.TraceThreshold.ToString());
                configModel.Add("bgtransaction.tracking.request.interval", this.configModel.BgTransactionConfig.TrackingRequestInterval.ToString());
                configModel.Add("bgtransaction.enable.web.services", this.configModel.BgTransactionConfig.EnableWebServices.ToString());
                SaveToAppData(configModel, "background_transaction.conf");
                SaveToMonitors(configModel, "background_transaction.conf");
            }
        }

        /// <summary>
        /// Written only to the agent folder, not to the monitor copies.
        /// </summary>
        private void SaveUpdaterConfig()
        {
            StringDictionary configModel = new StringDictionary();
            if (this.configModel.UpdateConfig != null)
            {
                configModel.Add("autoupgrade.enabled", this.configModel.UpdateConfig.EnableAutoUpdate.ToString());
                configModel.Add("scheduledtime", this.configModel.UpdateConfig.ScheduleTime.ToString("HH:00"));
                configModel.Add("scheduleddayofweek", this.configModel.UpdateConfig.ScheduledDayOfWeek.ToString());
                SaveToAppData(configModel, "update.conf");
            }
        }

        /// <summary>
        /// Any exception from the IIS check counts as not compatible, so the filter step then
        /// writes an empty property set.
        /// </summary>
        private bool IsIISCompatible()
        {
            bool result;

            try
            {
                result = IISManager.IsIISCompatible();
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }
    }

    /// <summary>
    /// Saves pending IIS changes through IISManager and logs how many applications were modified;
    /// failures are logged and rethrown.
    /// </summary>
    public class SaveIISCommand : ICommand
    {
        public IISManager ServerManager { get; private set; }

        public SaveIISCommand(IISManager serverManager)
        {
            ServerManager = serverManager;
        }

        public bool CanExecute(object parameter)
        {
            return ServerManager != null;
        }

        /// <summary>
        /// Never raised, so bound controls keep the first CanExecute result.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            try
            {
                int result = ServerManager.Save();

                AgentLogger.Instance.Log.InfoFormat("{0} applications have been modified", result);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("{0} while saving to IIS - {1}", ex.GetType().Name, ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Writes URL-pattern to name mappings into the merge-patterns file with reWrite, replacing all
    /// earlier patterns with the current set. The base model is null, so only the write helpers,
    /// which do not read the model, are used.
    /// </summary>
    public class SaveTransactionNamesCommand : SaveCommand
    {
        private Dictionary<string, string> transactionNames;
        private string configFile;

        /// <summary>
        /// configFile is used only by CanExecute; the writes go by file name to the agent folder
        /// and the monitors.
        /// </summary>
        public SaveTransactionNamesCommand(string configFile)
            : base(null)
        {
            this.configFile = configFile;
            transactionNames = new Dictionary<string, string>();
        }

        /// <summary>
        /// Later models with the same UrlPattern overwrite earlier ones, and calling again adds to
        /// the existing map rather than clearing it. Null or empty input changes nothing.
        /// </summary>
        public void Initialize(params TransactionRenameModel[] models)
        {
            if (models == null || models.Length == 0)
                return;

            foreach (TransactionRenameModel model in models)
            {
                transactionNames[model.UrlPattern] = model.UrlName;
            }
        }

        public override bool CanExecute(object parameter)
        {
            // Enabled only while the named file exists, regardless of any model.
            return File.Exists(configFile);
        }

        public override void Execute(object parameter)
        {
            try
            {
                // StringDictionary keys ignore case, so two patterns differing only by case make
                // Add throw; that error is logged and rethrown, and patterns are written
                // lowercased.
                StringDictionary configModel = new StringDictionary();
                foreach (KeyValuePair<string, string> kvp in transactionNames)
                {
                    configModel.Add(kvp.Key, kvp.Value);
                }

                // With reWrite, comment and empty lines survive but every old pattern line is
                // dropped.
                SaveToAppData(configModel, "transaction_merge_patterns.conf", true);
                SaveToMonitors(configModel, "transaction_merge_patterns.conf", true);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception during transaction names property file save: {0}", ex.Message);
                throw;
            }
        }
    }
}
