/*
 * Static entry points into the agent. StartAgent forces creation of the Agent singleton, and
 * StopAgent stops it. CreateModule forwards an object and a method name to the agent. Start and
 * stop catch and log any exception, so their failures do not reach the caller. CreateModule has a
 * try with an empty finally and no catch, so its exceptions do reach the caller.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Security;

using DotNetAgent;
using WelreRel.DotNetAgent.Logging;
using WelreRel.DotNetAgent.BasicTypes;
using System.Runtime.CompilerServices;

namespace Instrumenter
{
    [SecuritySafeCritical]
    public class Advisor
    {
		[SecuritySafeCritical]
        public Advisor()
        {
        }

		[SecuritySafeCritical]
        public static void StartAgent(object data)
        {
            try
            {
                // The first read of the instance creates the agent, which reads its config and connects.
                DotNetAgent.BasicTypes.IAgent agent = DotNetAgent.Agent.Instance;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in StartAgent(object data): {0}", e.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", e.StackTrace.ToString());
            }
        }

		[SecuritySafeCritical]
        public static void StopAgent()
        {
            try
            {
                // Reading Instance here creates the agent if StartAgent has not run yet.
                DotNetAgent.Agent.Instance.StopAgent();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception in StopAgent(): {0}", e.Message);
                AgentLogger.Instance.Log.CriticalErrorFormat("St : {0}", e.StackTrace.ToString());
            }
        }

        [SecuritySafeCritical]
        public static void CreateModule(object thisObj, object methodName)
        {
            try
            {
                // Returns without action when no agent instance is available.
                if (null == Agent.Instance)
                    return;

                // Packs the receiver and the method name, in that order, into a two-element array
                // passed as CreateModule's single argument.
                object[] data = { thisObj, methodName };
                Agent.Instance.CreateModule(data);
            }
            finally
            {
            }
        }
    }
}
