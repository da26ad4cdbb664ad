/*
 * Drives an agent instance's connection to the server through the injected protocol and turns each
 * server answer into one of three events. Connect loops over protocol.Connect. Shutdown-type codes
 * raise AgentInstanceShutDown and end the loop. Not-connected codes sleep with a growing delay and
 * raise RefreshConfigurationNeeded before the next attempt. Any other code marks success, waits 15
 * seconds and raises AgentInstanceConnected with the response data. CommunicationStatus holds the
 * last answer and can be overwritten through UpdateStatus, and Stop clears the success flag and
 * stops the same protocol.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Config;
using System.Threading;
using DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.AgentService
{
    public class AgentInstanceCommunicationService : IAgentInstanceCommunicationService
    {
        /// <summary>
        /// The one protocol used by both Connect and Stop, and exposed as CommProtocol.
        /// </summary>
        private readonly IAgentInstanceCommunicationProtocol agentInsHttpProtocol;

        public AgentInstanceCommunicationService(IAgentInstanceCommunicationProtocol commProtocol)
        {
            this.agentInsHttpProtocol = commProtocol;
        }


        /// <summary>
        /// Set to true only by Connect's success branch, and set back to false by Stop.
        /// </summary>
        public Boolean IsConnectionSucessful { get; private set;}
        public ICommunicationProtocol CommProtocol { get { return agentInsHttpProtocol; } }
        /// <summary>
        /// Holds the last answer from protocol.Connect or from UpdateStatus; Connect reads its Data
        /// when raising the success event.
        /// </summary>
        public ICommunicationStatus CommunicationStatus { get; private set; }

        #region Events


        /**
         * <summary>Event raised when connection was successful.</summary>
         * <see cref="AgentInstanceConnected"/>
         */
        private EventHandler<InstanceEventArgs> connectionSuccessHandler;
        public event EventHandler<InstanceEventArgs> AgentInstanceConnected
        {
            add
            {
                // Lock-free subscribe: the handler is combined with a snapshot of the field and
                // published only if the field still holds that snapshot. If another thread changed
                // the field meanwhile, CompareExchange returns the newer value and the loop
                // retries with it, so no subscription is lost.
                EventHandler<InstanceEventArgs> connectionSuccessCopy = this.connectionSuccessHandler;
                EventHandler<InstanceEventArgs> tmp;
                do
                {
                    tmp = connectionSuccessCopy;
                    EventHandler<InstanceEventArgs> combined = (EventHandler<InstanceEventArgs>)Delegate.Combine(tmp, value);
                    connectionSuccessCopy = System.Threading.Interlocked.CompareExchange(ref connectionSuccessHandler, combined, tmp);
                } while (connectionSuccessCopy != tmp);
            }
            remove
            {
                // Uses the same compare-and-swap loop as add, but with Delegate.Remove, so a
                // concurrent add or remove is not overwritten.
                EventHandler<InstanceEventArgs> connectionSuccessCopy = this.connectionSuccessHandler;
                EventHandler<InstanceEventArgs> tmp;
                do
                {
                    tmp = connectionSuccessCopy;
                    EventHandler<InstanceEventArgs> removed = (EventHandler<InstanceEventArgs>)Delegate.Remove(tmp, value);
                    connectionSuccessCopy = System.Threading.Interlocked.CompareExchange(ref connectionSuccessHandler, removed, tmp);
                } while (connectionSuccessCopy != tmp);
            }
        }

		/**
		 * <summary>Event raised when reconnect is needed with the server to refresh the configuration</summary>
		 * <see cref="RefreshConfigurationNeeded"/>
		 */
		private EventHandler<EventArgs> offlineConnectionHandler;
		/// <summary>
		/// Raised by Connect after every not-connected or instance-add-failed answer, once per
		/// retry, even when the wait was interrupted.
		/// </summary>
		public event EventHandler<EventArgs> RefreshConfigurationNeeded
		{
			add
			{
				// Uses the same retry-until-unchanged pattern as the AgentInstanceConnected
				// accessors.
				EventHandler<EventArgs> offlineConnectionCopy = this.offlineConnectionHandler;
				EventHandler<EventArgs> tmp;
				do
				{
					tmp = offlineConnectionCopy;
					EventHandler<EventArgs> combined = (EventHandler<EventArgs>)Delegate.Combine(tmp, value);
					offlineConnectionCopy = System.Threading.Interlocked.CompareExchange(ref offlineConnectionHandler, combined, tmp);
				} while (offlineConnectionCopy != tmp);
			}
			remove
			{
				EventHandler<EventArgs> offlineConnectionCopy = this.offlineConnectionHandler;
				EventHandler<EventArgs> tmp;
				do
				{
					tmp = offlineConnectionCopy;
					EventHandler<EventArgs> removed = (EventHandler<EventArgs>)Delegate.Remove(tmp, value);
					offlineConnectionCopy = System.Threading.Interlocked.CompareExchange(ref offlineConnectionHandler, removed, tmp);
				} while (offlineConnectionCopy != tmp);
			}
		}

        /**
         * <summary>Event raised when the agent instance has to shut down</summary>
         * <see cref=" AgentInstanceShutDown"/>
         */
        private EventHandler<EventArgs> instanceShutdownHandler;
        /// <summary>
        /// Raised by Connect when the server answers with a delete, license-expired, exception,
        /// shutdown or insufficient-credits code.
        /// </summary>
        public event EventHandler<EventArgs> AgentInstanceShutDown
        {
            add
            {
                EventHandler<EventArgs> instanceShutdownCopy = this.instanceShutdownHandler;
                EventHandler<EventArgs> tmp;
                do
                {
                    tmp = instanceShutdownCopy;
                    EventHandler<EventArgs> combined = (EventHandler<EventArgs>)Delegate.Combine(tmp, value);
                    instanceShutdownCopy = System.Threading.Interlocked.CompareExchange(ref instanceShutdownHandler, combined, tmp);
                } while (instanceShutdownCopy != tmp);
            }
            remove
            {
                EventHandler<EventArgs> instanceShutdownCopy = this.instanceShutdownHandler;
                EventHandler<EventArgs> tmp;
                do
                {
                    tmp = instanceShutdownCopy;
                    EventHandler<EventArgs> removed = (EventHandler<EventArgs>)Delegate.Remove(tmp, value);
                    instanceShutdownCopy = System.Threading.Interlocked.CompareExchange(ref instanceShutdownHandler, removed, tmp);
                } while (instanceShutdownCopy != tmp);
            }
        }

        #endregion




        #region ICommunicator members

        /// <summary>
        /// Blocks the calling thread until the server gives a success or terminal answer, or an
        /// exception ends the loop; param is passed unchanged to protocol.Connect on every attempt.
        /// </summary>
        public void Connect(Object param)
        {
            AgentLogger.Instance.Log.Debug("Connecting to server for...");
            Boolean bIsConnected = true;
            long retryCount = -1;
            int retryDelayMs = 0;
            while (bIsConnected)
            {
                try
                {
                    if (retryCount > 50)
                    {
                        bIsConnected = false;
                    }
                    CommunicationStatus = agentInsHttpProtocol.Connect(param);
                    // On a terminal answer the loop ends without setting IsConnectionSucessful, so
                    // the success event further down is not raised.
                    if (CommunicationStatus.Status.CodeType == ResponseCodeType.AgentDelete ||
                        CommunicationStatus.Status.CodeType == ResponseCodeType.LicenseExpired ||
                        CommunicationStatus.Status.CodeType == ResponseCodeType.Exception ||
                        CommunicationStatus.Status.CodeType == ResponseCodeType.AgentShutdown ||
						CommunicationStatus.Status.CodeType == ResponseCodeType.InsufficientCredits
                        )
                    {
                        bIsConnected = false;

                        if (instanceShutdownHandler != null)
                        {
                            instanceShutdownHandler(this, new EventArgs());
                        }
                        break;
                    }
                    else if (CommunicationStatus.Status.CodeType == ResponseCodeType.NotConnected ||
                                CommunicationStatus.Status.CodeType == ResponseCodeType.InstanceAddFailed)
                    {
                        // Delay trace: retryCount starts at -1, so the 1st failure makes it 0 and
                        // sets a 1-minute wait. Counts 1–9 keep 1 minute, count 10 makes it 2
                        // minutes, and counts 20, 30 and 40 make it 3, 4 and 5 minutes. After the
                        // count reaches 41 it stops changing, so each later attempt waits 5
                        // minutes and the log keeps showing attempt 41.
                        try
                        {
                            //Slowing down connection with increase in number of retries.
                            if (retryCount <= 40)
                            {
                                if (((++retryCount) % 10) == 0) retryDelayMs += 60 * 1000;
                            }

                            AgentLogger.Instance.Log.WarnFormat("Unable to connect with server. Will try to reconnect after {0} minute(s). Attempt {1}", retryDelayMs/(60 * 1000), retryCount);
                            Thread.Sleep(retryDelayMs);
                        }
                        catch (Exception ex)
                        {
                            AgentLogger.Instance.Log.WarnFormat("InterruptedException in Connect. {0}", ex.Message);
                        }
                        finally
                        {
                            // This runs whether the sleep finished or was interrupted, so
                            // subscribers are told to refresh configuration before every retry.
                            if (offlineConnectionHandler != null)
                            {
                                offlineConnectionHandler(this, new EventArgs());
                            }
                        }
                        
                    }
                    else
                    {
                        // Any code not handled above, such as Normal or LicenseOk, counts as a
                        // successful connection.
                        bIsConnected = false;
                        AgentLogger.Instance.Log.InfoFormat("Connection successful. {0}", CommunicationStatus.Status.CodeType.ToString());
                        IsConnectionSucessful = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the protocol or from reading the status ends the loop:
                    // bIsConnected becomes false, and continue re-tests the while condition, which
                    // then fails. IsConnectionSucessful is left unchanged.
                    AgentLogger.Instance.Log.ErrorFormat("Exception while connecting to app server: {0}", ex.Message );
                    AgentLogger.Instance.Log.ErrorFormat("st : {0}", ex.StackTrace);
                    bIsConnected = false;
                    continue;
                }
            }


            // The 15-second wait also runs on the calling thread, so Connect returns at least 15
            // seconds after a successful answer, and only after the handlers have run.
            if (IsConnectionSucessful)
            {
                //wait for 15 sec and then raise connection success
                Thread.Sleep(15000);
                if (connectionSuccessHandler != null)
                {
                    AgentLogger.Instance.Log.Info("Connection successful event called.");
                    connectionSuccessHandler(this, new InstanceEventArgs(CommunicationStatus.Data));
                }

            }
        }

        /// <summary>
        /// Does no work; connecting happens only through Connect.
        /// </summary>
        public void Start(object param)
        {
        }

        /// <summary>
        /// The flag is cleared before the protocol is stopped, so IsConnectionSucessful reads false
        /// even if CommProtocol.Stop throws.
        /// </summary>
        public void Stop(Object param)
        {
        	AgentLogger.Instance.Log.Info( "connection instance service stopping." );
            IsConnectionSucessful = false;
            CommProtocol.Stop(param);
			AgentLogger.Instance.Log.Info("connection instance service stopped.");
        }
        #endregion ICommunicator members

        #region IConfigurator Members

        /// <summary>
        /// Replaces the stored status without raising any event or changing IsConnectionSucessful.
        /// </summary>
        public void UpdateStatus(ICommunicationStatus status)
        {
            CommunicationStatus = status;
        }

        #endregion
    }
}
