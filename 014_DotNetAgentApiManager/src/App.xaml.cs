/*
 * Starts the WPF application by setting up logging, merging a string resource dictionary, then
 * handling any command-line package paths. When paths are given, it reads those assemblies through
 * ApiController, loads both the source model (from the assembly-reader XML file) and the output
 * model, replaces each named assembly in the output with its source counterpart, saves, and shuts
 * the application down.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading;
using System.Collections.Generic;
using DotNetAgent.Api.Manager.Util;
using DotNetAgent.Util;
using DotNetAgent.Api.Manager.Models;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.CecilInstrumentation.Models;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Api.Manager {
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application {
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            // The logger framework is chosen first; configuration then applies the agent log
            // settings to the shared logger instance.
            AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.log4net);
            AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, new AgentLogConfig());
            this.SetLanguageDictionary();
            // With no arguments this returns at once and the application keeps running; with any
            // arguments it ends with Shutdown.
            this.AddPackageMethods(e.Args);
        }

        private void AddPackageMethods(string[] packagePaths) {
            if (packagePaths.Length == 0) {
                return;
            }

            try {
                List<string> assemblyPaths = new List<string>();
                List<string> rootPackageNames = new List<string>();
                foreach (string packagePath in packagePaths) {
                    // Names come from file names without extension, e.g. C:\pkg\Foo.dll gives Foo,
                    // and must equal AssemblyModel.Name to be found below.
                    rootPackageNames.Add(Path.GetFileNameWithoutExtension(packagePath));
                    assemblyPaths.Add(packagePath);
                }
                ApiController.Instance.ReadAssembly(assemblyPaths);
                PackageModel sourceModel = ApiController.Instance.LoadSourceModel(GeneralUtility.AssemblyReaderXmlFile);
                PackageModel destinationModel = ApiController.Instance.LoadOutputModel();
                foreach (string packageName in rootPackageNames) {
                    // Removing before the lookup means a package missing from the source model is
                    // dropped from the output rather than left stale.
                    destinationModel.RemoveAssembly(packageName);
                    AssemblyModel assemblyModel = sourceModel.AssemblyModels.Find(p => p.Name == packageName);
                    if (assemblyModel != null) {
                        destinationModel.AddAssemblyModel(assemblyModel);
                    }
                }
                SaveCommand command = new SaveCommand();
                command.IsInstrument = false;
                command.Execute(destinationModel);
            }
            catch {
                // Any failure ends processing without saving; the finally block still shuts the
                // application down.
                return;
            }
            finally {
                Shutdown();
            }
        }

        /// <summary>
        /// A null or empty culture falls back to the current thread's culture name, e.g. en-US; the
        /// new dictionary is appended last, so its keys take precedence over earlier merged
        /// dictionaries.
        /// </summary>
        public void SetLanguageDictionary(String culture = null) {
            ResourceDictionary dictionary = new ResourceDictionary();
            if (String.IsNullOrEmpty(culture)) {
                culture = Thread.CurrentThread.CurrentCulture.ToString();
            }
            if (culture == "en-US") {
                dictionary.Source = new Uri("..\\Resources\\StringResources.en-US.xaml", UriKind.Relative);
            }
            else {
                dictionary.Source = new Uri("..\\Resources\\StringResources.en-US.xaml", UriKind.Relative);
            }
            this.Resources.MergedDictionaries.Add(dictionary);
        }
    }
}
