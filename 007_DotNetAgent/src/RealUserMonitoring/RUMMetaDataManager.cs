/*
 * Collects real-user-monitoring metadata entries, keeping one per non-empty app key, and writes
 * their keys into an outgoing JSON map on demand. AddRUMMetaData sets a pending flag when a new
 * key arrives. AddJSONObject writes the full key list under "rum.app.keys" and clears that flag,
 * so IsRUMAppKeysToBeSent tells callers whether the map needs rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;

using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.RealUserMonitoring
{
    public class RUMMetaDataManager : BasicTypes.RealUserMonitoring.IRUMMetaDataManager
    {
        /// <summary>
        /// Entries are kept in arrival order; rumAppKeysTemp holds the same keys and is used only
        /// for the duplicate check.
        /// </summary>
        private IList<BasicTypes.RealUserMonitoring.IRUMMetaData> rumMetaDataList = new List<BasicTypes.RealUserMonitoring.IRUMMetaData>();
        private List<String> rumAppKeysTemp = new List<String>();
        private Boolean isRUMAppKeysToBeSent = false;
        public RUMMetaDataManager(BasicTypes.Config.IConfigurationManager configManager)
        {
        }
        public Boolean IsRUMAppKeysToBeSent
        {
            get
            {
                return isRUMAppKeysToBeSent;
            }
        }
        public void AddJSONObject(IDictionary<string, object> jsonDataMap)
        {
            if (jsonDataMap == null) return;
             
            List<object> jsonObj = new List<object>();

            try
            {
                foreach (BasicTypes.RealUserMonitoring.IRUMMetaData rumMetaData in rumMetaDataList)
                {
                    jsonObj.Add(rumMetaData.RUMAppKey);
                }
                // Writes every key collected so far, not just new ones, and overwrites any earlier
                // value under this key.
                jsonDataMap["rum.app.keys"] = jsonObj;
                isRUMAppKeysToBeSent = false;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
        public void AddRUMMetaData(BasicTypes.RealUserMonitoring.IRUMMetaData rumMetaData)
        {
            try
            {
                // Entries with a null or empty key are dropped silently, and a repeated key keeps
                // the first entry, so adding "a", "b", "a" stores two entries.
                if (!(string.IsNullOrEmpty(rumMetaData.RUMAppKey)))
                {
                    if (!(rumAppKeysTemp.Contains(rumMetaData.RUMAppKey)))
                    {
                        rumAppKeysTemp.Add(rumMetaData.RUMAppKey);
                        rumMetaDataList.Add(rumMetaData);
                        isRUMAppKeysToBeSent = true;
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
    }
}
