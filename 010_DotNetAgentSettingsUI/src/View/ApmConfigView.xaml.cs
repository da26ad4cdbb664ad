/*
 * APM settings panel bound to the locator's view model. It shows a help note while the license
 * text box is empty.
 */
using System.Windows;
using System.Windows.Controls;
using DotNetAgent.SettingsUI.ViewModel;

namespace DotNetAgent.SettingsUI.View
{
    /// <summary>
    /// Interaction logic for ApmConfigView.xaml
    /// </summary>
    public partial class ApmConfigView : UserControl
    {
        public ApmConfigView()
        {
            InitializeComponent();
            this.DataContext = ViewModelLocator.CurrentConfigViewModel;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Re-evaluates the tip on every text change, including paste and clear.
            ToggleLicenseTip();
        }

        private void ToggleLicenseTip()
        {
            // The note is shown for empty text and collapsed as soon as any character is present.
            if (string.IsNullOrEmpty(txtLicense.Text))
                tbHelpNote.Visibility = Visibility.Visible;
            else
                tbHelpNote.Visibility = Visibility.Collapsed;
        }

    }
}
