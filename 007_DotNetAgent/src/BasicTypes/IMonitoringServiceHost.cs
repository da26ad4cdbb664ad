/*
 * Service host with start and stop calls and six events: four for lifecycle stages, one carrying
 * System.IO ErrorEventArgs and one carrying StatusEventArgs.
 */
namespace DotNetAgent.BasicTypes
{
    using DotNetAgent.BasicTypes.Extension;
    using System;
    using System.IO;

    public interface IMonitoringServiceHost
    {
        void StartService(string[] args);

        void StopService();

        event EventHandler<EventArgs> Starting;

        event EventHandler<EventArgs> Started;

        event EventHandler<EventArgs> Stopping;

        event EventHandler<EventArgs> Stopped;

        event EventHandler<ErrorEventArgs> ExceptionEvent;

        event EventHandler<StatusEventArgs> StatusEvent;
    }
}
