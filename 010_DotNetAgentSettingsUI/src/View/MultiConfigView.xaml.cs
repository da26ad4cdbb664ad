namespace DotNetAgent.SettingsUI.View
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for MultiConfigView.xaml
    /// </summary>
    public partial class MultiConfigView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MultiConfigView" /> class.
        /// </summary>
        public MultiConfigView()
        {
            // Sets no DataContext; bindings inherit it from the hosting element.
            this.InitializeComponent();
        }
    }
}
