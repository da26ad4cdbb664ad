/*
 * Round-trips nested Hashtable and ArrayList values through JSONFormatter, both as text and
 * through a file. Also checks that malformed, empty or missing input reads as null, and that a
 * failed write returns false.
 */
using System.Collections;
using System.IO;
using JSONAdaptor;
using Xunit;

namespace Util.Tests
{
    public class JSONTests
    {
        [Fact]
        public void NestedTablesRoundTripThroughTextAndFile()
        {
            // The name holds a quote, a backslash and non-ASCII letters to test escaping. The null
            // and bool values must survive as well.
            Hashtable inner = new Hashtable { { "name", "say \"hi\"\\ to Zoë — 東京" }, { "on", true }, { "none", null } };
            Hashtable table = new Hashtable { { "list", new ArrayList { 1, 2.5, "x", inner } }, { "count", 42L } };

            Hashtable back = (Hashtable)JSONFormatter.Instance.ToObject(JSONFormatter.Instance.ToJSON(table));
            // Assert.Equal compares the boxed values by type too, so 42L must come back as a long
            // and 2.5 as a double.
            Assert.Equal(42L, back["count"]);
            ArrayList list = (ArrayList)back["list"];
            Assert.Equal(2.5, list[1]);
            Hashtable innerBack = (Hashtable)list[3];
            Assert.Equal(inner["name"], innerBack["name"]);
            Assert.Equal(true, innerBack["on"]);
            // Uses ContainsKey because a null value reads the same as a missing key through the
            // indexer.
            Assert.True(innerBack.ContainsKey("none"));

            string file = Path.GetTempFileName();
            Assert.True(JSONFormatter.Instance.WriteToFile(file, table));
            // Compares serialized text because Hashtables only have reference equality.
            Assert.Equal(JSONFormatter.Instance.ToJSON(table), JSONFormatter.Instance.ToJSON(JSONFormatter.Instance.ReadObjectFromFile(file)));
            File.Delete(file);
        }

        [Fact]
        public void MalformedEmptyOrMissingInputGivesNull()
        {
            // An unclosed array, plain words and an empty string all give null rather than an
            // exception.
            Assert.Null(JSONFormatter.Instance.ToObject("{\"a\": [1, 2"));
            Assert.Null(JSONFormatter.Instance.ToObject("not json"));
            Assert.Null(JSONFormatter.Instance.ToObject(""));
            Assert.Null(JSONFormatter.Instance.ReadObjectFromFile(Path.Combine(Path.GetTempPath(), "missing-utiltests.json")));
            Assert.False(JSONFormatter.Instance.WriteToFile(Path.Combine(Path.GetTempPath(), "no-such-dir-utiltests", "x.json"), "{}"));
        }
    }
}
