using System;
using System.Diagnostics;
using HealthMonitor.Enumerations;
using HealthMonitor.Interfaces;

namespace HealthMonitor.EventLogs
{
    /// <summary>
    /// Event log item.
    /// </summary>
    public class EventLogItem : IEventLogEntry
    {
        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public EventStatus EventType { get; private set; }
        /// <summary>
        /// Gets the time.
        /// </summary>
        /// <value>The time.</value>
        public DateTime Time { get; private set; }
        /// <summary>
        /// Gets the event I.
        /// </summary>
        /// <value>The event I.</value>
        public int EventID { get; private set; }
        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <value>The category.</value>
        public string Category { get; private set; }
        /// <summary>
        /// Gets the source.
        /// </summary>
        /// <value>The source.</value>
        public string Source { get; private set; }
        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; private set; } 

        /// <summary>
        /// Only used as a fallback when conversion fails, so every other field keeps its default.
        /// </summary>
        public EventLogItem()
        {
            Time = DateTime.Now.ToUniversalTime();
        }

        /// <summary>
        /// Time, type and message are set afterwards by CreateEventLogItem.
        /// </summary>
        public EventLogItem(int eventID, string source, string category)
        {
            EventID = eventID;
            Source = source;
            Category = category;
        }

        /// <summary>
        /// Creates the event log item.
        /// </summary>
        /// <returns>The event log item.</returns>
        /// <param name="entry">Entry.</param>
        public static EventLogItem CreateEventLogItem(EventLogEntry entry)
        {
            EventLogItem item = null;
            try
            {
                // Reading entry properties can throw, for example when the entry is null, so it is
                // done inside the try.
                item = new EventLogItem (entry.EventID, entry.Source, entry.Category);
                EventStatus type;
                switch (entry.EntryType)
                {
                    case EventLogEntryType.Error:
                        type = EventStatus.Error;
                        break;

                    // A failed audit is treated as the most severe status, above Error.
                    case EventLogEntryType.FailureAudit:
                        type = EventStatus.Critical;
                        break;

                    case EventLogEntryType.Information:
                        type = EventStatus.Information;
                        break;

                    case EventLogEntryType.SuccessAudit:
                        type = EventStatus.Success;
                        break;
                    case EventLogEntryType.Warning:
                        type = EventStatus.Warning;
                        break;

                    // Unknown entry types are reported as Success rather than rejected.
                    default:
                        type = EventStatus.Success;
                        break;
                }
                item.EventType = type;
                item.Message = entry.Message;

                // Stored in UTC so that entries from different sources compare on one clock.
                item.Time = entry.TimeGenerated.ToUniversalTime ();
            }
            catch (Exception)
            {
                // On any failure an empty item stamped with the current UTC time is returned
                // instead of null.
                item = new EventLogItem ();
            }
            return item;
        }

        /// <summary>
        /// Lets an EventLogEntry be assigned directly; it never throws, by the same fallback.
        /// </summary>
        public static implicit operator EventLogItem(EventLogEntry entry)
        {
            return CreateEventLogItem (entry);
        }

    }
}
