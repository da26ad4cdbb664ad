/*
 * Code-behind for a status control that binds to the MonitorsViewModel from ViewModelLocator and
 * opens clicked hyperlinks outside the application.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DotNetAgent.HealthMonitor.View {
    /// <summary>
    /// Interaction logic for StatusView.xaml
    /// </summary>
    public partial class StatusView : UserControl {
        public StatusView() {
            InitializeComponent();
            DataContext = ViewModelLocator.GetInstance<MonitorsViewModel>();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            if (e == null || e.Uri == null) {
                return;
            }
            // The link's absolute URI goes to Process.Start instead of navigating in the control;
            // Handled stops further routing.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

    }
}
