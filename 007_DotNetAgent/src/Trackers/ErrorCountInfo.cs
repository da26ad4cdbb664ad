/*
 * Counts errors for a transaction as a total, a SQL share and a tally per error type, and can
 * merge another set of counts into itself.
 */
using DotNetAgent.BasicTypes.Trackers;
using System.Collections.Generic;

namespace DotNetAgent.Trackers
{
    public class ErrorCountInfo : IErrorCountInfo
    {
        #region IErrorCountInfo Members
        public IDictionary<string, int> ErrorCountMap
        {
            get
            {
                return errorCountMap;
            }
        }

        public int SqlExceptionCount { get; private set; }

        /// <summary>
        /// Derived rather than stored, so SQL errors must also be counted in ExceptionCount.
        /// Calling RecordError twice and RecordSqlError once gives a total of 2, SQL 1 and other 1.
        /// </summary>
        public int OtherExceptionCount { get { return ExceptionCount - SqlExceptionCount; } }

        public int ExceptionCount { get; private set; }
        #endregion

        #region Private Members

        private IDictionary<string, int> errorCountMap = new Dictionary<string, int>();

        #endregion

        /// <summary>
        /// Produces a new instance carrying only the summed totals; its ErrorCountMap starts empty.
        /// </summary>
        public static IErrorCountInfo operator +(ErrorCountInfo tc1, ErrorCountInfo tc2)
        {
            var output = new ErrorCountInfo();

            output.ExceptionCount = tc1.ExceptionCount + tc2.ExceptionCount;
            output.SqlExceptionCount = tc1.SqlExceptionCount + tc2.SqlExceptionCount;

            return output;
        }
        #region Public Methods

        public void RecordError(string errorType)
        {
            if (!errorCountMap.Keys.Contains(errorType))
                errorCountMap.Add(errorType, 0);
            errorCountMap[errorType]++;
            ExceptionCount++;
        }

        public void RecordSqlError(string errorType)
        {
            SqlExceptionCount++;
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the totals add up and the per-type counts merge
        /// key by key, with new types starting from 0.
        /// </summary>
        public void AddCountInfo(IErrorCountInfo errorCountInfo)
        {
            if (errorCountInfo == null)
                return;

            ExceptionCount += errorCountInfo.ExceptionCount;
            SqlExceptionCount += errorCountInfo.SqlExceptionCount;

            foreach (var errorType in errorCountInfo.ErrorCountMap.Keys)
            {
                if (!errorCountMap.Keys.Contains(errorType))
                    errorCountMap.Add(errorType, 0);
                errorCountMap[errorType] += errorCountInfo.ErrorCountMap[errorType];
            }
        }
        #endregion
    }
}
