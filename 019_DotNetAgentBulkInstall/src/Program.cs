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
    /// directory login used for the installs.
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
                CredentialDialogView credentialView = new CredentialDialogView();
                if (credentialView.ShowDialog() == true)
                {
                    CredentialModel credential = ((CredentialViewModel)credentialView.DataContext).Credential;
                    InstallConfig.InstallConfig.ADCredentialConfigModel.ADUserName = credential.UserName;
                    InstallConfig.InstallConfig.ADCredentialConfigModel.ADPassword = credential.Password;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
        }
    }
}
