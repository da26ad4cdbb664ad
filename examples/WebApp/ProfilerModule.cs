// Example only: plays the CLR profiler's part in the WebApp example (the profiler is not part of this repository).
// The profiler injects Advisor.CreateModule into HttpApplication.InitModulesCommon, and the request hooks of
// CallHandlerExecutionStepTrackerFactory at the entry and the normal exit of the handler's execution step; this
// module makes the same calls at the same points. Everything else is the agent's work.
using System.Web;
using DotNetAgent.Instrumenter.Factories.Web;
using Instrumenter;

namespace WebApp
{
    public class ProfilerModule : IHttpModule
    {
        const string StepMethod = "System.Web.HttpApplication+CallHandlerExecutionStep.System.Web.HttpApplication.IExecutionStep.Execute";
        const string TrackerKey = "WebApp.ProfilerModule.Tracker";

        public void Init(HttpApplication application)
        {
            Advisor.CreateModule(application, "System.Web.HttpApplication.InitModulesCommon");
            application.PreRequestHandlerExecute += (sender, e) =>
                application.Context.Items[TrackerKey] = CallHandlerExecutionStepTrackerFactory.InvokeTracker(application, StepMethod, "PROCESS_REQUEST");
            application.PostRequestHandlerExecute += (sender, e) =>
                CallHandlerExecutionStepTrackerFactory.FinishTracker(application.Context.Items[TrackerKey], StepMethod);
        }

        public void Dispose()
        {
        }
    }
}
