/*
 * Code-behind for a user control that builds its XAML content first and then sets its data context
 * to the MonitorsViewModel instance returned by ViewModelLocator.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System.Windows.Controls;

namespace DotNetAgent.HealthMonitor.View {
    /// <summary>
    /// Interaction logic for MonitorsView.xaml
    /// </summary>
    public partial class MonitorsView : UserControl {
        public MonitorsView() {
            InitializeComponent();
            DataContext = ViewModelLocator.GetInstance<MonitorsViewModel>();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {

        }
    }
}
