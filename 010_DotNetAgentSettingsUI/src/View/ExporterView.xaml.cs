namespace DotNetAgent.SettingsUI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for ExporterView.xaml
    /// </summary>
    public partial class ExporterView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExporterView" /> class.
        /// </summary>
        public ExporterView()
        {
            InitializeComponent();
            // Exporter fields bind against the view model exposed by the locator, like the other
            // settings views.
            DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
