using System;
using System.Linq;

namespace DotNetAgent.BasicTypes
{
    /// <summary>
    /// Event args to connection response from service when connection attempt succeeds
    /// </summary>
    public class InstanceEventArgs : EventArgs
    {
        /// <summary>
        /// The response object is stored as given, without copying or checking for null.
        /// </summary>
        public InstanceEventArgs(object connectionResponseData)
        {
            ConnectionResponseData = connectionResponseData;
        }

        public object ConnectionResponseData
        {
            get;
            private set;
        }
    }
}
