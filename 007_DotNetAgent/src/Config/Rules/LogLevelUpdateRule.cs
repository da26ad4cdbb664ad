/*
 * Moves the agent logger from its debug log model to the configured level once data has been
 * received, as signalled through Context.
 */
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Logging;
using System;

namespace DotNetAgent.Config.Rules
{
    public class LogLevelUpdateRule : BaseRule
    {
        IAgentLogConfig agentLogConfig;
        public LogLevelUpdateRule(IAgentLogConfig agentLogConfig, bool isSingleton) : base(isSingleton)
        {
            this.agentLogConfig = agentLogConfig;
        }

        public override void ExecuteRule()
        {
            // A singleton rule acts only until its first success; otherwise the update repeats on
            // every call that has the flag set.
            if (!IsExecuted || !isSingleton)
            {
                bool isDataReceived = false;
                // A missing flag means false; a value that Convert.ToBoolean cannot parse throws
                // FormatException.
                isDataReceived = Context["IsDataReceived"] != null ? Convert.ToBoolean(Context["IsDataReceived"]) : false;                

                if (isDataReceived)
                {
                    AgentLogger.Instance.Log.Debug("Updating loglevel from DEBUG to " + agentLogConfig.LogLevel);                    
                    ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(new AgentDebugLogModel(), agentLogConfig);
                    IsExecuted = true;
                }
            }
        }
    }
}
