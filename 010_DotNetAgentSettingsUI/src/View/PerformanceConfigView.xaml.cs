namespace DotNetAgent.SettingsUI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for PerformanceConfigView.xaml
    /// </summary>
    public partial class PerformanceConfigView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PerformanceConfigView" /> class.
        /// </summary>
        public PerformanceConfigView()
        {
            InitializeComponent();
            // Sampling factor and optimization fields bind against the view model from the
            // locator, like the other views.
            DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
