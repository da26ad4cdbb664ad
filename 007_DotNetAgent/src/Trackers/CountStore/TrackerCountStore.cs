/*
 * Keeps one transaction's call counts in two TrackerCountData buckets, captured and uncaptured,
 * plus a per-name tally of external components. The header summary adds both buckets with
 * TrackerCountData's + operator. The footer summary reads only the uncaptured bucket. Both
 * summaries list categories in the same fixed order and skip any category whose count is not
 * positive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using DotNetAgent.BasicTypes.Trackers.CountStore;

namespace DotNetAgent.Trackers.CountStore
{
    public class TrackerCountStore : ITrackerCountStore
    {
        private ConcurrentDictionary<string, int> externalCompCountMap = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// The getters below return these very instances, so increments made through them land in
        /// this store.
        /// </summary>
        private TrackerCountData capturedTrackerCountData = new TrackerCountData();
        private TrackerCountData unCapturedTrackerCountData = new TrackerCountData();

        public ITrackerCountData CapturedTrackerCountData
        {
            get { return capturedTrackerCountData; }
        }

        public ITrackerCountData UnCapturedTrackerCountData
        {
            get { return unCapturedTrackerCountData; }
        }

        /// <summary>
        /// This is to track $ count of all Sub Root Trackers, in case of multiple Sub Root Trackers of Same Nature
        /// E.g. HTTP Sub RootTrackers with same URL but coming from different threads
        /// </summary>
        public IDictionary<string, int> ExternalCompCountMap
        {
            get { return externalCompCountMap; }
        }

        /// <summary>
        /// Set by callers; RecordExternalComponent touches only the map and leaves this value
        /// unchanged.
        /// </summary>
        public long ExternalComponentCount { get; set; }

        public void RecordExternalComponent( string componentName )
        {
            // A name seen for the first time is added with 0 and then raised to 1 by the increment
            // below; each later call raises the existing value by one.
            if ( !externalCompCountMap.Keys.Contains( componentName ) )
                externalCompCountMap.TryAdd( componentName, 0 );
            externalCompCountMap[componentName]++;
        }

        public string GetHeaderSummary()
        {
            var summaryStr = new StringBuilder( "Call summary:" );
            // Sums both buckets, so 2 captured SQL calls and 1 uncaptured SQL call are reported as
            // 3.
            var totalCount = capturedTrackerCountData + unCapturedTrackerCountData;

            if ( totalCount.SqlCount > 0 )
                summaryStr.AppendFormat( " {0} SQL call(s) +", totalCount.SqlCount );
            if ( totalCount.SqlConnectionCount > 0 )
                summaryStr.AppendFormat( " {0} SQL connection(s) +", totalCount.SqlConnectionCount );
            if ( totalCount.WebRequestCount > 0 )
                summaryStr.AppendFormat( " {0} Web request call(s) +", totalCount.WebRequestCount );
            if ( totalCount.CloudCallCount > 0 )
                summaryStr.AppendFormat( " {0} Cloud call(s) +", totalCount.CloudCallCount );
            if ( totalCount.CacheCallCount > 0 )
                summaryStr.AppendFormat( " {0} Cache call(s) +", totalCount.CacheCallCount );
            if ( totalCount.SqlExceptionCount > 0 )
                summaryStr.AppendFormat( " {0} SQL exception(s) +", totalCount.SqlExceptionCount );
            if ( totalCount.OtherExceptionCount > 0 )
                summaryStr.AppendFormat( " {0} Other exception(s) +", totalCount.OtherExceptionCount );
            if ( totalCount.OtherMethodCount > 0 )
                summaryStr.AppendFormat( " {0} Other method call(s) +", totalCount.OtherMethodCount );

            // Each entry ends in " +", so trimming drops only the last plus. For example, 2 SQL
            // calls and 1 web request give "Call summary: 2 SQL call(s) + 1 Web request call(s) "
            // with a trailing space. With no positive counts the result is just "Call summary:".
            return summaryStr.ToString().TrimEnd( '+' );
        }

        public string GetFooterSummary()
        {
            // Has no prefix, and the result is returned untrimmed. It ends in " +" when any count
            // is positive and is empty when none is.
            var summaryStr = new StringBuilder();

            if ( unCapturedTrackerCountData.SqlCount > 0 )
                summaryStr.AppendFormat( " {0} SQL call(s) +", unCapturedTrackerCountData.SqlCount );
            if ( unCapturedTrackerCountData.SqlConnectionCount > 0 )
                summaryStr.AppendFormat( " {0} SQL connection(s) +", unCapturedTrackerCountData.SqlConnectionCount );
            if ( unCapturedTrackerCountData.WebRequestCount > 0 )
                summaryStr.AppendFormat( " {0} Web request call(s) +", unCapturedTrackerCountData.WebRequestCount );
            if ( unCapturedTrackerCountData.CloudCallCount > 0 )
                summaryStr.AppendFormat( " {0} Cloud call(s) +", unCapturedTrackerCountData.CloudCallCount );
            if ( unCapturedTrackerCountData.CacheCallCount > 0 )
                summaryStr.AppendFormat( " {0} Cache call(s) +", unCapturedTrackerCountData.CacheCallCount );
            if ( unCapturedTrackerCountData.SqlExceptionCount > 0 )
                summaryStr.AppendFormat( " {0} SQL exception(s) +", unCapturedTrackerCountData.SqlExceptionCount );
            if ( unCapturedTrackerCountData.OtherExceptionCount > 0 )
                summaryStr.AppendFormat( " {0} Other exception(s) +", unCapturedTrackerCountData.OtherExceptionCount );
            if ( unCapturedTrackerCountData.OtherMethodCount > 0 )
                summaryStr.AppendFormat( " {0} Other method call(s) +", unCapturedTrackerCountData.OtherMethodCount );

            return summaryStr.ToString();
        }
    }
}
