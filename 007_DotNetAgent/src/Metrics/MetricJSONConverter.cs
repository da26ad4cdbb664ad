/*
 * Parses a JSON metrics payload and merges each entry into the active metric manager. The payload
 * must decode to an array whose third element is the metric list, and each item there is a pair of
 * a name map with "ns" and "name" keys and a data list. The name chooses the path: apdex and
 * background entries build apdex-style data plus a composite wrapped around it, and any other name
 * builds response time data. Each result is passed to UpdateMetric with the config. Malformed
 * top-level input is logged and ignored, while an exception in an item is logged and stops the
 * rest of the list.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.Metrics.MetricData;

using WelreRel.DotNetAgent.Logging;


namespace DotNetAgent.Metrics
{
    public class MetricJSONConverter
    {
        public void ConvertToMetric(String json, IAgentConfig config)
        {
            if (String.IsNullOrEmpty(json))
            {
                AgentLogger.Instance.Log.Error("JSON data to convert is empty");
                return;
            }
            object jsonObj = JSONAdaptor.JSONFormatter.Instance.ToObject(json);

            if (jsonObj == null)
            {
                AgentLogger.Instance.Log.Error("JSON data after conversion is null");
                return;
            }

            ArrayList dataList = jsonObj as ArrayList;
            if (dataList == null)
            {
                AgentLogger.Instance.Log.Error("Not able to convert data to dataList.");
                return;
            }

            // Indexing needs at least three elements; a shorter array throws here, outside the try
            // below.
            ArrayList metricList = dataList[2] as ArrayList;
            if (metricList == null)
            {
                AgentLogger.Instance.Log.Error("Not able to take index 2 from dataList. Metric list does not exist.");
                return;
            }

            // Updates go to whichever manager MetricsController currently marks as active.
            IMetricManager metricManagerInstance = MetricsController.ActiveMetricManager;
            if(AgentLogger.Instance.Log.IsDebugEnabled)
                AgentLogger.Instance.Log.DebugFormat("BEFORE update Metric count: {0}, metric for apdex count: {1}" , metricManagerInstance.MetricsCount.ToString(),metricManagerInstance.MetricsForApdexCount.ToString());

            try
            {
                List<IMetric> metrics = new List<IMetric>();
                foreach (object metricItem in metricList)
                {
                    ArrayList jsonMetricData = metricItem as ArrayList;
                    // An item that is not an array, or that lacks a name map at element 0, throws
                    // inside the try and ends the loop.
                    Hashtable metNameMap = jsonMetricData[0] as Hashtable;

                    ArrayList dataObj = null;

                    // The switch below looks only at the name; the namespace is carried into
                    // UpdateMetric unchanged.
                    IMetricNameHolder metricName = new MetricNameHolder((String)metNameMap["ns"], (String)metNameMap["name"]);
                    IMetricData apdexOrResponseTime = null;
                    IMetricData composite = null;

                    switch (metricName.Name)
                    {
                        case MetricConstants.APDEX:
                            Hashtable compositeMetaData2 = null;
                            // Apdex data is a list of values plus optional metadata: element 0
                            // holds at least nine numbers and element 1, if present, is a
                            // Hashtable. An empty list leaves composite null, and it is still
                            // passed to UpdateMetric.
                            ArrayList dataObj2 = jsonMetricData[1] as ArrayList;
                            if (dataObj2.Count > 0)
                            {
                                dataObj = dataObj2[0] as ArrayList;
                                if (dataObj2.Count > 1)
                                {
                                    compositeMetaData2 = dataObj2[1] as Hashtable;
                                }

                                // Values are passed to UpdateMetricData in a new order: elements
                                // 5, 6 and 7 as ints, element 4 as a float, then elements 0 to 3
                                // and element 8 as longs. For example, a0..a8 becomes (a5, a6, a7,
                                // a4, a0, a1, a2, a3, a8).
                                apdexOrResponseTime = metricManagerInstance.MetricDataFactory.CreateApdexMetricData(MetricConstants.APDEX, config.ApdexT);
                                // The composite gets its own fresh ApdexMetricData with the
                                // configured threshold, then is filled from the apdex data parsed
                                // just above together with the metadata.
                                composite = metricManagerInstance.MetricDataFactory.CreateCompositeMetricData(MetricConstants.APDEX, new ApdexMetricData(config.ApdexT));

                                ((IApdexMetricData)apdexOrResponseTime).UpdateMetricData(Convert.ToInt32(dataObj[5]), Convert.ToInt32(dataObj[6]), Convert.ToInt32(dataObj[7]), (float)Convert.ToDouble(dataObj[4]), Convert.ToInt64(dataObj[0]), Convert.ToInt64(dataObj[1]), Convert.ToInt64(dataObj[2]), Convert.ToInt64(dataObj[3]), Convert.ToInt64(dataObj[8]));
                                ((ICompositeMetricData)composite).UpdateMetricData((IApdexMetricData)apdexOrResponseTime, compositeMetaData2);
                            }
                            break;
                        case MetricConstants.BACKGROUND:
                            {
                                Hashtable compositeMetaData = null;
                                ArrayList dataObj1 = jsonMetricData[1] as ArrayList;
                                if (dataObj1.Count > 0)
                                {
                                    // Background data comes in two shapes: a flat list of exactly
                                    // five numbers with no metadata, or a values list plus
                                    // optional metadata as in the apdex case.
                                    if (dataObj1.Count == 5)
                                        dataObj = dataObj1;
                                    else
                                    {
                                        dataObj = dataObj1[0] as ArrayList;
                                        if (dataObj1.Count > 1)
                                        {
                                            compositeMetaData = dataObj1[1] as Hashtable;
                                        }
                                    }

                                    // The three int counts and the float are passed as zero, and
                                    // only the five longs from elements 0 to 4 are used.
                                    apdexOrResponseTime = metricManagerInstance.MetricDataFactory.CreateBackgroundMetricData(MetricConstants.BACKGROUND);
                                    composite = metricManagerInstance.MetricDataFactory.CreateCompositeMetricData(MetricConstants.BACKGROUND, new BackgroundMetricData());
                                    ((IApdexMetricData)apdexOrResponseTime).UpdateMetricData(0, 0, 0, 0.0f, Convert.ToInt64(dataObj[0]), Convert.ToInt64(dataObj[1]), Convert.ToInt64(dataObj[2]), Convert.ToInt64(dataObj[3]), Convert.ToInt64(dataObj[4]));
                                    ((ICompositeMetricData)composite).UpdateMetricData((IApdexMetricData)apdexOrResponseTime, compositeMetaData);
                                }
                                break;
                            }
                        default:
                            {
                                // Any other name is read as a flat list whose first four elements
                                // become four longs, and no composite wrapper is built.
                                dataObj = jsonMetricData[1] as ArrayList;
                                composite = metricManagerInstance.MetricDataFactory.CreateResponseTimeMetricData(MetricConstants.RESPONSETIME);
                                ((IResponseTimeMetricData)composite).UpdateMetricData(Convert.ToInt64(dataObj[0]), Convert.ToInt64(dataObj[1]), Convert.ToInt64(dataObj[2]), Convert.ToInt64(dataObj[3]));
                            }
                            break;
                    }
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("MetricData after conversion {0}" , composite.ToString());

                    // Merging is left to the manager; the debug counts logged before and after
                    // show its effect on the total and apdex metric counts.
                    metricManagerInstance.UpdateMetric(metricName, composite, config);

                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("AFTER update Metric count: {0}, metric for apdex count: {1}" , metricManagerInstance.MetricsCount.ToString(),metricManagerInstance.MetricsForApdexCount.ToString());
                }
            }
            catch (Exception e)
            {
                // Logs the whole input so the failing item can be found; items before it have
                // already been applied.
                AgentLogger.Instance.Log.ErrorFormat("Exception at MetricJSONConverter: Message: {0}; Json : {1}" , e.Message , json);
            }
        }
    }
}
