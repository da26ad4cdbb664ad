namespace DotNetAgent.SettingsUI.View
{
    using System.Windows;
    using System.Windows.Controls;
    using DotNetAgent.SettingsUI.ViewModel;

    /// <summary>
    /// Interaction logic for HttpParamsConfigView.xaml
    /// </summary>
    public partial class HttpParamsConfigView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HttpParamsConfigView" /> class.
        /// </summary>
        public HttpParamsConfigView()
        {
            InitializeComponent();
            // Application filters and parameter masking keys bind against the locator's view
            // model, shared with the other views.
            DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
