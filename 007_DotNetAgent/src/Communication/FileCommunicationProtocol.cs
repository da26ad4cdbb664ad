/*
 * Acts as a communication protocol that reports success without sending data anywhere. Connect,
 * both Send overloads, SendThreadProfileData and SendException each return a new
 * CommunicationStatus with response code 0 and type LicenseOk. The one-argument Send calls the
 * three-argument Send with operation "data", which only logs the payload at debug level.
 * GetConnectionInfo reads the agent server port through the configuration manager passed to the
 * constructor.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.Communication.Response;
using WelreRel.DotNetAgent.Logging;
using System.Collections.Generic;
using System.Net;

namespace DotNetAgent.Communication
{
    public class FileCommunicationProtocol : CommunicationProtocol, IFileCommunicationProtocol
    {
        public FileCommunicationProtocol(IConfigurationManager configManager) : base(configManager)
        {
            // GetConnectionInfo reads this property, so a null manager would throw a
            // NullReferenceException there.
            ConfigManager = configManager;
        }

        public string FileName
        {
            get;
            set;
        }

        public override IResponseManager ResponseManager
        {
            get;
            protected set;
        }

        public override void Initialize(string instanceName)
        {
        }

        public override ICommunicationStatus Connect(object param)
        {
            if(AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.InfoFormat("Connected to {0}", GetType());
            // No connection is opened and param is ignored. The type name is formatted only when
            // info logging is enabled.
            return new CommunicationStatus(new ResponseCode(0, "File: Connect", ResponseCodeType.LicenseOk), null);
        }

        /// <summary>
        /// Sends data to receiver
        /// </summary>
        /// <param name="data">data to be send</param>
        public override ICommunicationStatus Send(object data)
        {
            return Send("data", data, null);
        }

        public override object GetConnectionInfo(string applicationName, object param)
        {
            Dictionary<string, object> connInfo = new Dictionary<string, object>();
            connInfo["application.type"] = ".Net";
            connInfo["application.name"] = applicationName;
            connInfo["hostname"] = Dns.GetHostName();
            // The port is read from the current IAgentConfig on every call, so it is never cached
            // here.
            connInfo["port"] = ConfigManager.GetCurrentConfig<IAgentConfig>().AgentServerPort;
            return connInfo;

        }

        public override ICommunicationStatus Send(string operation, object data, object addnInfo)
        {
            // The returned status is the same whatever operation, data or addnInfo is given.
            if(AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("The payload sent from {0} for operation {1} is {2}: ", GetType(), operation, data);
            return new CommunicationStatus(new ResponseCode(0, "File: Send", ResponseCodeType.LicenseOk), null);

        }

        public override void Stop(object param)
        {
        }

        public override void SendAgentConfig(object data, object additionalInfo)
        {
        }

        #region IFileCommunication Members
        public IConfigurationManager ConfigManager
        {
            get;
            protected set;
        }

        #endregion

        public override ICommunicationStatus SendThreadProfileData(string operation, object data, object additionalInfo)
        {
            // Gives the same success status as Send, but nothing is logged.
            return new CommunicationStatus(new ResponseCode(0, "File: Send", ResponseCodeType.LicenseOk), null); ;
        }

        public override ICommunicationStatus SendException(object data, object additionalInfo)
        {
            return new CommunicationStatus(new ResponseCode(0, "File: Send", ResponseCodeType.LicenseOk), null); ;
        }
    }
}
