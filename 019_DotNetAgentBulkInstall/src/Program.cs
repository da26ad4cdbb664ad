namespace DotNetAgent.BulkInstall
{
    using DotNetAgent.BulkInstall.Models;
    using DotNetAgent.BulkInstall.ViewModels;
    using DotNetAgent.BulkInstall.Views;
    using WelreRel.DotNetAgent.Logging;
    using System;
    using System.Windows;

    /// <summary>
    /// Started from the tray icon: sets up logging, the install settings and the host list, then asks for the
    /// directory login used for the installs and shows the host list.
    /// </summary>
    public class Program
    {
        public static InstallConfigViewModel InstallConfig { get; private set; }

        public static MachineViewModel Machines { get; private set; }

        [STAThread]
        public static void Main()
        {
            try
            {
                AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, new AgentLoggerConfig(), new AgentLogConfig());
                InstallConfig = new InstallConfigViewModel();
                Machines = new MachineViewModel();
                Application application = new Application();
                // The login closes before the main window opens: only the main window ends the program.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                CredentialDialogView credentialView = new CredentialDialogView();
                if (credentialView.ShowDialog() == true)
                {
                    CredentialModel credential = ((CredentialViewModel)credentialView.DataContext).Credential;
                    InstallConfig.InstallConfig.ADCredentialConfigModel.ADUserName = credential.UserName;
                    InstallConfig.InstallConfig.ADCredentialConfigModel.ADPassword = credential.Password;
                    application.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    application.Run(new BulkInstallView(Machines, InstallConfig));
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
        }
    }
}
