using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Util
{
    /// <summary>
    /// Paths, names and instance state shared by the agent, its services and tools. The agent
    /// folder is %ProgramData%\DotNetAgent (.NET Core agent: %ProgramData%\DotNetCoreAgent); each
    /// monitored application has a sub-folder there with its calterio.conf and calterio.net.info.
    /// </summary>
    public static class AgentUtility
    {
        private const string DOTNETAGENT = "DotNetAgent";
        private const string DOTNETCOREAGENT = "DotNetCoreAgent";
        private const string CONFIG_FILE = "calterio.conf";
        private const string INFO_FILE = "calterio.net.info";
        private const string INSTANCE_ID = "instance_id";
        private const string INSTANCE_MANAGED = "instancemanaged";
        private const string MONITOR_STATUS = "monitor.status";
        private const string SALT_KEY = "CALTERIO_AGENT_START_TIME";
        private const string IV = "CALTERIO_AGENT_ID";
        /// <summary>
        /// Status a shut-down instance keeps in its info file (MarkedForDeletion, 900): the
        /// instance stays down until the file is deleted.
        /// </summary>
        private const int SHUTDOWN_STATUS = 900;
        private const int CONNECTION_RETRY_INTERVAL_MS = 90 * 1000;
        private const int MAX_CONNECTION_RETRY_STEPS = 10;
        private const int LICENSE_EXPIRED_RETRY_INTERVAL_MS = 15 * 60 * 1000;
        private const int MAX_LICENSE_EXPIRED_RETRY_STEPS = 4;

        public const string AgentServiceName = "CalteRioDotNetAgent";
        public const string NewAgentServiceName = "calteriodotnetagent";
        public const string AgentHelperServiceName = "calteriohelperservice";

        #region Environment

        /// <summary>
        /// The process variable, else the machine variable, else the default.
        /// </summary>
        public static string ReadFromEnvironmentVariable(string name, string defaultValue = null)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                value = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine);
            }
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        public static bool IsLinux()
        {
            return Environment.OSVersion.Platform == PlatformID.Unix;
        }

        /// <summary>
        /// Bitness of this process, as the x64/x86 installers and updaters are named.
        /// </summary>
        public static string ProcessType
        {
            get { return Environment.Is64BitProcess ? "x64" : "x86"; }
        }

        public static string DotNetVersion
        {
            get { return Environment.Version.ToString(); }
        }

        /// <summary>
        /// AsyncLocal exists from .NET Framework 4.6 on.
        /// </summary>
        public static bool IsAsyncLocalSupported
        {
            get { return Type.GetType("System.Threading.AsyncLocal`1") != null; }
        }

        public static string ManagedPipelineMode
        {
            get
            {
                if (!System.Web.Hosting.HostingEnvironment.IsHosted)
                {
                    return "NA";
                }
                return System.Web.HttpRuntime.UsingIntegratedPipeline ? "Integrated" : "Classic";
            }
        }

        public static string GetFQDNName()
        {
            try
            {
                return Dns.GetHostEntry(Dns.GetHostName()).HostName;
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// Host kind and name sent to the collector. In an Azure App Service (WEBSITE_SITE_NAME set)
        /// the host is a cloud, autoscaling one; else service.conf's host.type and host.name give
        /// them, defaulting to WINDOWS/LINUX and the machine name, and any type other than those
        /// defaults counts as a cloud host.
        /// </summary>
        public static void GetAgentHostTypeAndName(out bool isCloudHost, out string hostType, out string hostName, out bool isAutoScaleEnv)
        {
            string defaultType = IsLinux() ? "LINUX" : "WINDOWS";
            if (!string.IsNullOrEmpty(ReadFromEnvironmentVariable("WEBSITE_SITE_NAME")))
            {
                isCloudHost = true;
                isAutoScaleEnv = true;
                hostType = "AZURE_WEBEXT";
                hostName = ReadFromEnvironmentVariable("COMPUTERNAME", Environment.MachineName);
                return;
            }
            PropertyFileReader serviceConf = PropertyFileReader.ReadFromFile(GetServiceConfigPath()) ?? new PropertyFileReader(null);
            hostType = serviceConf.GetStringProperty("host.type", defaultType);
            hostName = serviceConf.GetStringProperty("host.name", string.Empty);
            if (string.IsNullOrEmpty(hostName))
            {
                hostName = Environment.MachineName;
            }
            isCloudHost = hostType != "WINDOWS" && hostType != "LINUX";
            isAutoScaleEnv = false;
        }

        /// <summary>
        /// Name of the Windows service this process runs as, or null when it is none (or the
        /// service manager cannot be asked).
        /// </summary>
        public static string GetWindowsServiceName()
        {
            return ServiceHelper.GetServiceName(System.Diagnostics.Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// The form of a licence key meant for debugging is not known here, so no key is taken
        /// as one: certificates are always validated.
        /// </summary>
        public static bool IsDebugEnvironment(string licenseKey)
        {
            return false;
        }

        #endregion

        #region Paths

        public static string GetCommonApplicationDataPath()
        {
            return GetDotNetAgentPath();
        }

        /// <summary>
        /// %ProgramData%\DotNetAgent, created when missing.
        /// </summary>
        public static string GetDotNetAgentPath()
        {
            return CreateAgentFolder(DOTNETAGENT);
        }

        public static string GetDotNetCoreAgentPath()
        {
            return CreateAgentFolder(DOTNETCOREAGENT);
        }

        /// <summary>
        /// The agent service's own folder (the agent folder).
        /// </summary>
        public static string GetAppPath()
        {
            return GetDotNetAgentPath();
        }

        /// <summary>
        /// Folder of one monitored application inside the agent folder.
        /// </summary>
        public static string GetDotNetAgentAppPath(string appName)
        {
            return Path.Combine(GetDotNetAgentPath(), appName);
        }

        /// <summary>
        /// Root folder of the monitored application itself (apmapplication.conf,
        /// custom_instrumentation.json).
        /// </summary>
        public static string GetApplicationPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Install folder of the agent for this process's bitness (APM_INSIGHT_NET_INS_PATHx64/x86);
        /// empty when not set.
        /// </summary>
        public static string GetAgentInstallPath()
        {
            return ReadFromEnvironmentVariable("APM_INSIGHT_NET_INS_PATH" + ProcessType, string.Empty);
        }

        /// <summary>
        /// Home of the .NET Core agent (its store and dotnet_core folders): CORECLR_EVSAVO_HOME,
        /// else the .NET Core agent folder.
        /// </summary>
        public static string GetHomePath()
        {
            return ReadFromEnvironmentVariable("CORECLR_EVSAVO_HOME", GetDotNetCoreAgentPath());
        }

        public static string GetConfigPath()
        {
            return Path.Combine(GetDotNetAgentPath(), CONFIG_FILE);
        }

        public static string GetServiceConfigPath()
        {
            return Path.Combine(GetDotNetAgentPath(), "service.conf");
        }

        public static string GetUpdateConfigPath()
        {
            return Path.Combine(GetDotNetAgentPath(), "update.conf");
        }

        public static string GetUpdateInfoPath()
        {
            return Path.Combine(GetDotNetAgentPath(), "update.info");
        }

        public static string GetCIJsonFile()
        {
            return Path.Combine(GetDotNetAgentPath(), "custom_instrumentation.json");
        }

        /// <summary>
        /// calterio.net.info of the named application, or of the agent service itself for a null
        /// or empty name.
        /// </summary>
        public static string GetInfoFilePath(string appName = null)
        {
            return string.IsNullOrEmpty(appName) ? Path.Combine(GetDotNetAgentPath(), INFO_FILE) : Path.Combine(GetDotNetAgentPath(), appName, INFO_FILE);
        }

        public static string GetMonitorsPath()
        {
            return Path.Combine(GetDotNetAgentPath(), "Monitors");
        }

        /// <summary>
        /// The *.monitor files of the Monitors folder; none when the folder is missing.
        /// </summary>
        public static string[] EnumerateMonitors()
        {
            string monitorsPath = GetMonitorsPath();
            return Directory.Exists(monitorsPath) ? Directory.GetFiles(monitorsPath, "*.monitor") : new string[0];
        }

        public static string GetDotNetCoreAgentIISAppFilterPath()
        {
            return Path.Combine(GetDotNetCoreAgentPath(), "appfilter.config");
        }

        public static string GetDotNetCoreAppConfigPath()
        {
            return Path.Combine(GetDotNetCoreAgentPath(), "netcore_appfilter.config");
        }

        public static string GetDotNetCoreWindowsServiceConfigPath()
        {
            return Path.Combine(GetDotNetCoreAgentPath(), "windowsservice_appfilter.config");
        }

        /// <summary>
        /// The agent assemblies stand beside this one.
        /// </summary>
        public static string GetAsyncLocalStoragePath()
        {
            return Path.Combine(GetAgentAssemblyFolder(), "DotNetAgent.dll");
        }

        public static string GetDotNetAgentASPNetCore6PlusDllPath()
        {
            return Path.Combine(GetAgentAssemblyFolder(), "DotNetAgent.AspNetCore6Plus.dll");
        }

        /// <summary>
        /// The native profiler under the install folder; the x64 build sits in an x64 sub-folder.
        /// </summary>
        public static string GetProfilerPath(bool x64)
        {
            string folder = x64 ? Path.Combine(DOTNETAGENT, "x64") : DOTNETAGENT;
            return Path.Combine(ReadFromEnvironmentVariable("APM_INSIGHT_NET_INS_PATH", string.Empty), folder, "ClrProfilerAgent.dll");
        }

        /// <summary>
        /// On a 64-bit OS the 32-bit regsvr32 is the SysWOW64 one.
        /// </summary>
        public static string GetRegSvrPath(bool x64)
        {
            Environment.SpecialFolder folder = (ProcessUtility.Is64BitOperatingSystem && !x64) ? Environment.SpecialFolder.SystemX86 : Environment.SpecialFolder.System;
            return Path.Combine(Environment.GetFolderPath(folder), "regsvr32.exe");
        }

        private static string CreateAgentFolder(string folderName)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), folderName);
            Directory.CreateDirectory(path);
            return path;
        }

        private static string GetAgentAssemblyFolder()
        {
            return Path.GetDirectoryName(typeof(AgentUtility).Assembly.Location);
        }

        #endregion

        #region Configuration files

        /// <summary>
        /// True when the agent is configured (its calterio.conf exists).
        /// </summary>
        public static bool IsCalteRioAvailable()
        {
            return File.Exists(GetConfigPath());
        }

        /// <summary>
        /// Sets one key of a .conf file, creating the file when missing.
        /// </summary>
        public static void UpdateConfFile(string filePath, string key, string value)
        {
            new PropertyFileWriter(new Dictionary<string, object> { { key, value } }, filePath).ReplaceProperties(filePath, true);
        }

        /// <summary>
        /// Returns the licence key encrypted with the salt and IV stored in the conf file. A key that
        /// already decrypts with them is returned as it is; any other key is encrypted with a new
        /// salt and IV, and needToUpdate tells the caller to store all three. plainLicenseKey is the
        /// key in clear text, saltKey and iv the values to store.
        /// </summary>
        public static string EncryptLicenseKey(string configFilePath, string licenseKey, out string plainLicenseKey, out string saltKey, out string iv, out bool needToUpdate)
        {
            PropertyFileReader conf = PropertyFileReader.ReadFromFile(configFilePath) ?? new PropertyFileReader(null);
            saltKey = conf.GetStringProperty(SALT_KEY, string.Empty);
            iv = conf.GetStringProperty(IV, string.Empty);
            plainLicenseKey = licenseKey;
            needToUpdate = false;
            if (string.IsNullOrEmpty(licenseKey))
            {
                return licenseKey;
            }
            string decrypted;
            if (!string.IsNullOrEmpty(saltKey) && !string.IsNullOrEmpty(iv) && CryptoUtility.IsProbablyEncrypted(licenseKey, saltKey, iv, out decrypted))
            {
                plainLicenseKey = decrypted;
                return licenseKey;
            }
            saltKey = CryptoUtility.GenerateRandomSaltKey(32);
            iv = CryptoUtility.GenerateRandomIV(16);
            needToUpdate = true;
            return AES.Encrypt(licenseKey, saltKey, iv);
        }

        /// <summary>
        /// The licence key of the agent's calterio.conf in clear text; empty when there is none.
        /// </summary>
        public static string GetLicenseKey()
        {
            string configPath = GetConfigPath();
            PropertyFileReader conf = PropertyFileReader.ReadFromFile(configPath) ?? new PropertyFileReader(null);
            string plainLicenseKey, saltKey, iv;
            bool needToUpdate;
            EncryptLicenseKey(configPath, conf.GetStringProperty("license.key", string.Empty), out plainLicenseKey, out saltKey, out iv, out needToUpdate);
            return plainLicenseKey;
        }

        /// <summary>
        /// Masks all but the last four characters, e.g. "abcdef123456" gives "********3456".
        /// </summary>
        public static string ObfuscateString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            int visible = value.Length > 4 ? 4 : 0;
            return new string('*', value.Length - visible) + value.Substring(value.Length - visible);
        }

        /// <summary>
        /// SHA-256 of the file as lower-case hex.
        /// </summary>
        public static string GetCheckSumValue(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Sites whose monitoring changed between two app filter lists: added, removed, or given
        /// another name.
        /// </summary>
        public static List<string> GetSitesToBeRecycled(IReadOnlyStringDictionary previous, IReadOnlyStringDictionary current)
        {
            IEnumerable<string> previousKeys = previous != null ? previous.Keys : Enumerable.Empty<string>();
            IEnumerable<string> currentKeys = current != null ? current.Keys : Enumerable.Empty<string>();
            return previousKeys.Union(currentKeys)
                .Where(site => previous == null || current == null || !previous.ContainsKey(site) || !current.ContainsKey(site) || previous[site] != current[site])
                .ToList();
        }

        #endregion

        #region Instance state (calterio.net.info)

        public static string GetInstanceId(string infoFilePath)
        {
            PropertyFileReader info = PropertyFileReader.ReadFromFile(infoFilePath);
            return info != null ? info.GetStringProperty(INSTANCE_ID, string.Empty) : string.Empty;
        }

        /// <summary>
        /// Instances are managed unless their info file says otherwise.
        /// </summary>
        public static bool IsInstanceManaged(string infoFilePath)
        {
            PropertyFileReader info = PropertyFileReader.ReadFromFile(infoFilePath);
            return info == null || info.GetBooleanProperty(INSTANCE_MANAGED, true);
        }

        /// <summary>
        /// Marks the instance as shut down in its info file, so it stays down across restarts.
        /// </summary>
        public static void ShutdownInstance(string infoFilePath)
        {
            UpdateConfFile(infoFilePath, MONITOR_STATUS, SHUTDOWN_STATUS.ToString());
        }

        public static bool IsInstanceShutdown(string infoFilePath)
        {
            PropertyFileReader info = PropertyFileReader.ReadFromFile(infoFilePath);
            return info != null && info.GetIntProperty(MONITOR_STATUS, 0) == SHUTDOWN_STATUS;
        }

        /// <summary>
        /// An instance the server marks for deletion is dropped at once only when it is unmanaged;
        /// a managed one keeps retrying.
        /// </summary>
        public static bool CanDeleteInstance(string infoFilePath)
        {
            return !IsInstanceManaged(infoFilePath);
        }

        #endregion

        #region Retry intervals

        /// <summary>
        /// 90 s for the first attempts, then 90 s more each attempt, at most 15 minutes.
        /// </summary>
        public static int GetConnectionRetryInterval(long retryCount)
        {
            return CONNECTION_RETRY_INTERVAL_MS * (int)Math.Min(Math.Max(retryCount, 1), MAX_CONNECTION_RETRY_STEPS);
        }

        /// <summary>
        /// 15 minutes more each attempt, at most an hour.
        /// </summary>
        public static int GetLicenseExpiredRetryIntervalInMs(long retryCount)
        {
            return LICENSE_EXPIRED_RETRY_INTERVAL_MS * (int)Math.Min(Math.Max(retryCount, 1), MAX_LICENSE_EXPIRED_RETRY_STEPS);
        }

        #endregion
    }
}
