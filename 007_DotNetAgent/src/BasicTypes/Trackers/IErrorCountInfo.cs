/*
 * Keeps per-type error counts in a string-to-int map alongside exception, other and SQL exception
 * totals, and takes another instance's counts through AddCountInfo.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface IErrorCountInfo
    {
		IDictionary<String, int> ErrorCountMap  {get;}
		
		int ExceptionCount {get;}
		
		int OtherExceptionCount {get;}
		
		void RecordError(String errorType);
		
		void AddCountInfo(IErrorCountInfo errorCountInfo);

        int SqlExceptionCount { get;}

        void RecordSqlError(String errorType);
    }
}
