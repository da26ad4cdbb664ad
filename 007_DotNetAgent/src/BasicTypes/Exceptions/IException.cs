/*
 * Exception model: type name, message, level, stack trace model and an inner IException, so
 * exceptions link into a chain.
 */
namespace DotNetAgent.BasicTypes.Exceptions
{
    using DotNetAgent.BasicTypes.StackTraces;

    public interface IException
    {
        string ExceptionType { get; }

        string Message { get; }

        IException InnerException { get; }

        IStackTrace StackTraceModel { get; }

        string ExceptionLevel { get; }
    }
}
