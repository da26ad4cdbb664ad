/*
 * Connects the agent to its backend over one of three transports, chosen by the configured
 * communication mode. It retries while the server answers NotConnected, and only on an accepted
 * reply does it record the instance id and start the agent. Send, SendThreadProfileData and
 * SendException then push payloads through the same protocol, but only Send passes the reply to
 * HandleResponse, which can disable, re-enable or shut down the agent. CommunicationStatus holds
 * the latest reply from either path, and ShutDownService is the shared exit for terminal codes,
 * null replies and connection exceptions. The constructor must run before Connect, because it
 * builds and initializes the protocol.
 */
using System;
using System.Timers;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Logging;

using DotNetAgent.Communication;
using DotNetAgent.Communication.Response;
using System.Collections;


namespace DotNetAgent.Services
{
    public class AgentIPCService : IAgentCommunicationService, IService, ISender
    {
        private readonly IAgent agent;
        private readonly ICommunicationProtocol communicationProtocol;
        /// <summary>
        /// Volatile, so a thread other than the connecting one reads the latest value; it is set
        /// only when Connect accepts the server's reply and is never cleared here.
        /// </summary>
        private volatile bool isConnectionSucessful = false;
        public bool IsConnectionSucessful { get { return isConnectionSucessful; } }
        
        /// <summary>
        /// Registers itself with the agent first, then picks the protocol from the current
        /// AgentCommunicationMode and initializes it with the application name.
        /// </summary>
        public AgentIPCService(IAgent agent)
        {
            this.agent = agent;
            agent.AddService(this);
            switch (agent.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode)
            {
                case CommunicationMode.Direct:
                    this.communicationProtocol = new AgentInstanceCommunicationProtocol(this.agent.ConfigManager, agent.ApplicationName, true, agent.ApplicationType, agent.ApplicationName);
                    break;
                case CommunicationMode.AgentService:
                    this.communicationProtocol = new InterProcessCommunicationProtocol(this.agent.ConfigManager);
                    break;
                case CommunicationMode.ExporterService:
                    this.communicationProtocol = new TcpCommunicationProtocol(this.agent.ConfigManager, agent.ApplicationName, true, agent.ApplicationType, agent.ApplicationName);
                    break;
            }

            CommProtocol.Initialize(agent.ApplicationName);
        }

