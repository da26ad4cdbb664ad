/*
 * Copies an exception's short type name, message and stack trace into read-only strings, so an
 * output can carry the error without holding the exception object.
 */
using System;

using HealthMonitor.Interfaces;

namespace HealthMonitor.Exceptions
{
    public class ExceptionModel : IException
    {
        public string ExceptionType
        {
            get;
            private set;
        }

        public string StackTrace
        {
            get;
            private set;
        }

        public string Message
        {
            get;
            private set;
        }

        public ExceptionModel(Exception ex)
        {
            Initialize(ex);
        }

        private void Initialize(Exception ex)
        {
            // A null exception leaves all three properties null.
            if (ex != null)
            {
                ExceptionType = ex.GetType().Name;
                Message = ex.Message;
                StackTrace = ex.StackTrace;
            }
        }
    }
}
