using System.Diagnostics;
using System.IO;
using DotNetAgent.Util;
using DotNetAgent.WindowsServiceNew;
using Xunit;

namespace WindowsServiceNew.Tests
{
    // The service works on the agent homes under ProgramData (/usr/share under Mono).
    public class AgentWindowsServiceTests
    {
        [Fact]
        public void StartCopiesTheAgentSettingsToTheCoreAgentConfig()
        {
            string source = Path.Combine(Utility.GetDotNetAgentPath(), Utility.CALTERIO_CONF);
            string target = Path.Combine(Utility.GetDotNetCoreAgentPath(), Utility.CALTERIO_CONF);
            // Other test projects share the agent home: what is there is put back afterwards.
            string sourceBefore = File.Exists(source) ? File.ReadAllText(source) : null;
            string targetBefore = File.Exists(target) ? File.ReadAllText(target) : null;
            try
            {
                Run(source, target);
            }
            finally
            {
                Restore(source, sourceBefore);
                Restore(target, targetBefore);
            }
        }

        // A file that was not there stays, empty: other tests may be reading it meanwhile.
        private static void Restore(string path, string text)
        {
            File.WriteAllText(path, text ?? string.Empty);
        }

        private static void Run(string source, string target)
        {
            File.WriteAllText(source, "license.key=key-1\ncalterio.log.dir=/var/log/agent\nCALTERIO_AGENT_START_TIME=1700000000\nCALTERIO_AGENT_ID=id-1\napm.host=127.0.0.1\n");
            File.WriteAllText(target, "apm.host=collector\nlicense.key=old\n");
            string log = Path.Combine(Utility.GetDotNetAgentPath(), "AgentLogs", "WindowsServiceLog_" + Process.GetCurrentProcess().Id + ".log");
            File.Delete(log);

            new AgentWindowsService().StartService(new string[0]);

            PropertyFileReader copied = PropertyFileReader.ReadFromFile(target);
            Assert.Equal("key-1", copied.GetStringProperty("license.key"));
            Assert.Equal("/var/log/agent", copied.GetStringProperty("calterio.log.dir"));
            Assert.Equal("1700000000", copied.GetStringProperty("CALTERIO_AGENT_START_TIME"));
            Assert.Equal("id-1", copied.GetStringProperty("CALTERIO_AGENT_ID"));
            Assert.Equal("collector", copied.GetStringProperty("apm.host"));
            // The Data Exporter folder comes from a machine-level variable, which Mono reads as unset: the failure is logged.
            Assert.Contains("ArgumentNullException", File.ReadAllText(log));
        }
    }
}
