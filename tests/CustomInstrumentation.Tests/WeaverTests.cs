using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DotNetAgent.AssemblyReader;
using DotNetAgent.CecilInstrumentation;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace CustomInstrumentation.Tests
{
    public class WeaverTests : IDisposable
    {
        /// <summary>
        /// The test output folder, where Sample.exe and Weaver.exe are read from.
        /// </summary>
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own GUID-named folder and
        /// woven files are never shared. Dispose deletes the folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "weaver-" + Guid.NewGuid().ToString("N"));
        private readonly string sample;

        public WeaverTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "app"));
            sample = Path.Combine(dir, "app", "Sample.exe");
            // Each test weaves its own copy. The built Sample.exe stays untouched and serves as
            // the reference for the backup comparison.
            File.Copy(Path.Combine(BinDir, "Sample.exe"), sample);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Runs an assembly under mono and reads all of standard output before waiting, so a full
        /// pipe cannot stall the child. Any non-zero exit code fails the test.
        /// </summary>
        private static string Mono(string exe, string args, string workDir)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workDir
            };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private string Catalogue()
        {
            string xml = Path.Combine(dir, "AssemblyReader.xml");
            Assert.True(new Decompiler(xml).Decompile(new List<string> { sample }));
            return xml;
        }

        /// <summary>Writes a config that keeps only the given methods of SampleApp.Worker and SampleApp.Point.</summary>
        private string WeaveXml(string snk, params string[] methods)
        {
            XElement root = XElement.Load(Catalogue());
            XElement assembly = root.Element("Assemblies").Element("Assembly");
            // The key path goes into StrongNameKey exactly as given. The signing test passes a
            // file path here.
            assembly.SetAttributeValue("StrongNameKey", snk);
            // Drops every class except Worker and Point, then every method whose name is not
            // listed. Methods are matched by name, so listing Add keeps both overloads.
            assembly.Elements("Class").Where(c => c.Attribute("Name").Value != "Worker" && c.Attribute("Name").Value != "Point").Remove();
            assembly.Descendants("Method").Where(m => !methods.Contains(m.Attribute("Name").Value)).Remove();
            string path = Path.Combine(dir, "weave.xml");
            root.Save(path);
            return path;
        }

        /// <summary>
        /// Looks only in SampleApp.Worker and returns every overload with the given name.
        /// </summary>
        private static MethodDefinition[] Methods(string path, string name)
        {
            return AssemblyDefinition.ReadAssembly(path).MainModule.GetType("SampleApp.Worker").Methods.Where(m => m.Name == name).ToArray();
        }

        /// <summary>
        /// A method counts as woven only when it has both the DotNetAgentApiAttribute and a finally
        /// handler.
        /// </summary>
        private static bool IsWoven(MethodDefinition method)
        {
            return method.CustomAttributes.Any(a => a.AttributeType.FullName == "DotNetAgent.Api.DotNetAgentApiAttribute")
                && method.Body.ExceptionHandlers.Any(h => h.HandlerType == ExceptionHandlerType.Finally);
        }

        [Fact]
        public void DecompilerCataloguesClassesAndMethods()
        {
            XElement root = XElement.Load(Catalogue());
            Assert.Equal("DotNet", root.Element("Platform").Attribute("Type").Value);
            XElement assembly = root.Element("Assemblies").Element("Assembly");
            Assert.Equal("Sample", assembly.Attribute("Name").Value);
            Assert.Equal(sample, assembly.Attribute("Path").Value);
            XElement worker = assembly.Elements("Class").Single(c => c.Attribute("Name").Value == "Worker");
            Assert.Equal("SampleApp", worker.Attribute("NameSpace").Value);
            // Both Add overloads appear as separate entries, in the order they are declared.
            Assert.Equal(new[] { ".ctor", "Run", "Add", "Add", "Fail", "Twice" }, worker.Elements("Method").Select(m => m.Attribute("Name").Value));
            XElement add = worker.Elements("Method").First(m => m.Attribute("Name").Value == "Add");
            // The first Add is the two-argument overload. Its parameter types use short names,
            // while the return type is fully qualified.
            Assert.Equal("Int32,Int32", add.Attribute("Params").Value);
            Assert.Equal("System.Int32", add.Attribute("ReturnType").Value);
        }

        [Fact]
        public void WeaverWrapsListedMethodsWhichStillReturnAndThrow()
        {
            // Output of the unwoven copy, kept for comparison with the woven run.
            string original = Mono(sample, "", dir);
            string weaver = Path.Combine(BinDir, "Weaver.exe");
            string xml = WeaveXml("", ".ctor", "Run", "Add", "Fail", "Scale");

            // A successful weave prints nothing. It keeps the untouched assembly as
            // Backup/Sample_old.exe and also writes Backup/Sample_instrumented.exe.
            Assert.Equal("", Mono(weaver, "\"" + xml + "\"", dir));
            Assert.Equal(File.ReadAllBytes(Path.Combine(BinDir, "Sample.exe")), File.ReadAllBytes(Path.Combine(dir, "app", "Backup", "Sample_old.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "app", "Backup", "Sample_instrumented.exe")));

            // The constructor's try starts after its field initializers and base constructor call.
            MethodDefinition ctor = Methods(sample, ".ctor").Single();
            Assert.Contains(ctor.Body.Instructions.TakeWhile(i => i != ctor.Body.ExceptionHandlers[0].TryStart), i => i.OpCode == OpCodes.Call && ((MethodReference)i.Operand).Name == ".ctor");

            string woven = Mono(sample, "", dir);
            // The start JSON is written with no line break, so the method's own console output
            // follows it on the same line.
            Assert.Contains("{\"ai\":\"start\",\"this\":\"SampleApp.Worker\",\"cn\":\"Worker\",\"mn\":\".ctor\"}Worker created", woven);
            Assert.Contains("{\"ai\":\"start\",\"this\":\"SampleApp.Worker\",\"cn\":\"Worker\",\"mn\":\"Run\"}Run called, count=1", woven);
            Assert.Matches("\\{\"ai\":\"stop\",\"jp\":\"SampleApp.Worker.Worker.Add\",\"et\":\"[0-9.,]+\"\\}", woven);
            // Fail throws, so only the prefix of its stop line is matched.
            Assert.Contains("{\"ai\":\"stop\",\"jp\":\"SampleApp.Worker.Worker.Fail\"", woven);
            // An instance method of a struct: its receiver is boxed for the tracker, the method still changes the value itself.
            Assert.Contains("{\"ai\":\"start\",\"this\":\"SampleApp.Point\",\"cn\":\"Point\",\"mn\":\"Scale\"}", woven);
            Assert.Matches("\\{\"ai\":\"stop\",\"jp\":\"SampleApp.Point.Point.Scale\",\"et\":\"[0-9.,]+\"\\}", woven);
            // The program's own lines are unchanged: results, the early return and the caught exception.
            var plain = woven.Split('\n').Select(l => Regex.Replace(l, "\\{[^}]*\\}", "")).Where(l => l.Length > 0);
            Assert.Equal(original.Split('\n').Where(l => l.Length > 0), plain);

            // A second weave reports methods that already carry the marker. With the et times
            // removed, the program's output matches the first woven run, so nothing was wrapped
            // twice.
            string again = Mono(weaver, "\"" + xml + "\"", dir);
            Assert.Contains("Method [System.Void SampleApp.Worker::Run()] is already Instrumented.", again);
            Assert.Equal(Regex.Replace(woven, "\"et\":\"[^\"]*\"", ""), Regex.Replace(Mono(sample, "", dir), "\"et\":\"[^\"]*\"", ""));
        }

        [Fact]
        public void WeaverEndsQuietlyOnMissingXmlOrAssembly()
        {
            string weaver = Path.Combine(BinDir, "Weaver.exe");
            string xml = WeaveXml("", "Run");
            // Points the catalogue at an assembly that does not exist.
            File.WriteAllText(xml, File.ReadAllText(xml).Replace(sample, Path.Combine(dir, "missing.exe")));
            byte[] before = File.ReadAllBytes(sample);

            // A missing XML file and a missing assembly both end with exit code 0 and no output,
            // and the copy stays byte for byte the same.
            Assert.Equal("", Mono(weaver, "\"" + Path.Combine(dir, "none.xml") + "\"", dir));
            Assert.Equal("", Mono(weaver, "\"" + xml + "\"", dir));
            Assert.Equal(before, File.ReadAllBytes(sample));
        }

        [Fact]
        public void ManagerSelectsEveryOverloadOfListedInstanceMethodsOnly()
        {
            string xml = WeaveXml("", "Add", "Twice");
            new CustomInstrumentationManager(xml).Instrument();

            // Both Add overloads are woven. The static Twice is not woven even though it is
            // listed, and Run, which is not listed, stays plain.
            Assert.Equal(2, Methods(sample, "Add").Count(IsWoven));
            Assert.False(IsWoven(Methods(sample, "Twice").Single()));
            Assert.False(IsWoven(Methods(sample, "Run").Single()));
        }

        [Fact]
        public void ManagerSignsOnlyWhenTheKeyFileExists()
        {
            string snk = Path.Combine(dir, "key.snk");
            byte[] original = File.ReadAllBytes(sample);
            // The key file does not exist yet, so the method is still woven but the assembly gets
            // no public key.
            new CustomInstrumentationManager(WeaveXml(snk, "Run")).Instrument();
            Assert.True(IsWoven(Methods(sample, "Run").Single()));
            Assert.False(CustomInstrumentationManager.HasPublicKey(sample));

            // Restores the unwoven copy, so the second run does not meet methods that are already
            // woven.
            File.WriteAllBytes(sample, original);
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                // Writes the key pair as a CSP blob with the private part, as the key file the
                // manager signs with.
                File.WriteAllBytes(snk, rsa.ExportCspBlob(true));
            }
            new CustomInstrumentationManager(WeaveXml(snk, "Run")).Instrument();
            Assert.True(IsWoven(Methods(sample, "Run").Single()));
            Assert.True(CustomInstrumentationManager.HasPublicKey(sample));
        }

        [Fact]
        public void ManagerFindsNothingWithoutAssembliesElement()
        {
            XElement root = XElement.Load(WeaveXml("", "Run"));
            string xml = Path.Combine(dir, "flat.xml");
            // Saves only the Assemblies element as the document root, so the file has no
            // Assemblies child and the manager finds no assembly to weave.
            root.Element("Assemblies").Save(xml);
            byte[] before = File.ReadAllBytes(sample);

            new CustomInstrumentationManager(xml).Instrument();
            Assert.Equal(before, File.ReadAllBytes(sample));
        }
    }
}
