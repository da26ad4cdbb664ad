using System;

namespace PerfMonitor.Model
{
    /// <summary>
    /// to deliver to event to user
    /// </summary>
    public class DataCollectionEventArgs : EventArgs
    {
        /// <summary>
        /// Starts false on each new event so a handler must set it to report that it handled the
        /// request.
        /// </summary>
        public bool GCRequestHandled { get; set; }

        public DataCollectionEventArgs() : base()
        {
            GCRequestHandled = false;
        }
    }
}
