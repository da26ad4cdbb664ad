namespace DotNetAgent.BasicTypes.Trackers
{
    /// <summary>
    /// Marks a tracker of a native call.
    /// </summary>
    public interface INativeTracker
    {
    }
}
