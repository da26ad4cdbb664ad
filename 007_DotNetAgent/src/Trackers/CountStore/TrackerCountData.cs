/*
 * Tallies tracker counts by category: SQL, connections, web requests, cache, cloud and exceptions.
 * The leftover "other" method and exception counts are derived from these tallies. Instances can
 * be summed with the + operator, which adds only the stored counts, so the derived values follow
 * on their own. Print writes the counts to the debug log, and HasData reports whether anything was
 * counted.
 */
using System;
using DotNetAgent.BasicTypes.Trackers.CountStore;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers.CountStore
{
    public class TrackerCountData : ITrackerCountData
    {
        public int TotalCount { get; set; }

        public int SqlCount { get; set; }

        public int SqlConnectionCount { get; set; }

        public int WebRequestCount { get; set; }

        public int CacheCallCount { get; set; }

        public int CloudCallCount { get; set; }

        public int TotalExceptionCount { get; set; }

        public int SqlExceptionCount { get; set; }

        public int OtherMethodCount
        {
            // Counts everything outside a named category. For example, total 10, SQL 3,
            // connections 1, web 2, cloud 0, cache 1 and exceptions 1 gives 10 - 8 = 2. The result
            // turns negative if the parts exceed the total.
            get { return TotalCount - ( SqlCount + SqlConnectionCount + WebRequestCount + CloudCallCount + CacheCallCount + TotalExceptionCount ); }
        }

        public int OtherExceptionCount
        {
            // Counts exceptions that are not SQL ones; for example, 5 total minus 2 SQL gives 3.
            get { return TotalExceptionCount - SqlExceptionCount; }
        }

        /// <summary>
        /// Builds a new instance and leaves both operands untouched; StartTime is not copied, so
        /// the sum keeps its default value.
        /// </summary>
        public static ITrackerCountData operator +( TrackerCountData tc1, TrackerCountData tc2 )
        {
            ITrackerCountData combined = new TrackerCountData();
            combined.CacheCallCount = tc1.CacheCallCount + tc2.CacheCallCount;
            combined.CloudCallCount = tc1.CloudCallCount + tc2.CloudCallCount;
            combined.SqlConnectionCount = tc1.SqlConnectionCount + tc2.SqlConnectionCount;
            combined.SqlCount = tc1.SqlCount + tc2.SqlCount;
            combined.SqlExceptionCount = tc1.SqlExceptionCount + tc2.SqlExceptionCount;
            combined.TotalCount = tc1.TotalCount + tc2.TotalCount;
            combined.TotalExceptionCount = tc1.TotalExceptionCount + tc2.TotalExceptionCount;
            combined.WebRequestCount = tc1.WebRequestCount + tc2.WebRequestCount;
            return combined;
        }

        public void Print()
        {
            if ( AgentLogger.Instance.Log.IsDebugEnabled )
                AgentLogger.Instance.Log.DebugFormat(
                    "Method calls {0}, SQL Calls {1}, Remote Calls {2}, Cache Calls {3}, Cloud Calls {4}, SqlExceptions {5}, OtherExceptions {6}",
                    TotalCount, SqlCount, WebRequestCount, CacheCallCount, CloudCallCount, SqlExceptionCount,
                    TotalExceptionCount );
        }

        public bool HasData
        {
            get
            {
                // True as soon as any of the eight stored counts is positive; when all are zero or
                // negative the result is false.
                return !( TotalCount <= 0 && SqlCount <= 0 && SqlConnectionCount <= 0 && WebRequestCount <= 0
                    && CacheCallCount <= 0 && CloudCallCount <= 0 && SqlExceptionCount <= 0 )
                    || TotalExceptionCount > 0;
            }
        }

        public DateTime StartTime { get; private set; }

        public void SetStartTime( DateTime startTime )
        {
            StartTime = startTime;
        }
    }
}
