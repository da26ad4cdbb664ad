/*
 * Implements the monitoring-service protocol by logging rather than transmitting. Each send,
 * connect included, appends a timestamped header and the raw data to a per-monitor-type log file
 * in the application's base directory. It then hands a synthetic reply marked NORMAL to the
 * MonitoringResponseManager to get a status. On each send it also builds a URL from BaseUrl and
 * the operation map, a query string from the instance id and license key, and a proxy from the
 * collector settings. Thread-profile and exception sends return a fixed LicenseOk status.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.Communication.Response;
using DotNetAgent.Config;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;

namespace DotNetAgent.Communication
{
    public class MonitoringServiceCommunicationProtocol : CommunicationProtocol, IMonitoringServiceCommunicationProtocol
    {
        private string monitorType;
        public string BaseUrl { get; private set; }
        private BasicTypes.IReadOnlyDictionary<string, string> operationUrlMapper;
        public BasicTypes.IReadOnlyDictionary<string, string> OperationUrlMapper
        {
            get
            {
                return operationUrlMapper;
            }
        }

        public ICollectorInfo CollectorInfo { get; set; }
        public IAgentInstanceInfo AgentInstanceInfo { get; private set; }
        public IConfigurationManager ConfigManager { get; private set; }

        public MonitoringServiceCommunicationProtocol(IConfigurationManager configManager, IMonitoringServiceConfig config) : base(configManager)
        {
            // Only a ReadOnlyDictionary survives the cast; any other dictionary type becomes null,
            // and the map is left empty.
            operationUrlMapper = new Util.ReadOnlyDictionary<string, string>(config.OperationAPIs as Util.ReadOnlyDictionary<string, string>);
            // When no agent config is loaded, a new CollectorInfo stands in for the cloned one.
            var agentConfig = configManager.GetCurrentConfig<IAgentConfig>();
            if (agentConfig != null)
            {
                CollectorInfo = agentConfig.CollectorInfo.Clone() as ICollectorInfo;
            }
            else
            {
                CollectorInfo = new CollectorInfo();
            }
            // The response manager gets this instance and is what Send consults to turn a reply
            // body into a response code.
            ResponseManager = new MonitoringResponseManager(this);
            monitorType = config.MonitorType;
            AgentInstanceInfo = new AgentInstanceInfo(string.Empty, string.Empty);
        }

        public override IResponseManager ResponseManager { get; protected set; }

        /// <summary>
        /// Returns a plain dictionary of the machine's host name, a fixed agent version string and
        /// the given application name.
        /// </summary>
        public override object GetConnectionInfo(string applicationName, object param)
        {
            Dictionary<string, object> connectProps = new Dictionary<string, object>();
            connectProps["Host"] = Dns.GetHostName();
            connectProps["agent.version"] = "7.3";
            connectProps["Application"] = applicationName;
            return connectProps;
        }

        public override ICommunicationStatus Connect(object param)
        {
            // Connect goes through the same Send as data, so it is only another log entry under
            // the operation "connect".
            return Send("connect", param, null);
        }

        public override ICommunicationStatus Send(object data)
        {
            return Send("data", data, null);
        }

        public override ICommunicationStatus Send(string operation, object data, object additionalInfo)
        {
            IResponseCode responseCode = null;
            object responseBodyObject = null;
            string url = string.Format("{0}{1}", GetUrl(operation), GetQueryString());
            var httpHandler = GetWebProxy();
            try
            {
                var dataValue = Convert.ToString(data);
                // Every operation of one monitor type appends to the same file,
                // BaseDirectory\<monitorType>.log.
                string filePath = string.Format("{0}\\{1}.log", AppDomain.CurrentDomain.BaseDirectory, monitorType);
                // Convert.ToString maps null data to an empty string, so the header then reports a
                // length of 0; for 42 characters of "data" under monitor type m it reads "m/data
                // (42)".
                var debugMessage = string.Format("{0}/{1} ({2})", monitorType, operation, dataValue.Length);
                // The header is wrapped in newlines and tab-separated from the local time, and the
                // data follows it with no newline of its own.
                var logMessage = string.Format("{0}{1:G}\t{2}{0}", Environment.NewLine, DateTime.Now, debugMessage);
                AgentLogger.Instance.Log.Info(debugMessage);
                File.AppendAllText(filePath, logMessage);
                File.AppendAllText(filePath, dataValue);
                // The reply imitates a collector answer carrying only response-code set to NORMAL
                // (1).
                var responseMessage = new Hashtable();
                responseMessage[HttpResponseConstants.ResponseCode] = ResponseCodeConstants.NORMAL;
                responseBodyObject = responseMessage;
            }
            catch (Exception ex)
            {
                // On any failure responseBodyObject stays null, and that null is what the response
                // manager receives.
                AgentLogger.Instance.Log.ErrorFormat("Exception in send {0}", ex.Message);
            }
            responseCode = ResponseManager.ConnectionResponse(responseBodyObject);
            return new CommunicationStatus(responseCode, null);
        }

        public override void Initialize(string instanceName)
        {

        }

        public override void Stop(object param)
        {
            
        }

        public override void SendAgentConfig(object data, object additionalInfo)
        {
            
        }
        private IWebProxy GetWebProxy()
        {
            IWebProxy proxy = null;
            // Without a proxy setting the result is null.
            if (CollectorInfo.IsBehindProxy)
            {
                proxy = HttpSendData.GetWebProxy(CollectorInfo.ProxyServerHost, CollectorInfo.ProxyServerPort, CollectorInfo.ProxyAuthUser, CollectorInfo.ProxyAuthPassword, CollectorInfo.LicenseKey);
            }
            else
            {
                AgentLogger.Instance.Log.Debug("IsBehindProxy is false");
            }
            return proxy;
        }
        private string GetUrl(string operation)
        {
            var basePath = BaseUrl;
            var operationPath = operation;
            // An operation with no mapping is used as its own path segment; if "data" maps to
            // "v1/metrics", the result is "/<BaseUrl>/v1/metrics".
            if (operationUrlMapper.ContainsKey(operation))
                operationPath = operationUrlMapper[operation];
            var url = string.Format("/{0}/{1}", basePath, operationPath);
            return url;
        }
        private string GetQueryString()
        {
            var queryString = string.Empty;
            var instanceIdParam = string.Empty;
            var licenseKeyParam = string.Empty;
            var qsCount = 0;
            // Each parameter is added only when non-empty, and qsCount places "?" and "&":
            // instance id a with key k gives "?instance_id=a&license.key=k", the key alone gives
            // "?license.key=k", and neither gives an empty string.
            if (!string.IsNullOrEmpty(AgentInstanceInfo.InstanceId))
            {
                instanceIdParam = string.Format("{0}={1}", "instance_id", AgentInstanceInfo.InstanceId);
                qsCount++;
            }
            if (!string.IsNullOrEmpty(CollectorInfo.LicenseKey))
            {
                licenseKeyParam = string.Format("{0}={1}", "license.key", CollectorInfo.LicenseKey);
                qsCount++;
            }
            queryString = string.Format("{0}{2}{1}{3}", qsCount > 0 ? "?" : "", qsCount > 1 ? "&" : "", instanceIdParam, licenseKeyParam);
            return queryString;
        }
        public override ICommunicationStatus SendThreadProfileData(string operation, object data, object additionalInfo)
        {
            // Thread-profile data is not written anywhere by this protocol; the caller always gets
            // code 0, type LicenseOk and no data.
            return new CommunicationStatus(new ResponseCode(0, "Monitor: Send", ResponseCodeType.LicenseOk), null);
        }

        public override ICommunicationStatus SendException(object data, object additionalInfo)
        {
            return new CommunicationStatus(new ResponseCode(0, "Monitor: Send", ResponseCodeType.LicenseOk), null);
        }
    }
}
