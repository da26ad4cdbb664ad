namespace DotNetAgent.BasicTypes.Trackers
{
    /// <summary>
    /// Connection info interface for external service's connection info.
    /// </summary>
    public interface IExternalConnectionInfo : IConnectionInfo
    {
        /// <summary>
        /// Kind of external call this connection info describes.
        /// </summary>
        string CallType
        {
            get;
        }

    }
}
