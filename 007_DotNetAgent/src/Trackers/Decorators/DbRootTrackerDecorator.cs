/*
 * Wraps database command or connection trackers as root trackers for background work.
 * SetSequenceName picks a namespace from the tracker's background flag and the
 * background-transaction config, and only the fully background case turns on metric reporting.
 * TrackMetric then forwards this decorator to the wrapped tracker, and GetTraceType flags slow
 * runs against the background trace threshold.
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
    public class DbRootTrackerDecorator : RootTrackerDecorator
    {
        protected const String dummyDB = "dummy-db";

        /// <summary>
        /// SetSequenceName sets this to true for background transactions when background tracking
        /// is on; the property setter can also change it.
        /// </summary>
        private Boolean hasMetricToReport = false;

        public DbRootTrackerDecorator(IDbCommandTracker rootTracker, Boolean isBackgroundTransaction)
            : base(rootTracker, isBackgroundTransaction)
        {
            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("DbRootTrackerDecorator created for DbCommand.");
        }

        public DbRootTrackerDecorator(IDbConnectionTracker rootTracker, Boolean isBackgroundTransaction)
            : base(rootTracker, isBackgroundTransaction)
        {
            if (AgentLogger.Instance.Log.IsInfoEnabled) AgentLogger.Instance.Log.Info("DbRootTrackerDecorator created for DbConnection.");
        }

        public override string SequenceName
        {
            get
            {
                // Example: "transaction/bckgrnd/" plus "getorders" gives
                // "transaction/bckgrnd/getorders".
                return sequenceNameSpace + sequenceName;
            }
        }
        public override bool HasMetricToReport
        {
            get
            {
                return hasMetricToReport;
            }
            set
            {
                hasMetricToReport = value;
            }
        }
        public override void SetSequenceName(IConfigurationManager configManager)
        {
            try
            {
                Boolean isBckgrnd = configManager.GetCurrentConfig<IBackgroundTransactionConfig>().BackgroundTransaction;
                String actTypeString = "/http/";
                // Outcomes: a non-background tracker gets "/http/", a background one with the
                // config off gets "/non-http/", and a background one with the config on gets
                // "/bckgrnd/".
                if (!isBckgrnd && isBackgroundTransaction)
                    actTypeString = "/non-http/";

                if ( (isBckgrnd && isBackgroundTransaction))
                {
                    actTypeString = "/bckgrnd/";
                    hasMetricToReport = true;
                }

                sequenceNameSpace = "transaction" + actTypeString;
                sequenceName = rootTracker.Signature.MethodName;
                sequenceName = sequenceName.TrimStart(new Char[] { '/' }).ToLower();
            }
            catch (Exception e)
            {
                // Fields assigned before the failure keep their new values, later ones keep their
                // old values, and nothing is rethrown.
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating sequence name in dbcommand decorator. {0}", e.Message);
            }
        }

        public override void TrackMetric(IRootTracker rootTracker, IAgentConfig config)
        {
            if (hasMetricToReport)
            {
                // The rootTracker argument is ignored; the decorator itself is passed to the
                // wrapped tracker instead.
                this.rootTracker.TrackMetric(this, config);
            }
        }
        private void TrackBackgroundMetric(IRootTracker rootTracker, IAgentConfig config)
        {
            try
            {
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception in GetMetric. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
            }
        }

        public override void Normalize(IConfigurationManager configManager)
        {

        }

        public override DotNetAgent.BasicTypes.StackTraceTypes GetTraceType(IConfigurationManager configManager)
		{
			StackTraceTypes stType = base.GetTraceType(configManager);
			if (rootTracker == null || configManager == null) return stType;
			IBackgroundTransactionConfig backgroundTransactionConfig =
				configManager.GetCurrentConfig<IBackgroundTransactionConfig>(RawSequenceName);
			// Unlike the custom decorator, only the background threshold is used here, gated by
			// IsTraceEnabled and applied whatever isBackgroundTransaction is; a threshold of 200
			// and a 250 ms run sets the flag.
			if (backgroundTransactionConfig != null && backgroundTransactionConfig.IsTraceEnabled)
			{
				if (DurationInMilliSeconds > backgroundTransactionConfig.TraceThreshold)
					stType |= StackTraceTypes.RTThreshold;
			}
			return stType;
		}
    }
}
