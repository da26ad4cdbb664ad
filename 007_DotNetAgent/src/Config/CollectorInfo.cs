/*
 * Gathers the agent's connection settings (license key, APM host and port, proxy details, exporter
 * channel, host, ports and pipe names) by reading four sources in a fixed order at construction: a
 * property file whose path comes from an environment variable, environment variables, application
 * settings, then the agent config file. Most later steps only fill fields still empty. The
 * environment step, however, always sets the host and exporter fields; the config file replaces
 * pipe names and a differing license key, and may rewrite itself with an encrypted key.
 * ChangeLicenseKey persists a new key, and derived key forms are computed lazily and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DotNetAgent.Util;
using System.Configuration;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Config
{
	public class CollectorInfo : ICollectorInfo, IApmConfig, IEvsavoConfig, ICloneable
	{		
        #region Member Variables
        /// <summary>
        /// Number of trailing characters CroppedLicenseKey keeps.
        /// </summary>
        private const int CROPPED_LICENSE_KEY_LENGTH = 12;
        private const int OBFUSCATED_LICENSE_KEY_LENGTH = 12;

        private string croppedLicenseKey = String.Empty;
        private string obfuscatedLicenseKey = String.Empty;
        #endregion Memebr Variables

        #region Constructors
        public CollectorInfo()
		{
			// Every field comes from Initialize; the (host, port) constructor skips it.
			Initialize ();
		}

        private void Initialize()
        {
            // Order matters: the license key comes from the first source that yields one, except
            // that a differing key in the config file wins, and the environment step resets
            // ApmHost and the exporter values each time.
            InitializeFromOneAgent();
            InitializeFromEnvironment();
            InitializeFromAppSettings();
            InitializeFromConfigFile();
        }

        private void InitializeFromOneAgent()
        {
            try
            {
                // When the variable is unset the path is empty, File.Exists returns false and this
                // source is skipped.
                string configFilePath = AgentUtility.ReadFromEnvironmentVariable("CALTERIO_AUTOPROFILER_CONF_FILEPATH", "");
                if (File.Exists(configFilePath))
                {
                    PropertyFileReader oneAgentConfig = PropertyFileReader.ReadFromFile(configFilePath);

                    string encryptedLicenseKey = oneAgentConfig.GetStringProperty("CALTERIO_LICENSEKEY", "");
                    if (!String.IsNullOrEmpty(encryptedLicenseKey))
                    {
                        try
                        {
                            string SaltKey = oneAgentConfig.GetStringProperty("CALTERIO_AGENT_START_TIME", "");
                            string InitializationVector = oneAgentConfig.GetStringProperty("CALTERIO_AGENT_ID", "");
                            // Decryption needs both values; this return leaves the whole method
                            // with LicenseKey still unset, so later sources can supply it.
                            if (String.IsNullOrEmpty(SaltKey) || String.IsNullOrEmpty(InitializationVector))
                            {
                                AgentLogger.Instance.Log.Error("Salt Key and Initialization vector is empty in the OneAgent Config file.");
                                return;
                            }
                            // EncryptedLicenseKey is set only after decryption succeeds; a failure
                            // is logged as a warning and leaves both properties unchanged.
                            this.LicenseKey = AES.Decrypt(encryptedLicenseKey, SaltKey, InitializationVector);
                            this.EncryptedLicenseKey = encryptedLicenseKey;
                            AgentLogger.Instance.Log.WarnFormat("Decrypting license key from OneAgentConfigFile :{0}", this.ObfuscatedLicenseKey);
                        }
                        catch (Exception e)
                        {
                            AgentLogger.Instance.Log.WarnFormat("Exception while decrypting license key from OneAgentConfigFile : {0}", e.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Initialization from OneAgentConfig failed : {0}", e.ToString());
            }
        }

        private void InitializeFromEnvironment()
        {
            try
            {   
                // The environment key is used only if the file step produced none.
                if (string.IsNullOrEmpty(this.LicenseKey))
                    this.LicenseKey = AgentUtility.ReadFromEnvironmentVariable("CALTERIO_LICENSEKEY", "");
                // Set unconditionally, to an empty string when the variable is missing, so the
                // app-settings step then sees it as empty and fills it.
                this.ApmHost = AgentUtility.ReadFromEnvironmentVariable("CALTERIO_HOST", ""); ;

                string proxyurl = AgentUtility.ReadFromEnvironmentVariable("CALTERIO_PROXY_URL", "");
                if (!string.IsNullOrEmpty(proxyurl))
                {
                    // Throws for a URL not in the expected form; the outer catch then skips all
                    // remaining environment reading, including the port and exporter settings.
                    ParseProxyConfig(proxyurl);
                }

                string port = AgentUtility.ReadFromEnvironmentVariable("CALTERIO_PORT", "");
                int parsedPort = 443;
                // TryParse leaves 0 on failure, so the default is restored: an unset value or
                // "abc" both give 443.
                if (!int.TryParse(port, out parsedPort))
                    parsedPort = 443;
                this.ApmPort = parsedPort;

                // Convert.ToBoolean accepts only "true" or "false" text, in any case; anything
                // else throws FormatException, caught below. A false value leaves any proxy set
                // from CALTERIO_PROXY_URL in place.
                string isProxy = AgentUtility.ReadFromEnvironmentVariable("behind.proxy", "");
                if (!string.IsNullOrEmpty(isProxy))
                {
                    try
                    {
                        bool isEnableProxy = Convert.ToBoolean(isProxy);
                        if (isEnableProxy)
                        {
                            AgentLogger.Instance.Log.DebugFormat("Found proxy details from EnvironmentVariable.");
                            this.IsBehindProxy = isEnableProxy;
                            this.ProxyServerHost = AgentUtility.ReadFromEnvironmentVariable("proxy.server.host", "");
                            string proxyPort = AgentUtility.ReadFromEnvironmentVariable("proxy.server.port", "");
                            int proxyParsedPort = 0;
                            // A missing or non-numeric port leaves 0.
                            int.TryParse(proxyPort, out proxyParsedPort);
                            this.ProxyServerPort = proxyParsedPort;
                            this.ProxyAuthUser = AgentUtility.ReadFromEnvironmentVariable("proxy.auth.username", "");
                            this.ProxyAuthPassword = AgentUtility.ReadFromEnvironmentVariable("proxy.auth.password", "");
                        }
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.CriticalErrorFormat("Exception Reading proxy: {0}",e.ToString());
                    }
                }

                // Exporter config
                string chn_type = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_CHANNEL_TYPE", "");
                if (string.IsNullOrEmpty(chn_type))
                {
                    chn_type = "Tcp";
                }
                // The match is case-insensitive; for an unknown name TryParse returns false and
                // channelType holds the enum's default value.
                Enum.TryParse<ExporterChannelType>(chn_type, true, out ExporterChannelType channelType);
                this.ExporterChannelType = channelType;

                string statusPipe = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_STATUS_PIPE_NAME", "");
                if (string.IsNullOrEmpty(statusPipe))
                {
                    statusPipe = "me_exporter_status_pipe";
                }
                this.ExporterStatusPipeName = statusPipe;
                string dataPipe = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_DATA_PIPE_NAME", "");
                if (string.IsNullOrEmpty(dataPipe))
                {
                    dataPipe = "me_exporter_data_pipe";
                }
                this.ExporterDataPipeName = dataPipe;

                string exporter_host = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_HOST", "");
                this.ExporterHost = exporter_host;

                string status_port = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_STATUS_PORT", "");
                // Each exporter port keeps its constant default unless the variable holds an
                // integer; the data and file ports follow the same pattern.
                int status_port_parsed = BasicTypes.BasicTypesConstants.APM_EXPORTER_STATUS_PORT_DV;
                if (!string.IsNullOrEmpty(status_port) && int.TryParse(status_port, out int sport))
                {
                    status_port_parsed = sport;
                }
                this.ExporterStatusPort = status_port_parsed;

                string data_port = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_DATA_PORT", "");
                int data_port_parsed = BasicTypes.BasicTypesConstants.APM_EXPORTER_DATA_PORT_DV;
                if (!string.IsNullOrEmpty(data_port) && int.TryParse(data_port, out int dport))
                {
                    data_port_parsed = dport;
                }
                this.ExporterDataPort = data_port_parsed;

                string file_port = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_FILE_PORT", "");
                int file_port_parsed = BasicTypes.BasicTypesConstants.APM_EXPORTER_FILE_PORT_DV;
                if (!string.IsNullOrEmpty(file_port) && int.TryParse(file_port, out int fport))
                {
                    file_port_parsed = fport;
                }
                this.ExporterFilePort = file_port_parsed;


                if (!string.IsNullOrEmpty(this.LicenseKey))
                    AgentLogger.Instance.Log.DebugFormat("Fetching License key from EnvironmentVariable {0} : {1}", "CALTERIO_LICENSEKEY", this.ObfuscatedLicenseKey);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}",e.ToString());
            }
        }

        private void InitializeFromAppSettings()
        {

            try
            {
                // AppSettings returns null for a missing key, so LicenseKey may still be null
                // after this.
                if (string.IsNullOrEmpty(this.LicenseKey))
                {
                    this.LicenseKey = System.Configuration.ConfigurationManager.AppSettings["CALTERIO_LICENSEKEY"];
                    if(!String.IsNullOrEmpty(this.LicenseKey))
                        AgentLogger.Instance.Log.DebugFormat("Fetching License key from AppSettings {0} : {1}", "CALTERIO_LICENSEKEY", this.ObfuscatedLicenseKey);
                }
                // ApmHost is empty here only when CALTERIO_HOST gave nothing; the port is then
                // replaced as well, even if CALTERIO_PORT held a valid value, with 443 as the
                // fallback.
                if (string.IsNullOrEmpty(this.ApmHost))
                {
                    this.ApmHost = System.Configuration.ConfigurationManager.AppSettings["apm.host"];

                    string port = System.Configuration.ConfigurationManager.AppSettings["apm.port"];

                    int parsedPort = 443;
                    if (!int.TryParse(port, out parsedPort))
                        parsedPort = 443;

                    this.ApmPort = parsedPort;
                }
                // Same rule for the exporter: when no host came from the environment, all three
                // ports are reread from app settings, replacing any ports read from the
                // environment.
                if (string.IsNullOrEmpty(this.ExporterHost))
                {
                    this.ExporterHost = System.Configuration.ConfigurationManager.AppSettings["APM_EXPORTER_HOST"];

                    string port = System.Configuration.ConfigurationManager.AppSettings["APM_EXPORTER_STATUS_PORT"];

                    int parsedPort = BasicTypes.BasicTypesConstants.APM_EXPORTER_STATUS_PORT_DV;
                    if (!int.TryParse(port, out parsedPort))
                        parsedPort = BasicTypes.BasicTypesConstants.APM_EXPORTER_STATUS_PORT_DV;
                    this.ExporterStatusPort = parsedPort;

                    string dataport = System.Configuration.ConfigurationManager.AppSettings["APM_EXPORTER_DATA_PORT"];

                    int parsedDataport = BasicTypes.BasicTypesConstants.APM_EXPORTER_DATA_PORT_DV;
                    if (!int.TryParse(dataport, out parsedDataport))
                        parsedDataport = BasicTypes.BasicTypesConstants.APM_EXPORTER_DATA_PORT_DV;
                    this.ExporterDataPort = parsedDataport;

                    string fileport = System.Configuration.ConfigurationManager.AppSettings["APM_EXPORTER_FILE_PORT"];

                    int parsedFileport = BasicTypes.BasicTypesConstants.APM_EXPORTER_FILE_PORT_DV;
                    if (!int.TryParse(fileport, out parsedFileport))
                        parsedFileport = BasicTypes.BasicTypesConstants.APM_EXPORTER_FILE_PORT_DV;
                    this.ExporterFilePort = parsedFileport;


                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}",e.ToString());
            }

        }

        private void InitializeFromConfigFile()
        {
            try
            {
                // BackgroundTransactionConfig's default constructor reads this same path.
                string configFilePath = AgentUtility.GetConfigPath();
                if (File.Exists(configFilePath))
                {
                    PropertyFileReader oneAgentConfig = PropertyFileReader.ReadFromFile(configFilePath);
                    string currentLicenseKey = oneAgentConfig.GetStringProperty("license.key", "");
                    bool needToupdateKeys = false;
                    string saltKey = String.Empty;
                    string initVector= String.Empty;
                    string tempLicenseKey = String.Empty;
                    // Outputs used below: the returned encrypted value, tempLicenseKey as the
                    // file's key to compare with LicenseKey, and the salt, vector and flag for
                    // rewriting the file.
                    this.EncryptedLicenseKey = AgentUtility.EncryptLicenseKey(configFilePath, currentLicenseKey, out tempLicenseKey, out saltKey, out initVector, out needToupdateKeys);
                    try
                    {
                        // When the flag is set, the encrypted key, salt and vector are written
                        // over the existing entries; a write failure is only logged and the
                        // in-memory values stand.
                        if (needToupdateKeys)
                        {
                            Dictionary<string, object> confMap = new Dictionary<string, object>()
                        {
                            {"CALTERIO_AGENT_START_TIME", saltKey},
                            {"license.key", EncryptedLicenseKey},
                            {"CALTERIO_AGENT_ID", initVector},
                        };
                            /*After encryption, replace old values*/
                            PropertyFileWriter confWriter = new PropertyFileWriter(confMap, AgentUtility.GetConfigPath());
                            confWriter.ReplaceProperties(AgentUtility.GetConfigPath(), true);
                        }
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Exception while de/encrypting license key from conf file : {0}", e.ToString());
                    }

                    // If no license key was found so far, take the one from the config file.
                    if (string.IsNullOrEmpty(this.LicenseKey))
                    {
                        this.LicenseKey = tempLicenseKey;
                        if (!String.IsNullOrEmpty(this.LicenseKey))
                            AgentLogger.Instance.Log.DebugFormat("Fetching License key from ConfigFile {0} : {1}", "license.key", this.ObfuscatedLicenseKey);
                    }
                    else {
                        // A different license key in the config file takes precedence over the one found earlier.
                        if (!string.IsNullOrEmpty(tempLicenseKey) && !tempLicenseKey.Equals(LicenseKey))
                        {
                            LicenseKey = tempLicenseKey;
                            AgentLogger.Instance.Log.DebugFormat("Mismatching license key between Environment and Config file. Setting license key {0} taken from config file.", this.ObfuscatedLicenseKey);
                        }
                    }


                    // With no host from earlier sources, the file's host is used, or an empty
                    // string and port 9090 if those keys are absent.
                    if (string.IsNullOrEmpty(this.ApmHost))
                    {
                        string s = String.Empty;
                        int  port = 9090;

                        this.ApmHost = oneAgentConfig.GetStringProperty("apm.host", s);
                        this.ApmPort = oneAgentConfig.GetIntProperty("apm.port", port);
                    }

                    // Runs only when no earlier source turned the proxy on, and then overwrites
                    // host, port and credentials from the file even when behind.proxy is false,
                    // with defaults localhost and 9090.
                    if (!this.IsBehindProxy)
                    {
                        this.IsBehindProxy = oneAgentConfig.GetBooleanProperty("behind.proxy", false);
                        if(this.IsBehindProxy)
                            AgentLogger.Instance.Log.DebugFormat("Found proxy details from config file.");

                        this.ProxyServerHost = oneAgentConfig.GetStringProperty("proxy.server.host", "localhost");
                        this.ProxyServerPort = oneAgentConfig.GetIntProperty("proxy.server.port", 9090);
                        this.ProxyAuthUser = oneAgentConfig.GetStringProperty("proxy.auth.username", "");
                        this.ProxyAuthPassword = oneAgentConfig.GetStringProperty("proxy.auth.password", "");
                    }

                    // File values and constant defaults apply only when neither the environment
                    // nor app settings gave an exporter host.
                    if (string.IsNullOrEmpty(this.ExporterHost))
                    {
                        this.ExporterHost = oneAgentConfig.GetStringProperty("APM_EXPORTER_HOST", "localhost");
                        this.ExporterStatusPort = oneAgentConfig.GetIntProperty("APM_EXPORTER_STATUS_PORT", BasicTypes.BasicTypesConstants.APM_EXPORTER_STATUS_PORT_DV);
                        this.ExporterDataPort = oneAgentConfig.GetIntProperty("APM_EXPORTER_DATA_PORT", BasicTypes.BasicTypesConstants.APM_EXPORTER_DATA_PORT_DV);
                        this.ExporterFilePort = oneAgentConfig.GetIntProperty("APM_EXPORTER_FILE_PORT", BasicTypes.BasicTypesConstants.APM_EXPORTER_FILE_PORT_DV);
                    }
                    // A channel type from the environment, already applied, takes precedence; the
                    // file's value, or Tcp, is used only when the variable is unset.
                    string exporterChannelType = AgentUtility.ReadFromEnvironmentVariable("APM_EXPORTER_CHANNEL_TYPE", "");
                    if (string.IsNullOrEmpty(exporterChannelType))
                    {
                        exporterChannelType = oneAgentConfig.GetStringProperty("APM_EXPORTER_CHANNEL_TYPE", "Tcp");
                        try
                        {
                            Enum.TryParse<ExporterChannelType>(exporterChannelType, true, out ExporterChannelType channelType);
                            this.ExporterChannelType = channelType;
                        }
                        catch
                        {
                            Enum.TryParse<ExporterChannelType>("Tcp", true, out ExporterChannelType channelType);
                            this.ExporterChannelType = channelType;
                            
                        }
                    }
                    // Read unconditionally, so the file's pipe names, or the built-in defaults,
                    // replace those set from the environment.
                    this.ExporterStatusPipeName = oneAgentConfig.GetStringProperty("APM_EXPORTER_STATUS_PIPE_NAME", "me_exporter_status_pipe");
                    this.ExporterDataPipeName = oneAgentConfig.GetStringProperty("APM_EXPORTER_DATA_PIPE_NAME", "me_exporter_data_pipe");
                }
                else
                {
                    // Without the file, only the exporter gets defaults; license, host and proxy
                    // keep what earlier sources gave.
                    if (string.IsNullOrEmpty(this.ExporterHost))
                    {
                        this.ExporterHost =  "localhost";
                        this.ExporterStatusPort = BasicTypes.BasicTypesConstants.APM_EXPORTER_STATUS_PORT_DV;
                        this.ExporterDataPort = BasicTypes.BasicTypesConstants.APM_EXPORTER_DATA_PORT_DV;
                        this.ExporterFilePort = BasicTypes.BasicTypesConstants.APM_EXPORTER_FILE_PORT_DV;
                        AgentLogger.Instance.Log.ErrorFormat("The calterio.conf file does not exist at {0} setting default values for the Exporter config", configFilePath);
                    }
                    
                }
            }
            catch (Exception e)
            {
                // An exception here ends this step; fields assigned before it keep their values.
                AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}",e.ToString());
            }
        }

        /// <summary>
        /// Replaces the license key in memory, writes it encrypted with a fresh random salt and
        /// vector to both the agent config file and confFilePath, then syncs the machine-level
        /// environment variable. Failures are logged, not thrown.
        /// </summary>
        public void ChangeLicenseKey(string confFilePath, string newLicenseKey)
        {
            try
            {
                LicenseKey = newLicenseKey;
                croppedLicenseKey = String.Empty;
                obfuscatedLicenseKey = String.Empty;
                string licenseKey = newLicenseKey;
                // A null or empty key skips all file writes.
                if (!String.IsNullOrEmpty(licenseKey))
                {
                    try
                    {
                        AgentLogger.Instance.Log.DebugFormat("Encrypting the new license key...");
                        this.LicenseKey = licenseKey;
                        string saltKey = CryptoUtility.GenerateRandomSaltKey(32);
                        string initializationVector = CryptoUtility.GenerateRandomIV(16);
                        string encryptedLicenseKey = Util.AES.Encrypt(licenseKey, saltKey, initializationVector);
                        Dictionary<string, object> confMap = new Dictionary<string, object>()
                        {
                            {"CALTERIO_AGENT_START_TIME", saltKey},
                            {"license.key", encryptedLicenseKey},
                            {"CALTERIO_AGENT_ID", initializationVector},
                        };
                        string configFilePath = AgentUtility.GetConfigPath();
                        PropertyFileWriter confWriter = new PropertyFileWriter(confMap, configFilePath);
                        // The same three entries go to both files, so both hold the same
                        // ciphertext, salt and vector.
                        confWriter.ReplaceProperties(configFilePath, true);
                        AgentLogger.Instance.Log.DebugFormat("Updated new license key {0} in config file {1}", this.ObfuscatedLicenseKey, configFilePath);
                        confWriter = new PropertyFileWriter(confMap, confFilePath);
                        confWriter.ReplaceProperties(confFilePath, true);
                        AgentLogger.Instance.Log.DebugFormat("Updated new license key {0} in config file {1}", this.ObfuscatedLicenseKey, confFilePath);
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
                    }
                }

                // The machine-level variable changes only if it already exists and differs, and it
                // receives the new key as given, not encrypted. An empty or null new key deletes
                // it, since SetEnvironmentVariable removes a variable set to null or empty.
                // Writing machine variables can need elevated rights, and failures reach the outer
                // catch.
                string environmentLicenseKey = Environment.GetEnvironmentVariable("CALTERIO_LICENSEKEY", EnvironmentVariableTarget.Machine);
                if (!string.IsNullOrEmpty(environmentLicenseKey) && !environmentLicenseKey.Equals(newLicenseKey))
                {
                    Environment.SetEnvironmentVariable("CALTERIO_LICENSEKEY", newLicenseKey, EnvironmentVariableTarget.Machine);
                    AgentLogger.Instance.Log.DebugFormat("Updated new license key {0} in system environment variable.", ObfuscatedLicenseKey);
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", e.ToString());
            }
        }
        /// <summary>
        /// Sets only host and port and reads no source; Clone builds its copy with this.
        /// </summary>
        public CollectorInfo (string host, int port)
		{
			this.ApmHost = host;
			this.ApmPort = port;
		}

        #endregion Constructors

        #region ApmConfig

        public string ApmHost { get; internal set; }
        public int ApmPort { get; internal set; }
        public string ExporterHost { get; internal set; }
        public int ExporterStatusPort { get; internal set; }
        public int ExporterDataPort { get; internal set; }
        public int ExporterFilePort { get; internal set; }
        public ExporterChannelType ExporterChannelType { get; internal set; }
        public string ExporterStatusPipeName { get; internal set; }
        public string ExporterDataPipeName { get; internal set; }
        public bool IsHTTPS { get; internal set; } = false;
        public string Protocol { get { return IsHTTPS ? "https" : "http"; } }
        #endregion

        #region EvsavoConfig

        public string LicenseKey { get; internal set; }
        /// <summary>
        /// Last 12 characters of LicenseKey; for example, a 32-character key yields characters 20
        /// to 31. A key shorter than 12 makes Substring throw ArgumentOutOfRangeException. The
        /// result is cached, so assigning LicenseKey other than through ChangeLicenseKey leaves the
        /// earlier value.
        /// </summary>
        public string CroppedLicenseKey {
            get {
                if (String.IsNullOrEmpty(croppedLicenseKey) && !string.IsNullOrEmpty(this.LicenseKey))
                {
                    croppedLicenseKey = LicenseKey.Substring(LicenseKey.Length - CROPPED_LICENSE_KEY_LENGTH, CROPPED_LICENSE_KEY_LENGTH);
                }
                return croppedLicenseKey;
            }
        }

        public string ObfuscatedLicenseKey
        {
            get
            {
                // Computed once and cached like CroppedLicenseKey; the log messages read it right
                // after a key is set.
                if (String.IsNullOrEmpty(obfuscatedLicenseKey) && !string.IsNullOrEmpty(this.LicenseKey))
                {
                    obfuscatedLicenseKey = AgentUtility.ObfuscateString(this.LicenseKey);
                }
                return obfuscatedLicenseKey;
            }
        }
                

        #endregion

        #region ICollectorInfo
        
        /// <summary>
        /// Called only from InitializeFromEnvironment with the CALTERIO_PROXY_URL value; it sets
        /// the proxy host and port, sets the credentials when a user name is present, and always
        /// turns IsBehindProxy on.
        /// </summary>
        private void ParseProxyConfig(string proxyurl)
        {
            // Splits on a double slash or a backslash; the part after it must have the form
            // user:password@host:port, and a missing part throws an IndexOutOfRangeException.
            string[] protoArray = proxyurl.Split(new string[] { "//", "\\" }, 2, StringSplitOptions.RemoveEmptyEntries);
            string[] credArray = protoArray[1].Split(new char[] { '@' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string[] userArray = credArray[0].Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string[] serverArray = credArray[1].Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
            ProxyServerHost = serverArray[0];
            // A non-numeric port leaves 0.
            int.TryParse(serverArray[1], out int proxyPort);
            ProxyServerPort = proxyPort;

            if (!string.IsNullOrEmpty(userArray[0]))
            {
                ProxyAuthUser = userArray[0];
                ProxyAuthPassword = userArray[1];
            }
            IsBehindProxy = true;
        }
        
        public float DataCollectionInterval { get; internal set; }

        public bool IsBehindProxy { get; internal set; } = false;

        public string ProxyServerHost { get; internal set; }

        public int ProxyServerPort { get; internal set; }

        public string ProxyAuthUser { get; internal set; }

        public string ProxyAuthPassword { get; internal set; }
        public string EncryptedLicenseKey { get; internal set; }
        #endregion

        #region ICloneable

        public object Clone()
        {
            // The clone gets host, port, proxy settings, license key and IsHTTPS; exporter
            // settings and EncryptedLicenseKey keep their defaults, and the key caches start empty
            // and are recomputed on first use.
            CollectorInfo temp = new CollectorInfo(this.ApmHost, this.ApmPort);
            temp.DataCollectionInterval = this.DataCollectionInterval;
            temp.IsBehindProxy = this.IsBehindProxy;
            temp.ProxyServerHost = this.ProxyServerHost;
            temp.ProxyServerPort = this.ProxyServerPort;
            temp.ProxyAuthUser = this.ProxyAuthUser;
            temp.ProxyAuthPassword = this.ProxyAuthPassword;
            temp.LicenseKey = this.LicenseKey;
            temp.IsHTTPS = this.IsHTTPS;
            return temp;
        }

        #endregion

    }
}
