/*
 * Reads which applications the agent should monitor from two sources: a property file for .NET
 * Framework apps and an XML file for .NET Core apps under IIS. The constructor stores both paths,
 * and Initialize loads each source separately. Each loader swallows every exception, so a bad or
 * unreadable file leaves the related properties null, default or partly filled rather than failing
 * construction. PreviousUseAppFilter and PreviousMonitoredApps keep the loaded state for later
 * comparison with the user's edits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml.Linq;
using DotNetAgent.BasicTypes;
using DotNetAgent.SettingsUI.Utilities;
using DotNetAgent.Util;


namespace DotNetAgent.SettingsUI.Model
{
    public class AppFilterConfigModel
    {
        string appFilterConfigFile;
        string appFilterConfigFileNetCore;
        /// <summary>
        /// List of Monitored Applications
        /// </summary>
        public IReadOnlyStringDictionary MonitoredAppNames{ get; set; }

        public Dictionary<String, AppFilterModelCore> MonitoredAppNamesNetCore { get; set; }
        /// <summary>
        /// To check whether to skip monitoring some applications
        /// </summary>
        public bool UseAppFilter { get; set; }

        public bool UseAppFilterNetCore { get; set; }
        /// <summary>
        /// To retain the previous state of the AppFilterCheckbox.
        /// </summary>
        public bool PreviousUseAppFilter { get; set; }
        /// <summary>
        /// List of applications and their app pool names to recycle
        /// </summary>
        public IDictionary<string, string> RecycleApps { get; set; }
        /// <summary>
        /// List of monitored applications before the customer action
        /// </summary>
        public IList<string> PreviousMonitoredApps { get; set; }

        /// <summary>
        /// The contructor to initialize the AppFilterModel of the AppFilterWindow
        /// </summary>
        /// <param name="appFilterConfigFile"></param>
        /// <param name="appFilterConfigFileNetCore"></param>
        public AppFilterConfigModel(String appFilterConfigFile, String appFilterConfigFileNetCore)
        {      
            this.appFilterConfigFile = appFilterConfigFile;
            this.appFilterConfigFileNetCore = appFilterConfigFileNetCore;
            Initialize();
        }

        /// <summary>
        /// This method will initializes the AppFilterModel 
        /// </summary>
        protected void Initialize()
        {
            // The two loads have separate try blocks, so a failure in the .NET Framework file does
            // not stop the .NET Core file from loading.
            LoadDotNetAppFilters();
            LoadDotNetCoreAppFilters();
        }

        private void LoadDotNetAppFilters()
        {
            try
            {
                PropertyFileReader reader = null;
                // A missing file, or a reader that comes back null, falls back to an empty
                // dictionary, so every property below takes its default.
                if (File.Exists(appFilterConfigFile))
                {
                    reader = PropertyFileReader.ReadFromFile(appFilterConfigFile);
                }
                if (reader == null)
                {
                    reader = new PropertyFileReader(new StringDictionary());
                }               

                UseAppFilter = reader.GetBooleanProperty("use.app.filters", true);               
                // Snapshot of the loaded checkbox state, kept apart from UseAppFilter, which the
                // user may change.
                PreviousUseAppFilter = UseAppFilter;
                
                string appNames = reader.GetStringProperty("include.app.names", "");

                // The include.app.names value holds JSON; the `as` cast gives null when the parsed
                // result is not a Hashtable.
                Hashtable applicationFilter = JSONAdaptor.JSONFormatter.Instance.ToObject(appNames) as Hashtable;

                MonitoredAppNames = new ReadOnlyStringDictionary();
                (MonitoredAppNames as ReadOnlyStringDictionary).CopyFrom(applicationFilter, true);
                
            
                // PreviousMonitoredApps is set only when filtering is on, so it stays null
                // otherwise.
                if(UseAppFilter)         
                PreviousMonitoredApps = new List<string>(MonitoredAppNames.Keys);                        
            }
            catch (Exception)
            {

            }

        }

        private void LoadDotNetCoreAppFilters()
        {
            try
            {
                // The dictionary is created before the file check, so it is empty rather than null
                // when the file is absent.
                MonitoredAppNamesNetCore = new Dictionary<string, AppFilterModelCore>();
                if (File.Exists(appFilterConfigFileNetCore))
                {
                    XElement loaded = XElement.Load(ConfigUtility.GetDotNetCoreAgentIISAppFilterPath());
                    XAttribute EnableFilterAttribute = loaded.Attribute("enable.appfilter");
                    // A missing enable.appfilter attribute means filtering is on, while a value
                    // that is not "true" or "false" makes Convert.ToBoolean throw, and the empty
                    // catch swallows it.
                    if (EnableFilterAttribute != null)
                        UseAppFilterNetCore = Convert.ToBoolean(EnableFilterAttribute.Value);
                    else
                        UseAppFilterNetCore = true;

                    foreach (XElement appelement in loaded.Descendants("application"))
                    {
                        // If any of the three attributes is missing, the .Value access throws and
                        // the loop stops, keeping the entries already added.
                        string appPoolname = appelement.Attribute("AppPoolName").Value;
                        string appPath = appelement.Attribute("ApplicationPath").Value;
                        string monitorname = appelement.Attribute("MonitorName").Value;
                        AppFilterModelCore newappfilter = new AppFilterModelCore(appPoolname, appPath, monitorname);
                        // Entries are keyed by ApplicationPath, so a later element with the same
                        // path replaces an earlier one.
                        MonitoredAppNamesNetCore[appPath] = newappfilter;
                    }
                }
            }
            catch
            {

            }

        }

    }

}
