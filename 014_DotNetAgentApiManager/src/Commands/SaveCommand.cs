/*
 * Writes the current selection to the Data folder and can then instrument it. Execute first
 * deletes the XML and JSON of each saved assembly missing from the PackageModel. It then writes
 * both files for every distinct assembly name. A copy-script event is raised for each name,
 * whether its files were deleted or written. When IsInstrument is set, the weaver output of all
 * assemblies is joined and sent as one Weaver notification, after the saved message.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DotNetAgent.Api.Manager.Controller;
using DotNetAgent.Api.Manager.Enums;
using DotNetAgent.Api.Manager.Models;
using DotNetAgent.CecilInstrumentation.Constants;
using DotNetAgent.Util;
using JSONAdaptor;

namespace DotNetAgent.Api.Manager.Commands
{
    /// <summary>
    /// Saves the selection (a PackageModel) as one Data\&lt;assembly&gt;.xml, the weaver's XML, and
    /// one Data\&lt;assembly&gt;.json each; the files of assemblies no longer selected go. With
    /// IsInstrument it then runs Weaver.exe on each XML and sends its output as a Weaver
    /// notification.
    /// </summary>
    public class SaveCommand : ApiCommand
    {
        /// <summary>
        /// Set by the caller before Execute; when false, no weaver runs and no Weaver notification
        /// is sent.
        /// </summary>
        public bool IsInstrument { get; set; }

        public override void Execute(object parameter)
        {
            PackageModel packageModel = parameter as PackageModel;
            if (packageModel == null)
            {
                return;
            }
            // Distinct, so a name shared by several models gets one file pair, written once.
            List<string> assemblyNames = packageModel.AssemblyModels.Select(a => a.Name).Distinct().ToList();
            foreach (string xmlPath in Directory.GetFiles(GeneralUtility.DataPath, "*.xml"))
            {
                string assemblyName = Path.GetFileNameWithoutExtension(xmlPath);
                // Cleanup goes by file name, so any *.xml in the Data folder whose name matches no
                // selected assembly is deleted along with its JSON.
                if (!assemblyNames.Contains(assemblyName))
                {
                    File.Delete(xmlPath);
                    File.Delete(GeneralUtility.GetCustomDataFilePath(assemblyName, ".json"));
                    ApiController.Instance.PublishCopyScript(assemblyName);
                }
            }

            StringBuilder weaverOutput = new StringBuilder();
            foreach (string assemblyName in assemblyNames)
            {
                string xmlPath = GeneralUtility.GetCustomDataFilePath(assemblyName, ".xml");
                // The weaver reads Assemblies as a child of the root, so ToXml's element is wrapped.
                new XElement(XmlConstants.CUSTOMINSTRUMENTATION, packageModel.ToXml(assemblyName)).Save(xmlPath);
                JSONFormatter.Instance.WriteToFile(GeneralUtility.GetCustomDataFilePath(assemblyName, ".json"), packageModel.ToJson(assemblyName));
                ApiController.Instance.PublishCopyScript(assemblyName);
                // The weaver runs right after this assembly's XML is saved, so it reads the new
                // file.
                if (IsInstrument)
                {
                    weaverOutput.Append(RunWeaver(xmlPath));
                }
            }
            ApiController.Instance.SendNotification("Custom instrument Method(s) Saved.", LogType.Info, NotifyType.Message);
            if (IsInstrument)
            {
                // Sent whenever instrumenting, even if the weaver printed nothing.
                ApiController.Instance.SendNotification(weaverOutput.ToString(), LogType.Info, NotifyType.Weaver);
            }
        }

        private static string RunWeaver(string xmlPath)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(GeneralUtility.AssemblyWeaverExeFile, "\"" + xmlPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Reads all output before WaitForExit; waiting first could block if the child
                // fills the redirected output buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
