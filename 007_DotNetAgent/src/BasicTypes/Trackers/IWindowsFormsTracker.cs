namespace DotNetAgent.BasicTypes.Trackers
{
    /// <summary>
    /// Marks a tracker of a Windows Forms call.
    /// </summary>
    public interface IWindowsFormsTracker
    {
    }
}
