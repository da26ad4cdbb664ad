/*
 * Adds the agent's request middleware to the front of the ASP.NET Core pipeline. When the runtime
 * major version is 6 or higher, it also tries to load an extra middleware type from a separate
 * agent assembly. It subscribes once per AppDomain to first-chance exceptions. Configure does not
 * touch the pipeline itself: it returns a delegate that the host runs while building the app, and
 * that delegate registers the agent's middleware before calling next, so anything next adds comes
 * after it. The subscription state is static, shared by every instance and guarded by a lock plus
 * a volatile flag.
 */
using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Builder;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.Transactions;
using System.Reflection;
using DotNetAgent.Util;
using WelreRel.DotNetAgent.Logging;
namespace DotNetAgent.Instrumenter.Factories.Web
{
    public class AddEvsavoStartupFilter : IStartupFilter
    {
        // One-time AppDomain FirstChanceException subscription. Enabled by default -
        // configurable via the agent config's FirstChanceExceptionEnabled flag.
        private static volatile bool _firstChanceSubscribed = false;
        /// <summary>
        /// Guards the check-and-subscribe sequence so that two pipelines built at once cannot both
        /// attach the handler.
        /// </summary>
        private static readonly object _subscribeLock = new object();

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return builder =>
            {
                // Added before next runs, so CalteRioMiddleware sees each request ahead of
                // middleware added by later filters and by the application.
                builder.UseMiddleware<CalteRioMiddleware>();
                try
                {
                    if (Environment.Version.Major >= 6)
                    {
                        string badAssemblyPath = DotNetAgent.Util.AgentUtility.GetDotNetAgentASPNetCore6PlusDllPath();
                        // When the file is absent, the extra middleware is skipped without any log
                        // entry.
                        if (System.IO.File.Exists(badAssemblyPath))
                        {
                            System.Reflection.Assembly rumAssembly = System.Reflection.Assembly.LoadFrom(badAssemblyPath);
                            Type rumType = rumAssembly.GetType("DotNetAgent.AspNetCore6Plus.RealUserMonitorMiddleware");
                            // GetType returns null for a type name the assembly lacks, and then
                            // nothing is added.
                            if (rumType != null)
                            {
                                WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Debug("AspNetCore6Plus assembly is loaded successfully.");
                                builder.UseMiddleware(rumType);
                            }
                        }
                    }
                    else
                    {
                        WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Warn("RUM Auto injection is not supported in .NET version less than 6.0");
                    }


                }
                catch (System.Exception ex)
                {
                    // A load or reflection failure is only logged; the first-chance subscription
                    // and next(builder) still run.
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
                }

                //Subscribe to AppDomain.FirstChanceException once per AppDomain.
                SubscribeFirstChanceException();

                next(builder);
            };
        }

        /// <summary>
        /// Subscribes the agent's FirstChanceException handler exactly once per AppDomain.
        /// Uses double-checked locking to ensure thread-safety. Gated by the
        /// FirstChanceExceptionEnabled agent config flag.
        /// </summary>
        private static void SubscribeFirstChanceException()
        {
            // Lock-free fast path; the flag is volatile, so a value set under the lock on another
            // thread is seen here.
            if (_firstChanceSubscribed) return;
            lock (_subscribeLock)
            {
                if (_firstChanceSubscribed) return;
                try
                {
                    bool enabled = true;
                    try
                    {
                        var cfg = Agent.Instance?.ConfigManager?.GetCurrentConfig<DotNetAgent.BasicTypes.Config.IAgentConfig>();
                        // A missing agent, config manager or config, or a throw while reading it,
                        // leaves the subscription enabled.
                        if (cfg != null) enabled = cfg.FirstChanceExceptionEnabled;
                    }
                    catch { /* defaults to enabled */ }
                    if (!enabled)
                    {
                        WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Info(
                            "[AppDomain] FirstChanceException subscription is disabled via config.");
                        // The flag stays false here, so each later Configure call reads the config
                        // again and subscribes if it has since become enabled.
                        return;
                    }
                    System.AppDomain.CurrentDomain.FirstChanceException += OnFirstChanceException;
                    // Set only after the handler is attached, so a failed += leaves a later call
                    // free to retry.
                    _firstChanceSubscribed = true;
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.Info(
                        "[AppDomain] Subscribed to FirstChanceException for instrumentation failure detection.");
                }
                catch (System.Exception ex)
                {
                    WelreRel.DotNetAgent.Logging.AgentLogger.Instance.Log.ErrorFormat(
                        "Failed to subscribe FirstChanceException: {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// AppDomain.FirstChanceException callback. Delegated to the detector so the
        /// signature-match logic lives in one place.
        /// </summary>
        private static void OnFirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            try
            {
                // Each first-chance exception, including ones that application code later catches,
                // is passed to the detector.
                if (e.Exception != null)
                {
                    DotNetAgent.Instrumenter.InstrumentationFailureDetector.Observe(e.Exception);
                }
            }
            catch { /* defense in depth - faulting inside this handler would infinite-loop the runtime */ }
        }
    }
}
