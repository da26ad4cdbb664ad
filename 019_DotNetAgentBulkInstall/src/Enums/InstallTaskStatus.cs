namespace DotNetAgent.BulkInstall.Enums
{
    /// <summary>
    /// State of a host's pending install task, as saved in the hosts file.
    /// </summary>
    public enum InstallTaskStatus
    {
        Incomplete
    }
}
