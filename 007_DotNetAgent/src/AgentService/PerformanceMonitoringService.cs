/*
 * Runs a performance monitor for one configured monitor type and sends its exported data to the
 * server. Initialize builds the configuration manager, the monitor and a
 * PerformanceMonitoringCommunicationService, and subscribes to its connect events. Start then
 * starts the monitor, sends host and application details as JSON, and waits on an AutoResetEvent
 * that either event handler sets. Record collects, exports, sends and resets, but only after a
 * successful connection. Server answers feed UpdateStatus, which switches bEnableService on or
 * off, and IsAlive reports true only while that flag and the base flag are both true.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes;
using DotNetAgent.Config;
using DotNetAgent.Util;
using JSONAdaptor;
using PerfMonitor.Services;
using System.Threading;
using DotNetAgent.BasicTypes.Communication;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.AgentService
{
	[Monitor("PerfMon")]
	public class PerformanceMonitoringService : PerformanceMonitoringServiceBase
	{
		protected PerfMonitor.Services.IPerformanceMonitorService perfMonService;
		/// <summary>
		/// Signalled by both connection handlers so that Start can leave its wait; it is
		/// auto-reset, so one Set releases one WaitOne.
		/// </summary>
		EventWaitHandle connectedEvent;

		protected Boolean bEnableService;
		/// <summary>
		/// Set by the connection handlers and cleared when Start fails; Record sends nothing until
		/// it is true.
		/// </summary>
		protected Boolean bConnected;

        protected ConfigurationManager configManager;

		public PerformanceMonitoringService( String configFile ): base(configFile)
		{
			connectedEvent = new AutoResetEvent(false);
		}
		
		public override bool IsAlive
		{
			get { return bEnableService && base.IsAlive; }

			set { base.IsAlive = value; }
		}

		public override bool Initialize()
		{
			try
			{
				// Must run before Start and Record, which use perfMonService and the communication
				// object created here.
				IsAlive = true;
                bEnableService = true;

                configManager = new ConfigurationManager(AgentUtility.GetAppPath());

				perfMonService = ServiceManager.GetPerfMonService( Config.MonitorType );

                communication = new PerformanceMonitoringCommunicationService(configManager, Config);
				communication.AgentInstanceConnected += new EventHandler<InstanceEventArgs>(communication_AgentInstanceConnected);
				communication.AgentInstanceConnectionFailed += new EventHandler<InstanceEventArgs>(communication_AgentInstanceConnectionFailed);
			}
			catch (Exception )
			{
				bEnableService = false;
				throw;
			}
			return bEnableService;
		}

        public override bool Start()
        {
            try 
	        {
				bEnableService = perfMonService.Start(Config.ConfigFile);
				if (bEnableService)
				{
					Dictionary<string, object> connInfo = GetConnectionInfo();
					String connectionInfo = JSONFormatter.Instance.ToJSON(connInfo);

					this.Communication.Start(connectionInfo);

					// When the communication service raises its event on this thread during Start,
					// Set happens before WaitOne, and the auto-reset event holds that signal until
					// this wait consumes it.
					connectedEvent.WaitOne();
				}
	        }
	        catch (Exception )
	        {
				bConnected = false;
				bEnableService = false;
				throw;
	        }
			return bEnableService;
		}
		
		public override void Stop()
		{
            try
            {
                // A failure to stop is swallowed and only disables the service.
                perfMonService.Stop();
            }
            catch (Exception )
            {
                bEnableService = false;
            }
        }

        public override bool Record()
        {
            // Before a connection, the call does nothing and reports the current enable flag.
            if (!bConnected) {
                return bEnableService;
            }

            try
            {
                perfMonService.RecordData();
                String perfmonData = perfMonService.Export();

                ICommunicationStatus status = Communication.SendData("data", perfmonData);
                UpdateStatus(status);

                // The reset happens after the send, so the next cycle starts from empty counters.
                // If sending throws, the reset is skipped and the service is disabled.
                perfMonService.ResetData();
            }
            catch (Exception )
            {
                bEnableService = false;
                throw;
            }

            return bEnableService;
        }

		protected virtual Dictionary<string, object> GetConnectionInfo()
		{
			Dictionary<string, object> connInfo = new Dictionary<string, object>();
			connInfo["Host"] = System.Net.Dns.GetHostName();
			connInfo["agent.version"] = "2.1";
			connInfo["Application"] = Config.MonitorType;
			return connInfo;
		}

        protected virtual void UpdateStatus(ICommunicationStatus status) 
		{
			if( status == null ) return;
            // The format skips index 0, so the newline argument is not printed; the line shows the
            // code type, code and message.
            AgentLogger.Instance.Log.InfoFormat( "Status recieved : {1} - {2} - {3}", Environment.NewLine, status.Status.CodeType, status.Status.Code, status.Status.Message );

			// Only the listed codes change bEnableService; NotConnected, ConfigUpdated, Empty and
			// any other code leave it unchanged, and a null status has already returned.
			switch (status.Status.CodeType)
			{
				case ResponseCodeType.LicenseExpired:
				case ResponseCodeType.LicenseInstancesExceeded:
				case ResponseCodeType.InstanceAddFailed:
                case ResponseCodeType.InsufficientCredits:
				case ResponseCodeType.AgentShutdown:
				case ResponseCodeType.AgentDelete:
				case ResponseCodeType.UnManageAgent:
				case ResponseCodeType.Exception:
					{
                        bEnableService = false;
						break;
					}
				case ResponseCodeType.ManageAgent:
				case ResponseCodeType.LicenseOk:
				case ResponseCodeType.Normal:
				    {
				        bEnableService = true;
				        break;
				    }
                case ResponseCodeType.NotConnected:
                case ResponseCodeType.ConfigUpdated:
                case ResponseCodeType.Empty:
                default:
					break;
			}
		}

		/// <summary>
		/// Marks the service connected for any answer, then lets UpdateStatus disable it if the
		/// code requires (for example, LicenseExpired), and finally releases Start.
		/// </summary>
		protected virtual void communication_AgentInstanceConnected(object sender, InstanceEventArgs e)
		{
			ICommunicationStatus status = e.ConnectionResponseData as ICommunicationStatus;
			ResponseCodeType responseType = status.Status.CodeType;
			bConnected = true;
			UpdateStatus(status);
			connectedEvent.Set();
		}

		/// <summary>
		/// Both flags are set to false before Start is released, so Start returns false.
		/// </summary>
		protected virtual void communication_AgentInstanceConnectionFailed(object sender, InstanceEventArgs e)
		{
			ICommunicationStatus status = e.ConnectionResponseData as ICommunicationStatus;

			bConnected = false;
            bEnableService = false;
			UpdateStatus(status);
			connectedEvent.Set();
		}
	}
}
