using System;
using HealthMonitor.Enumerations;

namespace HealthMonitor.Interfaces
{
    /// <summary>
    /// Event log entry.
    /// </summary>
    public interface IEventLogEntry
    {
        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        EventStatus EventType { get; }
        /// <summary>
        /// Gets the time.
        /// </summary>
        /// <value>The time.</value>
        DateTime Time { get; }
        /// <summary>
        /// Gets the event I.
        /// </summary>
        /// <value>The event I.</value>
        int EventID { get; }
        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <value>The category.</value>
        string Category { get; }
        /// <summary>
        /// Gets the source.
        /// </summary>
        /// <value>The source.</value>
        string Source { get; }
        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        string Message { get; }
    }
}
