using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using DotNetAgent.HelperService;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using Xunit;

namespace HelperService.Tests
{
    // The service reads the agent home's calterio.conf, which other tests change too: the test adds its lines to it and
    // takes them out again.
    public class LogLevelTests : IDisposable
    {
        private static readonly string[] Levels = { "DEBUG", "WARN", "ERROR" };
        private readonly string conf = Path.Combine(AgentUtility.GetDotNetAgentPath(), "calterio.conf");
        private DateTime next = DateTime.MinValue;

        public void Dispose()
        {
            Write(null);
        }

        private void Write(string helperLevel)
        {
            var lines = File.Exists(conf) ? File.ReadAllLines(conf).ToList() : new List<string>();
            lines.RemoveAll(line => line == "calterio.log.level=ERROR" || line == "startup.debug.enabled=false" ||
                Levels.Any(level => line == "helper.service.log.level=" + level));
            if (helperLevel != null)
                lines.AddRange(new[] { "calterio.log.level=ERROR", "startup.debug.enabled=false", "helper.service.log.level=" + helperLevel });
            File.WriteAllLines(conf, lines);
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
