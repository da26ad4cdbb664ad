/*
 * Holds a user name and password as plain, unchecked settable strings.
 */
namespace DotNetAgent.BulkInstall.Models
{
    public class CredentialModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
