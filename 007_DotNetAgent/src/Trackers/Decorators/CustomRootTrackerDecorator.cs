/*
 * Wraps a custom-method tracker as a root tracker, names its sequence from the traced method, and
 * decides whether its duration crosses a trace threshold. SetSequenceName fills the namespace and
 * name fields exposed by the base class. GetTraceType adds the response-time flag on top of
 * whatever the base reports.
 */
using System;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.CountStore;
using DotNetAgent.BasicTypes.Trackers.db;

using WelreRel.DotNetAgent.Logging;


namespace DotNetAgent.Trackers.Decorators
{
    public class CustomRootTrackerDecorator : RootTrackerDecorator, ICustomMethodTracker
    {
        public CustomRootTrackerDecorator(ICustomMethodTracker rootTracker, Boolean isBackgroundTransaction)
            : base(rootTracker, isBackgroundTransaction)
        {
            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("CustomRootTrackerDecorator created");
        }

        public override void SetSequenceName(IConfigurationManager configManager)
        {
            // The namespace is "transaction/http/" for every custom method, whether or not the
            // transaction is a background one.
            String actTypeString = "/http/";
            sequenceNameSpace = "transaction" + actTypeString;
            try
            {
                sequenceName = rootTracker.Signature.MethodName;
                if (configManager.GetCurrentConfig<IAgentConfig>().NormalizeSeqInAppThread)
                {
                    Normalize(configManager);
                    if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.Debug("Url Normalizer Called in SetSequence.");
                }
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("The uri is {0}", sequenceName);
            }
            catch (Exception e)
            {
                // A failure anywhere above, including while reading the config, replaces the name
                // with this fixed value.
                sequenceName = "error-transaction";
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating sequence name. {0}", e.Message);
            }
            // Runs outside the try so the fallback name is normalized too; "/Orders/Process"
            // becomes "orders/process".
            sequenceName = sequenceName.TrimStart(new Char[] { '/' }).ToLower();
        }
		public override DotNetAgent.BasicTypes.StackTraceTypes GetTraceType(IConfigurationManager configManager)
		{
            StackTraceTypes stType = base.GetTraceType(configManager);
			 if (rootTracker == null || configManager == null)
            {
                return stType;
            }
            IAgentConfig agentConfig =
                configManager.GetCurrentConfig<IAgentConfig>(RawSequenceName);
            IBackgroundTransactionConfig backgroundTransactionConfig =
               configManager.GetCurrentConfig<IBackgroundTransactionConfig>(RawSequenceName);
            // Both configs must be present even for the agent-wide threshold check; if either is
            // missing, the base flags are returned unchanged.
            if (agentConfig != null && backgroundTransactionConfig != null)
            {
                // A background run trips on either threshold; with TraceThreshold 500, STT 1000
                // and a 600 ms run, the flag is set only when the run is background.
                if ((isBackgroundTransaction && DurationInMilliSeconds > backgroundTransactionConfig.TraceThreshold) || DurationInMilliSeconds > agentConfig.STT)
                    stType |= StackTraceTypes.RTThreshold;
            }
            return stType;
		}
    }
}
