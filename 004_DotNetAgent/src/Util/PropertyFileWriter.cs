using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Writes key=value properties into a .conf file that PropertyFileReader reads.
    /// </summary>
    public class PropertyFileWriter
    {
        private readonly List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

        public PropertyFileWriter(IDictionary<string, object> properties, string filePath)
        {
            FilePath = filePath;
            foreach (KeyValuePair<string, object> pair in properties)
            {
                this.properties.Add(new KeyValuePair<string, string>(pair.Key, ToText(pair.Value)));
            }
        }

        public PropertyFileWriter(StringDictionary properties, string filePath)
        {
            FilePath = filePath;
            foreach (DictionaryEntry entry in properties)
            {
                this.properties.Add(new KeyValuePair<string, string>((string)entry.Key, (string)entry.Value));
            }
        }

        public string FilePath { get; private set; }

        /// <summary>
        /// Sets the given properties in the file: a line holding one of the keys (any case) gets the
        /// new value under the file's spelling of the key, keys the file lacks are appended, and every other line (comments, blank lines,
        /// other keys) stays as it was. A missing file is created only when createIfMissing.
        /// </summary>
        public void ReplaceProperties(string filePath, bool createIfMissing = false)
        {
            List<string> lines = (createIfMissing && !File.Exists(filePath)) ? new List<string>() : new List<string>(File.ReadAllLines(filePath));
            foreach (KeyValuePair<string, string> property in properties)
            {
                int index = lines.FindIndex(line => string.Equals(KeyOf(line), property.Key, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    lines[index] = KeyOf(lines[index]) + "=" + property.Value;
                }
                else
                {
                    lines.Add(property.Key + "=" + property.Value);
                }
            }
            File.WriteAllLines(filePath, lines.ToArray());
        }

        private static string KeyOf(string line)
        {
            string trimmed = line.Trim();
            int index = trimmed.IndexOf('=');
            return (trimmed.StartsWith("#") || index <= 0) ? null : trimmed.Substring(0, index).Trim();
        }

        private static string ToText(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
