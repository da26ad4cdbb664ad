/*
 * Counts tracker activity by kind: total and other methods, SQL calls, SQL connections, web
 * requests, cache, cloud and external calls. Exception counts are kept in a settable
 * IErrorCountInfo, with the exception type passed as a string. Counters are read through
 * getter-only properties and change only through the Increment methods; the interface has no
 * decrement or reset. The start time is written through SetStartTime and read back from StartTime.
 */
using System;

using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Util;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface ITrackerCountInfo
    {
        IErrorCountInfo ErrorCountInfo {get;set;}
		
		 void IncrementTotalMethodCount();

        void IncrementSqlCount();

        void IncrementSqlConnectionCount();

        void IncrementWebRequestCount();

        void IncrementCacheCallCount();

        void IncrementCloudCallCount();

        void IncrementExceptionCount(String exceptionType);

        void IncrementSqlExceptionCount(String sqlExceptionType);
		
		int TotalMethodCount  {get;}

        int OtherMethodCount {get;}
		
		int SqlCount  {get;}

        int SqlConnectionCount {get;}
		
		int WebRequestCount  {get;}
		
		int CacheCallCount {get;}
		
		int CloudCallCount {get;}
		
		int ExternalCallCount {get;}

        DateTime StartTime { get;}

        Boolean HasData {get;}

        void Print();

        void SetStartTime(DateTime startTime);
    }
}
