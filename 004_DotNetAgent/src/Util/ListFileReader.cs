using System.Collections.Generic;
using System.IO;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Reads a file holding one value a line; blank lines and lines starting with # are skipped.
    /// </summary>
    public class ListFileReader
    {
        private ListFileReader(List<string> values)
        {
            ValueCollection = values;
        }

        public List<string> ValueCollection { get; private set; }

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public static ListFileReader ReadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            List<string> values = new List<string>();
            foreach (string rawLine in File.ReadAllLines(filePath))
            {
                string line = rawLine.Trim();
                if (line.Length > 0 && !line.StartsWith("#"))
                {
                    values.Add(line);
                }
            }
            return new ListFileReader(values);
        }
    }
}
