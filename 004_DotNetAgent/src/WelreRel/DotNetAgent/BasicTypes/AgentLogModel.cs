using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace WelreRel.DotNetAgent.BasicTypes
{
    /// <summary>
    /// A log level and switch handed to UpdateLogLevel; the folder stays the configured one.
    /// </summary>
    public class AgentLogModel : IAgentLogConfig
    {
        public AgentLogModel(string level, bool enable)
        {
            LogLevel = level;
            EnableLogs = enable;
            LogDir = string.Empty;
        }

        public string LogLevel { get; private set; }

        public string LogDir { get; private set; }

        public bool EnableLogs { get; private set; }
    }
}
