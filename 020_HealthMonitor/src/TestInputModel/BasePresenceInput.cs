/*
 * Input whose key names what a presence test looks for, registered under "Presence". Unlike the
 * matcher input, its key can be reassigned.
 */
using System;

using HealthMonitor.Interfaces;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestInputModel
{
    [Type("Presence")]
    public class BasePresenceInput<T> : IPresenceInput<T>
    {
        private static int testPresenceInputCount = 0;
        private T keyProperty;

        /// <summary>
        /// The default name uses the same "TestCaseInput" prefix and this class's own static
        /// counter.
        /// </summary>
        public BasePresenceInput(T key) : this($"TestCaseInput{testPresenceInputCount}", key)
        {

        }

        public BasePresenceInput(string name, T key)
        {
            Name = name;
            keyProperty = key;           
        }

        public T Key
        {
            get
            {
                return this.keyProperty;
            }

            set
            {
                this.keyProperty = value;
            }
        }

        public string Name
        {
            get;
            set;
        }
    }
}
