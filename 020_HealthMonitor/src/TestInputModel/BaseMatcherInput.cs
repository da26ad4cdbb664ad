/*
 * Input that pairs a key with the value a test expects for it. The key and value are read-only
 * after construction, while the name stays writable.
 */
using HealthMonitor.Interfaces;

namespace HealthMonitor.TestInputModel
{
    public class BaseMatcherInput<TKey, TValue> : IMatcherInput<TKey, TValue>
    {
        private static int testMatcherInputCount = 0;
        private TKey keyProperty;
        private TValue valueProperty;

        /// <summary>
        /// With no name given, one is built from "TestCaseInput" and the current value of the
        /// static counter, which each closed generic type holds separately.
        /// </summary>
        public BaseMatcherInput(TKey key, TValue expectedValue) : this($"TestCaseInput{ testMatcherInputCount}", key, expectedValue)
        {

        }

        public BaseMatcherInput(string name, TKey key, TValue expectedValue)
        {
            Name = name;
            keyProperty = key;
            valueProperty = expectedValue;
        }

        public TKey Key
        {
            get
            {
                return this.keyProperty;
            }
        }

        public TValue Value
        {
            get
            {
                return valueProperty;
            }
        }

        public string Name
        {
            get;
            set;
        }
    }
}
