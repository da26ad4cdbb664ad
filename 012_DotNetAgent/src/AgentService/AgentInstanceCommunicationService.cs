/*
 * Drives the agent's connection to the server. Connect calls the injected protocol's Connect in a
 * loop and branches on the returned status code: it sleeps and retries on transient failures,
 * waits out license and delete states, and stops on shutdown codes. Results go out through three
 * events: RefreshConfigurationNeeded after each failed connect attempt, AgentInstanceShutDown when
 * the agent must stop, and AgentInstanceConnected after success. The latest status is kept in
 * CommunicationStatus, which UpdateStatus can overwrite from outside. Start does nothing, so only
 * Connect establishes the connection, and Stop clears the success flag and stops the protocol.
 */
using DotNetAgent.BasicTypes;
using WelreRel.DotNetAgent.Logging;
using System.Threading;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.Util;

namespace DotNetAgent.AgentService
{
    public class AgentInstanceCommunicationService : IAgentInstanceCommunicationService
    {
        /// <summary>
        /// The one protocol instance used to connect, to stop, to read license and modified-time
        /// info, and to expose through CommProtocol.
        /// </summary>
        private readonly IAgentInstanceCommunicationProtocol agentInsHttpProtocol;

        public AgentInstanceCommunicationService(IAgentInstanceCommunicationProtocol commProtocol)
        {
            agentInsHttpProtocol = commProtocol;
        }
        
        /// <summary>
        /// Raised at most once per Connect call, after a successful connection, carrying the Data
        /// of the final status.
        /// </summary>
        public event System.EventHandler<InstanceEventArgs> AgentInstanceConnected;

        public event System.EventHandler<System.EventArgs> RefreshConfigurationNeeded;

        public event System.EventHandler<System.EventArgs> AgentInstanceShutDown;
        /// <summary>
        /// Set to true only by the default branch of Connect, and reset by Stop.
        /// </summary>
        public bool IsConnectionSucessful { get; private set; }

        public ICommunicationProtocol CommProtocol { get { return agentInsHttpProtocol; } }
        
        public ICommunicationStatus CommunicationStatus { get; private set; }