        public ICommunicationProtocol CommProtocol { get { return communicationProtocol; } }
        /// <summary>
        /// Latest reply stored by Connect, HandleResponse or UpdateStatus; it is null until one of
        /// them sets it.
        /// </summary>
        public ICommunicationStatus CommunicationStatus { get; private set; }
        /// <summary>
        /// Blocks the caller: a two-second pause, then up to eleven attempts with one-minute waits
        /// between them, about ten minutes at worst. param must be the IAgent to start on success,
        /// and an IDummyAgent returns at once without connecting.
        /// </summary>
        public void Connect(object param)
        {
            if (param is IDummyAgent)
                return;

            // Names the thread only when it has no name yet, so a name set by the caller is kept.
            if (String.IsNullOrEmpty(System.Threading.Thread.CurrentThread.Name))
                System.Threading.Thread.CurrentThread.Name = "AgentIPCThread";

            System.Threading.Thread.Sleep(2000);
            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("Connecting to AgentHost...");
            bool retry = true;
            long retryCount = 0;
            while (retry)
            {
                try
                {
                    // Checked before each attempt, so the attempt made with retryCount at 10 is
                    // the last. Attempts one to ten each bump the count and wait a minute; the
                    // eleventh runs with retry already false, so a NotConnected reply falls into
                    // the else branch and ends the loop.
                    if (retryCount >= 10)
                        retry = false;

                    // In exporter mode the handshake goes through the trace processor instead of
                    // the protocol's Connect; the raw reply is classified by the response manager
                    // and kept under the "data" key alongside the status.
                    if (agent.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.ExporterService)
                    {
                        AgentLogger.Instance.Log.Debug("Connecting to Exporter service...");
                        object resp = this.agent.TraceProcessorService.ConnectToExporter(this.CommProtocol, null);
                        IResponseCode respCheck = this.CommProtocol.ResponseManager.ConnectionResponse(resp);
                        Hashtable hash = new Hashtable();
                        hash["data"] = resp;
                        CommunicationStatus = new CommunicationStatus(respCheck, hash);
                        AgentLogger.Instance.Log.Debug("InstanceId : " + CommunicationStatus.Status.InstanceId);
                    }
                    else
                    {
                        CommunicationStatus = this.CommProtocol.Connect(param);
                    }

                    // A null status ends connecting for good: no retry, and the agent is shut
                    // down.
                    if (CommunicationStatus == null)
                    {
                        if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.CriticalError("Communication status is null, we will not reconnect.");
                        retry = false;
                        ShutDownService();
                        break;
                        
                    }
                    try
                    {
                        // Terminal codes shut the agent down here, but control still reaches the
                        // else branch below, which logs the server's message and breaks without
                        // starting the agent.
                        switch (CommunicationStatus.Status.CodeType)
                        {
                            case ResponseCodeType.AgentDelete:
                            case ResponseCodeType.AgentInvalid:
                            case ResponseCodeType.AgentShutdown:
                            case ResponseCodeType.Exception:
                            case ResponseCodeType.LicenseExpired:
                            case ResponseCodeType.LicenseInstancesExceeded:
                            case ResponseCodeType.InsufficientCredits:
                                retry = false;
                                ShutDownService();
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("exception while handling response in IPC service {0}", e.Message);
                        retry = false;
                    }

                    // Only NotConnected with retries left waits and loops again; any other code
                    // ends the loop through the else branch.
                    if (CommunicationStatus.Status.CodeType == ResponseCodeType.NotConnected && retry)
                    {
                        try
                        {
                            retryCount++;
                            if (AgentLogger.Instance.Log.IsWarnEnabled) AgentLogger.Instance.Log.WarnFormat("Unable to connect with server. Will try to reconnect after 1 minute. Attempt no: {0}", retryCount);
                            // A failure during this wait is only logged, and the next attempt
                            // starts at once.
                            System.Threading.Thread.Sleep(60000);
                        }
                        catch (Exception e)
                        {
                            if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("InterruptedException in Connect. {0}", e.Message);
                        }
                    }
                    else
                    {
                        retry = false;
                        bool flag = true;
                        // The terminal codes, every licence refusal and a last failed attempt
                        // clear flag, so the agent never starts on them.
                        if (CommunicationStatus.Status.CodeType == ResponseCodeType.NotConnected
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.AgentDelete
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.AgentInvalid
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.AgentShutdown
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.Exception
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.LicenseExpired
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.LicenseInstancesExceeded
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.InstanceAddFailed
                            || CommunicationStatus.Status.CodeType == ResponseCodeType.InsufficientCredits)
                        {
                            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Communication msg: {0}", CommunicationStatus.Status.Message);
                            flag = false;
                        }
                        if (flag)
                        {
                            isConnectionSucessful = true;
                            // In Direct and AgentService modes the server's reply is forwarded to
                            // the exporter when capturing all traces is enabled; exporter mode
                            // already did its handshake above. A failure here is logged and does
                            // not stop the agent from starting.
                            if (this.agent.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode == CommunicationMode.Direct ||
                                agent.ConfigManager.GetCurrentConfig<IAgentConfig>().AgentCommunicationMode  == CommunicationMode.AgentService
                                )
                            {
                                try
                                {
                                    IAgentConfig config = agent.ConfigManager.GetCurrentConfig<IAgentConfig>();
                                    if (config.CaptureAllTracesEnabled)
                                    {
                                        agent.TraceProcessorService.ConnectToExporter(CommProtocol, CommunicationStatus.Data); //connectTCPToExporter - send the response from server to the exporter
                                    }
                                }
                                catch (Exception e)
                                {
                                    AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
                                }
                            }

                            // The instance id is reconciled before the agent is started through
                            // param, so param must be an IAgent at this point.
                            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Connection successful. {0}", CommunicationStatus.Status.CodeType);
                            UpdateInstanceId(CommunicationStatus.Status);
                            ((IAgent)param).StartAgent();
                        }
                        // Every path through the else branch leaves the loop, whether or not the
                        // agent was started.
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Any exception from an attempt, including one from the exporter handshake,
                    // ends retries and shuts the agent down instead of trying again.
                    if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Exception while connecting to service: {0}", e.Message);
                    if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("st : {0}",e.StackTrace);
                    retry = false;
                    ShutDownService();
                }
            }
            // Reached once all ten one-minute waits have been used, and shuts the agent down.
            if (retryCount >= 10)
            {
                if (AgentLogger.Instance.Log.IsFatalEnabled) AgentLogger.Instance.Log.CriticalError("Agent could not connect with service.");
                ShutDownService();
            }
        }

        /// <summary>
        /// Only logs; the connection itself is made in Connect.
        /// </summary>
        public void Start(object param)
        {
            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Starting.. {0}", this.GetType());
        }

        /// <summary>
        /// Stops the protocol, passing param through unchanged.
        /// </summary>
        public void Stop(object param)
        {
            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("{0} stopped", this.GetType());
            this.CommProtocol.Stop(param);
        }

        /// <summary>
        /// Pulls the payload by calling Communicate on the communicator and sends it under its
        /// Operation name; HandleResponse then acts on the reply. A null communicator or any
        /// failure is logged and dropped, so callers never see an exception.
        /// </summary>
        public void Send(IAgentCommunicator agentCommunicator, object addnInfo)
        {
            if(agentCommunicator==null)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.Error("Agent communicator is null while sending");
                return;
            }
            
            try
            {
                ICommunicationStatus commStatus = CommProtocol.Send(agentCommunicator.Operation, agentCommunicator.Communicate(), addnInfo);
                HandleResponse(commStatus);
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Error in communication {0}", e.Message);
            }           
        }

        /// <summary>
        /// Replaces the stored status without any of the enable, disable or shutdown effects that
        /// HandleResponse applies.
        /// </summary>
        public void UpdateStatus(ICommunicationStatus status)
        {
            CommunicationStatus = status;
        }

        /// <summary>
        /// A null reply is ignored and leaves the previous status in place. Otherwise the reply
        /// becomes the current status, and a reply without a Status shuts the agent down.
        /// </summary>
        private void HandleResponse(ICommunicationStatus commStatus)
        {
            if (commStatus == null)
                return;

            CommunicationStatus = commStatus;

            if (commStatus != null)
            {
                if (commStatus.Status == null)
                {
                    ShutDownService();
                    if (AgentLogger.Instance.Log.IsFatalEnabled) AgentLogger.Instance.Log.CriticalError("Communication status is null. Shutting down agent.");
                }
                else
                {
                    // Licence, credit and agent-removal codes shut down. UnManageAgent disables
                    // the global Agent; ManageAgent, LicenseOk, ConfigUpdated and
                    // LicenseKeyChanged enable it. Other codes change only the stored status.
                    switch (commStatus.Status.CodeType)
                    {
                        case ResponseCodeType.LicenseExpired:
                        case ResponseCodeType.LicenseInstancesExceeded:
                        case ResponseCodeType.InsufficientCredits:
                        case ResponseCodeType.AgentShutdown:
                        case ResponseCodeType.AgentDelete:
                        case ResponseCodeType.AgentInvalid:
                            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Agent received {0} message. Agent will shutdown.", commStatus.Status.CodeType);
                            ShutDownService();
                            break;
                        case ResponseCodeType.UnManageAgent:
                            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Agent received {0} message. Will be disabled", commStatus.Status.CodeType);
                            DotNetAgent.Agent.Instance.DisableAgent();
                            break;
                        case ResponseCodeType.ManageAgent:
                            DotNetAgent.Agent.Instance.EnableAgent();
                            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Agent received {0} message. Will be enabled", commStatus.Status.CodeType);
                            break;
                        case ResponseCodeType.LicenseOk:
                        case ResponseCodeType.ConfigUpdated:
                        case ResponseCodeType.LicenseKeyChanged:
                            DotNetAgent.Agent.Instance.EnableAgent();
                            break;
                    }                  
                    // Runs for every non-null Status, including right after a shutdown above.
                    UpdateInstanceId(commStatus.Status);
                }
            }
        }

        /// <summary>
        /// Adopts the server's id only when the agent has none, so the first id received wins.
        /// Example: an empty agent id with reply A becomes A; agent A with reply B stays A and logs
        /// a mismatch. An empty id in the reply is ignored.
        /// </summary>
        private void UpdateInstanceId(IResponseCode resCode)
        {
            if (agent != null)
            {
                if(!string.IsNullOrEmpty(resCode.InstanceId))
                {
                    if (string.IsNullOrEmpty(agent.InstanceId))
                    {
                        agent.UpdateInstanceId(resCode.InstanceId);
                    }
                                        
                    if (agent.InstanceId != resCode.InstanceId)
                    {
                        if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Instance Id, mismatch..! {0} - {1}",agent.InstanceId,resCode.InstanceId);
                    }   
                }
               
            }
        }

        /// <summary>
        /// Disables the global Agent, marks the agent service and, if present, the profiling
        /// service as no longer alive, then stops the agent. Any exception is swallowed, and the
        /// steps after it are skipped.
        /// </summary>
        private void ShutDownService()
        {
            try
            {
                DotNetAgent.Agent.Instance.DisableAgent();
                if (AgentLogger.Instance.Log.IsFatalEnabled) AgentLogger.Instance.Log.CriticalError("Agent shutdown.");
                if (agent != null)
                {
                    ((IThreadAliveReporter)(agent.AgentService)).IsAlive = false;
                    if (agent.ThreadProfilingService != null)
                        ((IThreadAliveReporter)(agent.ThreadProfilingService)).IsAlive = false;
                   
                    agent.StopAgent();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike Send, the reply is not examined, so it cannot change the agent's state; failures
        /// are only logged.
        /// </summary>
        public void SendThreadProfileData(IAgentCommunicator agentCommunicator, object addnInfo)
        {
            if (agentCommunicator == null)
            {
                AgentLogger.Instance.Log.Error("Agent communicator is null while sending thread profile methods..");
                return;
            }

            try
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("SENDING {0}...", CommProtocol.GetType());
                CommProtocol.SendThreadProfileData(agentCommunicator.Operation, agentCommunicator.Communicate(), addnInfo);
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Error in SendThreadProfileData {0}", e.Message);
            }
        }

        /// <summary>
        /// Forwards an exception report through the protocol; failures are only logged.
        /// </summary>
        public void SendException(IException exception, object addnInfo)
        {
            try
            {
                CommProtocol.SendException(exception, addnInfo);
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.Log.IsErrorEnabled) AgentLogger.Instance.Log.ErrorFormat("Error in communication {0}", e.Message);
            }
        }
    }
}
