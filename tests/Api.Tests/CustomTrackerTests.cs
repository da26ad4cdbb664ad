using System.Diagnostics;
using System.IO;
using DotNetAgent.Api;
using Xunit;

namespace Api.Tests
{
    public class CustomTrackerTests
    {
        [Fact]
        public void TrackerWritesStartAndStopLines()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                using (new CustomTracker(typeof(CustomTrackerTests))) { }
                listener.Flush();
            }
            finally { Trace.Listeners.Remove(listener); }
            Assert.Contains("\"ai\":\"start\"", writer.ToString());
            Assert.Contains("\"ai\":\"stop\"", writer.ToString());
        }
    }
}
