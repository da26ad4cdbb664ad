/*
 * Collects RUM app keys that arrive as JSON and hands them to an outgoing data map once after each
 * change. StoreRUMData parses the JSON, merges any new keys from the rum.app.keys array into a
 * running list and raises a pending flag. AddRUMAppKeysToSend later puts the whole list into the
 * caller's map under the same key and clears the flag. Both methods share the list and the flag,
 * and both log and swallow any exception.
 */
using DotNetAgent.BasicTypes.RealUserMonitoring;
using DotNetAgent.BasicTypes.Services;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.AgentService.RealUserMonitoring
{
    /// <summary>
    /// This class handles send RUM App keys to collector
    /// </summary>
    public class BrowserDataManager : IBrowserDataManager
    {
        private const string RUM_APP_KEYS = "rum.app.keys";

        private IAgentCommunicationService communicationService;

        /// <summary>
        /// Set only when StoreRUMData adds a key not seen before and cleared once the list is
        /// handed out, so an unchanged list is not sent again.
        /// </summary>
        private bool isRUMAppKeysToBeSent = false;
        private Hashtable rumAppKeyMap = new Hashtable();
        private List<Object> rumAppKeyList = new List<Object>();



        public BrowserDataManager(IAgentCommunicationService communicationService)
        {
            this.communicationService = communicationService;
        }

        public void AddRUMAppKeysToSend(IDictionary<string, Object> dataMap)
        {
            try
            {
                if (isRUMAppKeysToBeSent && rumAppKeyList != null && rumAppKeyList.Count > 0)
                {
                    // The list object itself goes into dataMap rather than a copy, so keys stored
                    // later also show up through that map.
                    dataMap[RUM_APP_KEYS] = rumAppKeyList;
                    isRUMAppKeysToBeSent = false;
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Each empty, null or wrongly shaped input logs a critical error and returns, leaving the
        /// list and the flag unchanged.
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
                object resultObj = JSONAdaptor.JSONFormatter.Instance.ToObject(jsonData);
                if (resultObj == null)
                {
                    AgentLogger.Instance.Log.CriticalError("RUM JSON data after conversion is null..");
                    return;
                }

                Hashtable hashtable = resultObj as Hashtable;
                if (hashtable == null)
                {
                    AgentLogger.Instance.Log.CriticalError("Not able to take RUM JSON data. Metric does not exist.");
                    return;
                }
                if (hashtable.Count == 0)
                {
                    AgentLogger.Instance.Log.CriticalError("RUM App Key list is empty.");
                    return;
                }
                if (hashtable.ContainsKey(RUM_APP_KEYS))
                {
                    // A value under rum.app.keys that is not an ArrayList is skipped without any
                    // log message.
                    ArrayList rumAppKeysArray = hashtable[RUM_APP_KEYS] as ArrayList;
                    if (rumAppKeysArray != null && rumAppKeysArray.Count > 0)
                    {
                        foreach (Object rumAppKey in rumAppKeysArray)
                        {
                            // Duplicates are skipped: stored keys [a, b] plus incoming [b, c] give
                            // [a, b, c], and the flag is raised because c is new.
                            if(!rumAppKeyList.Contains(rumAppKey))
                            {
                                rumAppKeyList.Add(rumAppKey);
                                isRUMAppKeysToBeSent = true;
                            }
                        }
                        AgentLogger.Instance.Log.Debug("RUM App Key list received: " + rumAppKeysArray.Count);
                    }
                }
                AgentLogger.Instance.Log.Debug("Total RUM App keys: " + rumAppKeyList.Count);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", e.ToString());
            }
        }



    }
}
