/*
 * Main window code-behind. After loading its XAML it binds to the MonitorsViewModel from
 * ViewModelLocator, the same type that ApplicationsView and OverViewView bind to.
 */
using DotNetAgent.HealthMonitor.ViewModel;
using System.Windows;
using DotNetAgent.HealthMonitor.Interfaces;

namespace DotNetAgent.HealthMonitor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = ViewModelLocator.GetInstance<MonitorsViewModel>();
        }
    }
}
