/*
 * Connects a performance monitor to the server with a MonitoringServiceCommunicationProtocol built
 * from the given configuration, then sends its data. Start runs Connect, which sleeps before each
 * attempt and retries while the answer is NotConnected, lengthening the delay after every ten
 * failures. Connect then raises either AgentInstanceConnected or AgentInstanceConnectionFailed on
 * the calling thread, passing the last status. Every connect and send stores its answer in
 * CommunicationStatus, which callers can read or replace through UpdateStatus. The
 * agent-communicator and exception send methods have empty bodies.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.Communication;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using System.Threading;
using DotNetAgent.BasicTypes.Communication;


namespace DotNetAgent.AgentService
{
    public class PerformanceMonitoringCommunicationService : IMonitoringCommunicationService
    {

        public Boolean IsConnectionSucessful { get; private set; }

        /// <summary>
        /// Invoked by Connect once any answer other than NotConnected arrives; the event args carry
        /// the status object itself.
        /// </summary>
        private EventHandler<InstanceEventArgs> connectionSuccessHandler;
        public event EventHandler<InstanceEventArgs> AgentInstanceConnected
        {
            add
            {
                // Compare-and-swap loop: combining is retried until the field still holds the
                // snapshot that was combined, so concurrent subscribers are not lost.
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

        /// <summary>
        /// Invoked by Connect after the last retry has failed, with the final NotConnected status.
        /// </summary>
        private EventHandler<InstanceEventArgs> connectionFailHandler;
        public event EventHandler<InstanceEventArgs> AgentInstanceConnectionFailed
        {
            add
            {
                EventHandler<InstanceEventArgs> connectionFailedCopy = this.connectionFailHandler;
                EventHandler<InstanceEventArgs> tmp;
                do
                {
                    tmp = connectionFailedCopy;
                    EventHandler<InstanceEventArgs> combined = (EventHandler<InstanceEventArgs>)Delegate.Combine(tmp, value);
                    connectionFailedCopy = System.Threading.Interlocked.CompareExchange(ref connectionFailHandler, combined, tmp);
                } while (connectionFailedCopy != tmp);
            }
            remove
            {
                EventHandler<InstanceEventArgs> connectionFailedCopy = this.connectionFailHandler;
                EventHandler<InstanceEventArgs> tmp;
                do
                {
                    tmp = connectionFailedCopy;
                    EventHandler<InstanceEventArgs> removed = (EventHandler<InstanceEventArgs>)Delegate.Remove(tmp, value);
                    connectionFailedCopy = System.Threading.Interlocked.CompareExchange(ref connectionFailHandler, removed, tmp);
                } while (connectionFailedCopy != tmp);
            }
        }

        public IMonitoringServiceConfig MonitorConfig { get; private set; }
        public DotNetAgent.BasicTypes.Protocol.ICommunicationProtocol CommProtocol { get; private set; }
        public ICommunicationStatus CommunicationStatus { get; private set; }
        

        /// <summary>
        /// configManager is used only to build the protocol; config is kept as MonitorConfig.
        /// </summary>
        public PerformanceMonitoringCommunicationService(IConfigurationManager configManager, IMonitoringServiceConfig config)
        {
            MonitorConfig = config;
            CommProtocol = new MonitoringServiceCommunicationProtocol(configManager, config);
            
        }

        /// <summary>
        /// Blocks until connected or until it gives up. The wait comes before each attempt, so even
        /// the first attempt happens only after one minute.
        /// </summary>
        public void Connect(Object param)
        {
            Boolean bConnected = false;
            int nRetryCount = 0;
            int retryDelayMs = 60 * 1000; //one minutes
            ICommunicationStatus status = null;
            while (!bConnected)
            {
                Thread.Sleep(retryDelayMs);
                status = CommProtocol.Connect(param);
                // Any code except NotConnected ends the loop as connected, including license or
                // shutdown codes; the subscriber decides what the code means.
                if (status.Status.CodeType != ResponseCodeType.NotConnected)
                {
                    bConnected = true;
                    break;
                }
                //Slowing down connection with increase in number of retries.
                ++nRetryCount;
                // Wait trace: attempts 1–10 each wait 1 minute, 11–20 wait 2, 21–30 wait 3, 31–40
                // wait 4 and 41–51 wait 5. About 155 minutes pass before the 51st failure ends the
                // loop.
                if (nRetryCount <= 40)
                {
                    // The delay stops increasing after attempt 40, so the cap of 5 minutes holds;
                    // the loop gives up once the counter passes 50.
                    if ((nRetryCount % 10) == 0) retryDelayMs += (60 * 1000);
                }

                if (nRetryCount > 50)
                {
                    break;
                }
            }

            // The events run before UpdateStatus below, so a handler reading CommunicationStatus
            // still sees the previous value and must use the event args instead.
            if (bConnected && connectionSuccessHandler != null)
            {
                connectionSuccessHandler(this, new InstanceEventArgs(status));
            }
            else if (!bConnected && connectionFailHandler != null) 
            {
                connectionFailHandler(this, new InstanceEventArgs(status));
            }
            UpdateStatus(status);
        }

        public void UpdateStatus(ICommunicationStatus status)
        {
            CommunicationStatus = status;
        }

        /// <summary>
        /// Stores and returns the protocol's answer; SendData makes the same call with no
        /// additional info.
        /// </summary>
        public ICommunicationStatus Send(string operation, object data, object additionalInfo)
        {
            CommunicationStatus = CommProtocol.Send(operation, data, additionalInfo);
            return CommunicationStatus;
        }

        /// <summary>
        /// Start does all its work through Connect, so it blocks for the whole retry period.
        /// </summary>
        public void Start(Object param)
        {
            Connect(param);
        }

        /// <summary>
        /// Stops only the protocol; the stored status is left as it was.
        /// </summary>
        public void Stop(Object param)
        {
            CommProtocol.Stop(param);
        }

        public ICommunicationStatus SendData(string operation, object data)
        {
            CommunicationStatus = CommProtocol.Send(operation, data, null);
            return CommunicationStatus;
        }
        
        /// <summary>
        /// This method and the two after it have empty bodies and send nothing.
        /// </summary>
        public void Send(IAgentCommunicator agentCommunicator, object addnInfo)
        {

        }

        public void SendThreadProfileData(IAgentCommunicator agentCommunicator, object addnInfo)
        {
        }

        public void SendException(DotNetAgent.BasicTypes.Exceptions.IException exception, object addnInfo)
        {
        }

    }
}
