/*
 * Pairs a metric name holder with its metric data and serializes the two together. Write produces
 * a JSON array of two strings: the name's JSON and the data's written text. AddJSONObject appends
 * one nested list holding the name's entry followed by the data's entries.
 */
using DotNetAgent.BasicTypes.Metrics;
using System;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.Logging;


namespace DotNetAgent.Metrics
{
    public class Metric : IMetric
    {

        public Metric(IMetricNameHolder metricName, IMetricData metricData)
        {
            MetricName = metricName;
            MetricData = metricData;
        }

        public IMetricNameHolder MetricName { get; protected set; }
        public IMetricData MetricData { get; protected set; }

        public void Write(System.IO.TextWriter writer)
        {
            try
            {
                // Unused here; the output is built from the two string writers below.
                List<Object> collection = new List<Object>();

                StringWriter strWriterName = new StringWriter();
                MetricName.Write(strWriterName);

                StringWriter strWriterMetricData = new StringWriter();
                MetricData.Write(strWriterMetricData);

                // Both parts are embedded as JSON strings, not nested objects. The writer is
                // written to only once at the end, so an exception in either part leaves it
                // untouched and is only logged.
                writer.Write(JSONAdaptor.JSONFormatter.Instance.ToJSON(new List<string>() { strWriterName.ToString(), strWriterMetricData.ToString() }));
            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.Error(exception.Message);
            }
        }

        public void AddJSONObject(IList<object> jsonList)
        {
            List<Object> collection = new List<Object>();
            // Name entry first, then the data entries, so readers can take element 0 as the name
            // map.
            MetricName.AddJSONObject(collection);
            MetricData.AddJSONObject(collection);
            jsonList.Add(collection);
        }
    }
}
