namespace DotNetAgent.BasicTypes.Trackers
{
    /// <summary>
    /// Tracker of a user-chosen (custom instrumented) method.
    /// </summary>
    public interface ICustomMethodTracker : ITracker
    {
    }
}
