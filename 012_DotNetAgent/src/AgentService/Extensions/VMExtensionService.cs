/*
 * Implements the VM extension interface by forwarding status reports to AzureUtility along with
 * the extension folder given at construction. Init and UpdateSettings do nothing.
 */
using DotNetAgent.BasicTypes.Extension;
using DotNetAgent.Util;

namespace DotNetAgent.AgentService.Extensions
{
    public class VMExtensionService: IAzureVMExtension
    {
        private string extensionFolder;

        public VMExtensionService(string extensionFolder)
        {
            this.extensionFolder = extensionFolder;
        }

        public void Init()
        {
          
        }

        public void UpdateStatus(string operation, StatusEnumeration status, int statusCode, string message)
        {
            // The message goes ahead of status here, which follows AzureUtility's parameter order
            // rather than this method's.
            AzureUtility.UpdateStatus(operation, message, status, statusCode, extensionFolder);
        }

        public void UpdateSettings()
        {
           
        }
    }
}
