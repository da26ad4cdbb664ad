/*
 * Holds captured and uncaptured tracker counts, a map from external component name to integer
 * count, and header and footer summary strings.
 */
using System;
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface IComponentCountManager
    {
		ITrackerCountInfo CapturedTrackerCountInfo {get;}

        ITrackerCountInfo UnCapturedTrackerCountInfo {get;}

        string GetFooterSummary();

        string GetHeaderSummary();

		IDictionary<String, int> ExternalCompCountMap {get;}
		
		void RecordExternalComponent(String componentName);
    }
}
