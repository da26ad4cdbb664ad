/*
 * Carries one arbitrary data object with an event, settable only through the constructor.
 */
using System;

namespace DotNetAgent
{
    public class AdviceEventArgs : EventArgs
    {
        public AdviceEventArgs(object data)
        {
            Data = data;
        }

        public object Data
        {
            get;
            private set;
        }
    }
}
