using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DotNetAgent.BasicTypes.Config
{
    /// <summary>
    /// Eventargs class which signals the latest updates from AppManager server
    /// Data given is of UpdateConstants.UPDATE_
    /// </summary>
    /// <see cref="UpdateData"/>
    public class UpdateEventArgs : EventArgs
    {
        /// <summary>
        /// The dictionary of the relevant update data
        /// </summary>
        private Hashtable dataDictionary;

        /// <summary>
        /// Whitelist of keys copied from the incoming table; any other key is dropped. A key added
        /// by the sender is lost unless it is listed here.
        /// </summary>
        private List<string> validKeys = new List<string>() { "agent_update_available", "agent_update_cancelled", "agent_specific_info",
                                                                "custom_config_info", "autoupgrade.enabled", "scheduledtime",
                                                                "scheduleddayofweek", "enable_iis_agent", "agent.download.path", "iis.download.path",
                                                                "agent.checksum", "iis.checksum", "instance.id"};
        public UpdateEventArgs(Hashtable dataDictionary)
        {
            // A new table is built, so the caller's table is never modified. A null argument
            // throws when it is first used.
            this.dataDictionary = new Hashtable();

            foreach (string key in validKeys)
            {
                // Keys that are absent stay absent rather than being added with a null value.
                if (dataDictionary.ContainsKey(key))
                    this.dataDictionary[key] = dataDictionary[key];
            }

        }

        /// <summary>
        /// Getter to access the update data received from update service 
        /// </summary> 
        public Hashtable Data
        {
            get
            {
                return dataDictionary;
            }
        }
    }
}
