using DotNetAgent.BasicTypes.RealUserMonitoring;
using DotNetAgent.BasicTypes.Services;
using JSONAdaptor;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.AgentService.RealUserMonitoring
{
    /// <summary>
    /// This class acts as Data manager for RUM Module which has a Communication Service. Manages the RUM Data.
    /// </summary>
	public class RUMDataManager : IRUMDataManager
    {
		/// <summary>
		/// Communication service object to communication with server.
		/// </summary>
        private IAgentCommunicationService communicationService;

		/// <summary>
		/// Flag to control telling server to send RUM App keys or not.
		/// </summary>
		private bool isRUMAppKeysToBeSent = false;

		/// <summary>
		/// RUMAppKeyMap contains the RUMAppType as key (which can be type like DotNet,Ruby ..etc) and the list of RUMAppKeys as a value.
		/// </summary>
		private Hashtable rumAppKeyMap = new Hashtable();
		
		/// <summary>
		/// List to contains the RUMAppKeys.
		/// </summary>
		private List<object> rumAppKeyList = new List<object>();

		/// <summary>
		/// Constructor to set agent communication service.
		/// </summary>
		/// <param name="communicationService">Communication service object.</param>
        public RUMDataManager(IAgentCommunicationService communicationService)
        {
            this.communicationService = communicationService;
        }

		/// <summary>
		/// Methods to add RUM app keys to data map if it is to be sent.
		/// </summary>
		/// <param name="dataMap">Datamap to send to server.</param>
		public void AddRUMAppKeysToSend(IDictionary<string, object> dataMap)
		{
			try
			{
				// The keys go out once per change. The flag is reset here and is set again only
				// when StoreRUMData adds a key not seen before.
				if (isRUMAppKeysToBeSent && rumAppKeyList!=null && rumAppKeyList.Count > 0)
				{
					// The stored list itself goes into the map, not a copy, so keys added later
					// show up through the same reference.
					dataMap["rum.app.keys"] = rumAppKeyList;
					isRUMAppKeysToBeSent = false;
				}
			} catch (Exception e)
			{
				AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
			}
		}

		/// <summary>
		/// Method to store received RUM App keys into the rumAppKeyList by comparing the received RUM App keys.
		/// </summary>
        public void StoreRUMData(string jsonData)
        {
            try
            {
                AgentLogger.Instance.Log.Debug("jsonData :" + jsonData);
                if (string.IsNullOrEmpty(jsonData))
                {
                    AgentLogger.Instance.Log.CriticalError("RUM JSON data to convert is empty..");
                    return;
                }

                object jsonObj = JSONFormatter.Instance.ToObject(jsonData);
                if (jsonObj == null)
                {
                    AgentLogger.Instance.Log.CriticalError("RUM JSON data after conversion is null..");
                    return;
                }
                Hashtable dataList = jsonObj as Hashtable;
                if (dataList == null)
                {
                    AgentLogger.Instance.Log.CriticalError("Not able to take RUM JSON data. Metric does not exist.");
                    return;
                }
                if (dataList.Count==0)
                {
                    AgentLogger.Instance.Log.CriticalError("RUM App Key list is empty.");
                    return;
                }
				// Keys are only ever added, never removed. A message without "rum.app.keys"
				// changes nothing.
				if (dataList.ContainsKey("rum.app.keys"))
				{
					// This local list shadows the field. "this." below refers to the keys already
					// stored.
					ArrayList rumAppKeyList = dataList["rum.app.keys"] as ArrayList;
					if (rumAppKeyList != null && rumAppKeyList.Count > 0)
					{
						foreach (object rumAppKeyObj in rumAppKeyList)
						{
							// List.Contains compares with Equals, so a key received again is
							// ignored and does not raise the send flag.
							if(!this.rumAppKeyList.Contains(rumAppKeyObj))
							{
								this.rumAppKeyList.Add(rumAppKeyObj);
								isRUMAppKeysToBeSent = true;
							}
						}
						AgentLogger.Instance.Log.Debug("RUM App Key list received: " + rumAppKeyList.Count);
					}

					
				}


                AgentLogger.Instance.Log.Debug("Total RUM App keys: " + this.rumAppKeyList.Count);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex.ToString());
            }
        }
    }
}
