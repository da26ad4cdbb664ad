/*
 * Decides which Windows services the agent monitors, from an on/off flag and a map of included
 * service names. Initialize reads both from a property file in which the names are stored as a
 * JSON object. The Hashtable and IConfig updates overwrite the flag and copy names into the
 * existing map. IsSkipService turns a process name and version into a lookup key and checks it
 * against the map when the flag is on. Errors while reading the file are logged, while errors
 * during updates are rethrown wrapped in a new Exception.
 */
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using JSONAdaptor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Config
{
    public class WindowsAppFilterConfig : IWindowsAppFilterConfig, IConfig
    {
        /// <summary>
        /// Assigned by Initialize once a path is given, or by the copying constructor before it
        /// copies entries into it.
        /// </summary>
        private ReadOnlyStringDictionary monitoredServiceNames;
        public const string DEFAULT_DOMAIN = "DefaultDomain";
        public WindowsAppFilterConfig()
        {
            // The default file is windows_appfilter.conf in the directory that AgentUtility
            // reports for the agent.
            string appFilterConfigFile = Path.Combine(AgentUtility.GetDotNetAgentPath(), "windows_appfilter.conf");
            Initialize(appFilterConfigFile);
        }

        public WindowsAppFilterConfig(string appFilterConfigFile)
        {
            Initialize(appFilterConfigFile);
        }

        public WindowsAppFilterConfig(IWindowsAppFilterConfig prevConfig)
        {
            if (prevConfig != null)
            {
                // IsInitialized is taken from the previous config, because none of the update
                // methods set it.
                this.IsInitialized = prevConfig.IsInitialized;
                // The map must exist before UpdateConfiguration(IConfig) calls CopyFrom on it.
                this.monitoredServiceNames = new ReadOnlyStringDictionary();

                UpdateConfiguration((IConfig)prevConfig);
            }
        }

        #region Implementation of IWindowsAppFilterConfig

        public IReadOnlyStringDictionary MonitoredServiceNames
        {
            get
            {
                return this.monitoredServiceNames;
            }
        }

        public bool EnableWindowsService { get; private set; }

        #endregion

        #region IConfig Members
        public void UpdateConfiguration(Hashtable configMap)
        {
            if (configMap == null)
                return;

            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Updating Configuration for appfilter config...!");

                if (configMap.ContainsKey("enable.windows.services"))
                    EnableWindowsService = Convert.ToBoolean(configMap["enable.windows.services"]);

                if (configMap.ContainsKey("include.service.names"))
                    this.monitoredServiceNames.CopyFrom(configMap["include.service.names"] as Hashtable, true);

            }
            catch (Exception ex)
            {
                throw new Exception("Exception at AppFilterConfig.UpdateConfiguration(Hashtable) : {0} ", ex);
            }
        }

        public void UpdateConfiguration(IConfig agentConfig)
        {
            try
            {
                IWindowsAppFilterConfig appFilterConfig = agentConfig as IWindowsAppFilterConfig;
                if (appFilterConfig != null)
                {
                    EnableWindowsService = appFilterConfig.EnableWindowsService;
                    monitoredServiceNames.CopyFrom(appFilterConfig.MonitoredServiceNames, true);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Exception at AppFilterConfig.UpdateConfiguration(Hashtable) : {0} ", ex);
            }
        }

        public void UpdateConfiguration(string configFile)
        {
            this.Initialize(configFile);
        }

        public bool IsInitialized { get; private set; }

        #endregion IConfig Members

        #region Implementation of IJSONConfig

        public Dictionary<string, object> ServerConfigMap => null;

        public Dictionary<string, object> AgentConfigMap => null;
        public Dictionary<string, object> HiddenConfigMap => null;

        #endregion

        public string PrintConfig()
        {
            return string.Format("EnableWindowsService: {0}; MonitoredServiceNames: {1}",
                EnableWindowsService, JSONFormatter.Instance.ToJSON(monitoredServiceNames.ToHashTable()));
        }

        public bool IsSkipService(string processName, string version)
        {
            if (string.IsNullOrEmpty(processName))
                return true;
            // Appends ".exe" unless the name already ends with it, checked case-sensitively, so
            // "svc" and "svc.exe" give the same key.
            processName = processName.EndsWith(".exe") ? processName : string.Format("{0}.exe", processName);

            // With version "1.0" the key is "svc.exe_1.0"; with no version it is "svc.exe".
            var fullName =
                string.Format("{0}{1}", processName, string.IsNullOrEmpty(version) ? string.Empty : "_" + version);

            // With services enabled, a service is monitored only if a map key matches fullName
            // ignoring case; with the flag off, the map is not consulted and the result comes from
            // comparing fullName with DEFAULT_DOMAIN, ignoring case.
            if (EnableWindowsService) {
                List<string> appKeys = new List<string>(monitoredServiceNames.Keys);
                return !appKeys.Exists(delegate(String s) {return String.Equals(s, fullName, StringComparison.OrdinalIgnoreCase);}); 
            }
            else
                return string.Equals(DEFAULT_DOMAIN, fullName, StringComparison.OrdinalIgnoreCase);
             
        }

        private void Initialize(string confFile)
        {
            if (string.IsNullOrEmpty(confFile))
                return;

            // Starts empty, so a missing file, or an exception before the JSON is parsed, still
            // produces an empty map below.
            Hashtable monitoredSrcVsNames = new Hashtable();


            try
            {
                if (File.Exists(confFile))
                {
                    //populate monitored names
                    PropertyFileReader propReader = PropertyFileReader.ReadFromFile(confFile);
                    if (propReader != null)
                    {
                        this.EnableWindowsService = propReader.GetBooleanProperty("enable.windows.services", false);

                        // The names default to an empty string when the property is absent.
                        var include_service_names = propReader.GetStringProperty("include.service.names", "");

                        // The JSON object maps service keys to names; a value that does not parse
                        // to a Hashtable becomes null through the cast.
                        monitoredSrcVsNames = JSONFormatter.Instance.ToObject(include_service_names) as Hashtable;

                    } 
                }

            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception initializing APP Filters {0}", ex);
            }

            // The map is rebuilt after the try on every call with a non-empty path, replacing any
            // earlier instance even when reading failed.
            this.monitoredServiceNames = new ReadOnlyStringDictionary();
            this.monitoredServiceNames.CopyFrom(monitoredSrcVsNames, true);
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {
        }

        public void UpdateConfigFile(Hashtable configMap)
        {
        }
    }
}
