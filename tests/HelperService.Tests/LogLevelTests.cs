using System;
using System.IO;
using System.Threading;
using DotNetAgent.HelperService;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using Xunit;

namespace HelperService.Tests
{
    // The service reads the agent home's calterio.conf; the test adds its level lines and puts the file back.
    public class LogLevelTests : IDisposable
    {
        private readonly string conf = Path.Combine(AgentUtility.GetDotNetAgentPath(), "calterio.conf");
        private readonly string saved;
        private DateTime next = DateTime.MinValue;

        public LogLevelTests()
        {
            saved = File.Exists(conf) ? File.ReadAllText(conf) : null;
        }

        public void Dispose()
        {
            if (saved != null) File.WriteAllText(conf, saved); else File.Delete(conf);
        }

        private void Write(string helperLevel)
        {
            File.WriteAllText(conf, (saved ?? string.Empty) + "\ncalterio.log.level=ERROR\nstartup.debug.enabled=false\nhelper.service.log.level=" + helperLevel + "\n");
            // Each change must look newer to the configuration reload.
            DateTime time = DateTime.UtcNow > next ? DateTime.UtcNow : next;
            File.SetLastWriteTimeUtc(conf, time);
            next = time.AddSeconds(1);
        }

        [Fact]
        public void HelperLogLevelFollowsTheConfiguration()
        {
            Write("WARN");
            var service = new AgentHelperService();
            // The logger starts at the agent's level; the service's poll applies the helper level right away on its thread.
            for (int i = 0; i < 100 && !AgentLogger.Instance.Log.IsWarnEnabled; i++)
                Thread.Sleep(100);
            Assert.True(AgentLogger.Instance.Log.IsWarnEnabled);
            Assert.False(AgentLogger.Instance.Log.IsInfoEnabled);

            Write("DEBUG");
            service.CheckLogLevel();
            Assert.True(AgentLogger.Instance.Log.IsDebugEnabled);

            // Back to the agent's own level.
            Write("ERROR");
            service.CheckLogLevel();
            Assert.False(AgentLogger.Instance.Log.IsWarnEnabled);
            Assert.True(AgentLogger.Instance.Log.IsErrorEnabled);
        }
    }
}
