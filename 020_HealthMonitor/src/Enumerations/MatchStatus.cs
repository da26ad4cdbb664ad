namespace HealthMonitor.Enumerations {
    /// <summary>
    /// Match status.
    /// </summary>
    public enum MatchStatus {
        /// <summary>
        /// Declared in ascending order of how much a check confirmed.
        /// </summary>
        Absent,
        Present,
        Matched,
    }
}
