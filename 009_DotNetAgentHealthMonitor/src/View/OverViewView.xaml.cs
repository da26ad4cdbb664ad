/*
 * Overview panel bound to the MonitorsViewModel; hyperlinks in it open their target through the
 * operating system.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace DotNetAgent.HealthMonitor.View
{
    /// <summary>
    /// Interaction logic for OverViewView.xaml
    /// </summary>
    public partial class OverViewView : UserControl
    {
        public OverViewView()
        {
            InitializeComponent();
            this.DataContext = ViewModelLocator.GetInstance<MonitorsViewModel>();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (e != null && e.Uri != null)
            {
                // Starts the URI through Process.Start and marks the event handled, so the
                // hyperlink does not attempt its own navigation; null arguments or URIs are
                // ignored.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
            }
        }
    }
}
