/*
 * Holds the application-filter settings that are passed around in the settings UI, and none of
 * them can change after construction. AppFilterModelCore groups an app pool name, an application
 * path and a monitor name. AppFilterParamModel holds the monitored-app dictionary, an optional
 * dictionary of AppFilterModelCore entries, a monitor limit, an on/off flag and a list name.
 */
using System.Collections.Generic;

namespace DotNetAgent.SettingsUI.Model
{
    public class AppFilterModelCore
    {
        public AppFilterModelCore(string appPoolName, string applicationPath, string monitorName)
        {
            this.AppPoolName = appPoolName;
            this.ApplicationPath = applicationPath;
            this.MonitorName = monitorName;
        }
        public string AppPoolName { get; private set; }
        public string ApplicationPath { get; private set; }
        public string MonitorName { get; private set; }
        
        
    }

    public class AppFilterParamModel
    {
       /// <summary>
       /// This constructor first calls the four-argument constructor and then sets the map of
       /// AppFilterModelCore entries. When the four-argument form is called on its own,
       /// MonitoredAppsNetCore stays null.
       /// </summary>
       public AppFilterParamModel(DotNetAgent.BasicTypes.IReadOnlyStringDictionary monitoredApps,Dictionary<string,AppFilterModelCore> monitoredAppsNetCore, int maxMonitorCount, bool enableMonitoring, string applicationListName)
           : this(monitoredApps, maxMonitorCount, enableMonitoring, applicationListName)
        {
            this.MonitoredAppsNetCore = monitoredAppsNetCore;
        }

        public AppFilterParamModel(DotNetAgent.BasicTypes.IReadOnlyStringDictionary monitoredApps, int maxMonitorCount, bool enableMonitoring, string applicationListName)
        {
            this.MonitoredApps = monitoredApps;
            this.MaxMonitorCount = maxMonitorCount;
            this.EnableMonitoring = enableMonitoring;
            this.ApplicationListName = applicationListName;
        }

        public DotNetAgent.BasicTypes.IReadOnlyStringDictionary MonitoredApps { get; private set; }
        public Dictionary<string, AppFilterModelCore> MonitoredAppsNetCore { get; private set; }
        public int MaxMonitorCount { get; private set; }
        public bool EnableMonitoring { get; private set; }
        public string ApplicationListName { get; private set; }
    }
}
