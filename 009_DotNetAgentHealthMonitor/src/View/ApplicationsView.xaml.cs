/*
 * Code-behind that loads the XAML and binds the view to the MonitorsViewModel obtained from
 * ViewModelLocator, as MainWindow does.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System.Windows.Controls;

namespace DotNetAgent.HealthMonitor.View
{
    /// <summary>
    /// Interaction logic for ApplicationsView.xaml
    /// </summary>
    public partial class ApplicationsView : UserControl
    {
        public ApplicationsView()
        {
            InitializeComponent();
            this.DataContext = ViewModelLocator.GetInstance<MonitorsViewModel>();
        }
    }
}
