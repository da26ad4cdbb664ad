/*
 * Advanced settings panel that binds to the locator's configuration view model.
 */
using DotNetAgent.SettingsUI.ViewModel;
using System.Windows;
using System.Windows.Controls;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.SettingsUI.View
{
    /// <summary>
    /// Interaction logic for AdvancedView.xaml
    /// </summary>
    public partial class AdvancedView : UserControl
    {
        public AdvancedView()
        {
            InitializeComponent();
            // Uses the same locator property as the other views and windows.
            this.DataContext = ViewModelLocator.CurrentConfigViewModel;
           
        }
    }
}
