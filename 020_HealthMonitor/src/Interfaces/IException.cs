/*
 * Exception details held by test outputs and configuration errors: type name, message and stack
 * trace.
 */
namespace HealthMonitor.Interfaces {
    public interface IException {

        string ExceptionType { get; }

        string Message { get; }
        string StackTrace { get; }
    }
}
