namespace DotNetAgent.SettingsUI.View
{
    using DotNetAgent.SettingsUI.ViewModel;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LogConfigView.xaml
    /// </summary>
    public partial class LogConfigView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogConfigView" /> class.
        /// </summary>
        public LogConfigView()
        {
            InitializeComponent();
            // Logging switch and level bind against the view model from the locator, like the
            // other settings views.
            DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
