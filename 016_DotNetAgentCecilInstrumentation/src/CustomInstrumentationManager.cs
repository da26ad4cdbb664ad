/*
 * Loads a custom-instrumentation XML file into assembly, class and method models, then rewrites
 * each listed assembly on disk so that every matched method passes through
 * AddCustomTrackerInterceptor. The constructor parses the file and flattens it into a pending list
 * of "Namespace.Class.Method" names, each paired with its assembly path. Instrument() visits every
 * configured assembly that exists. Instrument(path, snk) backs up the file, reads it with
 * Mono.Cecil, intercepts the matches, writes it back (signed when the key file exists) and copies
 * the result to Backup. Methods matched in one pass are dropped from the pending list, and
 * failures are reported through CecilController instead of being thrown.
 */
using DotNetAgent.CecilInstrumentation.Common;
using DotNetAgent.CecilInstrumentation.Models;
using JSONAdaptor.JSONParser;
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DotNetAgent.CecilInstrumentation
{
    public class CustomInstrumentationManager
    {
        private const string DOTAGENTAPI = "DotNetAgent.Api.dll";
        private string customConfigFilePath = string.Empty;
        private readonly List<AssemblyModel> assemblyMatchers = new List<AssemblyModel>();
        /// <summary>
        /// Pending configured methods; entries are removed once they have been matched in an
        /// Instrument pass.
        /// </summary>
        private List<InsMethod> toBeMatchedMethods = new List<InsMethod>();
        public CustomInstrumentationManager(string customConfigFilePath)
        {
            this.customConfigFilePath = customConfigFilePath;
            InitializeCustomInstrumentConfig();
        }

        private void InitializeCustomInstrumentConfig()
        {
            // Assemblies must be a direct child of the root element. A missing required attribute
            // makes .Value throw NullReferenceException when AddRange runs the deferred query.
            XElement xCustomConfig = XElement.Load(customConfigFilePath);
            var assemblies = xCustomConfig.Elements(Constants.XmlConstants.ASSEMBLIES);
            var matchedAssemblies = assemblies.Elements(Constants.XmlConstants.ASSEMBLY).Select(xe => new AssemblyModel(
                                                        xe.Attribute(Constants.XmlConstants.NAME).Value,
                                                        xe.Attribute(Constants.XmlConstants.PATH).Value,
                                                        xe.Attribute(Constants.XmlConstants.FULLNAME).Value,
                                                        xe.Attribute(Constants.XmlConstants.ARCHITECTURE).Value,
                                                        xe.Attribute(Constants.XmlConstants.RUNTIME).Value,
                                                        xe.Attribute(Constants.XmlConstants.STRONG_NAME_KEY).Value,
                                                        xe));

            assemblyMatchers.Clear();
            assemblyMatchers.AddRange(matchedAssemblies);

            // Example: NameSpace "A.B", class "C" and method "M" give "A.B.C.M", and an empty
            // namespace gives "C.M". Params and ReturnType are not part of the key, so every
            // overload with that name matches.
            toBeMatchedMethods = new List<InsMethod>((from a in assemblyMatchers
                                                      from cc in a.ClassModels
                                                      from mm in cc.MethodModels
                                                      select new InsMethod
                                                      {
                                                          MethodName = (string.IsNullOrEmpty(mm.NameSpace) ? string.Empty : mm.NameSpace + ".")
                                                                       + mm.ClassName + "." + mm.Name,
                                                          AssemblyMatch = a,
                                                          AssemblyPath = a.Path,
                                                          Snk = a.Snk
                                                      }).ToList());
        }

        public void Instrument()
        {
            foreach (var paths in assemblyMatchers.Select(ap => new { AssemblyPath = ap.Path, SnkPath = ap.Snk }))
            {
                if (File.Exists(paths.AssemblyPath))
                {
                    Instrument(paths.AssemblyPath, paths.SnkPath);
                }
            }
        }

        /// <summary>
        /// This method will inject IL codes in functions to track methods.
        /// </summary>
        public void Instrument(string assemblyPath, string snkPath)
        {
            try
            {
                // Runs before the read so that the _old backup holds the untouched file and
                // DotNetAgent.Api.dll is placed next to the target.
                PreInstrument(assemblyPath);
                var assembly = AssemblyDefinition.ReadAssembly(assemblyPath);
                // A scanned method matches when its DeclaringType.FullName plus name, and its path
                // string, equal a pending entry. The path must equal the configured Path exactly.
                // Only top-level types in MainModule.Types are scanned, so methods of nested types
                // never match.
                var intersectedMethods = (from c in assembly.MainModule.Types
                                          from m in c.Methods
                                          select new InsMethod { MethodDef = m, MethodName = m.DeclaringType.FullName + "." + m.Name, AssemblyPath = assemblyPath }).Where(m => toBeMatchedMethods.Contains(m, new InsMethodEqualityComparer()));
                // Deferred query: it is evaluated again at each enumeration below against the
                // current contents of toBeMatchedMethods.
                var customTrackerInterceptors = from m in intersectedMethods
                                                select new AddCustomTrackerInterceptor(m.MethodDef);
                foreach (var customTracker in customTrackerInterceptors)
                {
                    // The result is ignored. Intercept itself skips static methods and methods
                    // that already carry DotNetAgentApiAttribute.
                    customTracker.Intercept();
                }
                // The assembly is written whenever any method matched, even if Intercept skipped
                // all of them.
                if (intersectedMethods.Count() > 0)
                {
                    if (File.Exists(snkPath))
                    {
                        // With the key file present, the assembly is re-signed with that key pair;
                        // otherwise it is written with no key pair.
                        var key = new StrongNameKeyPair(new FileStream(snkPath, FileMode.Open));
                        assembly.Write(assemblyPath, new WriterParameters { StrongNameKeyPair = key });
                    }
                    else
                    {
                        assembly.Write(assemblyPath);
                    }
                    PostInstrument(assemblyPath);
                }
                // Runs after the write, so a later call for another path no longer matches the
                // same names.
                RemoveInstrumentedMethods(intersectedMethods);
            }
            catch (Exception ex)
            {
                // Any failure while reading, intercepting or writing is reported with the path and
                // message, and the method returns normally.
                CecilController.Instance.RaiseNotify(string.Format("Exception while intrumenting {0}, exception: {1}", assemblyPath, ex.Message));
            }
        }

        /// <summary>
        /// Returns true if the assembly has strong name
        /// </summary>
        public static bool HasPublicKey(string assemblyPath)
        {
            // Reads the whole assembly just to inspect its name's public key.
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(assemblyPath);
            return assembly.Name.HasPublicKey;
        }
        /// <summary>
        /// This method will remove already instrumented methods
        /// </summary>
        private void RemoveInstrumentedMethods(IEnumerable<InsMethod> intersectedMethods)
        {
            // For each matched method, removes the first pending entry with the same name,
            // whatever its assembly path.
            if (intersectedMethods.Count() > 0)
            {
                try
                {
                    foreach (var item in intersectedMethods)
                    {
                        var index = toBeMatchedMethods.FindIndex(m => m.MethodName == item.MethodName);
                        if (index >= 0)
                        {
                            toBeMatchedMethods.RemoveAt(index);
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Copies the rewritten file to Backup/&lt;name&gt;_instrumented&lt;ext&gt;, replacing any
        /// earlier copy; errors are ignored.
        /// </summary>
        private void PostInstrument(string assemblyPath)
        {
            try
            {
                string backupPath = ConstructFilePath(assemblyPath, "_instrumented");
                File.Copy(assemblyPath, backupPath, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies DotNetAgent.Api.dll from the folder of the entry assembly into the target's
        /// folder, then saves Backup/&lt;name&gt;_old&lt;ext&gt;. Both copies overwrite, and any
        /// error is ignored.
        /// </summary>
        private void PreInstrument(string assemblyPath)
        {
            try
            {
                if (!File.Exists(assemblyPath))
                {
                    return;
                }
                var currentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                var dotnetagentapiPath = Path.Combine(currentDirectory, DOTAGENTAPI);
                if (File.Exists(dotnetagentapiPath))
                {
                    var dotnetagentDest = Path.Combine(Path.GetDirectoryName(assemblyPath), DOTAGENTAPI);
                    File.Copy(dotnetagentapiPath, dotnetagentDest, true);
                }
                string backupPath = ConstructFilePath(assemblyPath, "_old");
                File.Copy(assemblyPath, backupPath, true);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Example: "C:\app\Lib.dll" with "_old" gives "C:\app\Backup\Lib_old.dll". The Backup
        /// folder is created if it does not exist.
        /// </summary>
        private string ConstructFilePath(string assemblyPath, string postFix)
        {
            var nameOnly = Path.GetFileNameWithoutExtension(assemblyPath);
            nameOnly += postFix;
            nameOnly += Path.GetExtension(assemblyPath);
            var dir = Path.GetDirectoryName(assemblyPath);
            var backup = dir + Path.DirectorySeparatorChar + "Backup";
            if (!Directory.Exists(backup))
            {
                Directory.CreateDirectory(backup);
            }
            return backup + Path.DirectorySeparatorChar + nameOnly;
        }

        /// <summary>
        /// Entries built from configuration set AssemblyMatch and Snk. Entries built while scanning
        /// an assembly set MethodDef instead.
        /// </summary>
        private class InsMethod
        {
            public string MethodName { get; set; }
            public MethodDefinition MethodDef { get; set; }
            public AssemblyModel AssemblyMatch { get; set; }
            public string AssemblyPath { get; set; }
            public string Snk { get; set; }
        }

        /// <summary>
        /// Equality needs both name and path to match. The hash uses only the name, which equal
        /// items always share.
        /// </summary>
        private class InsMethodEqualityComparer : IEqualityComparer<InsMethod>
        {
            public bool Equals(InsMethod x, InsMethod y)
            {
                return x.MethodName == y.MethodName && x.AssemblyPath == y.AssemblyPath;
            }

            public int GetHashCode(InsMethod obj)
            {
                return obj.MethodName.GetHashCode();
            }
        }

        private class InsMethodComparer : Comparer<InsMethod>
        {
            public override int Compare(InsMethod x, InsMethod y)
            {
                // Returns 0 for equal method names and 1 otherwise.
                return Convert.ToInt32(!(x.MethodName == y.MethodName));
            }
        }
    }
}
