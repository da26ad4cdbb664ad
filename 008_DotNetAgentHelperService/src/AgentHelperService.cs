/*
 * Runs as a Windows service that hosts three helper services (update checks, application health
 * checks and log cleanup) and a background loop that keeps the helper log level in step with the
 * configuration. The constructor loads the configuration, sets up logging, starts the log-level
 * poll and subscribes to each host's lifecycle and exception events, so all of this happens before
 * the service controller calls OnStart. OnStart and OnStop hand off to StartService and
 * StopService, which start each host in list order and later stop the poll and every host.
 * Lifecycle events go to the agent log, and start events and exceptions also go to the Windows
 * event log.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.Config;
using DotNetAgent.HelperService.Interfaces;
using DotNetAgent.HelperService.Services;
using DotNetAgent.Updater.Services;
using DotNetAgent.Util;
using WelreRel.DotNetAgent;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace DotNetAgent.HelperService
{
    public class AgentHelperService : ServiceBase
    {
        /// <summary>
        /// Versioned display name, the helper service name followed by " v" and the version string,
        /// used as the event-log source.
        /// </summary>
        public string AgentServiceName
        {
            get
            {
                return string.Format("{0} v{1}", AgentUtility.AgentHelperServiceName, "7.3.1");
            }
        }

        /// <summary>
        /// Built once in InitializeHosts and walked in the same order by StartService and
        /// StopService; it stays null if InitializeHosts fails before the list is created.
        /// </summary>
        List<IMonitoringServiceHost> monitoringServiceHostMangers;
        /// <summary>
        /// Controls only the log-level polling thread started by CheckConfigurationInInterval; each
        /// host keeps its own token source.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        private BasicTypes.Config.IConfigurationManager configManager;
        /// <summary>
        /// Last log level handed to the logger, seeded from the general LogLevel at start-up and
        /// compared with HelperServiceLogLevel on every poll.
        /// </summary>
        private string prevLogLevel = string.Empty;

        private System.ComponentModel.IContainer components = null;

        public AgentHelperService()
        {
            // InitializeComponent sets ServiceName to a fixed default, which the next line
            // replaces.
            InitializeComponent();

            this.ServiceName = AgentUtility.AgentHelperServiceName;
            this.CanStop = true;
            this.CanShutdown = true;
            this.EventLog.Source = this.AgentServiceName;
            InitializeHosts();
        }

        private void InitializeHosts()
        {
            try
            {
                // The configuration manager has to exist first, because the logger settings below
                // are read from its current config.
                configManager = new DotNetAgent.Config.ConfigurationManager(AgentUtility.GetDotNetAgentPath());
                // The logging framework is chosen before any AgentLogger call in this class;
                // ConfigureLogger then applies the levels from the loaded config.
                WelreRel.DotNetAgent.Logging.AgentLoggerBootStrapper.InitializeLogger(WelreRel.DotNetAgent.Logging.eLoggerFramework.log4net);
                var currentConfig = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>();
                prevLogLevel = currentConfig.LogLevel;
                WelreRel.DotNetAgent.Logging.AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, currentConfig);
                // When start-up debugging is enabled, the helper-service level and the enable flag
                // from calterio.conf are applied at once, instead of waiting for the first poll.
                if (currentConfig.StartUpDebugEnabled)
                {
                    string agentPath = AgentUtility.GetDotNetAgentPath();
                    string configFilePath = Path.Combine(agentPath, "calterio.conf");
                    WelreRel.DotNetAgent.BasicTypes.Logging.IAgentLogConfig log = new DotNetAgent.Config.AgentLogConfig(configFilePath);
                    (WelreRel.DotNetAgent.Logging.AgentLogger.Instance as WelreRel.DotNetAgent.BasicTypes.Logging.IUpdateLogger).UpdateLogLevel(log, new WelreRel.DotNetAgent.BasicTypes.AgentLogModel(currentConfig.HelperServiceLogLevel, currentConfig.EnableLogs));
                }
                // Starts the 60-second log-level poll here in the constructor, so it is already
                // running before OnStart and keeps running even if host creation below throws.
                CheckConfigurationInInterval();
                AgentLogger.Instance.Log.InfoFormat("Initializing Helpservice from config : {0}", configManager.ConfigDirPath);

                // StartService starts the hosts in this order and StopService stops them in the
                // same order.
                monitoringServiceHostMangers = new List<IMonitoringServiceHost>()
                {
                    new AgentUpdaterService(configManager),
                    new ApplicationHealthCheckService(configManager),
                      new LogCleanerService(configManager)
                };

                // Handlers are attached before any host starts, so the Starting and Started events
                // raised inside each host's StartService reach them.
                monitoringServiceHostMangers.ForEach(p =>
                {
                    p.Starting += hostManager_HostStarting;
                    p.Started += hostManager_HostStarted;
                    p.Stopping += hostManager_HostStopping;
                    p.Stopped += hostManager_HostStopped;
                    p.ExceptionEvent += hostService_ExceptionEvent;
                });
            }
            catch (Exception ex)
            {
                // Any construction failure, including in configuration or logger setup, is
                // recorded only as an event-log warning and the service object is still created.
                EventLog.WriteEntry(string.Format("Ex: {0}", ex.ToString()), EventLogEntryType.Warning);
            }
        }

        void hostManager_HostStopping(object sender, EventArgs e)
        {
            // HelperBaseService raises its events with itself as sender, so for the shown hosts
            // this cast yields the host and its ServiceName.
            AgentLogger.Instance.Log.InfoFormat("{0} is stopping.", (sender as IHelperBaseService).ServiceName);
        }

        void hostManager_HostStopped(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.InfoFormat("{0} is stopped.", (sender as IHelperBaseService).ServiceName);
        }

        void hostManager_HostStarting(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.InfoFormat("{0} is starting.", (sender as IHelperBaseService).ServiceName);
            EventLog.WriteEntry(string.Format("{0} is starting.", (sender as IHelperBaseService).ServiceName), EventLogEntryType.Information);
        }

        void hostManager_HostStarted(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.InfoFormat("{0} started.", (sender as IHelperBaseService).ServiceName);
            EventLog.WriteEntry(string.Format("{0} started.", (sender as IHelperBaseService).ServiceName), EventLogEntryType.Information);
        }

        void hostService_ExceptionEvent(object sender, System.IO.ErrorEventArgs e)
        {
            // Host start failures raised through OnExceptionEvent are written to the event log as
            // errors, not to the agent log.
            if (e != null)
                EventLog.WriteEntry(Convert.ToString(e.GetException()), EventLogEntryType.Error);
        }

        protected override void OnStart(string[] args)
        {
            StartService(args);
        }

        protected override void OnStop()
        {
            StopService();
        }

        internal void StartService(string[] args)
        {
            try
            {

                // Each shown host catches its own start failure and reports it through
                // ExceptionEvent, so one failing host does not stop the later ones; only an
                // exception escaping a host, or a null list, ends the loop early.
                foreach (IMonitoringServiceHost monitorService in monitoringServiceHostMangers)
                {
                    AgentLogger.Instance.Log.InfoFormat("Starting service: {0}", (monitorService as IHelperBaseService).ServiceName);
                    monitorService.StartService(args);
                }
                AgentLogger.Instance.Log.InfoFormat("Service started successfully from agent. Agent Version: {0}", "7.3.1");
                EventLog.WriteEntry(string.Format("Service started successfully from agent. Agent Version: {0}", "7.3.1"), EventLogEntryType.Information);

            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Exception while starting service: Message: " + ex.Message + "st: " + ex.StackTrace, EventLogEntryType.Error);
            }
        }

        internal void StopService()
        {
            try
            {
                // RunLoop checks the token only once per 60-second pass, so the poll thread ends
                // after its current sleep; the null check lets StopService run more than once.
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = null;
                }
                AgentLogger.Instance.Log.Info("Stopping host..");
                // Each host's StopService raises Stopping, cancels its own loop and raises
                // Stopped, which the handlers above log.
                monitoringServiceHostMangers.ForEach(p => p.StopService());

                EventLog.WriteEntry(string.Format("APM Insight service was stopped. Agent Version: {0}", "7.3.1"), EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Exception while starting service: Message: " + ex.Message + "st: " + ex.StackTrace, EventLogEntryType.Error);
            }
        }

        private void CheckConfigurationInInterval()
        {
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            // A background thread does not keep the process alive once the service has stopped.
            var thread = new System.Threading.Thread(new ThreadStart(() => RunLoop(token)));
            thread.IsBackground = true;
            thread.Start();
        }

        private void RunLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                CheckLogLevel();
                Thread.Sleep(TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// One pass of the loop: reloads the configuration and applies the helper log level when it
        /// differs from the one applied last.
        /// </summary>
        internal void CheckLogLevel()
        {
            try
            {
                // The configuration is refreshed before it is read, so a changed value is picked
                // up within one pass.
                configManager.RefreshConfiguration();
                var currentLevel = configManager.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>().HelperServiceLogLevel;
                // Example: with LogLevel seeded as "INFO" and HelperServiceLogLevel "DEBUG", the
                // first pass applies DEBUG and later passes do nothing until the value changes
                // again. prevLogLevel moves only after UpdateLogLevel returns, and the empty catch
                // means a failed pass is simply tried again on the next one.
                if (prevLogLevel != currentLevel)
                {
                    (WelreRel.DotNetAgent.Logging.AgentLogger.Instance as WelreRel.DotNetAgent.BasicTypes.Logging.IUpdateLogger).UpdateLogLevel(currentLevel);
                    prevLogLevel = currentLevel;
                }
            }
            catch { }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the hosts are stopped by StopService,
            // not by Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "AgentHelperService";
        }

        #endregion
    }
}
