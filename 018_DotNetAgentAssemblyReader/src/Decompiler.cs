using Mono.Cecil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DotNetAgent.AssemblyReader
{
    public class DecompilerSettings
    {
        public string XmlFilePath { get; set; }
        public bool WriteToFile { get; set; }
    }

    public class Decompiler
    {
        string assemblyReaderXmlFilePath = string.Empty;
        /// <summary>
        /// Root of the output document; Platform sits here directly, and assembliesRoot is attached
        /// only just before writing.
        /// </summary>
        XElement rootTree = new XElement("AssemblyReader");
        XElement assembliesRoot = new XElement("Assemblies");

        public Decompiler(string assemblyReaderXmlFilePath)
        {
            this.assemblyReaderXmlFilePath = assemblyReaderXmlFilePath;
            Initialize();
        }

        /// <summary>
        /// Copies the saved Platform element and Assembly entries into the in-memory trees; a
        /// missing file or any load error leaves both trees empty.
        /// </summary>
        private void Initialize()
        {
            try
            {
                if (!File.Exists(assemblyReaderXmlFilePath))
                    return;

                XDocument xmlDocument = new XDocument();
                XElement assemblyReaderTree = XElement.Load(assemblyReaderXmlFilePath);

                if (assemblyReaderTree != null)
                {
                    if (assemblyReaderTree.Elements("Platform").Any())
                    {
                        XElement platform = assemblyReaderTree.Element("Platform");
                        rootTree.Add(platform);
                    }

                    if (assemblyReaderTree.Elements("Assemblies").Any())
                    {
                        IEnumerable<XElement> assemblies = assemblyReaderTree.Element("Assemblies").Elements("Assembly");
                        assembliesRoot.Add(assemblies);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// True once the XML file exists at the configured path.
        /// </summary>
        public bool FileCreated
        {
            get
            {
                return File.Exists(assemblyReaderXmlFilePath);
            }
        }

        /// <summary>
        /// 어셈블리 정보 파일(자바:JAR .NET:DLL, EXE) 하나를 분석하여, AssemblyReader Xml TreeNode를 생성한다.
        /// </summary>
        /// <param name="assemblyFilePath">분석할 어셈블리 파일 경로</param>
        /// <param name="assembliesRoot">분석결과 Xml TreeNode를 저장할 Root Element</param>
        private bool Decompile(string assemblyFilePath, XElement assembliesRoot)
        {
            bool result = false;

            try
            {
                if (!File.Exists(assemblyFilePath))
                    return false;

                // Drops the previous entry for the same path so a rerun does not duplicate it; the
                // comparison is an exact string match, and the break ends the loop right after the
                // removal.
                foreach (var assemblyElement in assembliesRoot.Descendants("Assembly"))
                {
                    if (assemblyElement.Attribute("Path").Value == assemblyFilePath)
                    {
                        assemblyElement.Remove();
                        break;
                    }
                }

                AssemblyDefinition targetAssemblyDef = AssemblyDefinition.ReadAssembly(assemblyFilePath);

                XElement newAssemblyElement = new XElement("Assembly",
                                             new XAttribute("Name", Path.GetFileNameWithoutExtension(assemblyFilePath)),
                                             new XAttribute("FullName", targetAssemblyDef.FullName),
                                             new XAttribute("Architecture", GetArchitecture(targetAssemblyDef.MainModule)),
                                             new XAttribute("Runtime", GetRuntime(targetAssemblyDef.MainModule.Runtime)),
                                             new XAttribute("Path", assemblyFilePath),
                                             new XAttribute("StrongNameKey", string.Empty));

                assembliesRoot.Add(newAssemblyElement);

                // MainModule.Types lists top-level types only, so nested classes get no Class
                // element.
                foreach (TypeDefinition targetTypeDef in targetAssemblyDef.MainModule.Types)
                {
                    // The compiler-generated <Module> type, enums and interfaces are left out;
                    // structs and delegates still pass.
                    if (targetTypeDef.Name == "<Module>" || targetTypeDef.IsEnum || targetTypeDef.IsInterface)
                        continue;

                    XElement classElement = new XElement("Class",
                                                new XAttribute("Name", targetTypeDef.Name),
                                                new XAttribute("NameSpace", targetTypeDef.Namespace));
                    newAssemblyElement.Add(classElement);

                    // Methods includes constructors and property or event accessors, so names like
                    // .ctor or get_X appear too.
                    foreach (MethodDefinition targetMethodDef in targetTypeDef.Methods)
                    {
                        XElement methodElement = new XElement("Method",
                                                     new XAttribute("Name", targetMethodDef.Name),
                                                     new XAttribute("ReturnType", targetMethodDef.MethodReturnType.ReturnType.FullName),
                                                     new XAttribute("Params", ParamConverter.ConvertParams(targetMethodDef.Parameters))
                                                     );

                        classElement.Add(methodElement);
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Maps Cecil's runtime enum to a display string; a value not listed here gives an empty
        /// string.
        /// </summary>
        private string GetRuntime(TargetRuntime runtime)
        {
            string resultString = string.Empty;
            switch (runtime)
            {
                case TargetRuntime.Net_1_0:
                    resultString = ".NET 1.0";
                    break;
                case TargetRuntime.Net_1_1:
                    resultString = ".NET 1.1";
                    break;
                case TargetRuntime.Net_2_0:
                    resultString = ".NET 2.0";
                    break;
                case TargetRuntime.Net_4_0:
                    resultString = ".NET 4.0";
                    break;
            }

            return resultString;
        }

        private string GetArchitecture(ModuleDefinition module)
        {
            TargetArchitecture architecture = module.Architecture;
            switch (architecture)
            {
                // Preferred32Bit is tested first because a 32-bit-preferred image also carries the
                // Required32Bit flag, so the reverse order would label it x86; an I386 image with
                // neither flag is AnyCPU.
                case TargetArchitecture.I386:
                    if ((module.Attributes & ModuleAttributes.Preferred32Bit) != 0) return "AnyCPU (32-bit preferred)";
                    if ((module.Attributes & ModuleAttributes.Required32Bit) != 0) return "x86";
                    return "AnyCPU (64-bit preferred)";
                case TargetArchitecture.AMD64:
                    return "x64";
                case TargetArchitecture.IA64:
                    return "Itanium";
            }

            // Any other architecture, for example ARM, is reported by its enum name.
            architecture = module.Architecture;
            return architecture.ToString();
        }

        /// <summary>
        /// 플랫폼 파일(자바:JAR .NET:DLL, EXE) 경로의 리스트를 전달받아, 해당 파일들에 대한 리플렉션 정보 파일을 생성한다.
        /// </summary>
        /// <param name="assemblyPaths">분석할 어셈블리 파일들의 경로</param>
        public bool Decompile(List<string> assemblyPaths)
        {
            // A null list returns false before any work; an empty list makes the index below
            // throw, and the catch returns false.
            if (assemblyPaths == null)
                return false;

            bool result = false;

            try
            {
                // The platform type is taken from the first path only, whatever the rest of the
                // list holds.
                AddPlatform(assemblyPaths[0]);

                for (int i = 0; i < assemblyPaths.Count; i++)
                {
                    // The result for each assembly is ignored, so one missing or unreadable file
                    // is skipped and the others are still written.
                    Decompile(assemblyPaths[i], assembliesRoot);
                }

                if (rootTree != null)
                {
                    if (assembliesRoot != null)
                    {
                        rootTree.Add(assembliesRoot);
                    }

                    XmlWriterSettings setting = new XmlWriterSettings();
                    // CheckCharacters is off so names holding characters invalid in XML do not
                    // abort the write.
                    setting.CheckCharacters = false;
                    setting.Indent = true;
                    setting.Encoding = Encoding.UTF8;
                    XmlWriter writer = XmlWriter.Create(assemblyReaderXmlFilePath, setting);
                    rootTree.WriteTo(writer);
                    writer.Close();
                }

                result = true;
            }
            catch (Exception ex)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Sets Platform Type to DotNet for .exe or .dll and Java for .jar, case-sensitively, and
        /// to an empty string for anything else. It only acts while no XML file exists yet;
        /// otherwise the platform loaded by Initialize is kept.
        /// </summary>
        private void AddPlatform(string firstAssemblyPath)
        {
            string platformType = string.Empty;
            string extension = Path.GetExtension(firstAssemblyPath);

            if (extension.Equals(".exe") || extension.Equals(".dll"))
            {
                platformType = "DotNet";
            }
            else if (extension.Equals(".jar"))
                platformType = "Java";

            XElement platformElement = new XElement("Platform");

            if (!File.Exists(assemblyReaderXmlFilePath))
            {
                // Removes an earlier Platform element so rootTree never holds two.
                if (rootTree.Elements("Platform").Any())
                {
                    rootTree.Element("Platform").Remove();
                }

                platformElement.Add(new XAttribute("Type", platformType));
                rootTree.Add(platformElement);
            }
        }
    }

    /// <summary>
    /// Cecil의 MethodDefinition.Parameters를 이용해서 파라매터 리스트를 변환한다.예: "Int32,String"
    /// </summary>
    class ParamConverter
    {
        /// <summary>
        /// Joins each parameter's short type name with commas, with no namespace.
        /// </summary>
        public static string ConvertParams(Collection<ParameterDefinition> parameters)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (ParameterDefinition targetParamDef in parameters)
            {
                // For (int a, string b) this builds "Int32,String," and the trailing comma is cut
                // below, giving "Int32,String"; a by-ref int shows as "Int32&".
                stringBuilder.Append(targetParamDef.ParameterType.Name).Append(",");
            }

            // With no parameters the builder stays empty and the result is an empty string.
            if (stringBuilder.Length > 0)
            {
                stringBuilder = stringBuilder.Remove(stringBuilder.Length - 1, 1);
            }

            return stringBuilder.ToString();
        }
    }
}
