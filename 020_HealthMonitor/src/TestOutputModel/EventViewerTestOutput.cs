using System;
using System.Collections.Generic;
using System.Text;
using HealthMonitor.Interfaces;
using HealthMonitor.Constants;
using HealthMonitor.TestAttributes;

namespace HealthMonitor.TestOutputModel
{

    #region Event Viewer Test Case outuput

    /// <summary>
    /// Defines a test output for the event viewer test.
    /// </summary>
    [Type(TestCaseConstants.EVENTVIEWER)]
    public class EventViewerTestOutput : BaseTestCaseOutput<IList<IEventLogEntry>>
    {
        /// <summary>
        /// Parametrized constructor.
        /// </summary>
        /// <param name="name">The name of the output.</param>
        /// <param name="result">The event log entries read.</param>
        /// <param name="exception">The error, if any.</param>
        /// <param name="data">The test data.</param>
        public EventViewerTestOutput(string name,
            IList<IEventLogEntry> result,
            IException exception = null,
            object data = null)
            : base(name, result, exception, data)
        {
        }

        /// <summary>
        /// Returns the result of type T.
        /// </summary>
        /// 
        /// <returns>The result of type T</returns>
        public override string GetResult()
        {
            // A null Result, as left by a failed read, gives an empty string. CreateTestOutput
            // then writes no Result element.
            var result = new StringBuilder();
            if (this.Result != null)
            {
                foreach (IEventLogEntry entry in this.Result)
                {
                    // Each entry is preceded by a newline, so non-empty text starts with a line
                    // break. The entry's own ToString decides the format.
                    result.AppendFormat("{0}{1}", Environment.NewLine, entry);
                }
            }
            return result.ToString();
        }
    }
    #endregion
}
