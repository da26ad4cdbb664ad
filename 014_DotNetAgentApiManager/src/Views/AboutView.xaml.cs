/*
 * Code-behind for a modal about window; its OK button just closes it.
 */
using System.Windows;

namespace DotNetAgent.Api.Manager.Views
{
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
