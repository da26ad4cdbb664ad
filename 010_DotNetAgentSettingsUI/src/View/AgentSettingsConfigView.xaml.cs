/*
 * Agent settings panel whose constructor binds it to the locator's configuration view model.
 */
using DotNetAgent.SettingsUI.Model;
using DotNetAgent.SettingsUI.ViewModel;
using WelreRel.DotNetAgent.Logging;
using System.Windows;
using System.Windows.Controls;

namespace DotNetAgent.SettingsUI.View
{
    /// <summary>
    /// Interaction logic for AgentSettingsConfigView.xaml
    /// </summary>
    public partial class AgentSettingsConfigView : UserControl
    {
        public AgentSettingsConfigView()
        {
            InitializeComponent();
            // Reads the same locator property that the windows and other panels bind to.
            this.DataContext = ViewModelLocator.CurrentConfigViewModel;
        }
    }
}
