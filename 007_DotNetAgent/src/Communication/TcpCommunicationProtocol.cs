/*
 * Sends agent data to an exporter as JSON. CreateData wraps the thread-profile writers in an apm
 * envelope, and SendThreadProfileData passes the string to TcpExporter. The Send override routes
 * every operation through that same path before asking the TcpResponseManager to judge the body.
 * Exceptions inside the send are logged and leave the body null.
 */
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.JSON;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.Communication.Response;
using DotNetAgent.Util;
using JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;

namespace DotNetAgent.Communication
{
    public class TcpCommunicationProtocol : AgentInstanceCommunicationProtocol
    {
        public TcpCommunicationProtocol(IConfigurationManager configManager, string instanceName, bool autoInitialize, ApplicationType applicationType, string applicationName)
    : base(configManager, instanceName, autoInitialize, applicationType, applicationName)
        {
            // Send relies on this manager to turn the returned body into a status code.
            ResponseManager = new TcpResponseManager(this);
        }

        /// <summary>
        /// The periodic sends (op "data", "trace") go to the exporter too, in the same form as the
        /// thread profiles; the exporter does not answer them, so the status is the response
        /// manager's answer to a send.
        /// </summary>
        public override ICommunicationStatus Send(string operation, object data, object addnInfo)
        {
            object responseBody = SendThreadProfileData(operation, data, addnInfo).Data;
            return new CommunicationStatus(ResponseManager.SendResponse(responseBody), responseBody);
        }

        public override ICommunicationStatus SendThreadProfileData(string operation, object data, object additionalInfo)
        {
            IResponseCode response = null;
            DateTime start = DateTime.Now;
            object responseBody = null;
            try
            {
                AgentLogger.Instance.Log.Debug("Filled Application Info..");
                // The payload is built inside the try, so a failure in CreateData is caught and
                // logged the same way as a send failure.
                var jsonPayload = CreateData(operation, data);
                responseBody = Send(ConfigManager.GetCurrentConfig<IAgentConfig>(), jsonPayload);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            DateTime end = DateTime.Now;
            // The status code is left null here; only the Send override attaches a code from the
            // response manager.
            return new CommunicationStatus(response, responseBody);
        }

        public object Send(IAgentConfig agentConfig, string payload)
        {
            object responseObject = null;
            try
            {
                bool isSocketException = false;
                AgentLogger.Instance.Log.Debug("Sending thread profiler payload to exporter.");
                // isConnect and canGetResponseData are false, so a Tcp channel queues the payload
                // and pipe or fallback sends write without reading. Either way the result is null,
                // and canEncode true means the exporter receives Base64 text.
                responseObject = TcpExporter.Send(agentConfig, false, payload, true, false, out isSocketException);
                AgentLogger.Instance.Log.Debug("Payload sent to exporter.");
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return responseObject;
        }

        public override string CreateData(string operation, object data)
        {
            // Anything but a List<IProtocolWriter>, null included, yields an empty profile list;
            // entries that aren't IJSONWriter are skipped, and each writer appends its own objects
            // to the shared buffer.
            var thrdProfilerJSONObjects = data as List<IProtocolWriter>;
            List<object> thrdProfilerJSONObjectsBuff = new List<object>();

            if (thrdProfilerJSONObjects != null)
            {
                if (thrdProfilerJSONObjects.Count > 0)
                {
                    foreach (var jsonObj in thrdProfilerJSONObjects)
                    {
                        var jsonObjWriter = jsonObj as IJSONWriter;
                        if (jsonObjWriter != null)
                        {
                            jsonObjWriter.AddJSONObject(thrdProfilerJSONObjectsBuff);
                        }
                    }
                }
            }

            var thirdObject = new Dictionary<string, object>();
            var secondObject = new Dictionary<string, object>();

            var firstObject = new Dictionary<string, object>();

            var dataProp = new Dictionary<string, object>();
            dataProp["data"] = true;
            dataProp["value"] = new List<object>() {
                CurrMilliSeconds,
                CurrMilliSeconds,
                thrdProfilerJSONObjectsBuff
            };
            // The result has the shape
            // {"apm":{"data":true,"application_info":{...},"thread_profiler":{"data":true,"value":[ms,ms,[profiles]]}}},
            // with both ms entries taken from CurrMilliSeconds.
            firstObject["data"] = true;
            ExporterUtility.FillApplicationInfoMap(thirdObject);
            firstObject["application_info"] = thirdObject;
            firstObject["thread_profiler"] = dataProp;
            secondObject["apm"] = firstObject;
            return JSONFormatter.Instance.ToJSON(secondObject);

        }
    }
}
