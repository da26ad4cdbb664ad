/*
 * Lets the user pick a .conf file in a WPF open-file dialog and stores the chosen path in
 * ApmConfigFilePath on the InstallConfigViewModel passed as the command parameter. Any exception
 * is logged and not rethrown, so the command never fails outward.
 */
namespace DotNetAgent.BulkInstall.Commands
{
    using DotNetAgent.BulkInstall.ViewModels;
    using WelreRel.DotNetAgent.Logging;
    using Microsoft.Win32;
    using System;

    public class ApmConfigFileUploadCommand : BaseCommand
    {
        public override void Execute(object parameter)
        {
            try
            {
                if (parameter != null)
                {
                    InstallConfigViewModel installConfigViewModel = parameter as InstallConfigViewModel;
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.DefaultExt = ".conf";
                    // The filter limits the dialog to .conf files, and DefaultExt supplies the
                    // extension when a typed name has none.
                    openFileDialog.Filter = "Conf documents (.conf)|*.conf";
                    bool? isSelected = openFileDialog.ShowDialog();

                    // ShowDialog returns a nullable bool, and comparing it with true treats both
                    // false and null as no choice, so a cancelled dialog leaves the current path
                    // as it was.
                    if (isSelected == true)
                    {
                        installConfigViewModel.ApmConfigFilePath = openFileDialog.FileName;
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}",ex.ToString());
            }
        }
    }
}
