/*
 * Carries the HTTP status code received from the server side. Message returns the custom text
 * given to the constructor, or the default exception message when that text is null or empty.
 */
using System;
using System.Linq;
using System.Net;

namespace DotNetAgent.BasicTypes.Exceptions
{
    /// <summary>
    /// Exception to signal an HTTP status code received from serverside
    /// </summary>
    public class StatusCodeException : Exception
    {
        private String customMessage;
        
        public HttpStatusCode HttpStatusCode
        {
            get;
            private set;
        }

        /// <summary>
        /// The message is not passed to the base constructor, so base.Message stays the default
        /// text.
        /// </summary>
        public StatusCodeException(HttpStatusCode statusCode, String message)
        {
            this.HttpStatusCode = statusCode;
            this.customMessage = message;
        }

        public override string Message
        {
            get
            {
                return String.IsNullOrEmpty(customMessage) ? base.Message : customMessage;
            }
        }
    }
}
