/*
 * Code-behind for a settings panel bound to the shared config view model. It shows a help note
 * under the license box only while that box is empty.
 */
namespace DotNetAgent.SettingsUI.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for EvsavoConfigView.xaml
    /// </summary>
    public partial class EvsavoConfigView : UserControl
    {
        public EvsavoConfigView()
        {
            InitializeComponent();
            DataContext = ViewModelLocator.CurrentConfigViewModel;
            // Sets the note's starting state here, and the TextChanged handler keeps it in step
            // afterwards.
            ToggleLicenseTip();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ToggleLicenseTip();
        }

        private void ToggleLicenseTip()
        {
            if (String.IsNullOrEmpty(this.txtLicense.Text))
                this.tbHelpNote.Visibility = Visibility.Visible;
            else
                this.tbHelpNote.Visibility = Visibility.Collapsed;
        }
    }
}
