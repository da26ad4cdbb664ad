namespace DotNetAgent.SettingsUI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for ProxyView.xaml
    /// </summary>
    public partial class ProxyView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyView" /> class.
        /// </summary>
        public ProxyView()
        {
            InitializeComponent();
            // Proxy fields bind against the view model from the locator, shared with the other
            // settings views.
            DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
