namespace HealthMonitor.Enumerations {
    /// <summary>
    /// Presence status.
    /// </summary>
    public enum PresenceStatus {
        /// <summary>
        /// Result of a check that only tests existence.
        /// </summary>
        Absent,
        Present,
    }
}
