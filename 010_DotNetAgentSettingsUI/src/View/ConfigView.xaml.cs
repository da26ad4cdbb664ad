namespace DotNetAgent.SettingsUI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for ConfigView.xaml
    /// </summary>
    public partial class ConfigView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigView" /> class.
        /// </summary>
        public ConfigView()
        {
            this.InitializeComponent();
            // Binds to the view model exposed by the locator, the same property every settings
            // view reads.
            this.DataContext = ViewModelLocator.CurrentConfigViewModel;
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // Closes the application's main window rather than whatever window hosts this control.
            Application.Current.MainWindow.Close();
        }
    }
}
