/*
 * Tests the filter that inserts a snippet into HTML: Filter writes each chunk into
 * RealUserMonitoringStreamInjector over a memory stream, closes it, then decodes the output as
 * UTF-8.
 */
using System.IO;
using System.Text;
using DotNetAgent.RealUserMonitoring;
using Xunit;

namespace Agent.Tests
{
    public class RealUserMonitoringTests
    {
        private static string Filter(string snippet, params string[] chunks)
        {
            MemoryStream output = new MemoryStream();
            RealUserMonitoringStreamInjector filter = new RealUserMonitoringStreamInjector(snippet, Encoding.UTF8, output);
            foreach (string chunk in chunks)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(chunk);
                filter.Write(bytes, 0, bytes.Length);
            }
            filter.Close();
            return Encoding.UTF8.GetString(output.ToArray());
        }

        [Fact]
        public void SnippetGoesOnceBeforeTheHeadEndEvenWhenTheTagIsSplit()
        {
            // The end tag arrives split as "</HE" and "AD>" and in upper case; only this first one
            // gets the snippet, and the é checks multi-byte text.
            Assert.Equal("<html><head><title>é</title><script>rum</script></HEAD><body></head></body></html>",
                Filter("<script>rum</script>", "<html><head><title>é</title></HE", "AD><body>", "</head></body></html>"));
            Assert.Equal("<p>no head</p>", Filter("<script>rum</script>", "<p>no ", "head</p>"));
        }
    }
}
