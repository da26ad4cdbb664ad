/*
 * Helper service that runs AgentLogManager.CleanOldLogs on the HelperBaseService background loop;
 * the callback fires every interval, but the manager limits actual cleanup to once a day.
 */
using System;
using DotNetAgent.HelperService.Managers;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;
using DotNetAgent.Config;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.HelperService.Services
{
    /// <summary>
    /// Represents the log cleaner service.
    /// </summary>
    public class LogCleanerService : HelperBaseService
    {
        private const string SERVICE_NAME = "LogCleanerService";

        public LogCleanerService(IConfigurationManager configManager)
            : base(SERVICE_NAME, configManager)
        {
        }

        public override void StartService(string[] args)
        {
            try
            {
                OnStarting();
                LogEvent("Starting service.");
                // Read here only for logging; AgentLogManager reads the retention again on every
                // call, so a changed setting applies without a restart.
                int daysToKeep = ConfigManager.GetCurrentConfig<IAgentConfig>().LogCleanUpRetentionInDays;
                AgentLogger.Instance.Log.DebugFormat("Log CleanUp Retention In Days : {0}", daysToKeep);
                var agentLogManager = new AgentLogManager(ConfigManager);
                StartActivity(agentLogManager.CleanOldLogs);
                OnStarted();
            }
            catch (Exception ex)
            {
                // A failure before StartActivity leaves no loop running and is reported through
                // ExceptionEvent.
                OnExceptionEvent(ex);
            }
        }
    }
}
