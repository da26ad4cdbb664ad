/*
 * Declares a factory that builds a root tracker from a tracker, configuration and a
 * background-transaction flag.
 */
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.Trackers
{
    public interface ITrackerFactory
    {
        IRootTracker CreateRootTracker(ITracker tracker, IConfigurationManager configManager, bool isBackgroundTransaction);
    }
}
