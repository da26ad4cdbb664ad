/*
 * Turns objects into JSON text and JSON text back into plain collections, both through
 * Newtonsoft.Json. JsonDecode parses exactly one JSON value and hands it to the recursive Convert,
 * which maps objects to Hashtable, arrays to ArrayList and scalars to their raw values. Bad text
 * is logged at debug level and gives null rather than throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelreRel.DotNetAgent.Logging;

namespace JSONAdaptor.JSONParser
{
    /// <summary>
    /// JSON encoding and decoding over Newtonsoft.Json, with the agent's collection types on the
    /// decoded side.
    /// </summary>
    public static class SimpleJSON
    {
        /// <summary>
        /// Skips a reference that loops back to an object already being written, instead of failing
        /// the whole encode.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static string JsonEncode(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }

        /// <summary>
        /// Null for null, empty or malformed text.
        /// </summary>
        public static object JsonDecode(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                // With DateParseHandling.None, a date-like string such as "2020-01-01" stays a
                // string rather than becoming a DateTime.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    JToken token = JToken.ReadFrom(reader);
                    // A second token after the first value, as in "{} {}", ends in the catch below
                    // and gives null.
                    if (reader.Read())
                    {
                        throw new JsonReaderException("Additional text after the JSON value.");
                    }
                    return Convert(token);
                }
            }
            catch (JsonException ex)
            {
                // Only JsonException is caught here; any other exception reaches the caller.
                AgentLogger.Instance.Log.DebugFormat("SimpleJSON - JsonDecode failed :: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies the top level of the table; keys become strings.
        /// </summary>
        public static Dictionary<string, object> ConvertHashTableToDictionary(Hashtable table)
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            if (table != null)
            {
                foreach (DictionaryEntry entry in table)
                {
                    // Keys equal once made strings, such as 1 and "1", collapse into one entry;
                    // whichever is enumerated last wins.
                    dictionary[System.Convert.ToString(entry.Key)] = entry.Value;
                }
            }
            return dictionary;
        }

        private static object Convert(JToken token)
        {
            switch (token?.Type)
            {
                case null:
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Object:
                    Hashtable table = new Hashtable();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        table[property.Name] = Convert(property.Value);
                    }
                    return table;
                case JTokenType.Array:
                    // Each element goes through Convert, so nested objects and arrays become
                    // Hashtables and ArrayLists too.
                    return new ArrayList(token.Select(Convert).ToList());
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
