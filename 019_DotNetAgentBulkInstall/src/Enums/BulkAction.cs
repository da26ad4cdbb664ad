namespace DotNetAgent.BulkInstall.Enums
{
    /// <summary>
    /// What the user asked to do with the host list.
    /// </summary>
    public enum BulkAction
    {
        Add,
        Remove
    }
}
