using System;
using System.Collections;
using System.Collections.Generic;

namespace DotNetAgent.BasicTypes.Config
{
    /// <summary>
    /// Event arg to notify about the status of the update. 
    /// </summary>
    /// <see cref="UpdateData"/>
    public class UpdateStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Dictoinary to hold the updatestatus related data.
        /// Type : agent/vmm
        /// status-code : corresponding status code
        /// status-message : additional messages if any.
        /// </summary>
        private readonly Hashtable dataDictionary;
        /// <summary>
        /// Only these three keys survive the copy; all others in the incoming table are ignored.
        /// </summary>
        private List<string> validKeys = new List<string> { "type", "status-code" , "status-message" } ;

        /// <summary>
        /// Constructs the event arg with provided HashTable.
        /// </summary>
        /// <param name="dataDictionary">Dictionary containing status data</param>
        public UpdateStatusEventArgs(Hashtable dataDictionary)
        {
            // Copies into a fresh table, so dataDictionary never holds keys outside validKeys.
            this.dataDictionary = new Hashtable();

            foreach (string key in validKeys)
            {
                if (dataDictionary.ContainsKey(key))
                    this.dataDictionary[key] = dataDictionary[key];
            }
        }

        /// <summary>
        /// Returns the dataDictionary for usage.
        /// </summary>
        public Hashtable Data { get { return (dataDictionary); } }
    }
}
