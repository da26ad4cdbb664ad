using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace WelreRel.DotNetAgent.Logging
{
    /// <summary>
    /// The object behind AgentLogger.Log: writes through a log4net repository of its own into one
    /// file. CriticalError is log4net's Fatal. Nothing is written until a file is configured.
    /// </summary>
    public class AgentLog
    {
        private readonly Hierarchy repository;
        private readonly ILog log;

        internal AgentLog(string repositoryName)
        {
            // A second copy of this assembly in the process shares the repository instead of failing.
            repository = (Hierarchy)(LogManager.GetAllRepositories().FirstOrDefault(r => r.Name == repositoryName) ?? LogManager.CreateRepository(repositoryName));
            repository.Root.Level = Level.Off;
            repository.Configured = true;
            log = LogManager.GetLogger(repositoryName, "DotNetAgent");
        }

        /// <summary>
        /// Replaces the file appender; the file is opened for each write, so several processes and
        /// readers can share it.
        /// </summary>
        internal void SetFile(string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();
            RollingFileAppender appender = new RollingFileAppender
            {
                File = filePath,
                AppendToFile = true,
                Layout = layout,
                LockingModel = new FileAppender.MinimalLock(),
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "10MB",
                MaxSizeRollBackups = 5,
                StaticLogFileName = true
            };
            appender.ActivateOptions();
            repository.Root.RemoveAllAppenders();
            repository.Root.AddAppender(appender);
        }

        internal void SetLevel(string logLevel, bool enableLogs)
        {
            repository.Root.Level = enableLogs ? ToLevel(logLevel) : Level.Off;
            repository.RaiseConfigurationChanged(EventArgs.Empty);
        }

        /// <summary>
        /// The agent's level names (calterio.log.level); an unknown name is the agent's default, CRITICAL.
        /// </summary>
        internal static Level ToLevel(string logLevel)
        {
            switch ((logLevel ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "OFF": return Level.Off;
                case "DEBUG": return Level.Debug;
                case "INFO": return Level.Info;
                case "WARN":
                case "WARNING": return Level.Warn;
                case "ERROR": return Level.Error;
                default: return Level.Fatal;
            }
        }

        public bool IsDebugEnabled { get { return log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return log.IsErrorEnabled; } }
        public bool IsFatalEnabled { get { return log.IsFatalEnabled; } }

        public void Debug(object message) { log.Debug(message); }
        public void DebugFormat(string format, params object[] args) { log.DebugFormat(format, args); }
        public void Info(object message) { log.Info(message); }
        public void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }
        public void Warn(object message) { log.Warn(message); }
        public void WarnFormat(string format, params object[] args) { log.WarnFormat(format, args); }
        public void Error(object message) { log.Error(message); }
        public void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }
        public void CriticalError(object message) { log.Fatal(message); }
        public void CriticalErrorFormat(string format, params object[] args) { log.FatalFormat(format, args); }

        /// <summary>
        /// Flushes and closes the file; later calls write nothing.
        /// </summary>
        public void Shutdown()
        {
            repository.Shutdown();
        }
    }
}
