using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using DotNetHook;
using Xunit;

namespace Hook.Tests
{
    // The hook resolves the agent's assemblies from the agent home named by the environment.
    public class MiddlewareTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "hook-" + Guid.NewGuid().ToString("N"));

        public MiddlewareTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CYTATEC_HOME", null);
            Environment.SetEnvironmentVariable("CORECLR_EVSAVO_HOME", null);
        }

        // Writes an empty assembly with the given identity into the folder.
        private static string SaveAssembly(string folder, string name, string version)
        {
            Directory.CreateDirectory(folder);
            var asmName = new AssemblyName(name) { Version = new Version(version) };
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name, name + ".dll");
            builder.Save(name + ".dll");
            return Path.Combine(folder, name + ".dll");
        }

        // Each scenario runs in a fresh application domain, as a monitored process would, so that loads don't carry over.
        public class Probe : MarshalByRefObject
        {
            public string Load(string name)
            {
                new Middleware().SetupAppDomain();
                return Assembly.Load(name).Location;
            }
        }

        private static string LoadInNewDomain(string name)
        {
            AppDomain domain = AppDomain.CreateDomain("probe", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var probe = (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
                return probe.Load(name);
            }
            finally { AppDomain.Unload(domain); }
        }

        [Fact]
        public void AgentAssembliesResolveFromAgentHome()
        {
            string util = SaveAssembly(root, "DotNetAgent.Util", "1.0.0.1");
            string agent = SaveAssembly(root, "DotNetAgent", "1.0.0.1");
            Environment.SetEnvironmentVariable("CYTATEC_HOME", root);

            Assert.Equal(Path.GetFullPath(util), LoadInNewDomain("DotNetAgent.Util"));
            Assert.Equal(Path.GetFullPath(agent), LoadInNewDomain("DotNetAgent"));
        }

        [Fact]
        public void CoreStoreIsUsedWhenOnlyItsHomeIsSetAndOtherNamesAreLeftAlone()
        {
            // The store path is joined with backslashes; on Linux that names one folder with backslashes in its name.
            string store = Path.Combine(root, @"store\x64\netcoreapp2.0\dotnetagent.util\1.0.0\lib\netcoreapp2.0");
            string util = SaveAssembly(store, "DotNetAgent.Util", "1.0.0.1");
            Environment.SetEnvironmentVariable("CORECLR_EVSAVO_HOME", root);
            SaveAssembly(root, "Other.Library", "1.0.0.0");

            Assert.Equal(Path.GetFullPath(util), LoadInNewDomain("DotNetAgent.Util"));
            Assert.Throws<FileNotFoundException>(() => LoadInNewDomain("Other.Library"));
        }
    }
}
