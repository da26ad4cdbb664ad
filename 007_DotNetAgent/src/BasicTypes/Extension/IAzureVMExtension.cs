/*
 * Extension lifecycle: Init, UpdateSettings, and status reports for an operation, where statusCode
 * and message are optional.
 */
namespace DotNetAgent.BasicTypes.Extension
{
    public interface IAzureVMExtension
    {
        void Init();

        void UpdateStatus(string operation, StatusEnumeration status, int statusCode = 0, string message = "");

        void UpdateSettings();
    }
}
