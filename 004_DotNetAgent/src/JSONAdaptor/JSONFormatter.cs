using System;
using System.IO;
using System.Text;
using WelreRel.DotNetAgent.BasicTypes.JSON;
using WelreRel.DotNetAgent.Logging;
using JSONAdaptor.JSONParser;

namespace JSONAdaptor
{
    /// <summary>
    /// The agent's JSON formatter: objects become JSON text, JSON text becomes Hashtable (objects),
    /// ArrayList (arrays), string, long, double, bool or null. Text that is not JSON gives null.
    /// </summary>
    public class JSONFormatter : IJSONFormatter
    {
        private static readonly JSONFormatter instance = new JSONFormatter();

        private JSONFormatter()
        {
        }

        public static JSONFormatter Instance
        {
            get { return instance; }
        }

        public string ToJSON(object obj)
        {
            return SimpleJSON.JsonEncode(obj);
        }

        public object ToObject(string jsonString)
        {
            return SimpleJSON.JsonDecode(jsonString);
        }

        public bool WriteToFile(string filePath, string jsonString)
        {
            try
            {
                File.WriteAllText(filePath, jsonString, new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("JSONFormatter - WriteToFile {0} :: {1}", filePath, ex.Message);
                return false;
            }
        }

        public bool WriteToFile(string filePath, object obj)
        {
            return WriteToFile(filePath, ToJSON(obj));
        }

        /// <summary>
        /// A missing file gives null.
        /// </summary>
        public string ReadStringFromFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            return File.ReadAllText(filePath, Encoding.UTF8);
        }

        public object ReadObjectFromFile(string filePath)
        {
            return ToObject(ReadStringFromFile(filePath));
        }
    }
}
