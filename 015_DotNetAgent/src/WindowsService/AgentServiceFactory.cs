/*
 * Chooses which agent service to build from one multimonitor flag, read either from a property
 * file or from installer settings. Each constructor sets the flag once, and CreateAgentService
 * then logs its choice and returns a new multi instance or single instance service on every call.
 */
namespace DotNetAgent.WindowsService
{
    using System.ServiceModel;
    using DotNetAgent.BasicTypes.Services;
    using DotNetAgent.AgentService;
    using DotNetAgent.Util;
    using DotNetAgent.BasicTypes.Installer;
    using WelreRel.DotNetAgent.Logging;
    using DotNetAgent.BasicTypes.Config;

    public class AgentServiceFactory : IAgentServiceFactory
    {
        private bool multiMonitorSupport = false;

        public AgentServiceFactory(string confFile)
        {
            PropertyFileReader propReader = PropertyFileReader.ReadFromFile(confFile);
            // A missing multimonitor key yields false, so the single instance service is built.
            this.multiMonitorSupport = propReader.GetBooleanProperty("multimonitor", false);
        }

        public AgentServiceFactory(IInstallerSettings settings)
        {
            // The cast throws InvalidCastException if the settings object does not also implement
            // IServiceConfig.
            this.multiMonitorSupport = ((IServiceConfig)settings).IsMultiMonitorSupported;
        }

        public IDotNetAgentService CreateAgentService()
        {
            if (this.multiMonitorSupport)
            {
                AgentLogger.Instance.Log.InfoFormat("Creating multi instance service..");
                //Create a multi instance service
                return new DotNetAgentInstanceService();
            }
            else {
                AgentLogger.Instance.Log.InfoFormat("Creating single instance service..");
                return new DotNetAgentService();
            }
        }
    }
}
