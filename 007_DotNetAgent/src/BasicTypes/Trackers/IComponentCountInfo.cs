namespace DotNetAgent.BasicTypes.Trackers
{
    using System.Collections.Generic;

    /// <summary>
    /// Counts of method, SQL and external component calls for a transaction.
    /// </summary>
    public interface IComponentCountInfo
    {
        /// <summary>
        /// Return the total method invocations count
        /// </summary>
        long TotalCount { get; }

        /// <summary>
        /// Return the total SQL method invocations count
        /// </summary>
        long SqlCount { get; }

        /// <summary>
        /// Return the total external component invocations count
        /// </summary>
        long ExternalComponentCount { get; }

        /// <summary>
        /// increments the total count
        /// </summary>
        void IncrementTotalCount();

        /// <summary>
        /// Increments the SQL counter
        /// </summary>
        void IncrementSqlCount();

        /// <summary>
        /// Adds the CountInfo supplied to this instance
        /// </summary>
        /// <param name="componentCountInfo">count info to be added</param>
        void AddCountInfo(IComponentCountInfo componentCountInfo);

        /// <summary>
        /// Returns the external components count map.
        /// </summary>
        IDictionary<string, int> ExternalCompCountMap { get; }

        /// <summary>
        /// Adds an external component map/dictionary with its component name and the count of the method invocations.
        /// Component name - the custom method name will be send in the category "customName"(section in the metric
        /// from the agents), the responsetime of the component will be send in the category "customTime"(section in
        /// the metric from the agents)
        /// </summary>
        void RecordExternalComponent(string componentName);
    }
}
