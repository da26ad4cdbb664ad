using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotNetAgent.Config;
using Exporter;
using Xunit;

namespace HelperService.Tests
{
    [CollectionDefinition("exporter")]
    public class ExporterCollection : ICollectionFixture<ExporterRun>
    {
    }

    // The exporter stand-in on OS-chosen ports, and the helper's configuration pointing at it.
    public sealed class ExporterRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "helpertest-" + Guid.NewGuid().ToString("N"));
        public readonly DataExporter Exporter;

        public ExporterRun()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "files"));
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            Exporter = new DataExporter(Path.Combine(Folder, "records"), Path.Combine(Folder, "files"), 701);
            Exporter.Start(0, 0, 0);
            // These are set after Start, once the real ports are known.
            Environment.SetEnvironmentVariable("APM_EXPORTER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("APM_EXPORTER_STATUS_PORT", Exporter.StatusPort.ToString());
            Environment.SetEnvironmentVariable("APM_EXPORTER_FILE_PORT", Exporter.FilePort.ToString());
        }

        public ConfigurationManager Config(string appFilter = "")
        {
            // Both files are rewritten on every call, so the last call's filter is what the folder
            // holds.
            File.WriteAllText(Path.Combine(Folder, "config", "calterio.conf"), "license.key=test-key\n");
            File.WriteAllText(Path.Combine(Folder, "config", "appfilter.conf"), appFilter);
            return new ConfigurationManager(Path.Combine(Folder, "config"));
        }

        public List<string> Received()
        {
            // Locks the exporter's list and returns a copy, so callers can enumerate it while the
            // exporter keeps appending.
            lock (Exporter.StatusLines)
                return Exporter.StatusLines.ToList();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
