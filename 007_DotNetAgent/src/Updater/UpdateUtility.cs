/*
 * Static helpers for the .NET Core agent update. Each path helper combines
 * AgentUtility.GetHomePath with a fixed subfolder and returns an empty string instead of throwing
 * when the path cannot be built. The class also removes *_old.dll backups, runs an install script
 * through PowerShell or bash while capturing its output, and picks the platform's install script.
 * The URL constants take a host for their {0} slot, or a fixed default host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using WelreRel.DotNetAgent.Logging;
using DotNetAgent.Util;

namespace DotNetAgent.Updater
{
    public class UpdateUtility
    {
        private const string STORE = "store";
        private const string X64 = "x64";
        private const string X86 = "x86";
        private const string NETCOREAPP2_0 = "netcoreapp2.0";
        private const string DOTNETAGENT = "dotnetagent";
        private const string V1_0_0 = "1.0.0";
        private const string LIB = "lib";
        private const string NETSTANDARD2_0 = "netstandard2.0";
        private const string DOTNETAGENT_DEPS_JSON = "DotNetAgent.deps.json";
        private const string ADDITIONAL_DEPS = "additionalDeps";
        private const string LICENSE_TXT = "License.txt";
        private const string DOTNET_CORE = "dotnet_core";
        private const string INSTALL_AGENT = "InstallAgent.ps1";
        private const string INSTALL_AGENT_LINUX = "InstallAgent.sh";

        public const string AGENT_UPDATE_PATH = "/calterio/agents/calterio-dotnetcoreagent.zip";

        public const string AGENT_UPDATE_URL_FORMAT = @"https://{0}/calterio/agents/calterio-dotnetcoreagent.zip";
        public const string AGENT_UPDATE_URL_DEFAULT = @"https://downloads.example/calterio/agents/calterio-dotnetcoreagent.zip";

        public const string AGENT_CHECKSUM_URL_FORMAT = @"https://{0}/calterio/checksum/calterio-dotnetcoreagent.zip.sha256";
        public const string AGENT_CHECKSUM_URL_DEFAULT = @"https://downloads.example/calterio/checksum/calterio-dotnetcoreagent.zip.sha256";

        /// <summary>
        /// Resolves to the dotnet_core/Agent folder under the agent home, for example
        /// home/dotnet_core/Agent.
        /// </summary>
        public static string GetAgentDownloadPath() {
            string agentPath = string.Empty;
            try {
                string agentHome = AgentUtility.GetHomePath();
                agentPath = Path.Combine(agentHome, DOTNET_CORE, "Agent");
            } catch {}
            return agentPath;
        }

        public static string AgentStorePath {
            get {
                string agentStore = string.Empty;
                try {
                    string agentHome = AgentUtility.GetHomePath();
                    agentStore = Path.Combine(agentHome, STORE);
                } catch {}
                return agentStore;
            }
        }

        /// <summary>
        /// Returns the parent of the home folder. An empty home gives an empty result, and a home
        /// at a drive root, whose Parent is null, also ends as empty through the catch.
        /// </summary>
        public static string GetAgentHomeParentPath() {
            string agentHome = string.Empty;
            try {
                string actualAgentHome = AgentUtility.GetHomePath();
                if(!string.IsNullOrEmpty(actualAgentHome)){
                    DirectoryInfo dirInfo = new DirectoryInfo(actualAgentHome);
                    agentHome = dirInfo.Parent.FullName;
                }
            } catch {}
            return agentHome;
        }

        public static string AgentNETFrameworkPath {
            get {
                string netFrameworkAgent = string.Empty;
                try {
                    string agentHome = AgentUtility.GetHomePath();
                    netFrameworkAgent = Path.Combine(agentHome, "NETFramework");
                } catch {}
                return netFrameworkAgent;
            }
        }
        
        public static string AgentX64Path {
            get {
                string x64Agent = string.Empty;
                try {
                    string agentHome = AgentUtility.GetHomePath();
                    x64Agent = Path.Combine(agentHome, X64);
                } catch {}
                return x64Agent;
            }
        }
        
        public static string AgentX86Path {
            get {
                string x86Agent = string.Empty;
                try {
                    string agentHome = AgentUtility.GetHomePath();
                    x86Agent = Path.Combine(agentHome, X86);
                } catch {}
                return x86Agent;
            }
        }

        public static string GetAgentExtractedFolder()
        {
            string agentExtract = string.Empty;
            try {
                string agentHome = AgentUtility.GetHomePath();
                agentExtract = Path.Combine(agentHome, DOTNET_CORE);
            } catch {}
            return agentExtract;
        }

        /// <summary>
        /// Deletes every file ending in _old.dll in the folder and all its subfolders. A missing
        /// folder does nothing, and a failed delete ends the loop there and is logged.
        /// </summary>
        public static void RemoveBackUpFiles(string directoryPath) {
            try {
                if(!Directory.Exists(directoryPath)) return;
                var files = Directory.EnumerateFiles(directoryPath, "*_old.dll", SearchOption.AllDirectories);
                foreach(var file in files) {
                    if(File.Exists(file)) File.Delete(file);
                }
            } catch (Exception ex) {
               AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
        }

        public static int RunPowershellScript(string ps, bool canBypassPolicy, out string error, out string output) {
            int status = 0;
            error = string.Empty;
            output = string.Empty;
            try {
                ProcessStartInfo info;
                // The script path is wrapped in quotes so a path with spaces stays one argument.
                // On Unix it is handed to bash; elsewhere it goes to powershell.exe with -File,
                // adding -ExecutionPolicy Bypass only when canBypassPolicy is true.
                string quotedScript = "\"" + ps + "\"";
                if(Environment.OSVersion.Platform == PlatformID.Unix){
                    info = new ProcessStartInfo("/bin/bash", quotedScript);
                }else{
                    if (canBypassPolicy)
                        info = new ProcessStartInfo("powershell.exe",
                        "-ExecutionPolicy Bypass -File " + quotedScript);
                    else
                        info = new ProcessStartInfo("powershell.exe",
                        "-File " + quotedScript);
                }
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                info.RedirectStandardError = true;
                info.RedirectStandardOutput = true;
                Process p = Process.Start(info);
                // Standard error is drained asynchronously while standard output is read to its
                // end, so a child process that fills one pipe cannot block while this side waits
                // on the other.
                Task<string> errorTask = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                status = p.ExitCode;
                error = errorTask.Result;
                p.Close();
            } catch (Exception ex) {
                status = -1;
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }
            return status;
        }

        /// <summary>
        /// On Unix the script sits directly in the home folder; elsewhere it lies under the
        /// dotnet_core subfolder. Unlike the helpers above, this method does not catch exceptions
        /// from GetHomePath.
        /// </summary>
        public static string GetDotNetCoreAgentInstallAgentScriptFile(){
            if(Environment.OSVersion.Platform == PlatformID.Unix)
                return Path.Combine(AgentUtility.GetHomePath(), INSTALL_AGENT_LINUX);
            else
                return Path.Combine(AgentUtility.GetHomePath(), DOTNET_CORE, INSTALL_AGENT);
        }
    }
}
