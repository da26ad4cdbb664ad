/*
 * Serializes objects into a JSON-like string by recursive type dispatch. Strings are quoted,
 * dictionaries become braces of key:value pairs, other enumerables become brackets, booleans
 * become quoted upper-case text, and everything else uses ToString. GetStartTrace is the entry
 * point the tracker uses for its flat string dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace DotNetAgent.Api
{
    internal class CalteRioTraceGenerator
    {
        public static string GetStartTrace(Dictionary<string, string> jsonObj)
        {
            return ToJson(jsonObj);
        }

        internal static string ToJson(object jsonObj)
        {
            // Null input returns null; when it is reached through a dictionary or list,
            // string.Format renders it as empty text.
            if (jsonObj == null)
            {
                return null;
            }
            string output = null;

            try
            {
                // Strings are checked before IEnumerable because a string is itself enumerable and
                // would otherwise come out as a list of characters.
                if (jsonObj is string)
                {
                    // Surrounding quotes are trimmed first, so both abc and "abc" come out as
                    // "abc".
                    output = string.Format("{1}{0}{1}", jsonObj.ToString().Trim('\"'), "\"");
                }
                else if (jsonObj is IDictionary)
                {
                    output = string.Empty;
                    IDictionary dictObj = jsonObj as IDictionary;
                    foreach (object key in dictObj.Keys)
                    {
                        output += string.Format("{0}:{1},", ToJson(key), ToJson(dictObj[key]));
                    }
                    if (!string.IsNullOrEmpty(output))
                    {
                        // Each pair leaves a trailing comma, which is removed here; for example,
                        // ai=start and this=static give {"ai":"start","this":"static"}.
                        output = string.Format("{{{0}}}", output.LastIndexOf(",") == output.Length - 1 ? output.Remove(output.Length - 1, 1) : output);
                    }
                    else
                    {
                        output = "{}";
                    }
                }
                else if (jsonObj is IEnumerable)
                {
                    output = string.Empty;
                    IEnumerable enuObj = jsonObj as IEnumerable;
                    foreach (object item in enuObj)
                    {
                        output += string.Format("{0},", ToJson(item));
                    }
                    if (!string.IsNullOrEmpty(output))
                    {
                        output = string.Format("[{0}]", output.LastIndexOf(",") == output.Length - 1 ? output.Remove(output.Length - 1, 1) : output);
                    }
                    else
                    {
                        output = "[]";
                    }
                }
                else if (jsonObj is Boolean)
                {
                    // True becomes "TRUE", quotes included, rather than a JSON literal.
                    output = string.Format("\"{0}\"", jsonObj.ToString().ToUpper());
                }
                else
                {
                    output = jsonObj.ToString();
                }
            }
            catch (Exception)
            {
                // Any exception thrown while formatting produces an empty string for this value.
                output = string.Empty;
            }
            return output;
        }

    }
}
