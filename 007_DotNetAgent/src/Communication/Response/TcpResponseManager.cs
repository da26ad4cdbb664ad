/*
 * Turns the reply to a TCP connection request into a response code using the shared table from
 * ResponseManager, while the other response and configuration methods return fixed values.
 */
namespace DotNetAgent.Communication.Response
{
	using System;
	using System.Collections;

	using DotNetAgent.BasicTypes;
    using DotNetAgent.BasicTypes.Communication;
    using DotNetAgent.BasicTypes.Protocol;
    using WelreRel.DotNetAgent.Logging;

	public class TcpResponseManager : ResponseManager
	{
        #region Constructor
        public TcpResponseManager(ICommunicationProtocol protocol):base(protocol)
        {

		}
		#endregion

        #region IResponseManager Implementation
        #region Events
		public override event EventHandler<DotNetAgent.BasicTypes.Config.ConfigUpdateEventArgs> ConfigUpdated;
		#endregion
		#region Public Methods		
        /// <summary>
        /// Parses the response after sending the identifier. 
        /// Instance.status will be populated in the hashtable. 
        /// Check the client-server protocol for additional info.
        /// </summary>
		public override IResponseCode ConnectionResponse(object responseObj)
		{
            AgentLogger.Instance.Log.Debug("Parsing the connection response.");
			IResponseCode resCode;

			// A null reply maps to NotConnected, and a non-null reply that is not a Hashtable
			// stays Normal and is only logged.
			if(responseObj == null)
			{
                AgentLogger.Instance.Log.CriticalError("ResponseObj is null.");
				resCode = GetResponseCode(ResponseCodeType.NotConnected);
			}
			else
			{
				resCode =  GetResponseCode(ResponseCodeType.Normal);
				Hashtable responseTable = responseObj as Hashtable;
				if(responseTable != null)
				{				
					// Convert.ToInt32 returns 0 for a missing instance.status, which maps to the
					// Empty code. A status matching no table code makes the lookup return null.
					int controlStatus = Convert.ToInt32(responseTable["instance.status"]);
					string instanceId = (string)responseTable["instance.id"];
					string normalizedTxnName = (string)responseTable["normalised.txn.name"];
                    string appId = responseTable["app.id"] as string;
					resCode =  GetResponseCode(controlStatus);
                    
					// Only non-empty values are written, and they go onto the shared table object,
					// so a value set by an earlier reply stays on that code when this reply omits
					// the key.
					if (!String.IsNullOrEmpty(instanceId))
						resCode.InstanceId = instanceId;

					if (!String.IsNullOrEmpty(normalizedTxnName))
						resCode.NormalizedTransactionName = normalizedTxnName;

                    if(!String.IsNullOrEmpty(appId))
                        resCode.AppId = appId;
				}
				else
				{
                    if (AgentLogger.Instance.Log.IsWarnEnabled) AgentLogger.Instance.Log.WarnFormat("No data in response {0}", responseObj.ToString());
				}
			}
			return resCode;
		}
		public override IResponseCode SendResponse(object responseObj)
		{
            // Always returns the code numbered 1, Normal, whatever the reply holds.
            return GetResponseCode(1);
		}
		public override Hashtable UpdateConfiguration(string response)
		{
            // Returns null without reading the response, and the transaction-specific variant
            // below does the same.
            return null;
		}

        public override Hashtable UpdateTransactionSpecificConfiguration(string response)
        {
            return null;
        }
		#endregion
        #endregion
	}
}
