/*
 * Runs msiexec through ExecuteProcess.StartProcess, taking the package path and extra parameters
 * from view.Config. UninstallAndInstall reports its outcome only through the base class's success
 * and failed events, not by a return value.
 */
using System;

namespace AutoUpdate.Msi
{
    // Installs the downloaded MSI with msiexec: the installed product (ProductCode) is removed first, then the new package is
    // installed silently with the configured parameters. The install's exit code decides success.
    public class MsiUpdateApplicationController : UpdateApplicationController
    {
        public MsiUpdateApplicationController(IAutoUpdateView view) : base(view)
        {
        }

        public override int InstallNewVersion()
        {
            // Arguments go in this order: install switch, quoted file name (so a path with spaces
            // stays one argument), configured parameters, silent switch.
            return ExecuteProcess.StartProcess(UpdateConstants.MSIEXEC_FILENAME, string.Format("{0} \"{1}\" {2} {3}",
                UpdateConstants.MSIEXEC_INSTALL, view.Config.FileName, view.Config.CommandLineParameters, UpdateConstants.MSIEXEC_SILENT));
        }

        public override void UninstallAndInstall()
        {
            var config = view.Config as MsiAutoUpdateConfig;
            // The uninstall runs only for an MsiAutoUpdateConfig with a non-empty ProductCode. Its
            // exit code is ignored, so the install goes ahead even if removal failed.
            if (config != null && !string.IsNullOrEmpty(config.ProductCode))
                ExecuteProcess.StartProcess(UpdateConstants.MSIEXEC_FILENAME, string.Format("{0} {1} {2}",
                    UpdateConstants.MSIEXEC_UNINSTALL, config.ProductCode, UpdateConstants.MSIEXEC_SILENT));

            int exitCode = InstallNewVersion();
            // Any other exit code raises the failed event, with the file name and the code in its
            // message.
            if (exitCode == Constants.ERROR_SUCCESS)
                RaiseUpdateSuccessEvent(new UpdateApplicationEventArgs(string.Format("{0} installed", view.Config.FileName)));
            else
                RaiseUpdateFailedEvent(new UpdateApplicationErrorEventArgs(new Exception(string.Format("{0} {1} exited with {2}",
                    UpdateConstants.MSIEXEC_FILENAME, view.Config.FileName, exitCode))));
        }
    }
}
