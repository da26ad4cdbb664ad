/*
 * Hosts AgentWindowsService under the Windows service control manager through ServiceBase.Run.
 * StartAsService instead starts the service directly and polls its Enabled flag until it turns
 * false, then stops it.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.AgentService;

namespace DotNetAgent.WindowsService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>

        static void Main(string[] args)
        {
            ServiceBase[] servicesToRun = new ServiceBase[] { new AgentWindowsService() };
            // Run blocks until the service stops, with start and stop driven by the service
            // control manager.
            ServiceBase.Run(servicesToRun);
        }

        private static void StartAsService(string[] args)
        {
            AgentWindowsService svc = new AgentWindowsService();          
            try
            {
                svc.StartService(args);

                AutoResetEvent waitHandle = new AutoResetEvent(false);
                while (svc.Enabled)
                {
                    // Nothing signals this event, so each wait is simply a ten second pause
                    // between checks of Enabled.
                    waitHandle.WaitOne(10000);
                }
                svc.StopService();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Execption in service : {0}" , ex , EventLogEntryType.Error);                
            }
        }      
    }
}
