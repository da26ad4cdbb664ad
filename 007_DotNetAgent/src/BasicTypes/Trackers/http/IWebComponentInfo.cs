namespace DotNetAgent.BasicTypes.Trackers.http
{
    /// <summary>
    /// Names the web component that a tracked request is attributed to.
    /// </summary>
    public interface IWebComponentInfo
    {
        /// <summary>
        /// Component name for the component identified.
        /// </summary>
        string ComponentName
        {
            get;
        }
    }
}
