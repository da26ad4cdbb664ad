/*
 * Controller chosen for non-MSI configs: it reuses the base download, returns ERROR_SUCCESS from
 * InstallNewVersion and does nothing in UninstallAndInstall.
 */
namespace AutoUpdate.Zip
{
    public class ZipUpdateApplicationController : UpdateApplicationController
    {
        public ZipUpdateApplicationController(IAutoUpdateView view) : base(view)
        {
        }

        public override int InstallNewVersion()
        {
            return Constants.ERROR_SUCCESS;
        }

        public override void UninstallAndInstall()
        {
        }
    }
}
