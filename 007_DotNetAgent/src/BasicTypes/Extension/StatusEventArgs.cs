using System;

namespace DotNetAgent.BasicTypes.Extension
{
    /// <summary>
    /// Describes the status code with message for reporting heartbeat
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        /// <summary>
        /// The status code of the service for this VM
        /// </summary>
        public int StatusCode { get; private set; }

        /// <summary>
        /// The message corresponding to the status
        /// </summary>
        public String Message { get; private set; }

        /// <summary>
        /// Base values for status events; both are set once here and are read-only afterwards.
        /// </summary>
        public StatusEventArgs(int statusCode, String message)
        {
            this.StatusCode = statusCode;
            this.Message = message;
        }
    }

    /// <summary>
    /// Describes the status code with message for reporting heartbeat
    /// </summary>
    public class VMStatusEventArgs : StatusEventArgs
    {
        /// <summary>
        /// Extends the status code and message with the operation it refers to and its status
        /// value.
        /// </summary>
        public String Operation { get; private set; }

        public StatusEnumeration Status { get; private set; }

        public VMStatusEventArgs(String operation, StatusEnumeration status,
            int statusCode, String message) : base(statusCode, message)
        {
            this.Operation = operation;
            this.Status = status;
        }
    }
}
