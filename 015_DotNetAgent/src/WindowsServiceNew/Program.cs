using System.ServiceProcess;

namespace DotNetAgent.WindowsServiceNew {
    static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main() {
            // ServiceBase.Run blocks until the hosted service stops.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new AgentWindowsService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
