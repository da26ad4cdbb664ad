/*
 * Internal contract pairing a numeric error code with its message.
 */
namespace PerfMonitor
{
    internal interface IErrorCodeStatus
    {
        int ErrorCode { get; }
        string Message { get; }
    }
}
