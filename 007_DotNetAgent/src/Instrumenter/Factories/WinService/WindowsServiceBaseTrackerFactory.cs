/*
 * Wraps the custom-method tracker start and the tracker finish so that any exception they throw is
 * logged with its message and swallowed, never reaching the instrumented Windows service code.
 */
using DotNetAgent.Instrumenter;
using DotNetAgent.Instrumenter.Factories.Custom;
using System;
using System.Security;


namespace DotNetAgent.Instrumenter.Factories.WinService{
    [SecuritySafeCritical]
    public class WindowsServiceBaseTrackerFactory
    {
		public static object InvokeTracker(object param, object methodName, object context)
        {
            try
            {
                return CustomMethodTrackerFactory.InvokeTracker(param, methodName, context);
            }
            catch (Exception e)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
            // Reached only when the custom factory threw, so callers get null instead of a
            // tracker.
            return null;
        }
        [SecuritySafeCritical]
        public static void FinishTracker(object tracker, object methodName)
        {
            try 
            {
                FinishTrackerFactory.FinishTracker(tracker, methodName);
            }
            catch (Exception e)
            {
                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Error("EX : " + e.Message);
            }
        }
    }
}
