using System;
using System.IO;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Names and folders of the running program. The API manager's files sit beside its exe
    /// (install\AgentApi): AssemblyReader.xml, Weaver.exe, the help document and the Data folder
    /// with one saved &lt;assembly&gt;.xml a package.
    /// </summary>
    public static class GeneralUtility
    {
        /// <summary>
        /// The AppDomain's name without an .exe extension, e.g. "DotNetAgent.TrayIcon".
        /// </summary>
        public static string GetAppDomainName()
        {
            string name = AppDomain.CurrentDomain.FriendlyName;
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }

        public static string AppPath
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        /// <summary>
        /// Created when missing.
        /// </summary>
        public static string DataPath
        {
            get { return Directory.CreateDirectory(Path.Combine(AppPath, "Data")).FullName; }
        }

        public static string AssemblyReaderXmlFile
        {
            get { return Path.Combine(AppPath, "AssemblyReader.xml"); }
        }

        public static string AssemblyWeaverExeFile
        {
            get { return Path.Combine(AppPath, "Weaver.exe"); }
        }

        public static string HelpDocPath
        {
            get { return Path.Combine(AppPath, "Help", "ApiManagerHelp.pdf"); }
        }

        public static string GetCustomDataFilePath(string assemblyName, string extension)
        {
            return Path.Combine(DataPath, assemblyName + extension);
        }

        public static bool HasCustomMethod(string assemblyName)
        {
            return File.Exists(GetCustomDataFilePath(assemblyName, ".xml"));
        }
    }
}
