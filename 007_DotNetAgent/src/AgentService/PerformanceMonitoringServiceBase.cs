/*
 * Base for monitoring services: the constructor loads the service config from the given file
 * through ServiceManager and records the machine name, the current process id and the managed id
 * of the constructing thread. Subclasses supply Initialize, Start, Stop and Record. The protected
 * communication field starts null and nothing here assigns it.
 */
using System;
using System.Diagnostics;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Util;
using System.Threading;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;

namespace DotNetAgent.AgentService
{
    public abstract class PerformanceMonitoringServiceBase : IMonitoringService, IThreadAliveReporter
    {
        private IMonitoringServiceConfig config;
        protected IMonitoringCommunicationService communication;
        protected string hostName;
        protected int processId;
        protected int threadId;
        public PerformanceMonitoringServiceBase(string configFile)
        {
            config = ServiceManager.GetServiceConfig(configFile);
            communication = null;
            hostName = System.Environment.MachineName;
            processId = System.Diagnostics.Process.GetCurrentProcess().Id;
            // This is the thread that runs the constructor, not any thread that later calls the
            // service.
            threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        #region Properties
        public IMonitoringServiceConfig Config
        {
            get { return config; }
        }

        public IMonitoringCommunicationService Communication
        {
            get { return communication; }
        } 
        #endregion

        #region IMonitoringService Members

        public abstract bool Initialize();     

        public abstract bool Start();

        public abstract void Stop();

        public abstract bool Record();

        /// <summary>
        /// Virtual auto-property that stays false until set.
        /// </summary>
        public virtual bool IsAlive
        {
            get;
            set;
        }

        #endregion
    }
}
