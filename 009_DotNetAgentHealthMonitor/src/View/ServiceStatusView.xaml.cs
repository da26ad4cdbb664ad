/*
 * Loads its XAML and binds to the ServiceMonitorsViewModel from ViewModelLocator, as
 * ServiceMonitorsView does.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System.Windows.Controls;

namespace DotNetAgent.HealthMonitor.View
{
    /// <summary>
    /// Interaction logic for ServiceStatusView.xaml
    /// </summary>
    public partial class ServiceStatusView : UserControl
    {
        public ServiceStatusView()
        {
            InitializeComponent();
            this.DataContext = ViewModelLocator.GetInstance<ServiceMonitorsViewModel>();
        }
    }
}
