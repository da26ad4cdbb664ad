/*
 * Forwards tracker start and finish calls to CustomMethodTrackerFactory and FinishTrackerFactory,
 * logging any exception they throw as an error rather than passing it to the caller.
 */
using System;
using DotNetAgent.Instrumenter.Factories.Custom;
using WelreRel.DotNetAgent.Logging;
using System.Security;

namespace DotNetAgent.Instrumenter.Factories.NetCore
{
    [SecuritySafeCritical]
    public class NetCoreServiceTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            try
            {
                return CustomMethodTrackerFactory.InvokeTracker(thisObj, methodName, context);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
            // Null is returned whenever starting the tracker threw, so callers must accept a null
            // tracker.
            return null;
        }

        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            try
            {
                // Any exception here is logged and not rethrown.
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }
    }
}
