/*
 * Wraps a TransactionRenameModel so a bound view can edit its URL name and pattern, writing each
 * change straight into the model and raising PropertyChanged. A selection flag is kept only here,
 * not in the model.
 */
using DotNetAgent.SettingsUI.Model;
using System.ComponentModel;

namespace DotNetAgent.SettingsUI.ViewModel
{
    public class UrlRewriteViewModel : INotifyPropertyChanged
    {
        private TransactionRenameModel model;
        private bool isSelected;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public UrlRewriteViewModel()
        {
            this.model = new TransactionRenameModel();
        }

        /// <summary>
        /// Returns the same instance the setters write into, so it reflects every edit made through
        /// this view model.
        /// </summary>
        public TransactionRenameModel Model
        {
            get
            {
                return model;
            }
        }

        public string UrlName
        {
            get
            {
                return this.model.UrlName;
            }
            set
            {
                this.model.UrlName = value;
                // Raised on every set, even when the value is unchanged.
                OnPropertyChanged("UrlName");
            }
        }

        public string UrlMatchPattern
        {
            get
            {
                return this.model.UrlPattern;
            }
            set
            {
                this.model.UrlPattern = value;
                // Notifies under this property's name, not the model's UrlPattern, so bindings
                // must target UrlMatchPattern.
                OnPropertyChanged("UrlMatchPattern");
            }
        }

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
    }
}
