/*
 * Configures the shared agent logger with log4net to write to a file named after the application
 * in the default path. It then checks the level filter and each way of changing it: the two-model
 * UpdateLogLevel through IUpdateLogger, the single-level UpdateLogLevel, and a model that disables
 * logging. The logger is one shared instance, so each step starts from the state the step before
 * it left.
 */
using System;
using System.IO;
using WelreRel.DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Logging;
using Xunit;

namespace Util.Tests
{
    public class LoggingTests
    {
        private class LoggerConfig : ILoggerConfig
        {
            public string LogDefaultPath { get; set; }
            public string ApplicationName { get; set; }
        }

        private class LogConfig : IAgentLogConfig
        {
            public string LogLevel { get; set; }
            public string LogDir { get; set; }
            public bool EnableLogs { get; set; }
        }

        [Fact]
        public void ConfiguredLoggerWritesItsFileFiltersByLevelAndFollowsUpdateLogLevel()
        {
            string dir = Path.Combine(Path.GetTempPath(), "utiltests-log-" + Guid.NewGuid().ToString("N"));
            // The framework must be chosen with InitializeLogger before ConfigureLogger sets the
            // file and the level.
            AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.log4net);
            // LogDir empty: the default path of the logger config is used.
            AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance,
                new LoggerConfig { LogDefaultPath = dir, ApplicationName = "UtilTests" },
                new LogConfig { LogLevel = "WARNING", LogDir = "", EnableLogs = true });
            // The file name is ApplicationName plus .log, here UtilTests.log in the temp folder.
            string file = Path.Combine(dir, "UtilTests.log");

            AgentLogger.Instance.Log.DebugFormat("debug {0}", "one");
            AgentLogger.Instance.Log.WarnFormat("warn {0}", "one");
            AgentLogger.Instance.Log.CriticalError("critical one");
            // The file is read straight after logging, so each entry must already be written by
            // then.
            string text = File.ReadAllText(file);
            Assert.Contains("warn one", text);
            Assert.Contains("critical one", text);
            Assert.DoesNotContain("debug one", text);
            Assert.True(AgentLogger.Instance.IsLogEnabled);

            // Same level before and after: nothing changes.
            ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(new AgentLogModel("DEBUG", true), new AgentLogModel("DEBUG", true));
            // Debug stays off, because the WARNING level set earlier is still in force.
            Assert.False(AgentLogger.Instance.Log.IsDebugEnabled);
            ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(new AgentLogModel("WARNING", true), new AgentLogModel("DEBUG", true));
            // The old model (WARNING) differs from the new one (DEBUG), so the level changes and
            // debug lines now reach the file.
            AgentLogger.Instance.Log.Debug("debug two");
            Assert.Contains("debug two", File.ReadAllText(file));

            // The single-level overload raises the threshold to ERROR, so a warning is dropped.
            AgentLogger.Instance.UpdateLogLevel("ERROR");
            AgentLogger.Instance.Log.Warn("warn three");
            Assert.DoesNotContain("warn three", File.ReadAllText(file));

            // The new model has logging disabled, so even a critical error is not written, and
            // IsLogEnabled turns false.
            AgentLogger.Instance.UpdateLogLevel(new AgentLogModel("ERROR", true), new AgentLogModel("CRITICAL", false));
            AgentLogger.Instance.Log.CriticalError("critical four");
            Assert.False(AgentLogger.Instance.IsLogEnabled);
            Assert.DoesNotContain("critical four", File.ReadAllText(file));
        }
    }
}
