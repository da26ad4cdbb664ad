/*
 * Decides which applications the agent monitors. It holds an on/off flag and a read-only name
 * dictionary, loaded from an "appfilter.conf" property file or copied from another filter config.
 * IsSkipApplication reads both to accept or drop an application name. The UpdateConfiguration
 * overloads refresh the same two settings from a hashtable, another config object, or a file path.
 * The server, agent and hidden config maps are always null here.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

using JSONAdaptor;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Config
{
    public class AppFilterConfig : IAppFilterSettingsConfig
    {
        private ReadOnlyStringDictionary monitoredAppNames;

        public const string DEFAULT_DOMAIN = "DefaultDomain";

        public AppFilterConfig()
        {
            string filePath = Path.Combine(AgentUtility.GetDotNetAgentPath(), "appfilter.conf");
            Initialize(filePath);
        }
        public AppFilterConfig(string appFilterConfig)
        {
            Initialize(appFilterConfig);
        }

        /// <summary>
        /// A null previous config leaves every setting at its default. Otherwise the dictionary is
        /// created first, because UpdateConfiguration copies into it.
        /// </summary>
        public AppFilterConfig(IAppFilterSettingsConfig prevConfig)
        {
            if (prevConfig != null)
            {
                IsInitialized = prevConfig.IsInitialized;
                monitoredAppNames = new ReadOnlyStringDictionary();
                UpdateConfiguration((IConfig)prevConfig);
            }
        }

        public IReadOnlyStringDictionary MonitoredAppNames
        {
            get
            {
                return monitoredAppNames;
            }
        }

        public bool IsInitialized { get; private set; }

        public bool UseAppFilter
        {
            get;
            private set;
        }

        #region ServerConfig

        /// <summary>
        /// This class exposes no server, agent or hidden maps; all three getters return null.
        /// </summary>
        public Dictionary<string, object> ServerConfigMap
        {
            get
            {
                return null;
            }
        }

        #endregion

        #region AgentConfig
        public Dictionary<string, object> AgentConfigMap
        {
            get
            {
                return null;
            }
        }
        #endregion

        #region HiddenConfig

        public Dictionary<string, object> HiddenConfigMap
        {
            get
            {
                return null;
            }
        }
        #endregion

        public System.Collections.ObjectModel.ReadOnlyCollection<string> SequenceDropList
        {
            get;
            private set;
        }

        #region IConfig
        public void UpdateConfiguration(System.Collections.Hashtable configMap)
        {
            // A null map is ignored. Each setting changes only when its key is present, so a
            // partial map leaves the other setting as it was.
            if (configMap == null) return;
            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Updating Configuration for appfilter config...!");
                if (configMap.ContainsKey("use.app.filters")) UseAppFilter = Convert.ToBoolean(configMap["use.app.filters"]);
                if (configMap.ContainsKey("include.app.names")) monitoredAppNames.CopyFrom(configMap["include.app.names"] as System.Collections.Hashtable, true);
            }
            catch (Exception e)
            {
                throw new Exception("Exception at AppFilterConfig.UpdateConfiguration(Hashtable) : {0} ", e);
            }
        }

        /// <summary>
        /// Only a config that also implements IAppFilterSettingsConfig is copied from; any other
        /// IConfig changes nothing.
        /// </summary>
        public void UpdateConfiguration(IConfig agentConfig)
        {
            try
            {
                var appFiltersConfig = agentConfig as IAppFilterSettingsConfig;
                if (appFiltersConfig != null)
                {
                    UseAppFilter = appFiltersConfig.UseAppFilter;
                    monitoredAppNames.CopyFrom(appFiltersConfig.MonitoredAppNames, true);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Exception at AppFilterConfig.UpdateConfiguration(Hashtable) : {0} ", e);
            }
        }

        /// <summary>
        /// Reloads from the file, which rebuilds the name dictionary from scratch instead of
        /// merging into it.
        /// </summary>
        public void UpdateConfiguration(string configFile)
        {
            Initialize(configFile);
        }

        /// <summary>
        /// The names are printed as JSON of the dictionary's hashtable form, after the flag.
        /// </summary>
        public string PrintConfig()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("UseAppFilter: {0}; ", UseAppFilter);
            sb.AppendFormat("MonitoredAppNames: {0}", JSONFormatter.Instance.ToJSON(this.monitoredAppNames.ToHashTable()));
            return sb.ToString();
        }
        #endregion

        #region IAppFilterSettings
        /// <summary>
        /// Checks whether the application needs to be skipped or not based on the app filters
        /// </summary>
        /// <param name="appName">Name of the application to check</param>
        /// <returns>returns true if the application needs to be skipped else false</returns>
        public bool IsSkipApplication(string appName)
        {
            //Check for Null Application
            if (string.IsNullOrEmpty(appName)) return true; //DROP

            // With filtering on, only names in the list are kept. With it off, every non-empty
            // name except the default domain is kept.
            if (UseAppFilter)
            {
                // The match is against the dictionary's values, not its keys. With values
                // {"a":"Shop"}, "shop" is kept (case-insensitive) while "Admin" is skipped.
                List<string> lstApps = new List<string>(this.monitoredAppNames.Values);
                return !lstApps.Exists(delegate(string s) { return string.Equals(s, appName, StringComparison.OrdinalIgnoreCase); });
            }
            else
            {
                // With filtering off, only "DefaultDomain" in any letter case is skipped.
                return string.Equals(DEFAULT_DOMAIN, appName, StringComparison.OrdinalIgnoreCase);
            }
        }
        #endregion

        #region PrivateMethods

        /// <summary>
        /// Initializes the Configuration based on the policy configuration
        /// </summary>
        /// <param name="confFile">Policy configuration file</param>
        private void Initialize(string confFile)
        {
            // A null or empty path returns at once without touching any setting.
            if (string.IsNullOrEmpty(confFile)) return;
            System.Collections.Hashtable appFilterNames = new System.Collections.Hashtable();
            try
            {
                if (File.Exists(confFile))
                {
                    PropertyFileReader reader = PropertyFileReader.ReadFromFile(confFile);
                    if (reader != null)
                    {
                        UseAppFilter = reader.GetBooleanProperty("use.app.filters", true);
                        string appNames = reader.GetStringProperty("include.app.names", "");
                        // The "include.app.names" value is parsed as JSON. If it does not parse to
                        // a hashtable, the `as` cast gives null.
                        appFilterNames = JSONFormatter.Instance.ToObject(appNames) as System.Collections.Hashtable;
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception initializing APP Filters {0}", e);
            }
            // Runs even after a logged exception, so the dictionary is rebuilt from whatever names
            // were read, or from the initial empty hashtable when the file is missing.
            monitoredAppNames = new ReadOnlyStringDictionary();
            monitoredAppNames.CopyFrom(appFilterNames, true);
        }


        public void UpdateMultiplier(System.Collections.Hashtable multiplierMap)
        {
        }

        public void UpdateConfigFile(System.Collections.Hashtable configMap)
        {
        }
        #endregion
    }
}
