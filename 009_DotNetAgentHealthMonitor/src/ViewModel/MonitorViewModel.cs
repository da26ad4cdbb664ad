/*
 * Wraps a MonitorModel for WPF binding. Each property reads through to the model or its
 * IMonitorStatus, returns a default when the model is null, and raises PropertyChanged when set.
 * Both constructors create the model, so the null branches only apply if Model is later set to
 * null. Notification names do not always match property names: MonitorStatus announces "Status".
 * RefreshAllProperties re-announces a fixed set of names, which lets the view reread values
 * changed directly on the model, for example through UpdateStatus.
 */
using DotNetAgent.HealthMonitor.Enumerations;
using DotNetAgent.HealthMonitor.Interfaces;
using DotNetAgent.HealthMonitor.Model;
using System.ComponentModel;
using System.Windows;

namespace DotNetAgent.HealthMonitor.ViewModel
{
    public class MonitorViewModel : INotifyPropertyChanged, IMonitor
    {
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Raises the event only when a handler is attached; the name is passed as given, so it has
        /// to match the bound property path.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        public MonitorModel Model { get; set; }

        public string Name
        {
            get { return this.Model != null ? this.Model.Name : null; }
            set
            {
                // The model is written and the event raised only when the value differs, so
                // assigning the same value is silent; with no model the value is dropped.
                if (this.Model != null && this.Model.Name != value)
                {
                    this.Model.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string ApplicationType
        {
            get { return this.Model != null ? this.Model.ApplicationType : null; }
            set
            {
                if (this.Model != null && this.Model.ApplicationType != value)
                {
                    this.Model.ApplicationType = value;
                    OnPropertyChanged("ApplicationType");
                }
            }
        }

        public string FullName
        {
            get { return this.Model != null ? this.Model.FullName : null; }
            set
            {
                if (this.Model != null && this.Model.FullName != value)
                {
                    this.Model.FullName = value;
                    OnPropertyChanged("FullName");
                }
            }
        }

        public string ServiceName
        {
            get { return this.Model != null ? this.Model.ServiceName : null; }
            set
            {
                if (this.Model != null && this.Model.ServiceName != value)
                {
                    this.Model.ServiceName = value;
                    OnPropertyChanged("ServiceName");
                }
            }
        }

        public MonitorStatus MonitorStatus
        {
            // Falls back to NotStarted when either the model or its status object is null.
            get
            {
                if (this.Model != null && this.Model.Status != null)
                    return this.Model.Status.Status;
                else
                    return MonitorStatus.NotStarted;
            }
            set
            {
                if (this.Model != null && this.Model.Status != null)
                {
                    this.Model.Status.Status = value;
                    // The change is announced as "Status", the name of the IMonitorStatus property
                    // further down.
                    OnPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// Kept on the view model rather than the model, and notifies on every set even when the
        /// value is unchanged.
        /// </summary>
        public bool IsSelected
       {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Covers IsSelected, Status, ServiceName, FullName and Name only; ApplicationType,
        /// LogLevel, MonitorFolderPath and the Windows service properties are not re-announced
        /// here.
        /// </summary>
        public void RefreshAllProperties()
        {
            OnPropertyChanged("IsSelected");
            OnPropertyChanged("Status");
            OnPropertyChanged("ServiceName");
            OnPropertyChanged("FullName");
            OnPropertyChanged("Name");
        }

        public MonitorViewModel(string applicationName, string applicationFullName, string applicationType, IMonitorStatus monitorStatus)
        {
            this.Model = new MonitorModel(applicationName, applicationFullName, applicationType, monitorStatus);
        }

        public MonitorViewModel(string applicationName, string applicationFullName, string serviceName, string applicationType, IMonitorStatus monitorStatus)
        {
            this.Model = new MonitorModel(applicationName, applicationFullName, serviceName, applicationType, monitorStatus);
        }
        public IMonitorStatus Status
        {
            get { return this.Model != null ? this.Model.Status : null; }
        }

        /// <summary>
        /// The ID setter raises no PropertyChanged.
        /// </summary>
        public string ID {
            get { return this.Model != null ? this.Model.ID : null;  }

            set
            {
                if (this.Model != null)
                {
                    this.Model.ID = value;
                }
            }              

        }

        public string LogLevel
        {
            get
            {
                if (this.Model != null)
                    return this.Model.Status.LogLevel;
                return null;
            }
            // This setter, like those of MonitorFolderPath and WindowsServiceStatus, notifies even
            // when nothing changed or there is no model.
            set
            {
                if (this.Model != null)
                    this.Model.Status.LogLevel = value;
                OnPropertyChanged("LogLevel");
            }
        }

        public string MonitorFolderPath
        {
            get
            {
                if (this.Model != null)
                    return this.Model.MonitorFolderPath;
                return null;
            }
            set
            {
                if (this.Model != null)
                    this.Model.MonitorFolderPath = value;
                OnPropertyChanged("MonitorFolderPath");
            }
        }
        public bool IsDesktopApp { get; set; }

        public WindowsServiceStatus WindowsServiceStatus
        {
            // With no model this reads as Running, while IsWindowsServiceAlive reads false in the
            // same case.
            get { return this.Model != null ? this.Model.WindowsServiceStatus : WindowsServiceStatus.Running; }
            set
            {
                if (this.Model != null)
                    this.Model.WindowsServiceStatus = value;
                OnPropertyChanged("WindowsServiceStatus");
            }
        }

        public string WindowsServiceStatusString
        {
            get
            {
                // For example, Running gives "Service status is Running".
                if (this.Model != null)
                    return string.Format("Service status is {0}", this.Model.WindowsServiceStatus.ToString());
                else
                    return "Could not get status.";
            }            

        }

        public bool IsWindowsServiceAlive
        {
            get { return (this.Model != null && this.Model.WindowsServiceStatus == WindowsServiceStatus.Running); }
        }

        /// <summary>
        /// Visible only when the status is NotRunning and IsDesktopApp is false. IsDesktopApp is a
        /// plain auto-property that raises no change event, so setting it does not refresh this
        /// value.
        /// </summary>
        public Visibility IsRestartWindowsServiceNeeded
        {
            get
            {
                if (this.Model.Status.Status == MonitorStatus.NotRunning && !IsDesktopApp)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Raises no PropertyChanged itself; bound views see the new status only after a
        /// notification such as RefreshAllProperties.
        /// </summary>
        public void UpdateStatus(IMonitorStatus status)
        {
            if(this.Model != null)
            this.Model.UpdateStatus(status);
        }

    }
}
