/*
 * Single-method contract that creates a backup for the given agent id string.
 */
namespace DotNetAgent.BasicTypes.ErrorHandlers
{
    public interface IErrorManager
    {
        void CreateBackup(string agentId);
    }
}