        /// <summary>
        /// Blocks the calling thread until the loop ends. It ends on a success code, a shutdown
        /// code, an expired license, a delete older than 72 hours, or any exception escaping the
        /// switch.
        /// </summary>
        public void Connect(object param)
        {
            AgentLogger.Instance.Log.Debug("Connecting to server for...");
            var continueLoop = true;
            // Both counters start at -1 so the first increment hands 0 to the interval helpers;
            // retryCount is shared by the not-connected and delete branches.
            long retryCount = -1;
            long licenseExpiredRetryCount = -1;
            int sleepTime = 0;
            while (continueLoop)
            {
                try
                {
                    CommunicationStatus  = agentInsHttpProtocol.Connect(param);
                    switch(CommunicationStatus.Status.CodeType)
                    {
                        case ResponseCodeType.NotConnected:
                        case ResponseCodeType.InstanceAddFailed:
                            try
                            {
                                retryCount++;
                                sleepTime = AgentUtility.GetConnectionRetryInterval(retryCount);
                                // Integer division turns milliseconds into whole minutes for the
                                // log, so 90000 ms logs as 1.
                                AgentLogger.Instance.Log.WarnFormat("Unable to connect with server. Will try to reconnect after {0} minute(s). Attempt {1}",sleepTime/60000,retryCount);
                                Thread.Sleep(sleepTime);
                            }
                            catch (System.Exception interruptedE)
                            {
                                AgentLogger.Instance.Log.WarnFormat("InterruptedException in Connect. {0}",interruptedE.Message);
                            }
                            finally
                            {
                                // Placed in finally so a configuration refresh is requested after
                                // each failed attempt, even if the sleep throws.
                                if(RefreshConfigurationNeeded!=null)
                                {
                                    RefreshConfigurationNeeded(this,new System.EventArgs());
                                }
                            }
                            break;
                        case ResponseCodeType.LicenseInstancesExceeded:
                        case ResponseCodeType.LicenseExpired:
                            // IsLicenseExpired itself raises AgentInstanceShutDown when it returns
                            // true, so this branch only ends the loop.
                            if(IsLicenseExpired())
                            {
                                AgentLogger.Instance.Log.WarnFormat("Agent is in {0} state. Now shutting down.", CommunicationStatus.Status.CodeType);
                                continueLoop = false;
                            } 
                            else
                            {
                                // Uses its own counter, so license waits grow independently of the
                                // connection retries.
                                licenseExpiredRetryCount++;
                                sleepTime = AgentUtility.GetLicenseExpiredRetryIntervalInMs(licenseExpiredRetryCount);
                                AgentLogger.Instance.Log.WarnFormat("Agent is marked for {0} state. Will be shut down soon.",CommunicationStatus.Status.CodeType.ToString());
                                Thread.Sleep(sleepTime);
                            }
                            break;
                        // Both codes end the loop and signal shutdown without setting the success
                        // flag.
                        case ResponseCodeType.Exception:
                        case ResponseCodeType.AgentShutdown:
                            {
                                continueLoop = false;
                                if(AgentInstanceShutDown!=null)
                                {
                                    AgentInstanceShutDown(this,new System.EventArgs());
                                }
                            }
                            break;

                        case ResponseCodeType.InsufficientCredits:
                        case ResponseCodeType.AgentDelete:
                            // The cast throws if the protocol is not an
                            // IHttpCommunicationProtocol; the outer catch then logs the error and
                            // ends the loop without raising any event.
                            var licenseChanged = ((IHttpCommunicationProtocol)agentInsHttpProtocol).AgentInstanceInfo.LastModifiedTime;
                            var timespan = System.DateTime.Now - licenseChanged;
                            // Shuts down only if the instance info was last modified more than 72
                            // hours ago. At 80 hours the agent shuts down; at 10 hours it sleeps
                            // and retries using the shared retryCount.
                            if(timespan.TotalHours > 72)
                            {
                                AgentLogger.Instance.Log.WarnFormat("Agent recieved deleteagent. Shutting down agent communication");
                                continueLoop = false;
                                if(AgentInstanceShutDown!=null)
                                {
                                    AgentInstanceShutDown(this,new System.EventArgs());
                                }
                            } else {
                                retryCount++;
                                sleepTime = AgentUtility.GetConnectionRetryInterval(retryCount);
                                Thread.Sleep(sleepTime);
                            }
                            break;
                        // Every other code counts as a successful connection.
                        default:
                            continueLoop = false;
                            AgentLogger.Instance.Log.InfoFormat("Connection successful. {0}", CommunicationStatus.Status.CodeType.ToString());
                            IsConnectionSucessful =true;
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    // An exception here ends the loop, and IsConnectionSucessful keeps its prior
                    // value, which is false on a first call, so no connected event fires.
                    AgentLogger.Instance.Log.ErrorFormat("Exception while connecting to app server: {0}", e.Message);
                    AgentLogger.Instance.Log.ErrorFormat("st : {0}",e.StackTrace);
                    continueLoop =false;
                }
            }
            
            if(IsConnectionSucessful)
            {
                // Copying the delegate to a local first means a concurrent unsubscribe cannot null
                // it between the check and the call.
                var delegateInstance = AgentInstanceConnected;
                if(delegateInstance != null)
                {
                    AgentLogger.Instance.Log.Info("Connection successful event called.");
                    delegateInstance(this, new InstanceEventArgs(CommunicationStatus.Data));
                }
            }
        }

        /// <summary>
        /// Returns true only when the protocol's instance info reports expiry, and in that case
        /// also raises AgentInstanceShutDown. An exception is logged and yields false, which sends
        /// Connect to its retry branch.
        /// </summary>
        private bool IsLicenseExpired()
        {
            bool licenseExpired = false;
            try
            {
                var httpProtocol = this.CommProtocol as IAgentInstanceCommunicationProtocol;
                if(httpProtocol!=null && httpProtocol.AgentInstanceInfo.IsLicenseExpired())
                {
                    licenseExpired = true;
                    if(AgentInstanceShutDown!=null)
                    {
                        AgentInstanceShutDown(this,new System.EventArgs());
                    }
                }
            } 
            catch(System.Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while checking LicenseExpired: {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st : {0}",e.StackTrace);
            }
            return licenseExpired;
        }
        public void Start(object param)
        {
            // Do nothing!!
        }

        public void Stop(object param)
        {
            AgentLogger.Instance.Log.Info("connection instance service stopping.");
            IsConnectionSucessful = false;
            // The same parameter is passed on to the protocol's Stop.
            CommProtocol.Stop(param);
            AgentLogger.Instance.Log.Info("connection instance service stopped.");
        }

        public void UpdateStatus(ICommunicationStatus status)
        {
            // Connect overwrites this value again on its next attempt.
            this.CommunicationStatus = status;
        }
    }
}
