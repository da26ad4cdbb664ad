using System;
using System.IO;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// Reading the agent's calterio.conf: file values over the defaults, seconds turned into ms.
    /// (The collector address is read from the agent folder's own file, not from this one.)
    /// </summary>
    public class ConfigTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));

        public ConfigTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CalterioConfValuesReplaceTheDefaults()
        {
            File.WriteAllLines(Path.Combine(dir, "calterio.conf"), new[]
            {
                "# agent settings",
                "apm.protocol.https=false",
                "agent.polling.interval=5",
                "apdex.threshold=0.8",
                "sql.capture.enabled=false",
                "transaction.trace.sql.stacktrace.threshold=2",
                "WELREREL_COMMUNICATION_MODE=Direct",
            });

            ConfigurationManager manager = new ConfigurationManager(dir);
            IAgentConfig config = manager.GetCurrentConfig<IAgentConfig>();
            IAgentConfig defaults = new ConfigurationManager(Path.Combine(dir, "empty")).GetCurrentConfig<IAgentConfig>();

            Assert.True(config.IsProtocolAvailable);
            Assert.False(config.HttpsProtocol);
            Assert.Equal(5000f, ((ISequenceTrackConfig)config).TrackMetricInterval);
            Assert.Equal(800f, config.ApdexT);
            Assert.Equal(3200f, config.STT);         // four times apdex unless set
            Assert.False(config.CanCaptureSql);
            Assert.Equal(2000f, config.SqlTraceT);
            Assert.Equal(CommunicationMode.Direct, config.AgentCommunicationMode);
            // The copy kept for comparing with the next reload holds the same values.
            Assert.True(config.EnableTraceDropping);
            Assert.True(manager.GetPrevConfig<IAgentConfig>().EnableTraceDropping);

            Assert.Equal(500f, defaults.ApdexT);
            Assert.Equal(2000f, defaults.STT);
            Assert.True(defaults.CanCaptureSql);
            Assert.Equal(3000f, defaults.SqlTraceT);
            Assert.Equal(CommunicationMode.ExporterService, defaults.AgentCommunicationMode);
        }
    }
}
