using System;
using System.Collections;

namespace DotNetAgent.BasicTypes.Config
{
    /// <summary>
    /// Event args to signal configuration changes
    /// </summary>
    public class ConfigUpdateEventArgs : EventArgs
    {
        /// <summary>
        /// The updated custom configuration table
        /// </summary>
        public Hashtable CustomConfigTable { get; private set; }

        /// <summary>
        /// The table is stored by reference, so later changes to it are seen through
        /// CustomConfigTable.
        /// </summary>
        public ConfigUpdateEventArgs(Hashtable customConfig)
        {
            this.CustomConfigTable = customConfig;
        }
    }
}
