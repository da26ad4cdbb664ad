/*
 * Provides the shared Connect helper, which logs a payload at debug level and forwards it with the
 * agent config to TraceProcessorConnector.
 */
using System;
using DotNetAgent.AllTraces;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.HelperService.Interfaces;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.HelperService.Managers
{
    public class HelperBaseManager
    {
        public HelperBaseManager()
        {

        }

        /// <summary>
        /// Returns the connector's result, or null after logging when it throws, so callers never
        /// receive an exception from this call.
        /// </summary>
        public static object Connect(IAgentConfig agentConfig, string connectPayload)
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Sending payload: {0}", connectPayload);
                return TraceProcessorConnector.Connect(agentConfig, connectPayload, null);
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
            return null;
        }
    }
}
