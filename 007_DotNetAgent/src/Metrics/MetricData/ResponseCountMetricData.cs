/*
 * Count for one HTTP response code; the code is stored as an int and exposed as the display name.
 */
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Metrics;
using WelreRel.DotNetAgent.Logging;
using JSONAdaptor;

namespace DotNetAgent.Metrics.MetricData
{
    public class ResponseCountMetricData : IResponseCodeMetricData
    {
        public long ResponseCodeCount { get; private set; }
        public int ResponseCode { get; private set; }
        /// <summary>
        /// Sets the count outright, unlike RecordData.
        /// </summary>
        public void UpdateResponseMetricData(long value)
        {
            ResponseCodeCount = value;
        }
        /// <summary>
        /// Setting the display name parses it with Convert.ToInt32: null gives 0, and non-numeric
        /// text throws FormatException.
        /// </summary>
        public string DisplayName { get { return ResponseCode.ToString(); } set { ResponseCode = System.Convert.ToInt32(value); } }

        public bool HasData
        {
            get { return ResponseCodeCount > 0; }
        }
        /// <summary>
        /// Adds exactly one, whatever value is passed.
        /// </summary>
        public void RecordData(long value)
        {
            ResponseCodeCount++;
        }
        public void ResetData()
        {
            ResponseCodeCount = 0;
        }

        public void AddJSONObject(IList<object> jsonList)
        {
        }
        /// <summary>
        /// Writes the JSON form of a one-element list holding the count.
        /// </summary>
        public void Write(TextWriter writer)
        {
            List<object> json = new List<object>();
            json.Add(ResponseCodeCount);
            writer.Write(JSONFormatter.Instance.ToJSON(json));
        }
    }
}
