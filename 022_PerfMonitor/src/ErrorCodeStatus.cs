/*
 * Pairs a status code with its message; both are set only by the constructor, and the message may
 * be empty.
 */
namespace PerfMonitor
{
    class ErrorCodeStatus : IErrorCodeStatus
    {
        public int ErrorCode { get; private set; }

        public string Message { get; private set; }

        public ErrorCodeStatus(int errorCode, string message)
        {
            this.ErrorCode = errorCode;
            this.Message = message;
        }
    }
}
