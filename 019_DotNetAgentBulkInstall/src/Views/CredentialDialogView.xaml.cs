using System.Windows;
using DotNetAgent.BulkInstall.ViewModels;

namespace DotNetAgent.BulkInstall.Views
{
    public partial class CredentialDialogView : Window
    {
        public CredentialDialogView()
        {
            InitializeComponent();
            this.DataContext = new CredentialViewModel();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // A PasswordBox cannot be bound: its password is handed to the view-model here.
            ((CredentialViewModel)this.DataContext).Password = pwdPassword.Password;
            // Setting DialogResult closes a dialog opened with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
        }
    }
}
