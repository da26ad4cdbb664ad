/*
 * Runs the agent as a Windows service that starts and stops two monitoring hosts and reports the
 * outcome to the event log and, on certain Azure host types, to a VM extension status. The service
 * builds both hosts when it is constructed and wires one shared set of handlers to their lifecycle
 * events. On start it calls each host's StartService in list order, then checks a field that the
 * handlers fill when the pipe host fails. One host reads its own monitor config, registers the
 * profiler and opens a WCF named-pipe endpoint. The other runs each remaining enabled monitor on
 * its own thread until a shared manual-reset event is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.ComponentModel;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Threading;

using WelreRel.DotNetAgent.Logging;
using ProtoBuf.ServiceModel;
using WebServerManager.Util;

using DotNetAgent.AgentService.Extensions;
using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Extension;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.Util;
using DotNetAgent.AgentService;


namespace DotNetAgent.WindowsService
{
    /// <summary>
    /// Service entry point; the handlers below receive events from both hosts and tell them apart
    /// only by comparing the sender with hostManager.
    /// </summary>
    public class AgentWindowsService : ServiceBase
    {
        private HostManager hostManager;
        private PerformanceMonitorHostManager perfmonServiceHostManager;
        private List<IMonitoringServiceHost> monitoringServiceHostMangers;
        private IAzureVMExtension vmExtension;
        /// <summary>
        /// Written only by the exception handler when the sender is hostManager, and read right
        /// after the start loop in StartService.
        /// </summary>
        private Exception hostStartException;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Set true by any Started event and false by any Stopped or ExceptionEvent, from either
        /// host and from any monitor thread.
        /// </summary>
        public bool Enabled { get; private set; }
        private string serviceLocation = string.Empty;

        public string AgentServiceName
        {
            get
            {
                // Also used as the event log source, so every entry this class writes carries this
                // name.
                return string.Format("{0} v{1}", AgentUtility.AgentServiceName, "6.0.2");
            }
        }

        public AgentWindowsService()
        {
            InitializeComponent();
            // InitializeComponent sets ServiceName to "Service1", so this assignment must come
            // after it to take effect.
            this.ServiceName = AgentUtility.NewAgentServiceName;
            CanStop = true;
            CanShutdown = true;
            // The source must be set before any EventLog.WriteEntry call in the start and stop
            // paths.
            EventLog.Source = AgentServiceName;
            serviceLocation = Assembly.GetEntryAssembly().Location;
            Enabled = true;
            // Hosts and their handlers are created here, so they are already wired before OnStart
            // can run.
            InitializeHosts();
        }

        private void InitializeHosts()
        {
            hostManager = new HostManager();
            perfmonServiceHostManager = new PerformanceMonitorHostManager();
            // The pipe host comes first, so it is started and stopped before the performance
            // monitors.
            monitoringServiceHostMangers = new List<IMonitoringServiceHost>() {  hostManager, perfmonServiceHostManager };
            monitoringServiceHostMangers.ForEach(p => {
                // Both hosts share these handlers; events from monitor threads arrive with the
                // monitoring service as sender.
                p.Starting += new EventHandler<EventArgs>(hostManager_HostStarting); 
                p.Started+=new EventHandler<EventArgs>(hostManager_HostStarted);
                p.Stopping+=new EventHandler<EventArgs>(hostManager_HostStopping);
                p.Stopped+=new EventHandler<EventArgs>(hostManager_HostStopped);
                p.ExceptionEvent+=new EventHandler<ErrorEventArgs>(hostService_ExceptionEvent);
            });
        }

        protected override void OnContinue()
        {
            base.OnContinue();

        }

        protected override void OnShutdown()
        {
            AgentLogger.Instance.Log.Info("System is shutting down..!");
            base.OnShutdown();
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            base.OnSessionChange(changeDescription);
        }

        protected override void OnStart(string[] args)
        {
            // StartService is internal, so other code in the assembly can run the same sequence
            // without the service controller.
            StartService(args);
        }

        protected override void OnStop()
        {
            StopService();
        }

        internal void StartService(string[] args)
        {
            try
            {
                // Runs first so vmExtension exists before any status is reported below.
                InitHostEnvironment();

                AgentLogger.Instance.Log.InfoFormat("Starting host.. {0}", "6.0.2");
                // Cleared before starting so a failure left over from an earlier start is not
                // rethrown.
                hostStartException = null;
                monitoringServiceHostMangers.ForEach(p =>
                {
                    p.StartService(args);
                });
                // The pipe host catches its own start errors and raises ExceptionEvent; the
                // handler stores the error here, and rethrowing it sends control to the catch.
                // Monitor-thread errors never land here because their sender is not hostManager.
                if (hostStartException != null)
                    throw hostStartException;

                EventLog.WriteEntry(string.Format("Service started successfully from agent. Agent Version: {0}", "6.0.2"), EventLogEntryType.Information);

                // Has no effect unless InitHostEnvironment created a VM extension.
                hostService_StatusEvent(this, new VMStatusEventArgs("enableapmagent", StatusEnumeration.success, 0, "successfully started agent"));
            }
            catch (Exception e)
            {
                // The exception is swallowed, so OnStart returns normally and the service
                // controller still sees the service as started; only the log and the status show
                // the failure.
                EventLog.WriteEntry("Exception while starting service: Message: " + e.Message + "st: " + e.StackTrace, EventLogEntryType.Error);
                hostService_StatusEvent(this, new VMStatusEventArgs("enableapmagent", StatusEnumeration.error, 0, "failed to start agent" + e.ToString()));
            }
        }

        internal void StopService()
        {
            try
            {
                AgentLogger.Instance.Log.Info("Stopping host..");
                // For the performance host this only signals its threads and does not wait for
                // them to finish.
                monitoringServiceHostMangers.ForEach(p =>
                {
                    p.StopService();
                });
                EventLog.WriteEntry(string.Format("APM Insight service was stopped. Agent Version: {0}", "6.0.2"), EventLogEntryType.Information);
                hostService_StatusEvent(this, new VMStatusEventArgs("disableapmagent", StatusEnumeration.success, 0, "successfully stopped agent"));
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Exception while starting service: Message: " + e.Message + "st: " + e.StackTrace, EventLogEntryType.Error);
                hostService_StatusEvent(this, new VMStatusEventArgs("disableapmagent", StatusEnumeration.error, 0, "failed to stop agent" + e.ToString()));
            }
        }

        private void InitHostEnvironment()
        {
            try
            {
                // Any failure here is swallowed and vmExtension stays null, which turns every
                // later status update into a no-op.
                var hostType = AzureUtility.GetAgentHostType();
                if (!string.IsNullOrEmpty(hostType))
                {
                    // Only these two host types get a VM extension; any other value leaves status
                    // reporting off.
                    if (hostType == "azurevmextncalterio" || hostType == "azurevmextncalterioclassic")
                        vmExtension = new VMExtensionService(AzureUtility.GetAzureHandlerDirectory());
                }
            }
            catch { 
            }
        }

        private void hostManager_HostStopping(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("Host stopping");
        }

        private void hostManager_HostStopped(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("Host stopped");
            // Also runs for each monitoring service's Stopped event, so one monitor ending clears
            // Enabled.
            this.Enabled = false;
        }

        private void hostManager_HostStarting(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.DebugFormat("Service path : {0}", this.serviceLocation);
            AgentLogger.Instance.Log.Info("Host is starting");
            EventLog.WriteEntry("Host service starting", EventLogEntryType.Information);
        }

        private void hostManager_HostStarted(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.Info("Host started");
            EventLog.WriteEntry("Host started", EventLogEntryType.Information);
            Enabled = true;
            // Only a successful pipe-host start clears the stored error. Because StartAgent raises
            // Started after StartHost, an error reported earlier from GetConnectionHost is cleared
            // here and does not fail the start.
            if (sender == hostManager)
                hostStartException = null;
            try
            {
                // Runs on every Started event, including one per monitoring service; a failure is
                // only logged as a warning.
                RecycleUtility.RecycleAllAppPools();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Exception in Recycling app pools. Ex: " + ex.ToString(), EventLogEntryType.Warning);
            }
        }

        private void hostService_ExceptionEvent(object sender, ErrorEventArgs e)
        {
            if (e != null)
            { 
                // Convert.ToString gives an empty string for a null exception, so the entry is
                // still written.
                EventLog.WriteEntry(Convert.ToString(e.GetException()), EventLogEntryType.Error);
                if (sender == hostManager)
                    hostStartException = e.GetException();
            }
            // Runs even when e is null, so any exception event disables the agent.
            Enabled = false;
        }

        private void hostService_StatusEvent(object sender, StatusEventArgs e)
        {
            try { 
                // Only VM status arguments are forwarded; errors are swallowed so status reporting
                // cannot break start or stop.
                if (vmExtension != null && e is VMStatusEventArgs)
                {
                    VMStatusEventArgs statusEvent = e as VMStatusEventArgs;
                    if (statusEvent != null)
                        vmExtension.UpdateStatus(statusEvent.Operation, statusEvent.Status, statusEvent.StatusCode, statusEvent.Message);
                }
            }
            catch { 
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Standard designer dispose pattern: owned components are disposed only on an explicit
            // dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }


    }

    /// <summary>
    /// Hosts the agent's WCF service on a named pipe and manages profiler registration and the
    /// registry environment around it.
    /// </summary>
    public class HostManager : IMonitoringServiceHost
    {
        private ServiceHost host;
        private string configPath;
        private IDotNetAgentService serviceInstance;
        /// <summary>
        /// The agent's own monitor file, which the performance host skips so it is not run twice.
        /// </summary>
        string monitorServiceConfigFile = null;
        private IMonitoringServiceConfig monSvcConfig;

        public event EventHandler<EventArgs> Starting;
        public event EventHandler<EventArgs> Started;
        public event EventHandler<EventArgs> Stopping;
        public event EventHandler<EventArgs> Stopped;
        public event EventHandler<ErrorEventArgs> ExceptionEvent;

        public event EventHandler<StatusEventArgs> StatusEvent;


        public bool HasHostStarted { get; set; }
        /// <summary>
        /// Captured after a successful start and overwritten with Faulted by host_Faulted.
        /// </summary>
        public CommunicationState HostState { get; set; }

        public HostManager()
        {
            configPath = AgentUtility.GetDotNetAgentPath();
            monitorServiceConfigFile = Path.Combine(AgentUtility.GetMonitorsPath(), "calterio.monitor");
        }

        public void StartService(string[] args)
        {
            // The config is re-read on each start; when it is null or disabled, nothing starts and
            // no events are raised, so the service still reports success.
            monSvcConfig = AgentService.ServiceManager.GetServiceConfig(monitorServiceConfigFile);
            if(monSvcConfig != null && monSvcConfig.Enabled)
                StartAgent();
        }

        public void StopService()
        {
            // Uses the config from the last start; if StartService never ran, monSvcConfig is null
            // and stop does nothing.
            if (monSvcConfig != null && monSvcConfig.Enabled)
                CloseAgent();
        }

        private void StartAgent()
        {
            try
            {
                if (Starting != null)
                    Starting(this, new EventArgs());

                // Log permissions and the registry environment are set before the profiler is
                // registered and the host opened.
                SetLogsPermissions();
                SetProfilerEnvironment();

                // On a 64-bit OS both the 64-bit and the 32-bit profiler are registered; the
                // 32-bit one is registered on every OS.
                if (ProcessUtility.Is64BitOperatingSystem)
                {
                    RegisterProfiler(true);
                }
                RegisterProfiler(false);

                GetSystemInfo();
                // May throw; the catch raises ExceptionEvent, which the service stores as the
                // start error.
                StartHost();

                AgentLogger.Instance.Log.InfoFormat("Agent host started at {0}", DateTime.Now);
                this.HasHostStarted = true;

                if (Started != null)
                    Started(this, new EventArgs());

                // Read after the Started handlers have run.
                HostState = host.State;
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Host has thrown an exception when starting the agent {0}. Inner exception {1}", e.Message, e.InnerException != null ? e.InnerException.Message : "null");
                AgentLogger.Instance.Log.CriticalErrorFormat("st: {0}", e.StackTrace.ToString());

                if (ExceptionEvent != null)
                    ExceptionEvent(this, new ErrorEventArgs(e));
            }
        }

        private void SetLogsPermissions()
        {
            try { 
                string configFile = AgentUtility.GetConfigPath();
                if (File.Exists(configFile))
                {
                    // Permissions are set only when the config file exists and the log directory
                    // property is non-empty; every error is ignored.
                    var val = PropertyFileReader.ReadFromFile(configFile).GetStringProperty("calterio.log.dir", "");
                    if(!string.IsNullOrEmpty(val))
                        InstallationUtility.SetFilePermissions(val);
                }
            }
            catch { }
        }

        private void StartHost()
        {
            // Closing an existing host lets a second start reuse the same pipe address.
            if (host != null)
            {
                host.Close();
            }
            string serviceConfigPath = AgentUtility.GetDotNetAgentPath() + "\\service.conf";
            // A missing file is only logged; the factory is still given the path.
            if (!File.Exists(serviceConfigPath))
            {
                AgentLogger.Instance.Log.Warn("Service file does not exist");
            }

            AgentLogger.Instance.Log.InfoFormat("Creating service for agent version {0}", "6.0");
            IAgentServiceFactory agentFactory = new AgentServiceFactory(serviceConfigPath);
            serviceInstance = agentFactory.CreateAgentService();

            string host_conn = this.GetConnectionHost();
            host = new ServiceHost(serviceInstance,
                            new Uri[] { new Uri((IntPtr.Size == 8) ? host_conn + "/x64" : host_conn + "/x86") });

            // Passing an instance to ServiceHost makes WCF treat the service as a singleton. The
            // pipe binding uses infinite timeouts and maximum quotas, so message size and reader
            // depth are limited only by int.MaxValue.
            host.AddServiceEndpoint(typeof(IDotNetAgentService), new NetNamedPipeBinding
            {
                ReceiveTimeout = TimeSpan.MaxValue,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxStringContentLength = int.MaxValue,
                    MaxBytesPerRead = int.MaxValue,
                    MaxDepth = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxNameTableCharCount = int.MaxValue
                },
                CloseTimeout = TimeSpan.MaxValue,
                OpenTimeout = TimeSpan.MaxValue,
                MaxConnections = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxBufferPoolSize = long.MaxValue
            }, "net.pipe://localhost/DotNetAgentService");

            // Adds the protobuf behavior to every endpoint in the description, which includes any
            // endpoints from config as well as the pipe endpoint.
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                endpoint.Behaviors.Add(new ProtoEndpointBehavior());

            // Handlers are attached before Open so faults and unknown messages during the host's
            // life are logged.
            host.Faulted += new EventHandler(host_Faulted);
            host.Closing += new EventHandler(host_Closing);
            host.UnknownMessageReceived += new EventHandler<UnknownMessageReceivedEventArgs>(host_UnknownMessageReceived);
            host.Open();

            // SingletonInstance is the object given to the constructor; it is initialized with the
            // agent path only after the host is open.
            object singleton = host.SingletonInstance;
            if (singleton != null)
                (singleton as IDotNetAgentService).InitializeService(this.configPath);
        }

        private string GetConnectionHost()
        {
            // Default port. A missing property gives 8000, and so do out-of-range values such as 0
            // or 70000. A read error is reported through ExceptionEvent, yet 8000 is still
            // returned and startup continues.
            int portNo = 8000;
            try
            {
                PropertyFileReader pfr = PropertyFileReader.ReadFromFile(System.IO.Path.Combine(this.configPath, "calterio.conf"));
                if (pfr != null)
                {
                    portNo = pfr.GetIntProperty("service.port", 8000);
                }
                if (portNo <= 0 || portNo > 65535)
                    portNo = 8000;
            }
            catch (Exception e)
            {
                if (ExceptionEvent != null)
                    ExceptionEvent(this, new ErrorEventArgs(e));
            }
            return "http://localhost:" + portNo + "/AgentService";
        }

        private void CloseAgent()
        {
            try
            {
                // Order: notify, clear the profiler environment, recycle app pools, then close the
                // host.
                if (Stopping != null)
                    Stopping(this, new EventArgs());

                ResetProfilerEnvironment();
                RecycleUtility.RecycleAllAppPools();

                if (host != null)
                {
                    host.Close();
                    // Nulled so a later StartHost does not close an already closed host.
                    host = null;
                }
                AgentLogger.Instance.Log.InfoFormat("Agent host stopped at {0}", DateTime.Now);

                if (Stopped != null)
                    Stopped(this, new EventArgs());
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Host has thrown an exception when closing the host {0}. Inner exception {1}. Exception Type {2}",
                    e.Message, e.InnerException != null ? e.InnerException.Message : "null", e.GetType().ToString());
            }
        }

        private void RegisterProfiler(bool x64 = true)
        {
            try
            {
                string profilerPath = AgentUtility.GetProfilerPath(x64);

                // The profiler path is quoted so paths with spaces reach the tool as one argument,
                // e.g. -s "C:\path\profiler.dll".
                string regCommand = " -s " + "\"" + profilerPath + "\"";
                this.RegisterDLL(regCommand, x64);
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Host has thrown an exception when registering the profiler {0}. Inner exception {1}", e.Message, e.InnerException != null ? e.InnerException.Message : "null");
            }
        }

        private void RegisterDLL(string regCommand, bool x64 = true)
        {
            string regsvrPath = AgentUtility.GetRegSvrPath(x64);
            AgentLogger.Instance.Log.DebugFormat("regcmd: {0}, regsvr:{1}", regCommand, regsvrPath);

            ProcessStartInfo psInfo = new ProcessStartInfo(regsvrPath, regCommand);
            psInfo.CreateNoWindow = true;
            // Blocks the start sequence until the registration tool exits.
            System.Diagnostics.Process.Start(psInfo).WaitForExit();
        }

        public void EditConfig()
        {
            // The path is built from the machine-level installation variable; the call blocks
            // until the settings UI closes.
            string configUI = System.Environment.GetEnvironmentVariable("APM_INSIGHT_NET_INS_PATH",
                        System.EnvironmentVariableTarget.Machine) + @"\DotNetAgent\DotNetAgent.SettingsUI.exe";

            if (File.Exists(configUI))
                System.Diagnostics.Process.Start(configUI).WaitForExit();
        }

        private void GetSystemInfo()
        {
            AgentLogger.Instance.Log.Info("-------------System environment-----------");
            AgentLogger.Instance.Log.InfoFormat("Agent Type: {0}", ".NET");
            string insPath = System.Environment.GetEnvironmentVariable("APM_INSIGHT_NET_INS_PATH",
                        System.EnvironmentVariableTarget.Machine);
            AgentLogger.Instance.Log.InfoFormat("Agent Installation path: {0}", insPath);

            MachineInfo machineInfo = new MachineInfo();
            AgentLogger.Instance.Log.InfoFormat(".NET version: {0}", machineInfo.DotNetVersion);
            AgentLogger.Instance.Log.InfoFormat("OS : {0}", machineInfo.OS);
            AgentLogger.Instance.Log.InfoFormat("OS Version: {0}", machineInfo.OSVersion);
            AgentLogger.Instance.Log.InfoFormat("OS Architecture: {0}", machineInfo.OSArch);
            AgentLogger.Instance.Log.InfoFormat("User Domain Name: {0}", machineInfo.UserDomainName);
            AgentLogger.Instance.Log.InfoFormat("User Name: {0}", machineInfo.UserName);
            AgentLogger.Instance.Log.InfoFormat("Machine Name: {0}", machineInfo.MachineName);
            AgentLogger.Instance.Log.InfoFormat("Initial heap: {0}", machineInfo.InitialHeap.ToString());
            AgentLogger.Instance.Log.InfoFormat("Time since the system started: {0}", TimeSpan.FromTicks(machineInfo.TickCount).ToString());
        }

        private void host_UnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            AgentLogger.Instance.Log.ErrorFormat("Unknown message received. {0}", e.Message.ToString());
        }

        private void host_Closing(object sender, EventArgs e)
        {
            AgentLogger.Instance.Log.WarnFormat("Closing host. {0}", DateTime.Now);
        }

        private void host_Faulted(object sender, EventArgs e)
        {
            // Only records the state and logs it; nothing here restarts the host.
            HostState = CommunicationState.Faulted;
            AgentLogger.Instance.Log.CriticalErrorFormat("Host failed. Host is in faulted state {0}", DateTime.Now);
        }

        private void SetProfilerEnvironment()
        {
            InstallationUtility.SetRegistryEnvironment();
            AgentLogger.Instance.Log.Info("Registry environment set");
        }

        private void ResetProfilerEnvironment()
        {
            InstallationUtility.ResetRegistryEnvironment();
            AgentLogger.Instance.Log.Info("Registry environment cleared");
        }

        private void RaiseStatusEvent(StatusEventArgs e)
        {
            // The sender is the agent service instance, not this manager.
            if (StatusEvent != null)
                StatusEvent(serviceInstance, e);
        }
    }

    /// <summary>
    /// Runs every enabled monitor other than the agent's own on a dedicated thread and stops them
    /// all through one shared wait handle.
    /// </summary>
    public class PerformanceMonitorHostManager: IMonitoringServiceHost
    {
        List<IMonitoringService> services;
        public event EventHandler<EventArgs> Starting;
        public event EventHandler<EventArgs> Started;
        public event EventHandler<EventArgs> Stopping;
        public event EventHandler<EventArgs> Stopped;
        public event EventHandler<ErrorEventArgs> ExceptionEvent;
        public event EventHandler<StatusEventArgs> StatusEvent;
        /// <summary>
        /// Manual-reset, so a single Set wakes every monitor thread at once.
        /// </summary>
        private EventWaitHandle exitHandle;

        public PerformanceMonitorHostManager() {
            services = new List<IMonitoringService>();
            this.exitHandle = new ManualResetEvent(false);
        }

        public void StartService(string[] args)
        {
            string[] monFiles = EnumerateMonitors();
            // With no monitor files, it returns without logging or raising any event.
            if (monFiles == null || monFiles.Length < 1)
                return;
            
            AgentLogger.Instance.Log.Info("Starting Performance Host manager service");
            try
            {
                AgentLogger.Instance.Log.InfoFormat("Monitors count: {0}", monFiles.Length);
                foreach (string file in monFiles)
                {
                    // Skips null or empty names and the monitor file that HostManager handles.
                    if (IsExcludedMonitor(file))
                        continue;
                    var service = AgentService.ServiceManager.GetMonitoringService(file);
                    if (service == null)
                    {
                        AgentLogger.Instance.Log.CriticalError("Could not find Monitoring service for " + file);
                        continue;
                    }

                    if (!service.Config.Enabled)
                    {
                        AgentLogger.Instance.Log.InfoFormat("Service {0} is disabled", service.Config.MonitorType);
                        continue;
                    }

                    // Contains uses the service's equality, so a service already in the list is
                    // not added again.
                    if (!services.Contains(service))
                        services.Add(service);
                }

                // Threads are started only after the whole list is built, so an error while
                // collecting starts none of them and goes to StopService. These threads are
                // foreground threads by default.
                services.ForEach(p =>
                {
                    new Thread(new ParameterizedThreadStart(Execute)).Start(p);
                });
            }
            catch (Exception) 
            {
                StopService();
            }   
        }

        public void StopService()
        {
            // Returns at once; each thread notices the signal in its wait and then stops its
            // service.
            exitHandle.Set();
        }

        private void Execute(object serviceObj)
        {
            IMonitoringService service = serviceObj as IMonitoringService;
            if (service == null)
            {
                AgentLogger.Instance.Log.ErrorFormat("Monitoring service is null");
                return;
            }
            try
            {
                // Interval is in milliseconds, e.g. 60000 gives one Record call per minute.
                TimeSpan span = TimeSpan.FromMilliseconds(service.Config.Interval);
                if (Starting != null)
                    Starting(service, new EventArgs()); 
                if (service.Initialize())
                {
                    if (service.Start())
                    {
                        if (Started != null)
                            Started(service, new EventArgs());
                        // The loop ends when the service stops being alive, when Record fails, or
                        // when exitHandle is signalled; WaitOne wakes as soon as Set is called and
                        // does not wait out the interval.
                        while (service.IsAlive)
                        {
                            if (!service.Record())
                            {
                                AgentLogger.Instance.Log.CriticalErrorFormat("Recording failed for {0}", service.Config.MonitorType);
                                break;
                            }
                            if (exitHandle.WaitOne(span, false))
                            {
                                AgentLogger.Instance.Log.InfoFormat("Wait handle set");
                                break;
                            }
                        }
                        // Stopping and Stop run only for services that started; Stopped is raised
                        // on every path that does not throw.
                        if (Stopping != null)
                            Stopping(service, new EventArgs());
                        service.Stop();
                    }
                    else 
                    {
                        AgentLogger.Instance.Log.CriticalErrorFormat("Service ({0}) did not start successfully", service.Config.MonitorType);
                    }
                }
                else
                {
                    AgentLogger.Instance.Log.CriticalErrorFormat("Failed to initialize {0} service", service.Config.MonitorType);
                }

                if (Stopped != null)
                    Stopped(service, new EventArgs());
            }
            catch (Exception e)
            {
                AgentLogger.Instance.Log.CriticalError(Convert.ToString(e));
                // The sender is the monitoring service, so the windows service logs it and clears
                // Enabled but does not store it as a start error.
                if (ExceptionEvent != null)
                    ExceptionEvent(service, new ErrorEventArgs(e));
            }
        }

        private string[] EnumerateMonitors()
        {
            string[] monitorFiles = null;
            try
            {
                monitorFiles = AgentUtility.EnumerateMonitors();
            }
            catch (Exception e) {
                // On failure it returns null, which StartService treats the same as having no
                // monitors.
                if (ExceptionEvent != null)
                    ExceptionEvent(this, new ErrorEventArgs(e));
            }
            return monitorFiles;
        }

        private bool IsExcludedMonitor(string monitorFile)
        {
            bool response = false;
            if (string.IsNullOrEmpty(monitorFile))
                response = true;
            else if (string.Equals(Path.GetFileName(monitorFile), "calterio.monitor"))
                response = true;

            return response;
        }
    }
}
