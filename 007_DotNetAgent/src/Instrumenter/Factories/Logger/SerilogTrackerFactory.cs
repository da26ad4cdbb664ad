/*
 * Checks only whether the agent is enabled and returns null either way, so Serilog calls get no
 * tracker and their log event is left unchanged; FinishTracker is empty.
 */
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Sequences;
using System;
using System.Security;
using DotNetAgent.Instrumenter;
using DotNetAgent.Transactions;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util.Exceptions;

namespace DotNetAgent.Instrumenter.Factories.Logger
{
    public class SerilogTrackerFactory
    {
        [SecuritySafeCritical]
        public static object InvokeTracker(Object thisObj, Object logEvent, Object methodName, Object context)
        {
          
            try
            {
                // This check is the only work done, and its outcome does not change the null
                // return.
                if (!Agent.Instance.IsAgentEnabled) return null;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", e.ToString());
            }
            return null;
        }
        [SecuritySafeCritical]
        public static void FinishTracker(Object tracker, Object methodName)
        {

        }
    }
}
