/*
 * Pairs an error type with its error level; both are set once in the constructor and are read-only
 * afterwards.
 */
using DotNetAgent.BasicTypes.Trackers.Exceptions;

namespace DotNetAgent.Trackers
{
    public class ErrorInfo : IErrorInfo
    {
        #region IErrorInfo Members

        public ErrorInfo(string errorType, string errorLevel)
        {
            ErrorType = errorType;
            ErrorLevel = errorLevel;
        }

        public string ErrorType { get; private set; }

        public string ErrorLevel { get; private set; }

        #endregion
    }
}
