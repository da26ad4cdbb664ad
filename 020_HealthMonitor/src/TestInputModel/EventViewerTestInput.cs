/*
 * Holds an event viewer check's input: the event viewer name as key and a long filter value, plus
 * a display name.
 */
using HealthMonitor.TestAttributes;
using System;

namespace HealthMonitor.TestInputModel
{
    [Type("EventViewer")]
    public class EventViewerTestInput : BaseMatcherInput<string, long>
    {
        public EventViewerTestInput(string name, string eventViewerName, long filter)
            : base(name, eventViewerName, filter)
        {}

    }
}
