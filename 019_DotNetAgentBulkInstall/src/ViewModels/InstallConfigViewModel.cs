/*
 * Exposes the two agent config file paths for binding and stores each one directly in the
 * AgentConfigModel of a single InstallConfigModel. After each set it raises PropertyChanged with
 * the property's name, so the window and anything holding InstallConfig see the same values.
 */
namespace DotNetAgent.BulkInstall.ViewModels
{
    using DotNetAgent.BulkInstall.Models;
    using System.ComponentModel;

    /// <summary>
    /// The install settings the upload commands fill in.
    /// </summary>
    public class InstallConfigViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The model is created once with the view model, and InstallConfig always hands out this
        /// same instance.
        /// </summary>
        private readonly InstallConfigModel installConfigModel = new InstallConfigModel();

        public InstallConfigModel InstallConfig
        {
            get { return installConfigModel; }
        }

        public string ApmConfigFilePath
        {
            get { return installConfigModel.AgentConfigModel.ApmConfigFilePath; }
            set
            {
                installConfigModel.AgentConfigModel.ApmConfigFilePath = value;
                // The string must match the property name exactly, or bound controls will not
                // refresh.
                OnPropertyChanged("ApmConfigFilePath");
            }
        }

        public string AppFilterConfigFilePath
        {
            get { return installConfigModel.AgentConfigModel.AppFilterConfigFilePath; }
            set
            {
                installConfigModel.AgentConfigModel.AppFilterConfigFilePath = value;
                OnPropertyChanged("AppFilterConfigFilePath");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so the setters then only store the value.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
