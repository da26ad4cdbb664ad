using System;

namespace DotNetAgent.BasicTypes.Communication
{
    /// <summary>
    /// Event for signalling response code for periodic posts
    /// </summary>
    public class ResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Response code of a periodic post, set once by the constructor.
        /// </summary>
        public IResponseCode ResponseCode
        {
            get;
            private set;
        }

        public ResponseEventArgs(IResponseCode responseCode)
        {
            this.ResponseCode = responseCode;
        }
    }
}
