/*
 * Two settable long counters, one for external components and one for exceptions; each root
 * tracker decorator creates one.
 */
using DotNetAgent.BasicTypes.Trackers.CountStore;

namespace DotNetAgent.Trackers.CountStore
{
    public class TraceThresholdData : ITraceThresholdData
    {
        public TraceThresholdData() { }

        public long ExternalComponentCount { get; set; }

        public long ExceptionCount { get; set; }
    }
}
