/*
 * Builds and runs the process-wide monitoring agent. AgentSingleton sets up logging, constructs
 * the Agent with a fresh Guid and a configuration manager, and calls Initialize; if creation
 * throws, it falls back to the shared DummyAgent. Initialize works out the application name and
 * type from app settings, the process name, configured filters and environment variables, and
 * stops early for unlisted non-IIS processes. It then creates the trace processor and IPC
 * communication service and queues Connect on the thread pool. StartAgent acts only after a
 * successful connection: it builds the manager and services, starts the profiler, sending and
 * optional config-checking background threads, then registers a trace listener and the app-domain
 * module.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using DotNetAgent.ApiImpl;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Managers;
using DotNetAgent.BasicTypes.Sequences;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Communication;
using DotNetAgent.Config;
using DotNetAgent.Services;
using DotNetAgent.Util;
using DotNetAgent.Util.PerfMon;
using WelreRel.DotNetAgent.BasicTypes.Logging;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent
{

    /// <summary>
    /// Holds the current sequence in a settable property and has no other logic.
    /// </summary>
    public class SequenceManager : ISequenceManager
    {
        public SequenceManager() { }

        public ISequence CurrentSequence { get; set; }
    }

    /// <summary>
    /// Agent class is a singleton class. It is responsible for starting the required services for the agent
    /// and it also provides the api methods for the agent.
    /// </summary>
    public class Agent : IAgent
    {
        /// <summary>
        /// It has the instance of dotNetAgentManager class.
        /// </summary>
        private IAgentManager dotNetAgentManager = null;

        /// <summary>
        /// Set of services which are required for this agent.
        /// They will start when the agent is initialized.
        /// </summary>
        private readonly List<IService> services = new List<IService>();

        /// <summary>
        /// Whether the agent is started.
        /// </summary>
        private bool agentStarted = false;

        /// <summary>
        /// Process in which the agent is running.
        /// </summary>
        private int processId = -1;
        /// <summary>
        /// Thread in which the agent is running.
        /// </summary>
        private int threadId = -1;
        /// <summary>
        /// Stays Guid.Empty until Initialize assigns it. That assignment comes after the
        /// unlisted-process check, so an agent stopped at that point keeps the empty id.
        /// </summary>
        private Guid agentUniqueId = Guid.Empty;
        /// <summary>
        /// Gets that gets the instance of the agent.
        /// </summary>
        private static readonly AgentSingleton singleton = new AgentSingleton();
        /// <summary>
        /// The shared fallback agent. Instance returns it when the singleton lookup throws a
        /// NullReferenceException, and AgentSingleton returns it when CreateInstance fails; it is
        /// also handed to the Singleton base constructor.
        /// </summary>
        private static readonly IAgent dummyAgent = new DummyAgent();

        /// <summary>
        /// These three fields are set only in StartAgent. configCheckingThread stays null unless
        /// the agent is in exporter mode or captures all traces.
        /// </summary>
        private Thread sendingThread = null;
        private Thread threadProfilerThread = null;
        private Thread configCheckingThread = null;

        /// <summary>
        /// factory is used only by CreateModule; appDomainModule is initialised near the end of
        /// StartAgent, after agentStarted is set.
        /// </summary>
        private CalteRioHttpModuleFactory factory = new CalteRioHttpModuleFactory();
        private CalteRioAppDomainModule appDomainModule = new CalteRioAppDomainModule();

        /// <summary>
        /// private constructor for the singleton class.
        /// </summary>
        private Agent()
        {
        }

        /// <summary>
        /// Singleton instance of the Agent class.
        /// </summary>
        public static IAgent Instance
        {
            get
            {
                IAgent agent;
                // The agent comes from the AgentSingleton, which builds it through CreateInstance.
                // Only a NullReferenceException is swapped for the fallback agent; any other
                // exception type reaches the caller.
                try
                {
                    agent = singleton.Instance;
                }
                catch (NullReferenceException)
                {
                    agent = dummyAgent;
                }

                return agent;
            }
        }
        /// <summary>
        /// Property that gets the process id of the process where the appplication is running.
        /// </summary>
        public int ProcessId
        {
            get
            {
                // Remains -1 until Initialize gets past the unlisted-process check, then holds the
                // current process id.
                return this.processId;
            }
        }
        /// <summary>
        /// Property that gets the thread id of the thread where the appplication is running.
        /// </summary>
        public int ThreadId
        {
            get
            {
                // Records the managed id of the thread that ran Initialize, not the thread of each
                // later API call; -1 before that point.
                return this.threadId;
            }
        }
        /// <summary>
        /// Property that gets the unique id of the agent.
        /// </summary>
        public Guid AgentUniqueId
        {
            get
            {
                return this.agentUniqueId;
            }
        }

        /// <summary>
        /// Property that gets the application name.
        /// </summary>
        public string ApplicationName { get; private set; }
        /// <summary>
        /// Property that gets the application type.
        /// </summary>
        public ApplicationType ApplicationType { get; private set; }

        /// <summary>
        /// Property that gets the application path.
        /// </summary>
        public string ApplicationPath { get; private set; }
        /// <summary>
        /// Property that returns whether the agent is enabled or not.
        /// </summary>
        public bool IsAgentEnabled { get; private set; }

        /// <summary>
        /// Id that uniquely identifies this instance.
        /// </summary>
        public string InstanceId { get; private set; }

        /// <summary>
        /// AppId, RealUserMonitorSnippet, ConnectInfoMap and InstanceId are assigned only through
        /// the Update methods near the end of the class.
        /// </summary>
        public string AppId { get; private set; }

        public string RealUserMonitorSnippet { get; private set; }

        public Dictionary<string, object> ConnectInfoMap { get; private set; }

        public string IISApplicationPath { get; private set; }

        public string IISApplicationPool { get; private set; }

        public string ServerMonitorKey { get; private set; }

        public string IISMonitorKey { get; private set; }

        public string ProcessRuleName { get; private set; }

        public string ProcessUID { get; private set; }

        public string AutoProfilerVersion { get; private set; }

        public string OperatorVersion { get; private set; }

        /// <summary>
        /// Manager class for various api calls.
        /// </summary>
        public IAgentManager AgentManager
        {
            // Null until StartAgent creates the DotNetAgentManager after a successful connection.
            get { return dotNetAgentManager; }
        }
        /// <summary>
        /// Service which is responsible for preparing and sending the tracked info to the server.
        /// </summary>
        public IAgentService AgentService { get; private set; }
        /// <summary>
        /// Service which is responsible for keeping track of various elements in a transaction.
        /// </summary>
        public ISequenceTrackService SeqeunceTrackService { get; private set; }
        /// <summary>
        /// Service which is responsible for collecting the performance details like memory, GC etc.
        /// </summary>
        public IMetricDataService TrackMetricDataService { get; private set; }
        /// <summary>
        /// Service which is responsible for profiling the performance of the threads.
        /// </summary>
        public IThreadProfilingService ThreadProfilingService { get; private set; }
        /// <summary>
        /// Service which is responsible for communicating with server.
        /// </summary>
        public IAgentCommunicationService CommunicationService { get; private set; }
        /// <summary>
        /// Service which is responsible for communicating with other monitors.
        /// </summary>
        public IPerformanceMonitorService PerformanceMonitorService { get; private set; }
        /// <summary>
        /// Service which connects to the exporter and sends it the traces.
        /// </summary>
        public BasicTypes.AllTraces.ITraceProcessorService TraceProcessorService { get; private set; }
        /// <summary>
        /// Service which is responsible for Reading Application,Agent,Security config from file Agent.conf and server config
        /// </summary>
        public IConfigurationManager ConfigManager { get; private set; }

        /// <summary>
        /// Tries four sources in order and keeps the first non-empty one: the application.name
        /// environment variable read through AgentUtility, WEBSITE_SITE_NAME, the application.name
        /// app setting, then the AppDomain name. The out type is set to the Azure App Service value
        /// before the try, so it is assigned even if a lookup throws. The exception is logged and
        /// whatever name was found so far is returned, which may be null.
        /// </summary>
        private string GetCloudApplicationTypeName(out ApplicationType applicationType)
        {
            string applicationName = null;
            applicationType = ApplicationType.DOTNET_AZURE_APP_SERVICE;
            try
            {
                applicationName = AgentUtility.ReadFromEnvironmentVariable("application.name");
                if (string.IsNullOrEmpty(applicationName))
                    applicationName = AgentUtility.ReadFromEnvironmentVariable("WEBSITE_SITE_NAME");

                if (string.IsNullOrEmpty(applicationName))
                    applicationName = System.Configuration.ConfigurationManager.AppSettings["application.name"];

                if (string.IsNullOrEmpty(applicationName))
                    applicationName = GeneralUtility.GetAppDomainName();
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error(e.ToString());
            }
            return applicationName;
        }
        /// <summary>
        /// Precedence: a non-empty application.name app setting is returned at once with type
        /// DOTNET. An IIS worker process uses the web lookup. Any other process builds a key from
        /// its lowercased name plus ".exe" and its file version, and checks the standalone list
        /// first (DESKTOP), then the Windows service list (SERVICE). When the service lookup also
        /// finds nothing, the type ends as DOTNET_SERVICE with an empty name. On an exception the
        /// name is null or partial, and the type keeps its last assignment.
        /// </summary>
        private string GetApplicationTypeAndName(IConfigurationManager configManager, out ApplicationType applicationType)
        {
            string applicationName = null;
            applicationType = ApplicationType.DOTNET;
            try
            {
                //Already agent name is set from the application.
                applicationName = System.Configuration.ConfigurationManager.AppSettings["application.name"];
                if (!string.IsNullOrEmpty(applicationName))
                    return applicationName;

                Process currentProcess = Process.GetCurrentProcess();

                // Process.ProcessName carries no ".exe" extension, and the comparison is
                // case-sensitive.
                if (currentProcess.ProcessName == "w3wp")
                {
                    applicationType = ApplicationType.DOTNET;
                    applicationName = GetWebApplicationName(configManager);
                }
                else
                {
                    // Reading MainModule can throw for some processes. The catch below logs it,
                    // and the name then stays null.
                    string processVersion = currentProcess.MainModule.FileVersionInfo.FileVersion;
                    string processName = currentProcess.ProcessName.ToLower();
                    processName = string.Format("{0}.exe", processName);

                    string processNameWithVersion = string.Format("{0}{1}", processName, string.IsNullOrEmpty(processVersion) ? string.Empty : "_" + processVersion);

                    AgentLogger.Instance.Log.DebugFormat("Process file version: {0}",processVersion);

                    applicationName = GetStandAloneApplicationName(configManager, processNameWithVersion);
                    applicationType = ApplicationType.DOTNET_DESKTOP;

                    if (string.IsNullOrEmpty(applicationName))
                    {
                        applicationName = GetWindowsServiceApplicationName(configManager, processNameWithVersion);
                        applicationType = ApplicationType.DOTNET_SERVICE;
                    }
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error(e.ToString());
            }

            return applicationName;
        }
        /// <summary>
        /// As a side effect, sets ApplicationPath to the site name followed by the virtual path.
        /// For example, "Default Web Site" and "/shop" give "Default Web Site/shop". The lowercased
        /// path is the lookup key in MonitoredAppNames. On a miss the name comes from the
        /// environment (only when the app filter is off), and otherwise from the original-case
        /// path.
        /// </summary>
        private string GetWebApplicationName(IConfigurationManager configManager)
        {
            string applicationName = string.Empty;

            try
            {
                ApplicationPath = System.Web.Hosting.HostingEnvironment.SiteName + System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath;
                string virtualPath = ApplicationPath.ToLower();
                // The AppDomain name replaces only the lookup key. The fallback at the end still
                // derives from ApplicationPath, which is empty here, so the result is empty and
                // Initialize later substitutes the AppDomain name.
                if (string.IsNullOrEmpty(virtualPath))
                {
                    virtualPath = GeneralUtility.GetAppDomainName();
                }

                IReadOnlyStringDictionary monitoredapps = configManager.GetCurrentConfig<IAppFilterSettingsConfig>().MonitoredAppNames;

                if (monitoredapps != null && monitoredapps.ContainsKey(virtualPath))
                {
                    applicationName = monitoredapps[virtualPath];
                }
                else
                {
                    // With UseAppFilter on, the environment variable is never consulted, and
                    // unlisted apps are named from their path.
                    if(!configManager.GetCurrentConfig<IAppFilterSettingsConfig>().UseAppFilter)
                        applicationName = GetAppNameFromEnvironmentVariable();

                    if (string.IsNullOrEmpty(applicationName))
                        applicationName = ApplicationPath.TrimEnd(new char[] { '/' }).Replace("/", "_").Replace(" ", "_").Trim();
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error(e.ToString());
            }

            return applicationName;
        }

        /// <summary>
        /// Returns the mapped name only when the key is listed in MonitoredServiceNames, and an
        /// empty string otherwise, including after a logged exception.
        /// </summary>
        private string GetWindowsServiceApplicationName(IConfigurationManager configManager, string processFullName)
        {
            string applicationName = string.Empty;

            try
            {
                IReadOnlyStringDictionary servicenames = configManager.GetCurrentConfig<IWindowsAppFilterConfig>().MonitoredServiceNames;
                string serviceName = AgentUtility.GetWindowsServiceName();
                // Prefixes the service name when one is found. Service "Billing" with
                // "svc.exe_2.0" gives "Billing_svc.exe_2.0"; with no service name the key stays
                // "svc.exe_2.0".
                processFullName = string.Format("{0}{1}", string.IsNullOrEmpty(serviceName) ? string.Empty : serviceName + "_", processFullName);
                if (servicenames != null && servicenames.ContainsKey(processFullName))
                {
                    applicationName = servicenames[processFullName];
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error(e.ToString());
            }
            return applicationName;
        }

        /// <summary>
        /// Looks up the exact name-and-version key in the standalone MonitoredAppNames. An unlisted
        /// process, a null list or an exception yields an empty string.
        /// </summary>
        private string GetStandAloneApplicationName(IConfigurationManager configManager, string processFullName)
        {
            string applicationName = string.Empty;

            try
            {
                IReadOnlyStringDictionary standaloneapps = configManager.GetCurrentConfig<IStandaloneAppConfig>().MonitoredAppNames;

                if (standaloneapps != null && standaloneapps.ContainsKey(processFullName))
                {
                    applicationName = standaloneapps[processFullName];
                }
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.Error(e.ToString());
            }

            return applicationName;
        }
        /// <summary>
        /// Reads the app-name variable from the process, user and machine scopes in that order; the
        /// first non-empty value wins. If none is set, the result may be null.
        /// </summary>
        private string GetAppNameFromEnvironmentVariable()
        {
            string applicationName = string.Empty;
            try
            {
                applicationName = Environment.GetEnvironmentVariable("SITE24X7_APP_NAME", EnvironmentVariableTarget.Process);
                if (string.IsNullOrEmpty(applicationName))
                    applicationName = Environment.GetEnvironmentVariable("SITE24X7_APP_NAME", EnvironmentVariableTarget.User);
                if (string.IsNullOrEmpty(applicationName))
                    applicationName = Environment.GetEnvironmentVariable("SITE24X7_APP_NAME", EnvironmentVariableTarget.Machine);

                AgentLogger.Instance.Log.DebugFormat("Application name from environment variable : {0}", applicationName);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.ErrorFormat("Ex: {0}", ex.ToString());
            }

            return applicationName;
        }

        /// <summary>
        /// This method will get invoked when the agent is initialized.
        /// </summary>
        public void Initialize(Guid agentUniqueId, IConfigurationManager configManager)
        {
            try
            {
                DateTime start = DateTime.Now;
                this.ConfigManager = configManager;

                AgentLoggerBootStrapper.ConfigureLogger(AgentLogger.Instance, AgentLoggerConfig.Instance, configManager.GetCurrentConfig<IAgentConfig>());

                if (ConfigManager.GetCurrentConfig<IAgentConfig>().StartUpDebugEnabled)
                    ((IUpdateLogger)AgentLogger.Instance).UpdateLogLevel(configManager.GetCurrentConfig<IAgentConfig>(), new AgentDebugLogModel());

                ApplicationType applicationType = ApplicationType.DOTNET;
                string applicationName = GetApplicationTypeAndName(configManager, out applicationType);

                //Don't shutdown for w3wp process, as it may configured later if the process or service not listed
                Process currentProcess  = Process.GetCurrentProcess();
                // For non-IIS processes an empty name means the process is in no application
                // filter. StopAgent is called and Initialize returns before any ids, services or
                // connection are set up.
                if (currentProcess.ProcessName != "w3wp")
                {
                    if (string.IsNullOrEmpty(applicationName))
                    {
                        AgentLogger.Instance.Log.Warn("Shutting down the agent, since it is not added in application filters.");
                        StopAgent();
                        return;
                    }
                }

                // ApplicationType is assigned only here, after the early stop, so a stopped agent
                // keeps the enum's default value.
                ApplicationType = applicationType;

                processId = Process.GetCurrentProcess().Id;
                threadId = Thread.CurrentThread.ManagedThreadId;
                
                // Only an IIS worker can reach this point with an empty name; it falls back to the
                // AppDomain name.
                ApplicationName = string.IsNullOrEmpty(applicationName) ? GeneralUtility.GetAppDomainName() : applicationName;

                AgentLogger.Instance.Log.DebugFormat("Agent version is {0}", "6.0.2");

                PrintApplicationInfo();

                TraceProcessorService = new AllTraces.TraceProcessorService(configManager);
                // Must be created before Connect, which queues this service's Connect method.
                CommunicationService = new AgentIPCService(this);
                this.agentUniqueId = agentUniqueId;
                if (AgentLogger.Instance.Log.IsInfoEnabled)
                    AgentLogger.Instance.Log.InfoFormat("Agent id: {0}", AgentUniqueId.ToString());

                //Application is identified as azure app serivce due to telemetry
                if (!this.IsValidApplication())
                {
                    AgentLogger.Instance.Log.Warn("Shutting down the agent, since it is a telemetry app service.");
                    StopAgent();
                    return;
                }

                // The connection runs on a thread-pool thread, so Initialize returns without
                // waiting for it. StartAgent checks IsConnectionSucessful before doing anything.
                Connect();

                DateTime end = DateTime.Now;
            }
            catch (Exception e)
            {
                if (AgentLogger.Instance.IsLogEnabled)
                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception while initializing agent: {0}", e.Message);
                if (AgentLogger.Instance.Log.IsInfoEnabled)
                    AgentLogger.Instance.Log.InfoFormat("st: {0}", e.StackTrace.ToString());
            }
        }
        /// <summary>
        /// Swallows every exception, so a failure while logging these details cannot abort
        /// Initialize.
        /// </summary>
        private void PrintApplicationInfo()
        {
            try
            {
                AgentLogger.Instance.Log.DebugFormat("Application name is {0}", ApplicationName);
                AgentLogger.Instance.Log.DebugFormat("Application type is {0}", ApplicationType);
                AgentLogger.Instance.Log.DebugFormat(".NET Framework version: {0}", AgentUtility.DotNetVersion);
                AgentLogger.Instance.Log.DebugFormat("Managed Pipeline Mode: {0}", AgentUtility.ManagedPipelineMode);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Reads agent.enabled from apmapplication.conf in the application path, defaulting to
        /// true. Any failure, such as a missing or unreadable file, also leaves it true.
        /// </summary>
        private bool AgentEnabled()
        {
            bool agentEnabled = true;
            try
            {
                string propertyFile = System.IO.Path.Combine(AgentUtility.GetApplicationPath(), "apmapplication.conf");
                PropertyFileReader propReader = PropertyFileReader.ReadFromFile(propertyFile);
                agentEnabled = propReader.GetBooleanProperty("agent.enabled", true);
            }
            catch
            {
            }

            return agentEnabled;
        }
        /// <summary>
        /// Returns false only when DOTNET_CLI_TELEMETRY_PROFILE is set and, lowercased, equals the
        /// one fixed value tested. An unset variable, any other value, or an exception keeps it
        /// true.
        /// </summary>
        private bool IsValidApplication()
        {
            bool valid = true;
            try
            {
                // https://docs.microsoft.com/en-us/azure/cloud-services/cloud-services-dotnet-diagnostics-trace-flow
                // https://docs.microsoft.com/en-us/dotnet/framework/debug-trace-profile/diagnostics
                string value = Environment.GetEnvironmentVariable("DOTNET_CLI_TELEMETRY_PROFILE");
                if (!string.IsNullOrEmpty(value))
                {
                    if (value.ToLower() == "azurekudu")
                    {
                        valid = false;
                    }
                }
            }
            catch
            {
            }

            return valid;
        }

        /// <summary>
        /// This method is used to call the function which connects to server in async mode.
        /// </summary>
        public void Connect()
        {
            // Passes this agent as the work-item state. It must run after Initialize has created
            // CommunicationService, because building the callback from a null service fails.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.CommunicationService.Connect), this);
        }
        /// <summary>
        /// This method is used to start all the services required for the agent.
        /// </summary>
        private void StartService()
        {
            // Starts each registered service in the order it was added, with this agent as
            // argument. In StartAgent this runs after the profiler thread starts and before the
            // sending thread starts.
            services.ForEach(service => service.Start(this));
        }
        /// <summary>
        /// This method is used to add a service to the list of services for the agent.
        /// </summary>
        public void AddService(IService service)
        {
            // Performs no duplicate check, so a service added twice is started and stopped twice.
            services.Add(service);
        }
        /// <summary>
        /// This method is used to start the agent.
        /// </summary>
        public void StartAgent()
        {
            try
            {
                // Nothing happens until the connection has succeeded, and agentStarted stays
                // false, so a later call can try again. If an exception interrupts the sequence
                // before agentStarted is set, another call builds the manager, services and
                // threads again.
                if (!this.agentStarted)
                {
                    DateTime start = DateTime.Now;

                    if (CommunicationService.IsConnectionSucessful)
                    {
                        this.EnableAgent();

                        // The manager must exist before SequenceTrackService, which is given the
                        // manager's SeqeunceTrackManager.
                        dotNetAgentManager = new DotNetAgentManager(this);
                        AgentService = new Services.AgentService(this, 15000);

                        // The configuration decides between the parallel and the sequential
                        // implementation of the metric data service.
                        if (this.ConfigManager.GetCurrentConfig<IAgentConfig>().ProcessDataParallelEnabled == true)
                        {
                            AgentLogger.Instance.Log.Info("Data parallel processing enabled..!");
                            TrackMetricDataService = new ParallelTrackMetricDataService(this);
                        }
                        else
                        {
                            AgentLogger.Instance.Log.Info("Data sequential processing enabled..!");
                            TrackMetricDataService = new TrackMetricDataService(this);
                        }

                        SeqeunceTrackService = new SequenceTrackService(this, this.dotNetAgentManager.SeqeunceTrackManager);
                        PerformanceMonitorService = new PerformanceMonitorService(this);
                        ThreadProfilingService = new ThreadProfilingService(this, 5 * 1000);

                        this.threadProfilerThread = new Thread(new ParameterizedThreadStart(ThreadProfilingService.StartRegularProfiling));
                        // Background threads do not keep the process alive at shutdown. Each
                        // thread receives this agent as its start parameter.
                        this.threadProfilerThread.IsBackground = true;
                        this.threadProfilerThread.Name = "ThreadProfiler";
                        this.threadProfilerThread.Start(this);


                        this.StartService();
                        this.sendingThread = new Thread(new ParameterizedThreadStart(AgentService.PrepareAndSend));
                        this.sendingThread.IsBackground = true;
                        this.sendingThread.Name = "AgentSendingThread";
                        this.sendingThread.Start(this);

                        // The loop checks the configuration with the local exporter, which the agent talks to in
                        // exporter mode or when it captures all traces.
                        IAgentConfig agentConfig = this.ConfigManager.GetCurrentConfig<IAgentConfig>();
                        if (agentConfig.AgentCommunicationMode == CommunicationMode.ExporterService || agentConfig.CaptureAllTracesEnabled)
                        {
                            this.configCheckingThread = new Thread(new ParameterizedThreadStart(AgentService.CheckConfiguration));
                            this.configCheckingThread.IsBackground = true;
                            this.configCheckingThread.Name = "ConfigCheckingThread";
                            this.configCheckingThread.Start(this);
                        }

                        AgentLogger.Instance.Log.Info("Agent started..!");
                        // Set only after all threads have started. AddTraceListeners and
                        // appDomainModule.Init run afterwards.
                        this.agentStarted = true;


                        AddTraceListeners();

                        // Hands the freshly created AgentService and this agent to the app-domain
                        // module.
                        appDomainModule.Init(this.AgentService, this);
                        
                        DateTime end = DateTime.Now;
                        PerfMonUtil.ResetAllCounters();

                        if (AgentLogger.Instance.Log.IsDebugEnabled)
                            AgentLogger.Instance.Log.DebugFormat("Time taken in start agent, {0}", (end - start).TotalMilliseconds);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged only when fatal logging is enabled, and is never
                // rethrown.
                if (AgentLogger.Instance.Log.IsFatalEnabled)
                    AgentLogger.Instance.Log.CriticalErrorFormat("Exception while start the agent. Please contact support. {0}", e.Message);
            }
        }

        /// <summary>
        /// The type check uses exact type equality, so a subclass of CalteRioTraceListener would
        /// not count. This keeps repeated starts from adding a second listener.
        /// </summary>
        private void AddTraceListeners()
        {
            AgentLogger.Instance.Log.InfoFormat("TraceListeners count: {0}", Trace.Listeners.Count);
            bool added = false;
            foreach (var item in Trace.Listeners)
            {
                AgentLogger.Instance.Log.InfoFormat("TraceListener type: {0}", item.GetType().ToString());

                if(item.GetType() == typeof(CalteRioTraceListener))
                {
                    added = true;
                    break;
                }
            }

            if(!added)
            {
                // Trace.Listeners is a static, process-wide collection. The added listener
                // therefore receives System.Diagnostics.Trace output from all code in the
                // AppDomain.
                Trace.Listeners.Add(new CalteRioTraceListener());
                AgentLogger.Instance.Log.Info("CalteRioTraceListener added..");
            }
        }

        /// <summary>
        /// This method is used to stop the agent.
        /// </summary>
        public void StopAgent()
        {
            // Acts only when agentStarted is true. IsAgentEnabled is cleared before the services
            // stop, and the list is emptied, so a later StartAgent starts only services added
            // again. The logger is shut down last.
            if (agentStarted)
            {
                this.DisableAgent();
                services.ForEach(service => service.Stop(this));
                services.Clear();
                AgentLogger.Instance.Log.Shutdown();
                agentStarted = false;
            }
        }
        /// <summary>
        /// This method is used to enable the agent.
        /// </summary>
        public void EnableAgent()
        {
            this.IsAgentEnabled = true;
        }
        /// <summary>
        /// This method is used to disable the agent.
        /// </summary>
        public void DisableAgent()
        {
            this.IsAgentEnabled = false;
        }

        /// <summary>
        /// Wraps the raw data in a JointPointSignature and passes it to the module factory.
        /// Failures are logged with their stack trace and never rethrown.
        /// </summary>
        public void CreateModule(object data)
        {
            try
            {
                IJointPointSignature jointPointSignature = new JointPointSignature(data);
                factory.CreateModule(jointPointSignature);
            }
            catch(Exception e)
            {
                AgentLogger.Instance.Log.ErrorFormat("Exception while creating module. {0}", e.Message);
                AgentLogger.Instance.Log.ErrorFormat("st: {0}", e.StackTrace.ToString());
            }
        }
        public void Initialize(Guid agentUniqueId)
        {
            // Uses a ConfigurationManager rooted at the agent's install path, the same source
            // AgentSingleton uses.
            Initialize(agentUniqueId, new ConfigurationManager(AgentUtility.GetDotNetAgentPath()));
        }
        public void UpdateAppId(string appId)
        {
            // These Update methods only store the given value; only UpdateInstanceId also logs it.
            AppId = appId;
        }
        public void UpdateRealUserMonitorSnippet(string realUserMonitorSnippet)
        {
            RealUserMonitorSnippet = realUserMonitorSnippet;
        }
        public void UpdateConnectInfoMap(Dictionary<string, object> connectInfoMap)
        {
            ConnectInfoMap = connectInfoMap;
        }
        public void UpdateInstanceId(string instanceId)
        {
            InstanceId = instanceId;
            AgentLogger.Instance.Log.InfoFormat("InstanceId updated.. {0}", InstanceId);
        }
        /// <summary>
        /// Inner singleton class.
        /// </summary>
        private sealed class AgentSingleton : Singleton<IAgent>
        {
            /// <summary>
            /// Supplies the fallback agent to the Singleton base.
            /// </summary>
            public AgentSingleton() : base(dummyAgent) { }
            protected override IAgent CreateInstance()
            {
                IAgent dotNetAgent = null;
                try
                {
                    // The logger framework is set up before the Agent is built, because Initialize
                    // and its helpers log from the start.
                    AgentLoggerBootStrapper.InitializeLogger(eLoggerFramework.log4net);

                    dotNetAgent = new Agent();
                    IConfigurationManager configManager = new ConfigurationManager(AgentUtility.GetDotNetAgentPath());
                    ((Agent)dotNetAgent).Initialize(Guid.NewGuid(), configManager);
                    return dotNetAgent;
                }
                catch (Exception ex)
                {
                    // The nested try makes sure that even a failure while logging still ends with
                    // the fallback agent being returned.
                    try
                    {
                        if (AgentLogger.Instance.IsLogEnabled)
                            AgentLogger.Instance.Log.CriticalErrorFormat("Exception while creating agent. {0}", ex.Message);
                        if (AgentLogger.Instance.Log.IsInfoEnabled)
                            AgentLogger.Instance.Log.InfoFormat("st:. {0}", ex.StackTrace.ToString());

                        dotNetAgent = dummyAgent;
                    }
                    catch
                    {
                        dotNetAgent = dummyAgent;
                    }

                    return dotNetAgent;
                }
            }

            /// <summary>
            /// For .NET Core hosts, looks up the monitor name in an XML filter file. Under IIS,
            /// where APP_POOL_ID is set, it takes the first application element whose AppPoolName
            /// matches case-insensitively. Otherwise it takes the first process element whose Name
            /// matches "processname.exe". A missing attribute throws, which is caught and logged.
            /// If nothing is found, apmapplication.conf is used next, then the AppDomain name. The
            /// per-app config folder is then ensured.
            /// </summary>
            private string CreateNetCoreAgentConfigFile()
            {
                string filepath = AgentUtility.GetApplicationPath();
                // do app filter here..

                string applicationName = string.Empty;
                try
                {
                    // Read filter from file path in apm insight folder
                    string appPoolName = Environment.GetEnvironmentVariable("APP_POOL_ID");
                    if (!string.IsNullOrEmpty(appPoolName))
                    {
                        System.Xml.Linq.XElement xele = System.Xml.Linq.XElement.Load(AgentUtility.GetDotNetCoreAgentIISAppFilterPath());
                        Hashtable apps = new Hashtable();
                        foreach (var item in xele.Descendants("application"))
                        {
                            string pool = item.Attribute("AppPoolName").Value;
                            string appName = item.Attribute("MonitorName").Value;
                            // Example: APP_POOL_ID "ShopPool" matches AppPoolName "shoppool", and
                            // that element's MonitorName becomes the name.
                            if (appPoolName.ToLower() == pool.ToLower())
                            {
                                applicationName = appName;
                                break;
                            }
                        }
                    }
                    else
                    {
                        Process currentProcess = Process.GetCurrentProcess();
                        string processName = string.Format("{0}.exe", currentProcess.ProcessName.ToLower());

                        System.Xml.Linq.XElement xele = System.Xml.Linq.XElement.Load(AgentUtility.GetDotNetCoreAppConfigPath());
                        Hashtable apps = new Hashtable();
                        foreach (var item in xele.Descendants("process"))
                        {
                            string name = item.Attribute("Name").Value;
                            string appName = item.Attribute("MonitorName").Value;
                            if (processName.ToLower() == name.ToLower())
                            {
                                applicationName = appName;
                                break;
                            }
                        }
                    }
                    
                }
                catch(Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Read Appfilter config : {0}", ex.ToString());
                }

                if(string.IsNullOrEmpty(applicationName))
                {
                    try
                    {
                        //appname check from apmapplication conf
                        string configFilePath = Path.Combine(filepath, "apmapplication.conf");
                        // When the file is absent, the AppDomain name is written into a new file.
                        // When it exists but has no name, only that property is updated so other
                        // settings are kept.
                        if(!File.Exists(configFilePath))
                        {
                            applicationName = GeneralUtility.GetAppDomainName();
                            if (!string.IsNullOrEmpty(applicationName))
                                UpdateApplicationName(configFilePath, applicationName);
                        }
                        else
                        {
                            PropertyFileReader propReader = PropertyFileReader.ReadFromFile(configFilePath);
                            if (propReader != null)
                                applicationName = propReader.GetStringProperty("application.name", string.Empty);

                            if(string.IsNullOrEmpty(applicationName))
                            {
                                applicationName = GeneralUtility.GetAppDomainName();
                                if (!string.IsNullOrEmpty(applicationName))
                                    AgentUtility.UpdateConfFile(configFilePath, "application.name", applicationName);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        AgentLogger.Instance.Log.CriticalErrorFormat("Read apmapplication conf: {0}", ex.ToString());
                    }
                }

                //check & create app file
                CreateMonitorConfigFile(applicationName);
                return applicationName;
            }

            /// <summary>
            /// Replaces the whole file with a single "application.name=&lt;name&gt;" line ended by
            /// Environment.NewLine. It is used only when the file does not exist yet.
            /// </summary>
            private void UpdateApplicationName(string configFilePath, string applicationName)
            {
                try
                {
                    StringBuilder sb = new StringBuilder(100);
                    sb.AppendLine(string.Format("{0}={1}", "application.name", applicationName));
                    File.WriteAllText(configFilePath, sb.ToString());
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
                }
            }

            /// <summary>
            /// The per-app folder and its calterio.conf are created only when the folder does not
            /// exist yet. An existing folder is never refreshed from the shared calterio.conf.
            /// </summary>
            private string CreateMonitorConfigFile(string appName)
            {
                string filepath = Path.Combine(AgentUtility.GetDotNetAgentPath(), "calterio.conf");
                string confdirPath = Path.Combine(AgentUtility.GetDotNetAgentPath(), appName);
                try
                {
                    if (!Directory.Exists(confdirPath))
                    {
                        Directory.CreateDirectory(confdirPath);
                        string targetFile = Path.Combine(confdirPath, "calterio.conf");
                        if(File.Exists(filepath))
                            File.Copy(filepath, targetFile, true);

                        AgentUtility.UpdateConfFile(targetFile, "application.name", appName);
                    }
                }
                catch (Exception ex)
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Ex: {0}", ex.ToString());
                }

                // Returns the folder path even when creation or copying failed.
                return confdirPath;
            }
        }
    }
}
