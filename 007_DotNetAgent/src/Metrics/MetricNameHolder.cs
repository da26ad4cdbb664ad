/*
 * Identifies a metric by namespace and name. It serializes that pair as a JSON object with keys
 * "ns" and "name", either as text through Write or as a dictionary appended by AddJSONObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.BasicTypes.Metrics;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Metrics
{
    public class MetricNameHolder : IMetricNameHolder
    {
        public MetricNameHolder(String nameSpace, String name)
        {
            NameSpace = nameSpace;
            Name = name;
        }

        public string NameSpace { get; set; }
        public string Name { get; set; }

        public void Write(System.IO.TextWriter writer)
        {
            Dictionary<String, String> collection = new Dictionary<String, String>();

            collection["ns"] = NameSpace;
            collection["name"] = Name;
            try
            {
                writer.Write(JSONAdaptor.JSONFormatter.Instance.ToJSON(collection));
            }
            catch (Exception exception)
            {
                AgentLogger.Instance.Log.Error(exception.Message);
            }
        }

        public override String ToString()
        {
            // Name comes first here, the reverse of the constructor order.
            return Name + "," + NameSpace;
        }


        public void AddJSONObject(IList<object> jsonList)
        {
            Dictionary<String, Object> collection = new Dictionary<String, Object>();
            collection["ns"] = NameSpace;
            collection["name"] = Name;
            jsonList.Add(collection);
        }

        /// <summary>
        /// Combines the two hashes with XOR, so swapping namespace and name gives the same hash; a
        /// null part throws. Equals is not overridden in this class.
        /// </summary>
        public override int GetHashCode()
        {
            return NameSpace.GetHashCode() ^ Name.GetHashCode();
        }

        public void ReadJSON(string json)
        {
            JSONAdaptor.JSONFormatter.Instance.ToObject(json);
        }
    }
}
