/*
 * Dialog that takes a component name and announces it through the shared API controller before
 * closing.
 */
using System.Windows;
using DotNetAgent.Api.Manager.Controller;

namespace DotNetAgent.Api.Manager.Views
{
    public partial class ComponentDialogView : Window
    {
        public ComponentDialogView()
        {
            InitializeComponent();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Empty input leaves the dialog open and publishes nothing.
            if (string.IsNullOrEmpty(txtComponent.Text) == false)
            {
                ApiController.Instance.PublishComponentAdded(txtComponent.Text);
                Close();
            }
        }
    }
}
