using System.Windows;
using DotNetAgent.BulkInstall.ViewModels;

namespace DotNetAgent.BulkInstall.Views
{
    /// <summary>
    /// The main window: the host list with its commands, and the two config files to install.
    /// </summary>
    public partial class BulkInstallView : Window
    {
        public BulkInstallView(MachineViewModel machines, InstallConfigViewModel installConfig)
        {
            InitializeComponent();
            Machines = machines;
            InstallConfig = installConfig;
            this.DataContext = this;
        }

        public MachineViewModel Machines { get; private set; }

        public InstallConfigViewModel InstallConfig { get; private set; }
    }
}
