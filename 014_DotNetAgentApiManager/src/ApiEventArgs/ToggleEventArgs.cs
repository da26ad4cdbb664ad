/*
 * Event data carrying a visibility flag, set once in the constructor and read-only afterward.
 */
namespace DotNetAgent.Api.Manager.ApiEventArgs
{
    public class ToggleEventArgs:System.EventArgs
    {
        public ToggleEventArgs(bool isVisible)
        {
            IsVisible = isVisible;
        }

        public bool IsVisible { get; private set;}
    }
}
