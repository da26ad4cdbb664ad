namespace DotNetAgent.BulkInstall.Enums
{
    /// <summary>
    /// Install state of a host.
    /// </summary>
    public enum InstallStatus
    {
        NotInstalled
    }
}
