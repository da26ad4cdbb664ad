/*
 * Log event payload that pairs a message with a severity.
 */
namespace AutoUpdate
{
    public enum EventLogType
    {
        Error=1,
        Warning=2,
        Information=4,
        /// <summary>
        /// EROOR and WARNING are aliases that share the values of Error and Warning, not separate
        /// severities.
        /// </summary>
        EROOR=Error,
        WARNING=Warning
    }

    public class LogEventArgs: InfoEventArgs
    {
        public EventLogType EventType { get; set; }
        public LogEventArgs(string message,EventLogType type):base(message)
        {
            this.EventType = type;
        }
    }
}
