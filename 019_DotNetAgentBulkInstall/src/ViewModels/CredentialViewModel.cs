/*
 * Wraps a single CredentialModel and exposes its user name and password, raising PropertyChanged
 * after every set, even when the value is unchanged, so listeners see edits.
 */
using System.ComponentModel;
using DotNetAgent.BulkInstall.Models;

namespace DotNetAgent.BulkInstall.ViewModels
{
    public class CredentialViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned only here, so Credential always returns the same object the setters write into.
        /// </summary>
        private CredentialModel credentialModel = new CredentialModel();

        public CredentialModel Credential
        {
            get { return credentialModel; }
        }

        public string UserName
        {
            get { return credentialModel.UserName; }
            set
            {
                credentialModel.UserName = value;
                OnPropertyChanged("UserName");
            }
        }

        public string Password
        {
            get { return credentialModel.Password; }
            set
            {
                credentialModel.Password = value;
                OnPropertyChanged("Password");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so raising is skipped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
