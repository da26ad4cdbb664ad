/*
 * Declares a contract for tracker counters of calls by kind and of exceptions, together with a
 * start time, a flag for whether data exists and a print operation.
 */
using System;

namespace DotNetAgent.BasicTypes.Trackers.CountStore
{
    public interface ITrackerCountData
    {
        int TotalCount { get; set; }
        /// <summary>
        /// Has no setter, unlike most counters here.
        /// </summary>
        int OtherMethodCount { get; }
        int SqlCount { get; set; }
        int SqlConnectionCount { get; set; }
        int WebRequestCount { get; set; }
        int CacheCallCount { get; set; }
        int CloudCallCount { get; set; }
        int SqlExceptionCount { get; set; }
        int TotalExceptionCount { get; set; }
        /// <summary>
        /// Also read-only, unlike the other exception counters.
        /// </summary>
        int OtherExceptionCount { get; }
        DateTime StartTime { get; }
        bool HasData { get; }
        void Print();
        void SetStartTime(DateTime startTime);
    }
}
