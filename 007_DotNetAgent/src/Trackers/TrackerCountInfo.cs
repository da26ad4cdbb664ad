/*
 * Counts the calls seen while tracking. Each Increment method bumps one counter, and exception
 * counts go to the owned ErrorCountInfo. OtherMethodCount, ExternalCallCount and HasData are
 * worked out from the counters on every read. The + operator merges two instances into a new one,
 * and Print writes a one-line summary at debug level.
 */
using DotNetAgent.BasicTypes.Trackers;
using WelreRel.DotNetAgent.Logging;
using System;

namespace DotNetAgent.Trackers
{
    public class TrackerCountInfo : ITrackerCountInfo
    {
        public TrackerCountInfo()
        {
            // Created here so the exception methods and derived properties can use ErrorCountInfo
            // without null checks; the setter lets + replace it with a merged instance.
            this.ErrorCountInfo = new ErrorCountInfo();
        }

        public IErrorCountInfo ErrorCountInfo { get; set; }

        public void IncrementTotalMethodCount()
        {
            TotalMethodCount++;
        }

        public void IncrementSqlCount()
        {
            SqlCount++;
        }

        public void IncrementSqlConnectionCount()
        {
            SqlConnectionCount++;
        }

        public void IncrementWebRequestCount()
        {
            WebRequestCount++;
        }

        public void IncrementCacheCallCount()
        {
            CacheCallCount++;
        }

        public void IncrementCloudCallCount()
        {
            CloudCallCount++;
        }

        public void IncrementExceptionCount(string exceptionType)
        {
            this.ErrorCountInfo.RecordError(exceptionType);
        }

        public void IncrementSqlExceptionCount(string sqlExceptionType)
        {
            this.ErrorCountInfo.RecordSqlError(sqlExceptionType);
        }

        public int TotalMethodCount { get; private set; }

        public int SqlCount { get; private set; }

        public int SqlConnectionCount { get; private set; }

        public int WebRequestCount { get; private set; }

        public int CacheCallCount { get; private set; }

        public int CloudCallCount { get; private set; }

        /// <summary>
        /// What remains of the method total after external calls, connections and non-SQL
        /// exceptions: total 10, SQL 3, connections 1, web 2, cloud 0, cache 1 and exceptions 1
        /// give 10 - 8 = 2. SQL exceptions are not subtracted, and the result goes below zero if
        /// the parts exceed the total.
        /// </summary>
        public int OtherMethodCount
        {
            get
            {
                return TotalMethodCount - (SqlCount + SqlConnectionCount + WebRequestCount + CloudCallCount + CacheCallCount + this.ErrorCountInfo.ExceptionCount);
            }
        }

        /// <summary>
        /// Unlike OtherMethodCount, this leaves out SqlConnectionCount; with the numbers above it
        /// gives 3 + 2 + 0 + 1 = 6.
        /// </summary>
        public int ExternalCallCount
        {
            get
            {
                return SqlCount + WebRequestCount + CloudCallCount + CacheCallCount;
            }
        }

        /// <summary>
        /// Adds each counter field by field into a fresh instance; StartTime is not carried over,
        /// so the result keeps the default DateTime.
        /// </summary>
        public static ITrackerCountInfo operator + (TrackerCountInfo tc1, TrackerCountInfo tc2)
        {
            TrackerCountInfo result = new TrackerCountInfo();

            result.CacheCallCount = tc1.CacheCallCount + tc2.CacheCallCount;
            result.CloudCallCount = tc1.CloudCallCount + tc2.CloudCallCount;
            result.SqlConnectionCount = tc1.SqlConnectionCount + tc2.SqlConnectionCount;
            result.SqlCount = tc1.SqlCount + tc2.SqlCount;
            result.ErrorCountInfo = (tc1.ErrorCountInfo as ErrorCountInfo) + (tc2.ErrorCountInfo as ErrorCountInfo);
            result.TotalMethodCount = tc1.TotalMethodCount + tc2.TotalMethodCount;
            result.WebRequestCount = tc1.WebRequestCount + tc2.WebRequestCount;

            return result;
        }

        public void Print()
        {
            // Logs only when debug is enabled, and leaves SqlConnectionCount out of the summary.
            if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Method calls {0}, SQL Calls {1}, Remote Calls {2}, Cache Calls {3}, Cloud Calls {4}, SqlExceptions {5}, OtherExceptions {6}",
                TotalMethodCount, SqlCount, WebRequestCount, CacheCallCount, CloudCallCount, this.ErrorCountInfo.SqlExceptionCount, this.ErrorCountInfo.ExceptionCount);
        }

        public bool HasData
        {
            get
            {
                // True once any counter, including either exception count, is above zero.
                return   TotalMethodCount > 0 ||  SqlCount > 0 || SqlConnectionCount > 0 || WebRequestCount > 0 || CacheCallCount > 0 || CloudCallCount > 0 || this.ErrorCountInfo.SqlExceptionCount > 0 ||  this.ErrorCountInfo.ExceptionCount > 0;
            }
        }

        public DateTime StartTime { get; private set; }

        public void SetStartTime(DateTime startTime)
        {
            this.StartTime = startTime;
        }
    }
}
