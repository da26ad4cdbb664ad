namespace DotNetAgent.SettingsUI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for DefaultConfigView.xaml
    /// </summary>
    public partial class DefaultConfigView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultConfigView" /> class.
        /// </summary>
        public DefaultConfigView()
        {
            this.InitializeComponent();
            // Reads the same locator property as the other settings views, so bindings resolve
            // against that view model.
            this.DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
