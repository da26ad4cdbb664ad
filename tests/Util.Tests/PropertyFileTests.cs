/*
 * Checks that PropertyFileWriter replaces values in an existing key=value file while keeping
 * comments, blank lines, spacing and other lines untouched. Also checks that PropertyFileReader
 * reads values back as typed results, falling back to defaults. Also checks how a missing file is
 * handled: the reader returns null, and the writer creates it only when asked.
 */
using System.Collections.Generic;
using System.IO;
using DotNetAgent.Util;
using Xunit;

namespace Util.Tests
{
    public class PropertyFileTests
    {
        [Fact]
        public void WrittenConfReadsBackTypedAndReplaceKeepsOtherLines()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "# agent settings", "", "license.key=abc", "apm.host = localhost ", "not a property" });
            // LICENSE.KEY replaces the existing license.key line, so keys match regardless of
            // case. Keys not yet in the file, such as enable.logs, are added.
            new PropertyFileWriter(new Dictionary<string, object>
            {
                { "LICENSE.KEY", "k=v==" }, { "enable.logs", false }, { "monitor.interval", 60000L },
                { "apdex.threshold", 0.5f }, { "include.netcore.extensions", "aspx, ,asmx" }
            }, file).ReplaceProperties(file);

            string[] lines = File.ReadAllLines(file);
            Assert.Equal("# agent settings", lines[0]);
            Assert.Equal("", lines[1]);
            // Everything after the first = is the value, so k=v== is kept whole.
            Assert.Equal("license.key=k=v==", lines[2]);
            // apm.host is not among the new values, so its line keeps its spaces as written.
            Assert.Equal("apm.host = localhost ", lines[3]);

            PropertyFileReader reader = PropertyFileReader.ReadFromFile(file);
            Assert.Equal("k=v==", reader.GetStringProperty("license.key", ""));
            // On reading, the spaces around the value are trimmed.
            Assert.Equal("localhost", reader.GetStringProperty("apm.host"));
            Assert.False(reader.GetBooleanProperty("enable.logs", true));
            Assert.Equal(60000L, reader.GetLongProperty("monitor.interval", 3));
            Assert.Equal(0.5f, reader.GetFloatProperty("apdex.threshold", 2f));
            // The list is split on commas, each item trimmed and empty items dropped: "aspx,
            // ,asmx" gives aspx and asmx.
            Assert.Equal(new[] { "aspx", "asmx" }, reader.GetStringArrayProperty("include.netcore.extensions", new string[0]));
            // A line with no = is not read as a property.
            Assert.False(reader.IsKeyAvailable("not a property"));
            // Missing keys and values of the wrong kind give the defaults.
            Assert.Equal(7, reader.GetIntProperty("missing.key", 7));
            Assert.Equal(7, reader.GetIntProperty("apm.host", 7));
            Assert.True(reader.GetBooleanProperty("license.key", true));
            File.Delete(file);
        }

        [Fact]
        public void MissingFilesReadAsNullAndAreCreatedOnlyWhenAsked()
        {
            string file = Path.Combine(Path.GetTempPath(), "utiltests-missing.conf");
            File.Delete(file);
            Assert.Null(PropertyFileReader.ReadFromFile(file));
            PropertyFileWriter writer = new PropertyFileWriter(new Dictionary<string, object> { { "a", 1 } }, file);
            // Without the create flag a missing file throws; with it, the file is created holding
            // the given values.
            Assert.Throws<FileNotFoundException>(() => writer.ReplaceProperties(file, false));
            writer.ReplaceProperties(file, true);
            Assert.Equal(1, PropertyFileReader.ReadFromFile(file).GetIntProperty("a"));
            File.Delete(file);
        }
    }
}
