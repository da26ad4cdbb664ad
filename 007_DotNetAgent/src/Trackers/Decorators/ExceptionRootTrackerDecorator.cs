/*
 * Root tracker for an exception, built on the HTTP decorator and marked as having an error from
 * the moment it is constructed. Error tracking and error info are forwarded to the wrapped
 * exception tracker. Naming happens only when error tracking is enabled, and exiting with an
 * exception records a stack trace before the HTTP exit logic runs.
 */
using System;

using WelreRel.DotNetAgent.Logging;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Trackers;
using DotNetAgent.BasicTypes.Trackers.http;
using DotNetAgent.BasicTypes.Trackers.db;
using DotNetAgent.BasicTypes.Trackers.Exceptions;
using DotNetAgent.BasicTypes.Trackers.CountStore;

namespace DotNetAgent.Trackers.Decorators
{
    public class ExceptionRootTrackerDecorator : HttpRootTrackerDecorator, IExceptionTracker, IHttpTracker
    {

        public ExceptionRootTrackerDecorator(IExceptionTracker rootTracker, bool isBackgroundTransaction)
            : base(rootTracker, isBackgroundTransaction)
        {
            HasError = true;
        }
        public void TrackError(IRootTracker rootTracker, IConfigurationManager configManager)
        {
            (this.rootTracker as IExceptionTracker).TrackError(rootTracker, configManager);
        }

        public IErrorInfo ErrorInfo
        {
            get { return (rootTracker as IExceptionTracker).ErrorInfo; }
        }

        public override void SetSequenceName(DotNetAgent.BasicTypes.Config.IConfigurationManager configManager)
        {
            Boolean trackErrors = configManager.GetCurrentConfig<IAgentConfig>().EnableErrorTracking;
            // With error tracking off, the sequence name and namespace are left as they were.
            if (!trackErrors) return;
            base.SetSequenceName(configManager);
        }
        public override void Exit(DotNetAgent.BasicTypes.Exceptions.IException e, ITraceThresholdData traceThresholdData)
        {
            if (e != null)
            {
                if (AgentLogger.Instance.Log.IsDebugEnabled) AgentLogger.Instance.Log.DebugFormat("Generating StackTrace due to exception. {0}", e.ExceptionType);
                // Generated before base.Exit so the trace already exists when the base exit logic
                // runs.
                this.rootTracker.GenerateStackTrace();
            }
            base.Exit(e, traceThresholdData);
        }
    }
}
