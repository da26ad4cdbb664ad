/*
 * Decides which standalone executables the agent monitors, using a map from executable name to
 * application name. The map is loaded from an XML file of "application" elements, replaced from a
 * server Hashtable under "standalone.app.names", or copied from another config. IsSkipApplication
 * builds a key from a process name and version and checks it against the map's keys. Errors while
 * loading the file, applying a Hashtable or checking a name are caught here and not passed to the
 * caller.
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
using System.Xml.Linq;

namespace DotNetAgent.Config
{
    public class StandaloneAppConfig : IStandaloneAppConfig, IConfig
    {
        /// <summary>
        /// Created at declaration so the copying constructor can fill it without running
        /// Initialize.
        /// </summary>
        private ReadOnlyStringDictionary monitoredAppNames = new ReadOnlyStringDictionary();
        private string configFile = string.Empty;

        public StandaloneAppConfig()
        {
            // The default file is standalone_appfilter.xml in the directory that AgentUtility
            // reports for the agent.
            string standaloneConfigFile = Path.Combine(AgentUtility.GetDotNetAgentPath(), "standalone_appfilter.xml");
            Initialize(standaloneConfigFile);
        }

        public StandaloneAppConfig(string appFilterConfigFile)
        {
            Initialize(appFilterConfigFile);
        }

        public StandaloneAppConfig(IStandaloneAppConfig standaloneAppConfig)
        {
            UpdateConfiguration((IConfig)standaloneAppConfig);
        }

        #region Implementation of IStandaloneAppConfig

        public IReadOnlyStringDictionary MonitoredAppNames
        {
            get
            {
                return monitoredAppNames;
            }
        }

        #endregion

        #region Implementation of IJSONConfig

        public Dictionary<string, object> ServerConfigMap => null;

        public Dictionary<string, object> AgentConfigMap => null;

        public Dictionary<string, object> HiddenConfigMap => null;

        public bool IsInitialized { get; private set; }

        #endregion

        public string PrintConfig()
        {
            return string.Format("MonitoredStandAloneAppNames: {0}",
                JSONFormatter.Instance.ToJSON(monitoredAppNames.ToHashTable()));
        }

        public void UpdateConfiguration(Hashtable configMap)
        {
            if (configMap == null)
                return;

            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled)
                    AgentLogger.Instance.Log.DebugFormat("Updating Configuration for standlaone config...!");

                if (configMap.ContainsKey("standalone.app.names"))
                    monitoredAppNames.CopyFrom(configMap["standalone.app.names"] as Hashtable, true);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.Error(ex.ToString());
            }
        }

        public void UpdateConfiguration(IConfig config)
        {
            IStandaloneAppConfig standaloneConfig = config as IStandaloneAppConfig;
            if (standaloneConfig != null)
            {
                monitoredAppNames.CopyFrom(standaloneConfig.MonitoredAppNames, true);
            }
        }

        public void UpdateConfiguration(string configFile)
        {
            Initialize(configFile);
        }

        public bool IsSkipApplication(string processName, string version)
        {
            // Starts as true, so an empty name or any exception during the check means the
            // application is skipped.
            bool skipService = true;
            if (!string.IsNullOrEmpty(processName))
            {
                try
                {
                    // The suffix test is case-sensitive, so "app" becomes "app.exe" but "App.EXE"
                    // becomes "App.EXE.exe".
                    processName = processName.EndsWith(".exe") ? processName : string.Format("{0}.exe", processName);

                    // The version is joined with an underscore: name "worker" and version "2" give
                    // "worker.exe_2", and with no version the key is just "worker.exe".
                    string fullName =
                            string.Format("{0}{1}", processName,
                                string.IsNullOrEmpty(version) ? string.Empty : "_" + version);
                    List<string> appKeys = new List<string>(monitoredAppNames.Keys);
                    // Returns false, meaning the application is monitored, only when some key
                    // equals fullName ignoring case.
                    skipService = !appKeys.Exists(delegate(String s) { return String.Equals(s, fullName, StringComparison.OrdinalIgnoreCase); });
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.Error(ex.ToString());
                }

            }

            return skipService;
        }

        private void Initialize(string configFile)
        {
            try
            {
                // A missing path or file leaves the current map unchanged.
                if (string.IsNullOrEmpty(configFile)) return;

                if (!File.Exists(configFile))
                {
                    return;
                }

                XElement xdoc = XElement.Load(configFile);

                Hashtable processTable = new Hashtable();
                foreach (XElement xe in xdoc.Descendants("application"))
                {
                    // Executable names are lowercased to form the keys; an element lacking either
                    // attribute throws on .Value and aborts the load.
                    string key = xe.Attribute("executable").Value.ToLower();
                    string value = xe.Attribute("name").Value;
                    // Hashtable.Add throws on a duplicate key, so two elements whose executables
                    // differ only in case abort the load.
                    processTable.Add(key, value);
                }

                // The map is changed only after every element has been parsed, so a failed load
                // leaves the previous names in place.
                monitoredAppNames.CopyFrom(processTable, true);
            }
            catch
            {
            }
        }

        public void UpdateMultiplier(Hashtable multiplierMap)
        {
        }

        public void UpdateConfigFile(Hashtable configMap)
        {
        }
    }
}
