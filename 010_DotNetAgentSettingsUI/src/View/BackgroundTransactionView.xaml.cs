/*
 * Background transaction settings panel. Its ViewModel property reads the locator on every access,
 * and the constructor uses it as the DataContext.
 */
using DotNetAgent.SettingsUI.ViewModel;
using System.Windows;
using System.Windows.Controls;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.SettingsUI.View
{
    /// <summary>
    /// Interaction logic for BackgroundTransactionView.xaml
    /// </summary>
    public partial class BackgroundTransactionView : UserControl
    {
        public BackgroundTransactionView()
        {
            InitializeComponent();
            this.DataContext = ViewModel;
        }

        public ConfigViewModel ViewModel
        {
            get { return ViewModelLocator.CurrentConfigViewModel; }
        }

    }
}
