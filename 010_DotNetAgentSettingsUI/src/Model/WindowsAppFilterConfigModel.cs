/*
 * Loads the Windows service app filter settings once, at construction. A property file supplies
 * the enable flag and a JSON map of included service names, and a separate XML file supplies the
 * .NET Core enable flag. The loaded flag and service names are also kept as Previous values, so
 * callers can compare later edits against what was read. Any failure while loading is swallowed,
 * leaving whatever properties were set up to that point.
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
    public class WindowsAppFilterConfigModel
    {
        public IReadOnlyStringDictionary MonitoredServiceNames { get; set; }
        public bool EnableWindowsService { get; set; }
        public bool EnableWindowsServiceNetCore { get; set; }

        public bool EnableCompetitorWarning { get; set; }

        public bool PreviousEnableWindowsService { get; set; }


        /// <summary>
        /// Stays null unless the service filter was enabled when loaded.
        /// </summary>
        public IList<string> PreviousMonitoredServices { get; set; }

        private string appFilterConfigFile;

        public WindowsAppFilterConfigModel(string appFilterConfigFile)
        {
            this.appFilterConfigFile = appFilterConfigFile;
            Initialize();
        }

        protected void Initialize()
        {
            try
            {
                PropertyFileReader properties = null;
                if (File.Exists(appFilterConfigFile))
                    properties = PropertyFileReader.ReadFromFile(appFilterConfigFile);
                // A missing file, or a null result from ReadFromFile, falls back to an empty
                // property set. The defaults below then apply: the filter is disabled and the name
                // list is empty.
                if (properties == null)
                    properties = new PropertyFileReader(new StringDictionary());

                EnableWindowsService = properties.GetBooleanProperty("enable.windows.services", false);
                PreviousEnableWindowsService = EnableWindowsService;
                string includeServiceNames = properties.GetStringProperty("include.service.names", "");
                Hashtable hashTable = JSONAdaptor.JSONFormatter.Instance.ToObject(includeServiceNames) as Hashtable;
                MonitoredServiceNames = new ReadOnlyStringDictionary();
                MonitoredServiceNames.CopyFrom(hashTable, true);
                if (EnableWindowsService)
                    PreviousMonitoredServices = new List<string>(MonitoredServiceNames.Keys);
                // Runs last, so an exception while parsing the service names skips it, and
                // EnableWindowsServiceNetCore keeps its default of false.
                LoadDotNetCoreWindowsServiceAppFilter();
            }
            catch (Exception)
            {
            }
        }

        private void LoadDotNetCoreWindowsServiceAppFilter()
        {
            try
            {
                string fileName = ConfigUtility.GetDotNetCoreAgentWinAppFilterPath();
                if (!File.Exists(fileName))
                    return;
                XElement element = XElement.Load(fileName);
                XAttribute attribute = element.Attribute("enable.appfilter");
                if (attribute != null)
                    EnableWindowsServiceNetCore = Convert.ToBoolean(attribute.Value);
                else
                    EnableWindowsServiceNetCore = true;
            }
            catch
            {
            }
        }

    }
}
