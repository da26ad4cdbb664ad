using System;
using System.Collections.Generic;
using System.Linq;
using HealthMonitor.Constants;
using HealthMonitor.Interfaces;
using HealthMonitor.TestInputModel;
using System.Security.Principal;
using System.Diagnostics.Eventing.Reader;
using HealthMonitor.TestOutputModel;
using System.Diagnostics;
using HealthMonitor.TestBehaviourModel;
using HealthMonitor.EventLogs;
using HealthMonitor.Exceptions;
using HealthMonitor.Enumerations;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestCaseModel
{

    #region Event Viewer Test Case

    /// <summary>
    /// A test case that reads events from the event viewer.
    /// </summary>
    [Type(TestCaseConstants.EVENTS)]
    public class EventViewerTestCase : BaseTestCase<EventViewerTestInput,
        EventViewerTestOutput>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public EventViewerTestCase(string name = null)
            : base(name)
        {
        }

        /// <summary>
        /// Runs a client event viewer query with the supplied 
        /// inputs.
        /// </summary>
        /// 
        /// <param name="input">The test input.</param>
        /// <returns>The list of event viewer entries.</returns>
        public override EventViewerTestOutput Run(EventViewerTestInput input)
        {
            IList<IEventLogEntry> records = null;

            IException exception = null;
            EventViewerTestOutput testOutput = null;

            IEventViewerBehaviour behaviour = null;

            try
            {
                // Read all events.
                records = new List<IEventLogEntry>();

                // input.Key names the event log to open. Errors from a missing or unreadable log
                // appear once Entries is read and are caught below.
                EventLog log = new EventLog(input.Key);
                behaviour = this.GetTestBehaviour<IEventViewerBehaviour>();

                if (behaviour == null)
                {
                    // Without an attached event viewer behaviour, a fallback named "Default" is
                    // used, so the filters below always have a behaviour to read.
                    behaviour = new EventViewerBehaviour("Default", ".NET Runtime",
                        MemberType.Count, null, null);
                }

                // Filters.
                string source = behaviour.SourceFilter;
                EventStatus? eventStatus = behaviour.StatusFilter;
                MemberType filterType = behaviour.FilterType;

                // An empty source means every source is accepted; a null status means every event
                // type is accepted.
                bool useSourceFilter = !String.IsNullOrEmpty(source);
                bool useStatusFilter = eventStatus.HasValue;

                // With Count, input.Value is the maximum number of entries. With Time, it is a UTC
                // file-time cutoff.
                bool useCountFilter = filterType == MemberType.Count;
                bool useTimeFilter = filterType == MemberType.Time;

                int count = 0;

                // Apply source filter at the least.
                foreach (EventLogEntry entry in log.Entries.Cast<EventLogEntry>().Reverse())
                {
                    // Entries come oldest first, so Reverse walks them newest first. The Count
                    // filter therefore keeps the latest matches, and the Time filter can stop at
                    // the first entry older than the cutoff. Reverse buffers the whole log before
                    // yielding the first entry.
                    if (!useSourceFilter || entry.Source == source)
                    {
                        // The status filter below keeps entries whose numeric EventType is at or
                        // below the filter's numeric value.
                        EventLogItem item = (EventLogItem)entry;

                        // Apply status filter.
                        if (!useStatusFilter ||
                            (int)item.EventType <= (int)eventStatus.Value)
                        {
                            // Add to the list.
                            if (useCountFilter && input.Value > count)
                            {
                                // With input.Value 5, the five newest matching entries are added
                                // and the sixth match ends the loop. A value of 0 or less adds
                                // nothing.
                                records.Add(item);
                                count++;
                            }

                            // No more entries are needed.
                            else if (!useTimeFilter)
                            {
                                break;
                            }

                            // If the event item is above time filter
                            // then it will be added to the records.
                            else
                            {
                                // The entry is older than the required 
                                // time.
                                if (item.Time.ToFileTimeUtc() < input.Value)
                                {
                                    // ToFileTimeUtc counts 100-nanosecond intervals since 1601
                                    // UTC, so input.Value must use that unit. Entries at or after
                                    // the cutoff are kept, and the first older entry ends the
                                    // loop.
                                    break;
                                }
                                records.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a log that does not exist, discards the partial list. The
                // error travels in the output instead of being thrown.
                records = null;
                exception = new Exceptions.ExceptionModel(e);
            }

            // The test output.
            testOutput = new EventViewerTestOutput(input.Name, records, exception, input.Key);

            // Return the test output.
            return testOutput;
        }
    }

    #endregion
}
