/*
 * Models the stand-alone executables the agent monitors, for editing in the settings UI.
 * StandAloneAppFilterConfigModel reads an XML file of application elements into a dictionary keyed
 * by lower-cased executable name, along with an enabled flag. It then reads a separate .NET Core
 * filter file for that file's own flag. StandAloneAppFilterModel represents one process: it raises
 * PropertyChanged when the name or the monitoring state changes, and sets IsRestartNeeded once a
 * listener has been notified.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.SettingsUI.Utilities;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;

namespace DotNetAgent.SettingsUI.Model
{
    public class StandAloneAppFilterConfigModel
    {
        private const string ENABLEAPPFILTER = "enabled";
        private const string EXECUTABLENAME = "executable";
        private const string APPLICATIONNAME = "name";

        private const string SINGLEAPPLICATION = "application";

        private string standAloneAppConfigFile;
        public StandAloneAppFilterConfigModel(string standAloneAppConfigFile)
        {
            this.standAloneAppConfigFile = standAloneAppConfigFile;
            Initialize();
        }
        protected void Initialize()
        {
            try
            {
                // The dictionary is created before the file check, so MonitoredApplicationNames is
                // not null after construction, even when the file is missing.
                this.MonitoredApplicationNames = new ReadOnlyStringDictionary();
                if (!File.Exists(this.standAloneAppConfigFile))
                {
                    return;
                }

                // If loading or parsing fails, control goes to the outer catch. The dictionary is
                // then left empty and the .NET Core flag is not read.
                XElement configElement = XElement.Load(this.standAloneAppConfigFile);

                #region Load App Filter List
                XAttribute enableAppFilter;
                try
                {
                    // A missing attribute leaves the flag false. A value that Convert.ToBoolean
                    // rejects, such as "yes", is swallowed by the empty catch.
                    enableAppFilter = configElement.Attribute(ENABLEAPPFILTER);                 
                    if (enableAppFilter != null)
                        this.EnableStandAloneApplication = Convert.ToBoolean(enableAppFilter.Value);
                }
                catch { }
                
                Hashtable appFilterNames = new Hashtable();
                foreach (XElement singleApplication in configElement.Descendants(SINGLEAPPLICATION))
                {
                    // An element that lacks either attribute throws here, and the outer catch then
                    // abandons the whole list.
                    string executableName = singleApplication.Attribute(EXECUTABLENAME).Value;
                    string applicationName = singleApplication.Attribute(APPLICATIONNAME).Value;
                    // Hashtable.Add throws on a repeated key. So two entries whose names differ
                    // only in case, such as App.exe and app.exe, end the load with an empty list.
                    appFilterNames.Add(executableName.ToLower(),applicationName);

                }

                this.MonitoredApplicationNames.CopyFrom(appFilterNames, true);
                // The key snapshot is taken only when the feature is enabled; otherwise
                // PreviousMonitoredStandAloneApps stays null.
                if (this.EnableStandAloneApplication)//Backup for Apps configured before
                    this.PreviousMonitoredStandAloneApps = new List<string>(this.MonitoredApplicationNames.Keys);
                #endregion

                // This is reached only if the stand-alone file exists and loaded without error.
                // Otherwise EnableStandAloneApplicationNetCore stays false.
                LoadDotNetCoreProcessAppFilter();
            }
            catch (Exception)
            {
            }
        }

        private void LoadDotNetCoreProcessAppFilter()
        {
            try
            {
                string netCoreAppFilter = ConfigUtility.GetDotNetCoreNetCoreAppFilterPath();
                if (!File.Exists(netCoreAppFilter))
                    return;
                XElement configElement = XElement.Load(netCoreAppFilter);

                #region Load App Filter List
                XAttribute enableAppFilter;
                 // Unlike the stand-alone file, a missing attribute here means enabled. If the
                 // file itself is absent, the flag stays false.
                 enableAppFilter = configElement.Attribute("enable.appfilter");
                if (enableAppFilter != null)
                    this.EnableStandAloneApplicationNetCore = Convert.ToBoolean(enableAppFilter.Value);
                else
                    EnableStandAloneApplicationNetCore = true;
                #endregion
            }
            catch { }
        }

        private void CheckProfilerEnvironment()
        {
            string enableProfilingEnv = Environment.GetEnvironmentVariable("COR_ENABLE_PROFILING", EnvironmentVariableTarget.Machine);
            string corProfiler = Environment.GetEnvironmentVariable("COR_PROFILER", EnvironmentVariableTarget.Machine);

            if (!string.IsNullOrEmpty(enableProfilingEnv) && enableProfilingEnv.ToLower() == "1".ToLower())
            {
                if (corProfiler.ToLower() == "{989D151B-3F31-482E-926F-2E95D274BD36}".ToLower())
                    this.EnableStandAloneApplication = true;
                else
                    this.EnableStandAloneApplication = true;
            }
        }

        public IReadOnlyStringDictionary MonitoredApplicationNames { get; set; }
        public bool EnableStandAloneApplication { get; set; }
        public bool EnableStandAloneApplicationNetCore { get; set; }
        public bool PreviousUseAppFilter { get; set; }
        public IList<string> PreviousMonitoredStandAloneApps { get; set; }
    }

    public class StandAloneAppFilterModel : INotifyPropertyChanged
    {
        public const string CALTERIONAME = "CalteRioName";
        public const string MONITORED = "Monitored";
        private const string CANCHANGE = "CanChange";

        private bool isSkipped;
        private string calterioName;
        #region Properties

        public string CalteRioName
        {
            get 
            {
                return this.calterioName;
            }
            set
            {
                this.calterioName = value;
                this.OnPropertyChanged(CALTERIONAME);
            }
        }

        public string ProcessName { get; private set; }
        public string ProcessFullName
        {
            get 
            {
                // Example: ProcessName "MyApp" with version "2.1" gives "myapp_2.1", and a null or
                // empty version gives "myapp". A null ProcessName throws.
                return string.Format("{0}{1}", this.ProcessName.ToLower(),
                    string.IsNullOrEmpty(this.FileVersionNumber) ? string.Empty : "_" + this.FileVersionNumber);
            }
        }
        public string ProcessDisplayName
        {
            get 
            {
                // Same shape as ProcessFullName but keeps the original casing, so "MyApp" and
                // "2.1" give "MyApp_2.1".
                return string.Format("{0}{1}", this.ProcessName,
                    string.IsNullOrEmpty(this.FileVersionNumber) ? string.Empty : "_" + this.FileVersionNumber);
            }
        }
        public string ProcessPath { get; private set; }
        public string FileVersionNumber { get; private set; }
        public int ProcessId { get; private set; }
        /// <summary>
        /// Skipped is the inverse of Monitored and uses the same field. Setting Skipped announces
        /// only the Monitored name.
        /// </summary>
        public bool Skipped 
        {
            get { return this.isSkipped; }
            set
            {
                this.isSkipped = value;
                this.OnPropertyChanged(MONITORED);
            }
        }
        public bool Monitored 
        {
            get { return !this.isSkipped; }
            set
            {
                // Both names are announced because CanChange is computed from Monitored.
                this.isSkipped = !value;
                this.OnPropertyChanged(MONITORED);
                this.OnPropertyChanged(CANCHANGE);
            }
        }
        public bool HasAPMName { get; set; }
        /// <summary>
        /// Becomes true on the first notification delivered to a listener. Nothing in this class
        /// resets it.
        /// </summary>
        public bool IsRestartNeeded
        {
            get;
            private set;
        }
        public bool CanChange
        {
            get 
            {
                return this.Monitored;
            }
        }
        #endregion Properties

        #region Constructor
        /// <summary>
        /// FileVersionNumber is set before CalteRioName so the name's change notice sees a
        /// complete object.
        /// </summary>
        public StandAloneAppFilterModel(string processName, string calterioName, string processPath, int processId, string fileVersionNumber)
        {
            this.Initialize(processName, processPath, processId);
            this.FileVersionNumber = fileVersionNumber;
            this.CalteRioName = calterioName;
        }
        /// <summary>
        /// Leaves ProcessPath null, ProcessId 0 and FileVersionNumber null, so the display names
        /// get no version suffix.
        /// </summary>
        public StandAloneAppFilterModel(string processName, string calteRioName)
        {
            this.Initialize(processName, null, 0);
            this.CalteRioName = calteRioName;
        }
        #endregion Constructor

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void Initialize(string processName, string processPath, int processId)
        {
            this.ProcessName = processName;
            this.ProcessPath = processPath;
            this.ProcessId = processId;
        }

        private void OnPropertyChanged(string property)
        {
            // With no subscriber, nothing is raised and IsRestartNeeded stays false. That is why
            // values set in the constructors never mark a restart.
            if (this.PropertyChanged != null)
            {
                this.IsRestartNeeded = true;
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public override bool Equals(object obj)
        {
            StandAloneAppFilterModel other = obj as StandAloneAppFilterModel;
            if (other == null)
                return false;
            // Compares ProcessName alone, case-sensitively. "App" and "app" are therefore unequal,
            // while two rows that differ only in version are equal.
            return string.Equals(this.ProcessName, other.ProcessName);
        }
        public override int GetHashCode()
        {
            // Matches Equals because both use only ProcessName. A null ProcessName throws here.
            return this.ProcessName.GetHashCode();
        }
        public override string ToString()
        {
            // Example: a monitored "MyApp" prints "(True) : MyApp".
            return string.Format("({1}) : {0}", this.ProcessName, this.Monitored.ToString());
        }
        #endregion Implementation of INotifyPropertyChanged
         
    }
}
