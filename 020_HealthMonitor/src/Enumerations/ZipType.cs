namespace HealthMonitor.Enumerations {
    /// <summary>
    /// Zip type.
    /// </summary>
    public enum ZipType {
        /// <summary>
        /// Archive formats the zip contracts can be asked to handle.
        /// </summary>
        ZipFile,
        TarFile,
        GZipFile,
        BZipFiles,
    }
}
