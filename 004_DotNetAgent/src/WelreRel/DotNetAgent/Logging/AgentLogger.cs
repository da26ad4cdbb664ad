using System.IO;
using System.Linq;
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace WelreRel.DotNetAgent.Logging
{
    /// <summary>
    /// The process-wide agent logger. Log is usable from the start and writes nothing until
    /// AgentLoggerBootStrapper.ConfigureLogger gives it a file and a level.
    /// </summary>
    public class AgentLogger : IUpdateLogger
    {
        private static readonly AgentLogger instance = new AgentLogger();

        private readonly object lockObj = new object();
        private bool enableLogs;

        private AgentLogger()
        {
            Log = new AgentLog("DotNetAgent.AgentLogger");
        }

        public static AgentLogger Instance
        {
            get { return instance; }
        }

        public AgentLog Log { get; private set; }

        public eLoggerFramework LoggerFramework { get; internal set; }

        /// <summary>
        /// True while logs are switched on at any level.
        /// </summary>
        public bool IsLogEnabled
        {
            get { return Log.IsFatalEnabled; }
        }

        /// <summary>
        /// The file is ApplicationName + ".log" in LogDir, or in LogDefaultPath when LogDir is empty.
        /// </summary>
        internal void Configure(ILoggerConfig loggerConfig, IAgentLogConfig logConfig)
        {
            lock (lockObj)
            {
                string logDir = string.IsNullOrEmpty(logConfig.LogDir) ? loggerConfig.LogDefaultPath : logConfig.LogDir;
                string fileName = new string((loggerConfig.ApplicationName ?? "DotNetAgent")
                    .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".log";
                Log.SetFile(Path.Combine(logDir ?? string.Empty, fileName));
                Apply(logConfig.LogLevel, logConfig.EnableLogs);
            }
        }

        public void UpdateLogLevel(IAgentLogConfig previous, IAgentLogConfig current)
        {
            if (current == null)
            {
                return;
            }
            lock (lockObj)
            {
                if (previous == null || previous.LogLevel != current.LogLevel || previous.EnableLogs != current.EnableLogs)
                {
                    Apply(current.LogLevel, current.EnableLogs);
                }
            }
        }

        public void UpdateLogLevel(string logLevel)
        {
            lock (lockObj)
            {
                Apply(logLevel, enableLogs);
            }
        }

        private void Apply(string logLevel, bool enableLogs)
        {
            this.enableLogs = enableLogs;
            Log.SetLevel(logLevel, enableLogs);
        }
    }
}
