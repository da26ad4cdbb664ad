using DotNetAgent.Util;
using System;
using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.Communication
{
    /// <summary>
    /// Reads the file calterio.net.info and sets the instance id from file to dictionary
    /// </summary>
    public class AgentInfoReader
    {
        readonly string infoFilePath;
        Dictionary<string, string> agentInfoDict = new Dictionary<string, string>();

        public AgentInfoReader(string infoFilePath)
        {
            this.infoFilePath = infoFilePath;
        }

        /// <summary>
        /// Reads the file calterio.net.info and sets the instance id from file to dictionary
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // Returns false only when reading or parsing throws; a missing or null table still
            // counts as initialized with an empty map.
            bool isInitialized = false;
            try
            {
                Hashtable table = (Hashtable)JSONAdaptor.JSONFormatter.Instance.ReadObjectFromFile(infoFilePath);
                if (table != null)
                {
                    IDictionaryEnumerator itr = table.GetEnumerator();
                    while (itr.MoveNext())
                    {
                        // Keys and values are stored as strings whatever their JSON type;
                        // duplicate keys keep the last value.
                        agentInfoDict[Convert.ToString(itr.Key)] = Convert.ToString(itr.Value);
                    }
                }
                isInitialized = true;
            }
            catch (Exception)
            { }

            return isInitialized;
        }

        /// <summary>
        /// Returns the instance id for the app name given
        /// </summary>
        /// <param name="applicationName"></param>
        /// <returns></returns>
        public string GetInstanceId(string applicationName)
        {
            string instanceId = string.Empty;
            // An unknown name yields null, not the empty string, because TryGetValue overwrites
            // the out value.
            agentInfoDict.TryGetValue(applicationName, out instanceId);
            return instanceId;
        }

        /// <summary>
        /// Sets the instance id to the dictionary if it is already not present
        /// </summary>
        /// <param name="applicationName"></param>
        /// <param name="instanceId"></param>
        /// <returns></returns>
        public bool SetInstanceId(string applicationName, string instanceId)
        {
            // Never overwrites an existing id; a false return means the stored id stays in effect.
            if (agentInfoDict.ContainsKey(applicationName))
            {
                return false;
            }
            else
            {
                agentInfoDict[applicationName] = instanceId;
                return true;
            }
        }

        /// <summary>
        /// Writes the dictionary to the file
        /// </summary>
        /// <returns></returns>
        public bool SaveAgentInfo()
        {            
            // Only writes what is in memory, so call after Initialize to keep ids already in the
            // file.
            return JSONAdaptor.JSONFormatter.Instance.WriteToFile(infoFilePath, agentInfoDict);
        }
    }
}
