/*
 * Holds ADUserName and ADPassword as plain settable strings.
 */
namespace DotNetAgent.BulkInstall.Models
{
    public class ADCredentialConfigModel
    {
        public string ADUserName { get; set; }
        public string ADPassword { get; set; }
    }
}
