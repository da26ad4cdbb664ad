/*
 * Distinguishes an initial IPC connection from a reconnection.
 */
namespace DotNetAgent.Communication
{
    public enum IPCStatus
    {
        IPCConnect,
        IPCReconnect
    }
}
