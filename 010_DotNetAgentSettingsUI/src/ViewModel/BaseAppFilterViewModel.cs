using DotNetAgent.SettingsUI.Model;
using System.ComponentModel;

namespace DotNetAgent.SettingsUI.ViewModel
{
    /// <summary>
    /// Base of the application-filter lists: change notification, and the list loaded off the UI
    /// thread, since scanning processes or services takes a while.
    /// </summary>
    public abstract class BaseAppFilterViewModel : INotifyPropertyChanged
    {
        private BackgroundWorker worker;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True from the start of InitializeListInBackground until Worker_DoWork has returned.
        /// </summary>
        public bool IsBusy
        {
            get { return worker != null && worker.IsBusy; }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Runs Worker_DoWork on a worker thread with the parameters as its argument.
        /// </summary>
        protected void InitializeListInBackground(AppFilterParamModel appFilterParamModel)
        {
            worker = new BackgroundWorker();
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerAsync(appFilterParamModel);
        }

        protected abstract void Worker_DoWork(object sender, DoWorkEventArgs e);
    }
}
