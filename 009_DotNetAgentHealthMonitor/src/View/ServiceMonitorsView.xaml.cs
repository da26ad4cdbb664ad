/*
 * Code-behind for the service monitor list. It loads the XAML and binds to
 * ServiceMonitorsViewModel from ViewModelLocator, the same view model type that ServiceStatusView
 * uses.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System.Windows.Controls;

namespace DotNetAgent.HealthMonitor.View
{
    /// <summary>
    /// Interaction logic for ServiceMonitorsView.xaml
    /// </summary>
    public partial class ServiceMonitorsView : UserControl
    {
        public ServiceMonitorsView()
        {
            InitializeComponent();
            this.DataContext = ViewModelLocator.GetInstance<ServiceMonitorsViewModel>();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           
        }
        
    }
}
