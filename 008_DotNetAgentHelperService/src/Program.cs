using DotNetAgent.HelperService.Services;
using System.ServiceProcess;

namespace DotNetAgent.HelperService
{
    /// <summary>
    /// CalteRio Helper service
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new AgentHelperService()
            };
            // Blocks until the service stops. The program is meant to be launched by the service
            // control manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
