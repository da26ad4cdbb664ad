/*
 * Declares a store that pairs captured and uncaptured tracker counts with a tally of external
 * components keyed by name, plus header and footer summary text.
 */
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes.Trackers.CountStore
{
    public interface ITrackerCountStore
    {
        ITrackerCountData CapturedTrackerCountData { get; }
        ITrackerCountData UnCapturedTrackerCountData { get; }
        IDictionary<string, int> ExternalCompCountMap { get; }
        void RecordExternalComponent(string componentName);
        string GetHeaderSummary();
        string GetFooterSummary();
    }
}
