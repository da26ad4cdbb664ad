namespace HealthMonitor.Enumerations {
    /// <summary>
    /// Event status.
    /// Order in descending order of importance.
    /// </summary>
    public enum EventStatus {
        /// <summary>
        /// Declared most severe first, so a lower numeric value means higher importance.
        /// </summary>
        Critical,
        Error,
        Warning,
        Information,
        Success,
    }
}
