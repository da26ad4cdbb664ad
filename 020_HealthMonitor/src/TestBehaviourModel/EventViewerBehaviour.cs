/*
 * Event viewer behaviour registered under "EventViewer". It holds a source filter plus optional
 * member type, status and event ID filters, all fixed once constructed.
 */
using System;
using System.Linq;

using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestBehaviourModel
{
    [HealthMonitor.TestAttributes.Type("EventViewer")]
    public class EventViewerBehaviour : BaseTestCaseBehaviour, IEventViewerBehaviour
    {
        public Enumerations.MemberType FilterType { get; private set; }
        public Enumerations.EventStatus? StatusFilter { get; private set; }
        public int? EventIDFilter { get; private set; }
        public string SourceFilter { get; private set; }

        /// <summary>
        /// Status and event ID default to null, meaning no value was given; the member type
        /// defaults to MemberType.Count.
        /// </summary>
        public EventViewerBehaviour(string name, string sourceFilter, Enumerations.MemberType filterType = Enumerations.MemberType.Count, Enumerations.EventStatus? statusFilter = null, int? eventIDFilter = null) : base(name)
        {
            SourceFilter = sourceFilter;
            FilterType = filterType;
            StatusFilter = statusFilter;
            EventIDFilter = eventIDFilter;
        }
    }
}
