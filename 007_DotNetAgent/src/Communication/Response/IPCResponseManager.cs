/*
 * Interprets replies from the IPC channel, which arrive as JSON strings rather than parsed maps.
 * Connection and send replies both go through ParseResponseCode, which builds a ResponseCode
 * carrying the reply's result flag and raises ConfigUpdated when custom_config_info is present.
 * The two update methods parse a JSON string and return one sub-map, or null.
 */
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Linq;
using DotNetAgent.BasicTypes.Protocol;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.Communication.Response
{
    public class IPCResponseManager:ResponseManager
    {
        private IIPCProtocol ipcProtocol=null;
        public IPCResponseManager(ICommunicationProtocol protocol)
            : base(protocol)
        {
            ipcProtocol=protocol as IIPCProtocol;
        }
        public override event EventHandler<ConfigUpdateEventArgs> ConfigUpdated;
        public override IResponseCode ConnectionResponse(object response)
        {
            return ParseResponseCode(response);
        }

        
        public override IResponseCode SendResponse(object response)
        {
            return ParseResponseCode(response);
        }

        /// <summary>
        /// Returns the "custom_config_info" map from the JSON text. It returns null when the text
        /// is not a JSON object, the key is missing, the value is not a map, or parsing throws.
        /// </summary>
        public override Hashtable UpdateConfiguration(string response)
        {
            try
            {
                object data = JSONAdaptor.JSONFormatter.Instance.ToObject(response);
                Hashtable table = data as Hashtable;
                Hashtable customConfInfo = null;
                if (table != null)
                {
                    if (table.ContainsKey("custom_config_info"))
                    {
                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.Debug("Configuration has been modified.");
                        customConfInfo = table["custom_config_info"] as Hashtable;
                    }
                    return customConfInfo;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while updating configuration in response manager {0}, st: {1}", ex.Message, ex.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Same as UpdateConfiguration, but for the "transaction_specific_config" map.
        /// </summary>
        public override Hashtable UpdateTransactionSpecificConfiguration(string response)
        {
            try
            {
                object data = JSONAdaptor.JSONFormatter.Instance.ToObject(response);
                Hashtable table = data as Hashtable;
                Hashtable transConfInfo = null;
                if (table != null)
                {
                    if (table.ContainsKey("transaction_specific_config"))
                    {
                        transConfInfo = table["transaction_specific_config"] as Hashtable;
                    }
                    return transConfInfo;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while updating configuration in response manager {0}, st: {1}", ex.Message, ex.StackTrace);
            }

            return null;
        }


        /// <summary>
        /// Expects a JSON string. Missing "result" or "response-code" entries read as null, which
        /// Convert turns into false and 0. A reply that is not a JSON object throws inside the try,
        /// and Normal is returned.
        /// </summary>
        private IResponseCode ParseResponseCode(object response)
        {
            if (response == null)
            {
                AgentLogger.Instance.Log.CriticalError("responseObj is null.");
                return GetResponseCode(ResponseCodeType.NotConnected);
            }

            IResponseCode resCode = GetResponseCode(ResponseCodeType.Normal);

            object respMap = JSONAdaptor.JSONFormatter.Instance.ToObject((string)response);
            Hashtable respTable = respMap as Hashtable;
            try
            {
                bool result = Convert.ToBoolean(respTable["result"]);
                resCode = GetResponseCode(Convert.ToInt32(respTable["response-code"]));
                if (resCode != null)
                {
                    // Builds a new ResponseCode that copies code, message and type from the
                    // looked-up entry and adds this reply's result flag, leaving the looked-up
                    // object unchanged.
                    resCode = new ResponseCode(resCode.Code, resCode.Message, resCode.CodeType, result);
                    if (AgentLogger.Instance.Log.IsDebugEnabled)
                        AgentLogger.Instance.Log.DebugFormat("resCode: {0}, {1}", resCode.Result.ToString(), resCode.CodeType.ToString());
                }

                if (respTable.ContainsKey("custom_config_info"))
                {
                    if (ConfigUpdated != null)
                    {
                        // Raised with null arguments when the value is present but not a map.
                        ConfigUpdated(this, new ConfigUpdateEventArgs(respTable["custom_config_info"] as Hashtable));
                    }
                }
                return resCode;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while parse response from service. {0}", ex.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", ex.StackTrace.ToString());
            }
            return resCode;
        }
    }
}
