/*
 * Helper service that calls AppHealthManager.SendMonitoredApplicationStatus on the
 * HelperBaseService background loop, first at start and then once per interval, 60 seconds by
 * default.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using DotNetAgent.HelperService.Managers;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;

namespace DotNetAgent.HelperService.Services
{
    /// <summary>
    /// Represents the application health check service
    /// </summary>
    public class ApplicationHealthCheckService : HelperBaseService
    {
        private const string SERVICE_NAME = "AppHealthCheckService";

        public ApplicationHealthCheckService(IConfigurationManager configManager)
            : base(SERVICE_NAME, configManager)
        {

        }

        public override void StartService(string[] args)
        {
            try
            {
                OnStarting();
                LogEvent("Starting service.");
                // The manager is created once per start and reused on every pass of the loop.
                var appHealthManager = new AppHealthManager(ConfigManager);
                StartActivity(appHealthManager.SendMonitoredApplicationStatus);
                OnStarted();
            }
            catch (Exception ex)
            {
                // A start failure raises ExceptionEvent in place of Started, and
                // AgentHelperService writes it to the event log.
                OnExceptionEvent(ex);
            }

        }
    }
}
