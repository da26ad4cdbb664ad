/*
 * Connects the agent to its server through an HTTP protocol object built from the configuration
 * manager, then starts one background thread that runs the agent service's job. Start hands
 * Connect to a thread-pool thread. Connect keeps calling the protocol and stores each returned
 * status. It retries with a computed delay on NotConnected or InstanceAddFailed, refreshing
 * configuration after each wait, and passes terminal statuses to the agent service's shutdown
 * handler. After success it marks the service alive, raises Connected, waits 15 seconds and
 * schedules the job thread.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util;
using System;
using System.Threading;

namespace DotNetAgent.Communication
{
    /// <summary>
    /// Keeps the agent's link to the central server: connects on a pool thread, retries while the
    /// server reports NotConnected or InstanceAddFailed, and shuts the agent down on terminal statuses.
    /// </summary>
    public class AgentCommunicationService : IAgentCommunicationService
    {
        private readonly IHttpCommunicationProtocol httpCommProtocol;
        /// <summary>
        /// Null until ScheduleCommunication starts the job thread; once set, later scheduling calls
        /// do nothing.
        /// </summary>
        private Thread scheduler = null;

        private IConfigurationManager configurationManager;
        private IDotNetAgentService agentService;
        /// <summary>
        /// Volatile because Connect writes it on a pool thread while callers may read
        /// IsConnectionSucessful from other threads.
        /// </summary>
        private volatile bool isConnectionSucessful = false;

        public event EventHandler Connected;

        public bool IsConnectionSucessful
        {
            get
            {
                return isConnectionSucessful;
            }
        }

        public AgentCommunicationService(IDotNetAgentService agentService, IConfigurationManager configManager)
        {
            this.httpCommProtocol = new HttpCommunicationProtocol(configManager);
            // The protocol is initialized with the configured application name here, so it is
            // ready before Start can trigger Connect.
            this.httpCommProtocol.Initialize(configManager.GetCurrentConfig<IAgentConfig>().ApplicationName);
            this.agentService = agentService;
            this.configurationManager = configManager;
        }

        public ICommunicationProtocol CommProtocol
        {
            get
            {
                return this.httpCommProtocol; 
            }
        }

        /// <summary>
        /// Holds the latest status from Connect, including statuses from failed attempts; null
        /// until the first attempt returns.
        /// </summary>
        public ICommunicationStatus CommunicationStatus
        {
            get;
            private set;
        }

        public void ScheduleCommunication(IJobExecuter executer)
        {
            // Only the first call creates a thread; the job's Execute method is the whole body of
            // that thread.
            if (scheduler == null)
            {
                scheduler =new Thread(new ThreadStart(executer.Execute));
                // A background thread does not keep the process alive at exit.
                scheduler.IsBackground = true;
                scheduler.Name = "ServiceSendingThread";
                scheduler.Start();
                AgentLogger.Instance.Log.Info("Scheduler started");
            }
        }

        public void CancelScheduler()
        {
            AgentLogger.Instance.Log.Info("Scheduler stopped");
        }

        public void Start(object param)
        {
            // Returns at once; param travels unchanged to the protocol's Connect on every attempt.
            ThreadPool.QueueUserWorkItem(new WaitCallback(Connect), param);
        }

        public void Stop(object param)
        {
            this.CancelScheduler();
            configurationManager.StopListening();
            AgentLogger.Instance.Log.DebugFormat("{0} stopped", this.GetType());
        }

        public void Connect(object param)
        {
            AgentLogger.Instance.Log.DebugFormat("Connecting to server...");
            bool doLoop = true;
            // Starts at -1 so the first ReConnect raises it to 0, and the first retry interval is
            // computed for 0.
            long reconnectCounter = -1;
            int sleepTime = 0;
            ICommunicationStatus commStatus = null;

            while (doLoop)
            {
                try
                {
                    // An exception from this call, from logging, or from the shutdown handler
                    // reaches the outer catch. That ends the loop without success, so Connected is
                    // not raised and no job thread starts.
                    commStatus = this.httpCommProtocol.Connect(param);
                    AgentLogger.Instance.Log.DebugFormat("Comm status from connect. {0}", commStatus.Status.CodeType.ToString());
                    this.UpdateStatus(commStatus);
                    if (commStatus.Status.CodeType == ResponseCodeType.LicenseExpired
                        || commStatus.Status.CodeType == ResponseCodeType.LicenseInstancesExceeded
                        || commStatus.Status.CodeType == ResponseCodeType.InsufficientCredits
                        || commStatus.Status.CodeType == ResponseCodeType.AgentShutdown
                        || commStatus.Status.CodeType == ResponseCodeType.Exception)
                    {
                        doLoop = false;
                        AgentLogger.Instance.Log.DebugFormat("Comm status from connect. {0}, Message: {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Message);
                        (this.agentService as IShutdownHandler).ShutDown(commStatus.Status);
                        break;
                    }
                    else if (commStatus.Status.CodeType == ResponseCodeType.AgentDelete || commStatus.Status.CodeType == ResponseCodeType.AgentInvalid)
                    {
                        // If the instance cannot be deleted, the status falls through. It is
                        // neither NotConnected nor InstanceAddFailed, so it reaches the else
                        // branch below and is treated as a successful connection.
                        if (AgentUtility.CanDeleteInstance(AgentUtility.GetInfoFilePath()))
                        {
                            doLoop = false;
                            AgentLogger.Instance.Log.DebugFormat("Comm status from connect. {0}, Message: {1}", commStatus.Status.CodeType.ToString(), commStatus.Status.Message);
                            (this.agentService as IShutdownHandler).ShutDown(commStatus.Status);
                            break;
                        }
                    }
                    if (commStatus.Status.CodeType == ResponseCodeType.NotConnected || commStatus.Status.CodeType == ResponseCodeType.InstanceAddFailed)
                    {
                        try
                        {
                            // Exceptions from the wait, such as an interrupted sleep, are only
                            // logged, and the loop still tries again.
                            ReConnect(ref reconnectCounter, ref sleepTime);
                        }
                        catch (Exception e)
                        {
                            AgentLogger.Instance.Log.WarnFormat("InterruptedException in Connect. {0}", e.Message);
                        }
                        finally
                        {
                            // Runs even when the wait threw, so the next attempt uses refreshed
                            // configuration.
                            RefreshConfiguration();
                        }
                        continue;
                    }
                    else
                    {
                        // Any status not handled above counts as connected.
                        doLoop = false;
                        AgentLogger.Instance.Log.InfoFormat("Connection successful. {0}", commStatus.Status.CodeType.ToString());
                        isConnectionSucessful = true;
                        break;
                    }
                }
                catch(Exception e)
                {
                    AgentLogger.Instance.Log.ErrorFormat("Exception while connecting to app server: {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st : {0}", e.StackTrace);
                    doLoop = false;
                }
            }
            if (isConnectionSucessful)
            {
                (this.agentService as IThreadAliveReporter).IsAlive = true;
                // Copying the delegate to a local means a handler removed after the null check
                // cannot cause a call on null.
                EventHandler ev = Connected;
                if (ev != null)
                {
                    ev(this, new EventArgs());
                }
                // Blocks this pool thread for a fixed 15 seconds before the job thread is
                // scheduled.
                Thread.Sleep(15000);
                ScheduleCommunication(agentService as IJobExecuter);
            }
        }

        private static void ReConnect(ref long counter, ref int sleepTime)
        {
            // The counter is raised before the interval is computed, so the log shows the same
            // attempt number that was used for the delay.
            counter += 1;
            sleepTime = AgentUtility.GetConnectionRetryInterval(counter);
            // sleepTime is in milliseconds and integer division truncates the logged value, so
            // 90000 ms is logged as 1 minute.
            AgentLogger.Instance.Log.WarnFormat("Unable to connect with server. Will try to reconnect after {0} minute(s). Attempt no: {1}", (sleepTime/(60*1000)), counter);
            Thread.Sleep(sleepTime);
        }

        public void RefreshConfiguration()
        {
            try
            {
                // Failures are logged and swallowed so that a bad refresh does not end Connect's
                // retry loop.
                this.configurationManager.RefreshConfiguration();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Error while refreshing configuration: {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace);
            }
        } 

        public void UpdateStatus(ICommunicationStatus status)
        {
            // The property setter is private, so this method is the only way to change
            // CommunicationStatus from outside.
            this.CommunicationStatus = status;
        }
    }
}
