/*
 * Runs after an instrumented method that returns an IServiceCollection. It appends
 * AddEvsavoStartupFilter and then moves every startup filter that was already registered behind
 * it, so the agent's filter comes first among them. It also attaches an AssemblyResolve handler
 * that answers a failed load with an already loaded assembly of the same simple name, whatever its
 * version, culture or public key token.
 */
using WelreRel.DotNetAgent.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DotNetAgent.Instrumenter.Factories.Web
{
    /// <summary>
    /// Ensures the agent's AddEvsavoStartupFilter is registered ahead of the
    /// application's other startup filters.
    /// </summary>
    public class AspNetCoreWebHostBuilderFactory
    {
        public static object InvokeTracker(object thisObj, object methodName, object context)
        {
            // No work is done before the call; everything happens in FinishTracker once the return
            // value exists.
            return null;
        }

        public static void FinishTracker(object tracker, object dummy, object returnObj)
        {
            try
            {
                var _ = Agent.Instance; // ensure agent initialised
            }
            catch { /* ignored */ }

            try
            {
                // Each call adds another subscription of the same handler to the AppDomain.
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolutionFailure;
                AddStartupFilter(returnObj);   
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex : {0}", ex);
            }
        }



        private static void AddStartupFilter(object returnObj)
        {


            // A non-null return value of another type makes this cast throw, and FinishTracker
            // logs it.
            var serviceCollections = (IServiceCollection)returnObj;
            if (serviceCollections != null)
            {
                // The snapshot is taken before the agent's filter is added, and copied with ToList
                // because the loop below changes the collection.
                List<ServiceDescriptor> serviceDescriptors = serviceCollections
                    .Where(serviceDescriptor => serviceDescriptor.ServiceType == typeof(IStartupFilter)).ToList();
                serviceCollections.AddTransient<IStartupFilter>(provider => new AddEvsavoStartupFilter());

                // Removing and re-adding each earlier filter moves it to the end: with filters [A,
                // B], adding E gives [A, B, E], moving A gives [B, E, A], and moving B gives [E,
                // A, B].
                foreach (ServiceDescriptor serviceDescriptor in serviceDescriptors)
                {
                    serviceCollections.Remove(serviceDescriptor);
                    serviceCollections.Add(serviceDescriptor);
                }
            }
        }

        private static Assembly OnAssemblyResolutionFailure(object sender, ResolveEventArgs args)
        {
            Assembly requestingAssembly = null;

            try
            {
                if (args == null) return null;

                requestingAssembly = TryGetAlreadyLoadedAssemblyFromFullName(args.Name);
            }
            catch
            {
                //Empty catch clause
            }
            // Null lets the runtime continue its normal failure handling.
            return requestingAssembly;
        }
        private static Assembly TryGetAlreadyLoadedAssemblyFromFullName(string fullAssemblyName)
        {
            if (fullAssemblyName == null) return null;

            AssemblyName thisAssemblyName = new AssemblyName(fullAssemblyName);
            var simpleAssemblyName = thisAssemblyName.Name;
            if (simpleAssemblyName == null) return null;

            return TryGetAlreadyLoadedAssemblyBySimpleName(simpleAssemblyName);
        }

        // Falls back to parsing the simple name from FullName when GetName() raises a SecurityException.
        private static string SafeGetAssemblySimpleName(Assembly assembly)
        {
            try
            {
                return assembly.GetName().Name;
            }
            catch (System.Security.SecurityException)
            {
                // Parse simple name from FullName string.
                var fullName = assembly.FullName;
                if (fullName == null) return null;
                int commaIdx = fullName.IndexOf(',');
                return commaIdx >= 0 ? fullName.Substring(0, commaIdx) : fullName;
            }
        }

        private static Assembly TryGetAlreadyLoadedAssemblyBySimpleName(string simpleAssemblyName)
        {
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded == null) continue;
                // Ordinal, case-sensitive compare; the first loaded match wins, and the version is
                // never checked.
                if (string.Equals(SafeGetAssemblySimpleName(loaded), simpleAssemblyName, StringComparison.Ordinal))
                    return loaded;
            }
            return null;
        }
    }

}
