// Example host for the 020 test-case engine: nothing in the project drives XmlParser, so this loads
// a test-case XML (default: TestCases.xml beside the exe), executes every case and prints the
// results XML.
using System;
using System.IO;
using HealthMonitor.Util;

namespace HealthMonitorRun
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestCases.xml");
            var parser = new XmlParser();
            var testCases = parser.Read(file);
            if (testCases == null)
            {
                Console.Error.WriteLine("No test cases read from " + file);
                return 1;
            }
            testCases.ForEach(p => p.Execute());
            Console.WriteLine(parser.Write(testCases));
            return 0;
        }
    }
}
