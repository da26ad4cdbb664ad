/*
 * Counts occurrences of one error type. RecordError adds one, UpdateErrorMetricData adds a merged
 * count, and ResetData sets the count back to zero. Write emits the count as a one-element JSON
 * list.
 */
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.BasicTypes.Metrics;

namespace DotNetAgent.Metrics.MetricData
{
    public class ErrorMetricData : IErrorMetricData
    {
        #region Constructor
        /// <summary>
        /// The error type is copied from errorInfo.ErrorType, and a null errorInfo throws here.
        /// </summary>
        public ErrorMetricData(IErrorInfo errorInfo)
            : this(errorInfo.ErrorType)
        {
        }

        public ErrorMetricData(string errorType)
        {
            this.ErrorType = errorType;
        }
        #endregion

        public long ErrorCount { get; private set; }

        public void RecordError()
        {
            this.ErrorCount++;
        }

        public string DisplayName { get; set; }

        /// <summary>
        /// Always true, even at a zero count, so the object is treated as reportable right after a
        /// reset.
        /// </summary>
        public bool HasData
        {
            get { return true; }
        }

        public void RecordData(long value)
        {

        }

        public void ResetData()
        {
            this.ErrorCount = 0;
        }
        
        #region IJSONWriter Overrides

        public void AddJSONObject(IList<object> jsonList)
        {

        }

        #endregion

        #region IProtocolWriter Overrides

        /// <summary>
        /// Only the count is written, as a one-element list through JSONFormatter. The error type
        /// is not included.
        /// </summary>
        public void Write(TextWriter writer)
        {
            List<object> jsonList = new List<object>();
            jsonList.Add(this.ErrorCount);
            writer.Write(JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonList));
        }

        #endregion

        public string ErrorType { get; set; }

        /// <summary>
        /// Adds the merged count to the local one, so 2 recorded plus 5 merged gives 7.
        /// </summary>
        public void UpdateErrorMetricData(long count)
        {
            this.ErrorCount += count;
        }
    }
}
