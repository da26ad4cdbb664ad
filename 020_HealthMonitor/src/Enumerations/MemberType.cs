namespace HealthMonitor.Enumerations {
    /// <summary>
    /// Member type.
    /// </summary>
    public enum MemberType {
        /// <summary>
        /// Selects how the event viewer filter is measured, by time or by count.
        /// </summary>
        Time,
        Count,
    }
}
