using System;
using System.ComponentModel;
using WebServerManager.Model;

namespace DotNetAgent.SettingsUI.Model
{
    /// <summary>
    /// One application row in the filter window. Monitoring state and the assigned name raise
    /// change notifications.
    /// </summary>
    public class AppFilterModel : INotifyPropertyChanged
    {
        public const string MONITORED = "Monitored";
        public const string APMNAME = "AppName";
        bool isSkipped;
        string calterioName;
        public static bool ServiceRunning { get; set; }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public string FullPath { get; private set; }
        public String Site { get; private set; }
        public bool IsRootApp { get; private set; }
        /// <summary>
        /// This property will indicates whether to monitor the application.
        /// </summary>
        public bool Skipped { 
            get { 
                return isSkipped;
            }
            // Skipped and Monitored share one field and both raise "Monitored", so a binding on
            // Monitored refreshes whichever setter is used.
            set {
                isSkipped = value;
                OnPropertyChanged(MONITORED);
            }
        }
        /// <summary>
        /// To show that, whether to monitor this application or not.
        /// </summary>
        public  bool Monitored
        {
            get { return !isSkipped; }
            set
            {
                isSkipped = !value;
                OnPropertyChanged(MONITORED);
            }
        }


        public bool HasAPMName { get; set; }
        /// <summary>
        /// To check whether any property of this model changed.
        /// </summary>
        public bool IsRecycleNeeded { get; private set; }
        /// <summary>
        /// To get the application pool name under which the .NET application pool running.
        /// </summary>
        public String AppPoolName { get; private set; }

        public String DotNetCoreMonitorName { get; private set; }

        /// <summary>
        /// Follows Monitored but raises no notification of its own.
        /// </summary>
        public bool CanChange { get { return Monitored; } }
        /// <summary>
        /// This will indicate the APMSight assigned name.
        /// </summary>
        public string CalteRioName { get { return calterioName; }
            set {
                calterioName = value;
                OnPropertyChanged(APMNAME);
            }
        }
        /// <summary>
        /// This constructor creates an object for the AppFilterModel of an .NET application.
        /// </summary>
        /// <param name="application"></param>
        public AppFilterModel(ApplicationModel application)
        {
            // With a null application every property stays null or false.
            if (application != null)
            {
                Name = application.Name;
                Path = application.Path;
                FullPath = application.FullPath;
                this.Site = application.Site;
                IsRootApp = application.IsSiteRoot;
                AppPoolName = application.ApplicationPool;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string property)
        {
            // IsRecycleNeeded is set only when a listener is attached, so changes made before
            // binding do not mark it. Nothing in this class clears it again.
            if (PropertyChanged != null)
            {
                IsRecycleNeeded = true;
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public override bool Equals(object obj)
        {
            var model = obj as AppFilterModel;
            if (model == null) return false;

            return string.Equals(Name, model.Name);
        }

        public override int GetHashCode()
        {
            return FullPath.GetHashCode();
        }

        public override string ToString()
        {
            // Example: a monitored app named "Shop" gives "(True) : Shop".
            return String.Format("({1}) : {0}", calterioName, Monitored);
        }
    }
}
