/*
 * Keeps per-transaction call counts in two TrackerCountInfo buckets, captured and uncaptured, plus
 * a count per external component name, and turns them into summary strings. GetHeaderSummary adds
 * both buckets together and prefixes the result with "Call summary:", while GetFooterSummary lists
 * the uncaptured bucket alone. Each summary includes only nonzero counts, in a fixed order, with
 * each entry followed by " +".
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DotNetAgent.BasicTypes.Trackers;

namespace DotNetAgent.Trackers
{
    public class ComponentCountManager : IComponentCountManager
    {
        /// <summary>
        /// The key is a component name and the value is how many times RecordExternalComponent has
        /// seen it.
        /// </summary>
        public IDictionary<string, int> ExternalCompCountMap { get; } = new Dictionary<string, int>();

        public ComponentCountManager()
        {
            CapturedTrackerCountInfo = new TrackerCountInfo();
            UnCapturedTrackerCountInfo = new TrackerCountInfo();
        }
        public ITrackerCountInfo CapturedTrackerCountInfo { get; set; }

        public ITrackerCountInfo UnCapturedTrackerCountInfo { get; set; }

        public void RecordExternalComponent(string componentName)
        {
            // A first sighting inserts 0, so the increment below yields 1; repeated names keep
            // counting up.
            if (!ExternalCompCountMap.Keys.Contains(componentName))
                ExternalCompCountMap.Add(componentName, 0);
            ExternalCompCountMap[componentName]++;
        }

        public string GetHeaderSummary()
        {
            var sb = new StringBuilder("Call summary:");

            // Relies on the + operator of TrackerCountInfo, so both properties must hold that
            // concrete type.
            ITrackerCountInfo perfCount = (CapturedTrackerCountInfo as TrackerCountInfo) + (UnCapturedTrackerCountInfo as TrackerCountInfo);

            if (perfCount.SqlCount > 0)
                sb.AppendFormat(" {0} SQL call(s) +", perfCount.SqlCount);
            if (perfCount.SqlConnectionCount > 0)
                sb.AppendFormat(" {0} SQL connection(s) +", perfCount.SqlConnectionCount);
            if (perfCount.WebRequestCount > 0)
                sb.AppendFormat(" {0} Web request call(s) +", perfCount.WebRequestCount);
            if (perfCount.CloudCallCount > 0)
                sb.AppendFormat(" {0} Cloud call(s) +", perfCount.CloudCallCount);
            if (perfCount.CacheCallCount > 0)
                sb.AppendFormat(" {0} Cache call(s) +", perfCount.CacheCallCount);
            if (perfCount.ErrorCountInfo.SqlExceptionCount > 0)
                sb.AppendFormat(" {0} SQL exception(s) +", perfCount.ErrorCountInfo.SqlExceptionCount);
            if (perfCount.ErrorCountInfo.OtherExceptionCount > 0)
                sb.AppendFormat(" {0} Other exception(s) +", perfCount.ErrorCountInfo.OtherExceptionCount);
            if (perfCount.OtherMethodCount > 0)
                sb.AppendFormat(" {0} Other method call(s) +", perfCount.OtherMethodCount);

            // Every entry ends in " +" and only the final plus is trimmed. SQL count 2 and cache
            // count 1 give "Call summary: 2 SQL call(s) + 1 Cache call(s) ", and all-zero counts
            // give just "Call summary:".
            return sb.ToString().TrimEnd('+');
        }

        /// <summary>
        /// Lists only calls that were not captured, with no prefix; when all counts are zero it
        /// returns an empty string.
        /// </summary>
        public string GetFooterSummary()
        {
            var sb = new StringBuilder();

            if (UnCapturedTrackerCountInfo.SqlCount > 0)
                sb.AppendFormat(" {0} SQL call(s) +", UnCapturedTrackerCountInfo.SqlCount);
            if (UnCapturedTrackerCountInfo.SqlConnectionCount > 0)
                sb.AppendFormat(" {0} SQL connection(s) +", UnCapturedTrackerCountInfo.SqlConnectionCount);
            if (UnCapturedTrackerCountInfo.WebRequestCount > 0)
                sb.AppendFormat(" {0} Web request call(s) +", UnCapturedTrackerCountInfo.WebRequestCount);
            if (UnCapturedTrackerCountInfo.CloudCallCount > 0)
                sb.AppendFormat(" {0} Cloud call(s) +", UnCapturedTrackerCountInfo.CloudCallCount);
            if (UnCapturedTrackerCountInfo.CacheCallCount > 0)
                sb.AppendFormat(" {0} Cache call(s) +", UnCapturedTrackerCountInfo.CacheCallCount);
            if (UnCapturedTrackerCountInfo.ErrorCountInfo.SqlExceptionCount > 0)
                sb.AppendFormat(" {0} SQL exception(s) +", UnCapturedTrackerCountInfo.ErrorCountInfo.SqlExceptionCount);
            if (UnCapturedTrackerCountInfo.ErrorCountInfo.OtherExceptionCount > 0)
                sb.AppendFormat(" {0} Other exception(s) +", UnCapturedTrackerCountInfo.ErrorCountInfo.OtherExceptionCount);
            if (UnCapturedTrackerCountInfo.OtherMethodCount > 0)
                sb.AppendFormat(" {0} Other method call(s) +", UnCapturedTrackerCountInfo.OtherMethodCount);

            return sb.ToString().TrimEnd('+');
        }
    }
}
