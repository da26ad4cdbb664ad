/*
 * Hooks host builder creation so that, when the host configures its services,
 * AddEvsavoStartupFilter is inserted at the head of the service collection. Each builder is wired
 * once, tracked in a ConditionalWeakTable whose entries do not keep the builder alive.
 * InvokeTracker never returns a tracker, and both FinishTracker overloads do nothing.
 */
using WelreRel.DotNetAgent.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Instrumenter.Factories.Web
{
    public class AspNetCoreHostingTrackerFactory
    {
        // Per-builder tracking so the startup filter is not registered twice for the same builder instance.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> _hookedBuilders =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();

        public static object InvokeTracker(object param1, object methodName, object context)
        {
            try
            {
                var _ = Agent.Instance; // ensure agent initialised
            }
            catch { /* ignored */ }

            try
            {
                AddStartupFilterToHostBuilder(param1);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex);
            }
            return null;
        }

        private static void AddStartupFilterToHostBuilder(object hostBuilder)
        {
            if (hostBuilder == null) return;

            // The lookup and the Add must happen as one step, because ConditionalWeakTable.Add
            // throws if the key is already present.
            lock (_hookedBuilders)
            {
                object existing;
                if (_hookedBuilders.TryGetValue(hostBuilder, out existing))
                    return; // already wired for this builder
                _hookedBuilders.Add(hostBuilder, new object());
            }

            // A builder that is not an IHostBuilder is still recorded in the table but gets no
            // callback.
            if (hostBuilder is IHostBuilder hostBuilderObj)
            {
                hostBuilderObj.ConfigureServices(AddStartupFilter);
            }
        }

        private static void AddStartupFilter(HostBuilderContext hostBuilderContext, IServiceCollection services)
        {
            AddStartupFilter(services);
        }

        public static void AddStartupFilter(IServiceCollection services)
        {
            // Matches only descriptors registered by implementation type; a descriptor built from
            // a factory delegate has a null ImplementationType and is not counted.
            bool containsEvsavoStartupFilter = services.Any(d => d.ServiceType == typeof(IStartupFilter) &&
                                                                   d.ImplementationType == typeof(AddEvsavoStartupFilter));
            if (containsEvsavoStartupFilter) return;

            // Index 0 makes this the first startup filter resolved, so its Configure wraps the
            // others and its middleware is added earliest.
            services.Insert(0, ServiceDescriptor.Transient<IStartupFilter, AddEvsavoStartupFilter>());
        }

        public static void FinishTracker(object dummy)
        {
        }

        public static void FinishTracker(object tracker, object methodName)
        {
        }
    }
}
