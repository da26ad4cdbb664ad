/*
 * Runs the API manager's catalogue, selection, save, weave and IIS recycle flows end to end
 * through the ApiController singleton and its commands. Each test copies Sample.exe and
 * DotNetAgent.Api.dll into a fresh temp folder. The manager's catalogue XML and Data folder live
 * beside the binaries and outlast a test, so they are cleared both in the constructor and in
 * Dispose. ReadAssembly or LoadXml fills the catalogue. LoadSourceModel and LoadOutputModel read
 * the catalogue and the saved selection back as PackageModels. SaveCommand or ProcessCommand write
 * the per-assembly XML and JSON under Data. Controller notifications are collected so tests can
 * check the last message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using DotNetAgent.Api.Manager.ApiEventArgs;
using DotNetAgent.Api.Manager.Commands;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.Interfaces.Views;
using DotNetAgent.Api.Manager.Models;
using DotNetAgent.Api.Manager.Presenters;
using DotNetAgent.Api.Manager.ViewModels;
using DotNetAgent.CecilInstrumentation.Models;
using DotNetAgent.Util;
using Xunit;

namespace ApiManager.Tests
{
    /// <summary>
    /// Drives the API manager through its controller, presenters and commands. Mono has no
    /// PresentationFramework/PresentationCore, so the window, App and the tree view-models (their
    /// base holds a System.Windows.Visibility) are not loaded; what they hand on is built here.
    /// The manager's files sit in its own folder (the test's bin): AssemblyReader.xml and Data\.
    /// One class, so the tests never share those files at once.
    /// </summary>
    public class ApiManagerTests : IDisposable
    {
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "apimanager-" + Guid.NewGuid().ToString("N"));
        private readonly string sample;
        private readonly string api;
        /// <summary>
        /// Filled by the OnNotify handler; since the controller is shared, the handler is removed
        /// in Dispose so later tests do not write into this list.
        /// </summary>
        private readonly List<ApiNotifyEventArgs> notifications = new List<ApiNotifyEventArgs>();

        public ApiManagerTests()
        {
            Clean();
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            sample = Path.Combine(dir, "app", "Sample.exe");
            api = Path.Combine(dir, "app", "DotNetAgent.Api.dll");
            // Tests move, weave and run these copies, so the binaries in bin stay untouched.
            File.Copy(Path.Combine(BinDir, "Sample.exe"), sample);
            File.Copy(Path.Combine(BinDir, "DotNetAgent.Api.dll"), api);
            ApiController.Instance.OnNotify += Notified;
        }

        public void Dispose()
        {
            ApiController.Instance.OnNotify -= Notified;
            Clean();
            Directory.Delete(dir, true);
        }

        private void Notified(object sender, ApiNotifyEventArgs e)
        {
            notifications.Add(e);
        }

        private static void Clean()
        {
            File.Delete(GeneralUtility.AssemblyReaderXmlFile);
            Directory.Delete(GeneralUtility.DataPath, true);
        }

        private static string[] SourceNames()
        {
            // Names come back in the order the catalogue file holds them.
            return ApiController.Instance.LoadSourceModel(GeneralUtility.AssemblyReaderXmlFile).AssemblyModels.Select(a => a.Name).ToArray();
        }

        /// <summary>
        /// A method on its own in its assembly and class, as MethodViewModel.GetAssemblyModel hands it on.
        /// </summary>
        private static AssemblyModel Method(PackageModel source, string className, string methodName)
        {
            // Single throws unless the package holds exactly one assembly and exactly one class of
            // that name. The copy keeps the assembly's attributes but carries just the one method.
            // First takes the first overload when a name repeats, as Add does in Worker.
            AssemblyModel assembly = source.AssemblyModels.Single();
            ClassModel cls = assembly.ClassModels.Single(c => c.Name == className);
            AssemblyModel single = new AssemblyModel(assembly.Name, assembly.Path, assembly.FullName, assembly.Architecture, assembly.Runtime, assembly.Snk);
            ClassModel singleClass = new ClassModel(cls.Name, cls.NameSpace);
            singleClass.AddMethodModel(cls.MethodModels.First(m => m.Name == methodName));
            single.AddClassModel(singleClass);
            return single;
        }

        /// <summary>
        /// Runs what is queued on the dispatcher (DestinationPresenter defers its start to it).
        /// </summary>
        private static void Pump()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // The frame ends only when this Background-priority callback runs, so PushFrame first
            // drains work queued at higher priorities.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        private static string Mono(string exe)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full pipe buffer from blocking the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private string WriteXml(string name, string path)
        {
            string xml = Path.Combine(dir, name + ".xml");
            // Writes a one-assembly XML with class Other.Job and method Run; the assembly file at
            // path need not exist for LoadXml to accept it.
            File.WriteAllText(xml, "<CustomInstrumentation><Assemblies><Assembly Name='" + name + "' Path='" + path + "' FullName='" + name
                + "' Architecture='x64' Runtime='.NET 4.0' StrongNameKey=''><Class Name='Job' NameSpace='Other'><Method Name='Run' Params='' ReturnType='System.Void'/>"
                + "</Class></Assembly></Assemblies></CustomInstrumentation>");
            return xml;
        }

        private class DestinationView : IDestinationView
        {
            /// <summary>
            /// The presenter sets this; the removal test reads it back as the PackageViewModel
            /// after a reset.
            /// </summary>
            public object DataContext { get; set; }
        }

        [Fact]
        public void CommandLineCataloguesAndSavesEveryMethodOfTheNamedAssemblies()
        {
            // A saved selection: one method of Sample, and another assembly.
            Assert.True(ApiController.Instance.ReadAssembly(new List<string> { sample }));
            PackageModel saved = ApiController.Instance.LoadSourceModel(WriteXml("Other", Path.Combine(dir, "Other.dll")));
            saved.AddAssemblyModel(Method(ApiController.Instance.LoadSourceModel(GeneralUtility.AssemblyReaderXmlFile), "Worker", "Run"));
            // This first save writes Data files for Other and for Sample, with Sample holding only
            // Worker.Run.
            new SaveCommand().Execute(saved);

            // App.AddPackageMethods, step by step: `DotNetAgent.Api.Manager.exe <sample> <api>`.
            List<string> paths = new List<string> { sample, api };
            ApiController.Instance.ReadAssembly(paths);
            PackageModel sourceModel = ApiController.Instance.LoadSourceModel(GeneralUtility.AssemblyReaderXmlFile);
            PackageModel destinationModel = ApiController.Instance.LoadOutputModel();
            foreach (string name in paths.Select(Path.GetFileNameWithoutExtension))
            {
                // Removing before adding replaces each named assembly with its full catalogue
                // entry. Sample grows from one method to all of them, DotNetAgent.Api is added,
                // and Other is left as saved.
                destinationModel.RemoveAssembly(name);
                destinationModel.AddAssemblyModel(sourceModel.AssemblyModels.Find(p => p.Name == name));
            }
            new SaveCommand { IsInstrument = false }.Execute(destinationModel);

            Assert.Equal(new[] { "Sample", "DotNetAgent.Api" }, SourceNames());
            // Other survives from the first save, so three assemblies have files.
            Assert.Equal(new[] { "DotNetAgent.Api", "Other", "Sample" }, Directory.GetFiles(GeneralUtility.DataPath, "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n));
            XElement worker = XElement.Load(GeneralUtility.GetCustomDataFilePath("Sample", ".xml")).Descendants("Class").Single(c => c.Attribute("Name").Value == "Worker");
            // Every Worker method is listed, the constructor and both Add overloads included.
            Assert.Equal(new[] { ".ctor", "Add", "Add", "Fail", "Run", "Twice" }, worker.Elements("Method").Select(m => m.Attribute("Name").Value));
            string json = File.ReadAllText(GeneralUtility.GetCustomDataFilePath("Sample", ".json"));
            Assert.StartsWith("{\"Sample\":{", json);
            // The JSON maps each namespace-qualified class to its methods and each method to a
            // component; the class name serves as the component when none was chosen.
            Assert.Contains("\"SampleApp.Worker\":{\".ctor\":\"Worker\",\"Run\":\"Worker\",\"Add\":\"Worker\",\"Fail\":\"Worker\",\"Twice\":\"Worker\"}", json);
            Assert.True(File.Exists(GeneralUtility.GetCustomDataFilePath("DotNetAgent.Api", ".json")));
        }

        [Fact]
        public void SelectedMethodsAreSavedWovenAndRemoved()
        {
            DestinationView view = new DestinationView();
            new DestinationPresenter(view);
            // Lets the presenter's deferred start run before any selection is published.
            Pump();
            Assert.True(ApiController.Instance.ReadAssembly(new List<string> { sample }));
            PackageModel source = ApiController.Instance.LoadSourceModel(GeneralUtility.AssemblyReaderXmlFile);
            List<AssemblyModel> selected = new List<AssemblyModel> { Method(source, "Worker", "Run"), Method(source, "Worker", "Add") };

            // Select, then Instrument: saved, then Weaver.exe weaves the saved XML.
            ApiController.Instance.PublishAPIAdded(selected);
            // A save while the assembly is missing writes nothing and leaves the change to save later.
            File.Move(sample, sample + ".away");
            // Sample.exe is moved away so this save finds the assembly missing; it is moved back
            // before the asserts so the later Instrument call can find it.
            new ProcessCommand().Execute("Save");
            File.Move(sample + ".away", sample);
            Assert.Equal("Assembly [ Sample ] not exists.", notifications.Last().Message);
            Assert.False(File.Exists(GeneralUtility.GetCustomDataFilePath("Sample", ".xml")));
            // Instrument saves the change left pending by the failed save and then weaves; the XML
            // holds just the two selected methods.
            new ProcessCommand().Execute("Instrument");
            XElement saved = XElement.Load(GeneralUtility.GetCustomDataFilePath("Sample", ".xml"));
            Assert.Equal(new[] { "Add", "Run" }, saved.Descendants("Method").Select(m => m.Attribute("Name").Value));
            Assert.Contains(notifications, n => n.NotifyType == NotifyType.Weaver);
            // Running the woven copy shows three things. The tracker's start record is printed
            // before Run's own output. The Add join point is present. The unselected constructor
            // is left unwoven.
            string woven = Mono(sample);
            Assert.Contains("{\"ai\":\"start\",\"this\":\"SampleApp.Worker\",\"cn\":\"Worker\",\"mn\":\"Run\"}Run called, count=1", woven);
            Assert.Contains("\"jp\":\"SampleApp.Worker.Worker.Add\"", woven);
            Assert.DoesNotContain("\"mn\":\".ctor\"", woven);

            // Nothing changed since: no save.
            new ProcessCommand().Execute("Save");
            // With the selection unchanged since Instrument, the save is skipped.
            Assert.Equal("No changes to save.", notifications.Last().Message);

            // Removing every method of the assembly and saving drops its files; a reset loads the (empty) saved selection.
            ApiController.Instance.PublishAPIRemoved(selected);
            new ProcessCommand().Execute("Save");
            // Once no method of Sample is selected, the save deletes its files, leaving Data
            // empty.
            Assert.Empty(Directory.GetFiles(GeneralUtility.DataPath));
            ApiController.Instance.PublishReset();
            // Reset reloads the view's package from the saved selection, now empty.
            Assert.Empty(((PackageViewModel)view.DataContext).GetPackageModel().AssemblyModels);
        }

        [Fact]
        public void RemovedAssemblyLeavesTheCatalogueAndUndoLoadBringsThePreviousOneBack()
        {
            ApiController.Instance.ReadAssembly(new List<string> { sample, api });
            // The second removal of the same path reports false since the assembly is already
            // gone.
            Assert.True(ApiController.Instance.RemoveAssembly(api));
            Assert.False(ApiController.Instance.RemoveAssembly(api));
            Assert.Equal(new[] { "Sample" }, SourceNames());

            // LoadXml replaces the catalogue with the file's assemblies. UndoLoadXml restores the
            // catalogue from before, and a second undo has nothing left to restore.
            Assert.True(ApiController.Instance.LoadXml(WriteXml("Other", Path.Combine(dir, "Other.dll"))));
            Assert.Equal(new[] { "Other" }, SourceNames());
            Assert.True(ApiController.Instance.UndoLoadXml());
            Assert.Equal(new[] { "Sample" }, SourceNames());
            Assert.False(ApiController.Instance.UndoLoadXml());

            // A file that is no catalogue or weaver XML is refused and changes nothing.
            File.WriteAllText(Path.Combine(dir, "bad.xml"), "<CustomInstrumentation><Assemblies><Assembly Name='x'/></Assemblies></CustomInstrumentation>");
            // This Assembly has only a Name. The load fails and logs an error, the catalogue is
            // kept, and no undo step is added.
            Assert.False(ApiController.Instance.LoadXml(Path.Combine(dir, "bad.xml")));
            Assert.Equal(LogType.Error, notifications.Last().LogType);
            Assert.Equal(new[] { "Sample" }, SourceNames());
            Assert.False(ApiController.Instance.UndoLoadXml());
        }

        [Fact]
        public void RecycleAppPoolCommandRecyclesThroughWebServerManagerWhenWorkerProcessesRun()
        {
            string iis = Path.Combine(dir, "iis.xml");
            // The file lists one site, pool and worker process; the test points IIS_STANDIN_FILE
            // at it and later reads the recycle count back from it.
            File.WriteAllText(iis, "<iis><site name='Default Web Site' id='1'><application path='/' applicationPool='DefaultAppPool' /></site>"
                + "<applicationPool name='DefaultAppPool' /><workerProcess processId='100' appPoolName='DefaultAppPool' /></iis>");
            Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", iis);
            bool? shown = null;
            EventHandler<ToggleEventArgs> toggled = (s, e) => shown = e.IsVisible;
            ApiController.Instance.OnRecycleAppPoolToggled += toggled;
            try
            {
                // With no process named w3wp running, the command reports none, even though the
                // file lists a worker process.
                new RecycleAppPoolCommand().Execute(null);
                Assert.Equal("No worker process(es) running.", notifications.Last().Message);

                // An IIS worker process by name.
                string w3wp = Path.Combine(dir, "w3wp");
                // A copy of sleep named w3wp gives a process that the lookup by name finds. The
                // wait allows up to ten seconds for it to appear, and Kill in finally ends it
                // before its 30 seconds run out.
                File.Copy("/bin/sleep", w3wp);
                using (Process process = Process.Start(w3wp, "30"))
                {
                    try
                    {
                        Assert.True(SpinWait.SpinUntil(() => Process.GetProcessesByName("w3wp").Length > 0, 10000));
                        new RecycleAppPoolCommand().Execute(null);
                    }
                    finally
                    {
                        process.Kill();
                    }
                }
                Assert.Equal("IIS application pools are recycled.", notifications.Last().Message);
                XmlDocument document = new XmlDocument();
                document.Load(iis);
                // One recycle was recorded on DefaultAppPool, and the toggle event passed
                // IsVisible false.
                Assert.Equal("1", document.SelectSingleNode("/iis/applicationPool/@recycles").Value);
                Assert.False(shown);
            }
            finally
            {
                // Both are reset so the handler and the variable do not reach other tests in the
                // process.
                ApiController.Instance.OnRecycleAppPoolToggled -= toggled;
                Environment.SetEnvironmentVariable("IIS_STANDIN_FILE", null);
            }
        }

        [Fact]
        public void SaveWritesTheWeaverXmlUnderARootAndJsonOfClassMethodsToComponents()
        {
            PackageModel package = new PackageModel();
            foreach (string name in new[] { "Shop", "Tools" })
            {
                // Both assemblies get the same Cart class: Remove with no component, and Add with
                // component Billing and the root-tracker flag.
                AssemblyModel assembly = new AssemblyModel(name, "/apps/" + name + ".dll", name + ", Version=1.0.0.0", "x64", ".NET 4.0", "/keys/" + name + ".snk");
                ClassModel cart = new ClassModel("Cart", "Shop.Web");
                cart.AddMethodModel(new MethodModel("Remove", "Cart", "Shop.Web", "", "System.Void", ""));
                cart.AddMethodModel(new MethodModel("Add", "Cart", "Shop.Web", "Int32,String", "System.Boolean", "Billing", true));
                assembly.AddClassModel(cart);
                package.AddAssemblyModel(assembly);
            }
            new SaveCommand().Execute(package);

            // Each assembly gets its own XML under a CustomInstrumentation root, keeping the path
            // and strong-name key. Add is expected first, with IsRootTracker and Component written
            // as attributes.
            XElement root = XElement.Load(GeneralUtility.GetCustomDataFilePath("Shop", ".xml"));
            Assert.Equal("CustomInstrumentation", root.Name.LocalName);
            XElement assemblyElement = root.Element("Assemblies").Elements("Assembly").Single();
            Assert.Equal("/apps/Shop.dll", assemblyElement.Attribute("Path").Value);
            Assert.Equal("/keys/Shop.snk", assemblyElement.Attribute("StrongNameKey").Value);
            Assert.Equal("<Method Name=\"Add\" Params=\"Int32,String\" ReturnType=\"System.Boolean\" IsRootTracker=\"true\" Component=\"Billing\" />",
                assemblyElement.Element("Class").Elements("Method").First().ToString());
            // Remove has no component, so its JSON entry falls back to the class name.
            Assert.Equal("{\"Shop\":{\"Shop.Web.Cart\":{\"Remove\":\"Cart\",\"Add\":\"Billing\"}}}", File.ReadAllText(GeneralUtility.GetCustomDataFilePath("Shop", ".json")));

            // Read back as the saved selection.
            PackageModel output = ApiController.Instance.LoadOutputModel();
            Assert.Equal(new[] { "Shop", "Tools" }, output.AssemblyModels.Select(a => a.Name).OrderBy(n => n));
            // Index 0 works whichever assembly loads first, since both hold the same class.
            MethodModel add = output.AssemblyModels[0].ClassModels[0].MethodModels[0];
            Assert.Equal("Billing", add.Component);
            Assert.True(add.IsRootTracker);
        }
    }
}
