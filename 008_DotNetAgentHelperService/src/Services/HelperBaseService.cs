using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Extension;
using DotNetAgent.HelperService.Interfaces;
using DotNetAgent.HelperService.Managers;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Threading;

namespace DotNetAgent.HelperService.Services
{
    /// <summary>
    /// Represents the base class for all helper services.
    /// </summary>
    public class HelperBaseService : IHelperBaseService, DotNetAgent.BasicTypes.IMonitoringServiceHost
    {
        private CancellationTokenSource cancellationTokenSource;

        #region IHelperBaseService Members

        /// <summary>
        /// Event raised before service getting started.
        /// </summary>
        public event EventHandler<EventArgs> Starting;

        /// <summary>
        /// Event rasied on service started.
        /// </summary>
        public event EventHandler<EventArgs> Started;

        /// <summary>
        /// Event raised before the service getting stopped.
        /// </summary>
        public event EventHandler<EventArgs> Stopping;

        /// <summary>
        /// Event raised when the service hits an exception.
        /// </summary>
        public event EventHandler<System.IO.ErrorEventArgs> ExceptionEvent;

        /// <summary>
        /// Holds service name.
        /// </summary>
        public string ServiceName { get; private set; }

        /// <summary>
        /// Creates the service with its name and configuration manager.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="configManager"></param>
        public HelperBaseService(string serviceName, IConfigurationManager configManager)
        {
            this.configManager = configManager;
            this.ServiceName = serviceName;
        }

        /// <summary>
        /// Event raised after the service stopped.
        /// </summary>
        public event EventHandler<EventArgs> Stopped;

        #endregion

        protected void OnExceptionEvent(Exception ex)
        {
            if (ExceptionEvent != null)
            {
                ExceptionEvent(this, new System.IO.ErrorEventArgs(ex));
            }
        }

        protected void OnStatusEvent(StatusEventArgs statusEventArgs)
        {
            if (StatusEvent != null)
            {
                StatusEvent(this, statusEventArgs);
            }
        }

        public event EventHandler<StatusEventArgs> StatusEvent;

        /// <summary>
        /// On service starting event
        /// </summary>
        protected void OnStarting()
        {
            if (Starting != null)
            {
                Starting(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// On service started event
        /// </summary>
        protected void OnStarted()
        {
            if (Started != null)
            {
                Started(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// On service stopping event.
        /// </summary>
        protected void OnStopping()
        {
            if (Stopping != null)
            {
                Stopping(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// On service stopped event.
        /// </summary>
        protected void OnStopped()
        {
            if (Stopped != null)
            {
                Stopped(this, EventArgs.Empty);
            }

        }

        private readonly IConfigurationManager configManager = null;
        /// <summary>
        /// Default pass interval is 60 seconds. A derived class can change it before calling
        /// StartActivity.
        /// </summary>
        private int checkIntervalInSeconds = 60;
        protected IConfigurationManager ConfigManager
        {
            get
            {
                return configManager;
            }
        }

        protected int CheckIntervalInSeconds
        {
            get
            {
                return checkIntervalInSeconds;
            }
            set
            {
                checkIntervalInSeconds = value;
            }
        }

        /// <summary>
        /// Call to start service
        /// </summary>
        /// <param name="args"></param>
        public virtual void StartService(string[] args)
        {
            LogEvent("Starting service.");
        }

        /// <summary>
        /// Call to stop the service.
        /// </summary>
        public virtual void StopService()
        {
            // Raises Stopping, cancels the loop, then raises Stopped. Stopped fires before the
            // worker thread has actually ended, because the thread may still be sleeping.
            OnStopping();
            LogEvent("Stopping service.");
            StopActivity();
            OnStopped();
        }

        /// <summary>
        /// Call once per start. StopActivity cancels only the source created by the latest call.
        /// </summary>
        protected void StartActivity(Action<object> callback)
        {
            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            var thread = new System.Threading.Thread(new ThreadStart(() => RunLoop(callback, token)));
            // The thread is named after the service, so it can be identified in a debugger or
            // dump.
            thread.Name = ServiceName;
            // Background, so a worker still sleeping does not keep the process alive after the
            // service stops.
            thread.IsBackground = true;
            thread.Start();
            LogEvent(string.Format("Started {0} for checking data exporter with the interval of {1} seconds.", ServiceName, CheckIntervalInSeconds));
        }

        /// <summary>
        /// The first pass runs immediately, and then once per interval. A callback exception is
        /// logged and the loop continues.
        /// </summary>
        private void RunLoop(Action<object> callback, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The token is passed as the callback's state object.
                    callback(token);
                }
                catch (Exception ex)
                {
                    LogEvent(string.Format("Ex: {0}", ex));
                }
                // The interval is re-read every pass. Cancellation is only noticed after this
                // sleep, so stopping can take up to one full interval.
                Thread.Sleep(TimeSpan.FromSeconds(CheckIntervalInSeconds));
            }
        }

        protected void StopActivity()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Logs the event
        /// </summary>
        /// <param name="message">source message</param>
        /// <param name="type">Event type</param>
        protected virtual void LogEvent(string message, LoggerEntryType type = LoggerEntryType.Information)
        {
            switch (type)
            {
                case LoggerEntryType.Information:
                    AgentLogger.Instance.Log.DebugFormat(message);
                    break;
                case LoggerEntryType.Error:
                    AgentLogger.Instance.Log.CriticalErrorFormat(message);
                    break;
                case LoggerEntryType.Warning:
                default:
                    AgentLogger.Instance.Log.WarnFormat(message);
                    break;
            }
        }
    }
}
