/*
 * Interprets replies from the monitoring-service channel, which arrive as parsed Hashtables.
 * Connection and send replies both go through ProcessResponse, which only maps the top-level
 * "response-code" to an IResponseCode. No configuration is taken from these replies: both update
 * methods return null and ConfigUpdated is never raised here.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
namespace DotNetAgent.Communication.Response
{
    public class MonitoringResponseManager:ResponseManager
    {
        public MonitoringResponseManager(IMonitoringServiceCommunicationProtocol protocol)
            :base(protocol)
        {
        }

        public override event EventHandler<ConfigUpdateEventArgs> ConfigUpdated;

        public override IResponseCode ConnectionResponse(object responseObj)
        {
            return ProcessResponse(responseObj);
        }

        public override IResponseCode SendResponse(object responseObj)
        {
            return ProcessResponse(responseObj);
        }

        public override Hashtable UpdateConfiguration(string response)
        {
            return null;
        }

        public override Hashtable UpdateTransactionSpecificConfiguration(string response)
        {
            return null;
        }

        /// <summary>
        /// Null or non-Hashtable input gives NotConnected. A map without "response-code" gives
        /// Normal. A code that fails conversion is logged and also leaves Normal. Otherwise
        /// GetResponseCode's result is returned as it is; the null check only guards the logging.
        /// </summary>
        private IResponseCode ProcessResponse(object responseObj)
        {
            if (responseObj == null)
            {
                AgentLogger.Instance.Log.CriticalError("responseObj is null in Process response.");
                return GetResponseCode(ResponseCodeType.NotConnected);
            }
            Hashtable data = responseObj as Hashtable;
            if (data == null)
            {
                AgentLogger.Instance.Log.CriticalError("responseObj is not in the expected format.");
                return GetResponseCode(ResponseCodeType.NotConnected);
            }

            IResponseCode resCode = GetResponseCode(ResponseCodeType.Normal);
            try
            {
                if (data.ContainsKey("response-code"))
                {
                    resCode = GetResponseCode(Convert.ToInt32(data["response-code"]));
                    if(resCode!=null)
                        if(AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.DebugFormat("Response code type {0}, Response code {1}, Response Message {2}", resCode.CodeType.ToString(), resCode.Code.ToString(),resCode.Message);
                }

            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while parsing response code : {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st : {0}", ex.StackTrace.ToString());
            }
            return resCode;
        }
        
    }
}
