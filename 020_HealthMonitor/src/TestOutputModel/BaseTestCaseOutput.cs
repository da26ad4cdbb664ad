/*
 * Holds one test's typed result, optional error and extra data, and derives a three-state Status
 * from them during construction. Result and data are rendered as strings through Convert.ToString,
 * and subclasses can override that.
 */
using System;

using HealthMonitor.Interfaces;

namespace HealthMonitor.TestOutputModel
{
    public class BaseTestCaseOutput<T> : ITestCaseOutput<T>
    {
        private static int testOutputCount = 0;

        protected IException error;
        protected T result;
        protected object data;

        public IException TestError => error;
        public T Result => result;

        /// <summary>
        /// The counter is static per closed generic type and is read before the other constructor
        /// increments it. So the first default name is "TestCaseOutput0", the next
        /// "TestCaseOutput1".
        /// </summary>
        public BaseTestCaseOutput(T result, IException exception = null, object data = null) : this($"TestCaseOutput{testOutputCount}", result, exception, data)
        {
        }

        public BaseTestCaseOutput(string name, T result, IException exception = null, object data = null)            
        {
            this.result = result;
            error = exception;
            Name = name;
            this.data = data;

            ++testOutputCount;

            SetStatus();
        }

        private void SetStatus()
        {
            bool status = false;

            if (error != null)
            {
                this.Status = null;
                return;
            }

            // The result's text must parse as a bool: true renders as "True" and gives Status
            // true, while a result of 5 leaves Status null.
            if (bool.TryParse(GetResult(), out status))
            {
                this.Status = status;
            }
        }

        public virtual string GetResult()
        {            
            return Convert.ToString(result);
        }

        public virtual string GetData()
        {
            return Convert.ToString(data);
        }

        public string Name { get; set; }
        /// <summary>
        /// Return null as failure.
        /// </summary>
        public bool? Status { get; set; }
    }
}
