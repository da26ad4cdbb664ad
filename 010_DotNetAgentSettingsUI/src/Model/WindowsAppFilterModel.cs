/*
 * Row model for one Windows service in the app filter list. It carries the service's names, path,
 * file and version, plus a monitored/skipped state that bound views can toggle. Skipped and
 * Monitored are two views of one field, and a change to either one raises a notification under the
 * Monitored name. Equality and hashing use only the service name, so rows from different lists can
 * be matched by that name.
 */
using System;
using System.ComponentModel;

namespace DotNetAgent.SettingsUI.Model
{
    public class WindowsAppFilterModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Property name sent with every change notification, whichever of Skipped or Monitored was
        /// set.
        /// </summary>
        public const string MONITORED = "Monitored";

        private bool isSkipped = false;

        /// <summary>
        /// Static, so a single value is shared by every instance.
        /// </summary>
        public static bool ServiceRunning { get; set; }

        public string ServiceName { get; private set; }

        public string ServiceDisplayName { get; private set; }

        public string ServicePath { get; private set; }

        public string ServiceFileName { get; private set; }

        public string MonitorName { get; private set; }

        public bool Skipped
        {
            get
            {
                return isSkipped;
            }
            set
            {
                isSkipped = value;
                OnPropertyChanged(MONITORED);
            }
        }

        public bool Monitored
        {
            get
            {
                return !isSkipped;
            }
            set
            {
                isSkipped = !value;
                OnPropertyChanged(MONITORED);
            }
        }

        public bool HasAPMName { get; set; }

        public bool IsRestartNeeded { get; private set; }

        public bool CanChange
        {
            get
            {
                return Monitored;
            }
        }

        public string FileVersionNumber { get; private set; }

        /// <summary>
        /// Joins the lower-cased service name and file name with an underscore, and adds the
        /// version only when present: MySvc, App.exe and 1.2 give mysvc_app.exe_1.2. Both names
        /// must be non-null, and the three-argument constructor does not set ServiceFileName.
        /// </summary>
        public string ProcessFullName
        {
            get
            {
                return string.Format("{0}_{1}{2}",
                    ServiceName.ToLower(),
                    ServiceFileName.ToLower(),
                    string.IsNullOrEmpty(FileVersionNumber) ? string.Empty : ("_" + FileVersionNumber)
                    );
            }
        }

        public WindowsAppFilterModel(string serviceName, string serviceDisplayName, string servicePath, string serviceFileName, string fileVersion)
        {
            Initialize(serviceName, serviceDisplayName, servicePath, serviceFileName);
            FileVersionNumber = fileVersion;
        }

        /// <summary>
        /// Keeps the display name as given and takes the monitor name separately. Path, file name
        /// and version stay null.
        /// </summary>
        public WindowsAppFilterModel(string serviceName, string serviceDisplayName, string monitorName)
        {
            ServiceName = serviceName;
            MonitorName = monitorName;
            ServiceDisplayName = serviceDisplayName;
        }

        private void Initialize(string serviceName, string serviceDisplayName, string servicePath, string serviceFileName)
        {
            ServiceName = serviceName;
            ServiceDisplayName = GetValidName(serviceDisplayName);
            ServicePath = servicePath;
            ServiceFileName = serviceFileName;
            MonitorName = ServiceDisplayName;
        }

        /// <summary>
        /// Strips the characters Windows forbids in file names. A null name makes Replace throw,
        /// which is caught, so null comes back.
        /// </summary>
        private string GetValidName(string serviceDisplayName)
        {
            string retName = serviceDisplayName;
            try
            {
                retName = retName.Replace("\\", string.Empty)
                    .Replace("/", string.Empty)
                    .Replace(":", string.Empty)
                    .Replace("*", string.Empty)
                    .Replace("?", string.Empty)
                    .Replace("\"", string.Empty)
                    .Replace("<", "")
                    .Replace(">", "")
                    .Replace("|", "");
            }
            catch { }
            return retName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string property)
        {
            // IsRestartNeeded is set only when a handler is attached, so changes made before a
            // view subscribes do not mark the row.
            if (PropertyChanged != null)
            {
                IsRestartNeeded = true;
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public override bool Equals(object obj)
        {
            WindowsAppFilterModel model = (obj as WindowsAppFilterModel);
            if (model == null)
                return false;
            // Uses an ordinal, case-sensitive comparison. GetHashCode below uses the same name, so
            // the two stay consistent.
            return string.Equals(ServiceName, model.ServiceName);
        }

        public override int GetHashCode()
        {
            return ServiceName == null ? 0 : ServiceName.GetHashCode();
        }

        public override string ToString()
        {
            // Prints the monitored flag before the display name, for example "(True) : My
            // Service".
            return string.Format("({1}) : {0}", ServiceDisplayName, Monitored);
        }
    }
}
