using System.Collections.Generic;

namespace PerfMonitor.Units
{
    /// <summary>
    /// Unit base that has metric values..
    /// </summary>
    internal interface IUnit
    {
        /// <summary>
        /// Returns all values to collect data based on aggregated instances.
        /// </summary>
        IDictionary<string, double> Values { get; }
    }
}
