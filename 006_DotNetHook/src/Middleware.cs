/*
 * Loads the agent's assemblies on demand by handling the app domain's assembly-resolve event. When
 * the runtime cannot find an assembly whose name starts with one of two agent prefixes, the
 * handler looks for the DLL in the directory named by one environment variable, then in a
 * versioned store path under another, and loads it from disk. Any failure yields null, so the
 * runtime's normal load error follows.
 */
using System;
using System.IO;
using System.Reflection;

namespace DotNetHook
{
    public class Middleware: IMiddleware
    {
        private const string DOTNETAGENT = "DotNetAgent";

        private const string DOTNETAGENT_UTIL = "DotNetAgent.Util";

        /// <summary>
        /// Must run before any agent type is first needed, or the resolver is not yet in place; a
        /// failed registration is silently ignored.
        /// </summary>
        public void SetupAppDomain()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }
            catch
            {

            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;

            try
            {
                // The Util prefix is tested first because "DotNetAgent.Util" also starts with
                // "DotNetAgent"; in the reverse order a Util request would load DotNetAgent.dll.
                if (args.Name.StartsWith(DOTNETAGENT_UTIL))
                {
                    assembly = LoadAgentAssembly(DOTNETAGENT_UTIL);
                }
                else if (args.Name.StartsWith(DOTNETAGENT))
                {
                    assembly = LoadAgentAssembly(DOTNETAGENT);
                }
            }
            catch
            {

            }

            return assembly;
        }

        private Assembly LoadAgentAssembly(string assemblyName)
        {
            Assembly assembly = null;

            try
            {
                string s247Home = Environment.GetEnvironmentVariable("CYTATEC_HOME");

                if (!string.IsNullOrEmpty(s247Home))
                {
                    string agentLocation = Path.Combine(s247Home, assemblyName + ".dll");

                    if (File.Exists(agentLocation))
                    {
                        assembly = Assembly.LoadFrom(agentLocation);
                    }
                }

                // The store location is tried only when the first variable is unset or its file is
                // absent.
                if (assembly == null)
                {
                    string coreClr247Home = Environment.GetEnvironmentVariable("CORECLR_EVSAVO_HOME");

                    if (!string.IsNullOrEmpty(coreClr247Home))
                    {
                        // For "DotNetAgent" this gives
                        // home\store\x64\netcoreapp2.0\dotnetagent\1.0.0\lib\netcoreapp2.0\DotNetAgent.dll:
                        // the folder name is lowercased, the file name keeps its case.
                        string agentLocation = Path.Combine(coreClr247Home, string.Format(@"store\x64\netcoreapp2.0\{0}\1.0.0\lib\netcoreapp2.0", assemblyName.ToLower()), assemblyName + ".dll");

                        if (File.Exists(agentLocation))
                        {
                            assembly = Assembly.LoadFrom(agentLocation);
                        }
                    }
                }
            }
            catch
            {
            }

            return assembly;
        }
    }
}
