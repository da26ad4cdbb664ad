/*
 * Declares a tracker type for the Windows Forms tracker interface that holds no state and adds
 * nothing beyond an empty constructor.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Trackers;

using WelreRel.DotNetAgent.Logging;
namespace DotNetAgent.Trackers
{
    public class WindowsFormsTracker : DotNetAgent.BasicTypes.Trackers.IWindowsFormsTracker
    {
        public WindowsFormsTracker()
        {
        }
            
    }
}
