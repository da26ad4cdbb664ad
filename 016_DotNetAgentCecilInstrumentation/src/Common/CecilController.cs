/*
 * A single shared instance, created on first use, carries one event that instrumentation code uses
 * to report messages, such as a method that is already instrumented or a failed assembly write.
 * Subscribers attach to OnNotify on Instance. When nobody is subscribed, RaiseNotify does nothing.
 */
using System;

namespace DotNetAgent.CecilInstrumentation.Common
{
    public class CecilController
    {
        private static CecilController _instance;
        private CecilController()
        {
        }

        public static CecilController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CecilController();
                }
                return _instance;
            }
        }

        public event EventHandler<CecilEventArgs> OnNotify;

        public void RaiseNotify(string message)
        {
            if (OnNotify != null)
            {
                OnNotify(this, new CecilEventArgs(message));
            }
        }
    }

    /// <summary>
    /// Wraps the message text passed to RaiseNotify.
    /// </summary>
    public class CecilEventArgs : EventArgs
    {
        public CecilEventArgs(string message)
        {
            this.Message = message;
        }
        public string Message { get; private set; }
    }
}
