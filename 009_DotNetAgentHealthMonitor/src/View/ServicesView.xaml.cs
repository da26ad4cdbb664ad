/*
 * Code-behind for a user control that loads its XAML and sets its data context to the
 * ServiceMonitorsViewModel returned by ViewModelLocator.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System.Windows.Controls;

namespace DotNetAgent.HealthMonitor.View {
    /// <summary>
    /// Interaction logic for ServicesView.xaml
    /// </summary>
    public partial class ServicesView : UserControl {
        public ServicesView() {
            InitializeComponent();
            DataContext = ViewModelLocator.GetInstance<ServiceMonitorsViewModel>();
        }
    }
}
