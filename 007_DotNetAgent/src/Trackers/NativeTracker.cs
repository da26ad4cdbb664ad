/*
 * Empty INativeTracker implementation with no state and a constructor that does nothing.
 */
using DotNetAgent.BasicTypes.Trackers;
namespace DotNetAgent.Trackers
{
    public class NativeTracker : INativeTracker
    {
        public NativeTracker()
        {

        }

    }
}
