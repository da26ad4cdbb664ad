/*
 * Helper service that runs update checks on the background loop of HelperBaseService. On start it
 * creates an AgentUpdateManager and passes its CheckUpdate as the loop callback, so a check runs
 * at once and then after every interval, 60 seconds unless changed.
 */
using System;
using DotNetAgent.Updater.Services;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Util;

namespace DotNetAgent.HelperService.Services
{
    /// <summary>
    /// Represents the agent updater service
    /// </summary>
    public class AgentUpdaterService: HelperBaseService
    {
        private const string SERVICE_NAME = "AgentUpdateService";
        
        public AgentUpdaterService(IConfigurationManager configManager)
            : base(SERVICE_NAME, configManager)
        {
        }

        public override void StartService(string[] args)
        {
            try
            {
                OnStarting();
                LogEvent("Starting service.");
                var manager = new Managers.AgentUpdateManager(ConfigManager);
                StartActivity(manager.CheckUpdate);
                LogEvent("Started service.");
                OnStarted();
            }
            catch (Exception ex)
            {
                // Failures, including in the manager constructor, are reported through
                // ExceptionEvent, and Started is then not raised.
                OnExceptionEvent(ex);
            }
        }
    }
}
