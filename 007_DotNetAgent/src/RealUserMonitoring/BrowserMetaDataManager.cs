/*
 * Keeps one browser-metadata entry per distinct non-empty RUM app key and raises a flag when a key
 * not seen before arrives. AddRUMMetaData registers entries and sets IsRUMAppKeysToBeSent on a
 * first-seen key. AddJSONObject writes every collected key under "rum.app.keys" and clears the
 * flag. Keys are never removed, so the written list only grows.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.RealUserMonitoring;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;

namespace DotNetAgent.RealUserMonitoring
{
    public class BrowserMetaDataManager : IBrowserMetaDataManager
    {
        /// <summary>
        /// Parallel lists: rumAppKeysTemp holds the keys for the duplicate check, and this list
        /// holds the matching objects in insertion order.
        /// </summary>
        IList<IBrowserMetaData> browserMetaDataList = new List<IBrowserMetaData>();
        List<string> rumAppKeysTemp = new List<string>();

        private bool isRUMAppKeysToBeSent = false;
        public BrowserMetaDataManager(IConfigurationManager configManager)
        {

        }

        public bool IsRUMAppKeysToBeSent
        {
            get
            {
                return isRUMAppKeysToBeSent;
            }
        }

        public void AddJSONObject(IDictionary<string, Object> jsonDataMap)
        {
            if (jsonDataMap == null)
                return;
            List<Object> jsonList = new List<object>();

            try
            {
                foreach (var browserData in browserMetaDataList)
                {
                    jsonList.Add(browserData.RUMAppKey);
                }
                // The whole key list is written each time, not only new keys. After keys A and
                // then B, the entry is [A, B], and any earlier "rum.app.keys" value is
                // overwritten.
                jsonDataMap["rum.app.keys"] = jsonList;
                isRUMAppKeysToBeSent = false;
            }catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

        public void AddRUMMetaData(IBrowserMetaData browserMetaData)
        {
            try
            {
                // List.Contains compares ordinally and case-sensitively, so "abc" and "ABC" count
                // as two keys. A null argument throws inside the try and is only logged.
                if (!string.IsNullOrEmpty(browserMetaData.RUMAppKey))
                {
                    if (!rumAppKeysTemp.Contains(browserMetaData.RUMAppKey))
                    {
                        rumAppKeysTemp.Add(browserMetaData.RUMAppKey);
                        browserMetaDataList.Add(browserMetaData);
                        isRUMAppKeysToBeSent = true;
                    }
                }


            }catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }

    }
}
