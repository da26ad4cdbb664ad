using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Reads the agent's key=value .conf files. Blank lines and lines starting with # are skipped;
    /// a line splits at its first '=', so values may hold '='; key and value are trimmed; keys are
    /// case-insensitive and the last of a repeated key wins.
    /// </summary>
    public class PropertyFileReader
    {
        public PropertyFileReader(StringDictionary properties)
        {
            Properties = properties ?? new StringDictionary();
        }

        public StringDictionary Properties { get; private set; }

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public static PropertyFileReader ReadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            StringDictionary properties = new StringDictionary();
            foreach (string rawLine in File.ReadAllLines(filePath))
            {
                string line = rawLine.Trim();
                int index = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#") || index <= 0)
                {
                    continue;
                }
                properties[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            return new PropertyFileReader(properties);
        }

        public bool IsKeyAvailable(string key)
        {
            return Properties.ContainsKey(key);
        }

        public string GetStringProperty(string key)
        {
            return GetStringProperty(key, null);
        }

        public string GetStringProperty(string key, string defaultValue)
        {
            return Properties.ContainsKey(key) ? Properties[key] : defaultValue;
        }

        public bool GetBooleanProperty(string key)
        {
            return GetBooleanProperty(key, false);
        }

        /// <summary>
        /// A missing key or a value other than true/false (any case) gives the default; so do the
        /// number getters for values that are not numbers.
        /// </summary>
        public bool GetBooleanProperty(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetStringProperty(key), out value) ? value : defaultValue;
        }

        public int GetIntProperty(string key)
        {
            return GetIntProperty(key, 0);
        }

        public int GetIntProperty(string key, int defaultValue)
        {
            int value;
            return int.TryParse(GetStringProperty(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public long GetLongProperty(string key)
        {
            return GetLongProperty(key, 0);
        }

        public long GetLongProperty(string key, long defaultValue)
        {
            long value;
            return long.TryParse(GetStringProperty(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public float GetFloatProperty(string key)
        {
            return GetFloatProperty(key, 0f);
        }

        public float GetFloatProperty(string key, float defaultValue)
        {
            float value;
            return float.TryParse(GetStringProperty(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public string[] GetStringArrayProperty(string key)
        {
            return GetStringArrayProperty(key, new string[0]);
        }

        /// <summary>
        /// A comma-separated value; items are trimmed and empty ones dropped.
        /// </summary>
        public string[] GetStringArrayProperty(string key, string[] defaultValue)
        {
            string value = GetStringProperty(key);
            if (value == null)
            {
                return defaultValue;
            }
            return value.Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
        }
    }
}
