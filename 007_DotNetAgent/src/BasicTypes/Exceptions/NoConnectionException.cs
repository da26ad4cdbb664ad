/*
 * Signals that the server side could not be reached, and records whether a proxy was involved.
 * Message returns the custom text, or the base message when that text is null or empty.
 */
using System;

namespace DotNetAgent.BasicTypes.Exceptions
{
    /// <summary>
    /// Exception to signal that there is no connection to serverside
    /// </summary>
    public class NoConnectionException : Exception
    {
        private String customMsg;

        public bool IsProxyRelated
        {
            get;
            private set;
        }

        /// <summary>
        /// The message is kept in a field rather than passed to base, so the Message override below
        /// supplies it.
        /// </summary>
        public NoConnectionException(bool isProxyRelated, String message)
        {
            this.IsProxyRelated = isProxyRelated;
            this.customMsg = message;
        }

        public override string Message
        {
            get
            {
                return String.IsNullOrEmpty(customMsg) ? base.Message : customMsg;
            }
        }
    }
}
