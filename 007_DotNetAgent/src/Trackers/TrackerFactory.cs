/*
 * Chooses a root-tracker decorator from the tracker's interface, returning null when no decorator
 * applies or construction fails. The checks run in a fixed order and the first match wins, so a
 * tracker that implements several of these interfaces gets the decorator of the earliest one.
 */
using System;

using DotNetAgent.Trackers.Decorators;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Trackers
{
    public class TrackerFactory : ITrackerFactory
    {
		public IRootTracker CreateRootTracker(ITracker tracker, IConfigurationManager configManager, bool isBackgroundTransaction)
		{
            IRootTracker decoratorTracker = null;
            try
            {
                // Tested before IHttpTracker, so an exception tracker that is also an HTTP tracker
                // gets the exception decorator.
                if (tracker is IExceptionTracker)
                {
                    decoratorTracker = new ExceptionRootTrackerDecorator(tracker as IExceptionTracker, isBackgroundTransaction);
                }
                else if (tracker is IHttpTracker)
                {
                    decoratorTracker = new HttpRootTrackerDecorator(tracker as IHttpTracker, isBackgroundTransaction);
                }
                else if (tracker is IDbCommandTracker)
                {
                    // Database trackers are decorated only when the background-transaction config
                    // is on; otherwise the result stays null.
                    if (configManager.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction)
                    {
                        decoratorTracker = new DbRootTrackerDecorator(tracker as IDbCommandTracker, isBackgroundTransaction);
                    }
                }
                else if (tracker is IDbConnectionTracker)
                {
                    if (configManager.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction)
                    {
                        decoratorTracker = new DbRootTrackerDecorator(tracker as IDbConnectionTracker, isBackgroundTransaction);
                    }
                }
                else if (tracker is ICustomMethodTracker)
                {
                    decoratorTracker = new CustomRootTrackerDecorator(tracker as ICustomMethodTracker, isBackgroundTransaction);
                }
            }
            catch (Exception e)
            {
                // The variable is assigned only after a constructor returns, so a failure yields
                // null rather than a partly built decorator.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating root tracker decorator. {0}", e.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", e.StackTrace.ToString());
            }
			// Callers must handle null: an unmatched tracker type, background config switched off
			// for database trackers, or an exception all end here with null.
			return decoratorTracker;
		}
    }
}
