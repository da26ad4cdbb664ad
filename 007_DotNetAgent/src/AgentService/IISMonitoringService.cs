/*
 * Specialises the performance-monitoring service for IIS and registers it under the "IIS" monitor
 * name. Initialize adds an application filter from configuration on top of the base setup. Record
 * uses that filter to collect data for each monitored application. GetConnectionInfo adds the
 * installed IIS version to the base connection details that are sent when connecting.
 */
using System;
using System.Collections.Generic;
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;
using DotNetAgent.BasicTypes.Communication;
using DotNetAgent.BasicTypes.Config;
using Microsoft.Win32;
using PerfMonitor.Services.IIS;

namespace DotNetAgent.AgentService
{
    [Monitor( "IIS")]
    public class IISMonitoringService : PerformanceMonitoringService
    {
        /// <summary>
        /// True by default; replaced by the configured UseAppFilter value once Initialize finds the
        /// filter configuration.
        /// </summary>
        private Boolean bEnableAppFilter = true;
        private DotNetAgent.BasicTypes.IReadOnlyStringDictionary monitoredApps;
        public IISMonitoringService(String configFile)
            : base(configFile)
        {
            monitoredApps = new DotNetAgent.Util.ReadOnlyStringDictionary();
        }

        public override bool Initialize()
        {
            bEnableService = base.Initialize();
            if (bEnableService)
            {
                // A missing filter configuration disables the service, even when base
                // initialization succeeded.
                IAppFilterSettingsConfig config = configManager.GetCurrentConfig<IAppFilterSettingsConfig>();
                if (config != null)
                {
                    this.bEnableAppFilter = config.UseAppFilter;
                    monitoredApps.CopyFrom( config.MonitoredAppNames,true); 
                }
                else
                {
                    bEnableService = false; 
                }
            }

            return bEnableService;
        }


        public override bool Record()
        {

            Boolean bDataSent = false;

            try
            {
                // Get the the perfmon data
                // Parse the data and send all IIS app values
                if (bEnableAppFilter)
                {
                    // The filtered path works only when the base monitor is an IISMonitorService;
                    // otherwise nothing is sent and Record returns false.
                    IISMonitorService iisMonService = this.perfMonService as IISMonitorService;
                    
                    if (iisMonService != null)
                    {
                        // Resets first and then records once per configured application name, so
                        // the export holds only this cycle's values for those apps. Unlike the
                        // base Record, this path does not check bConnected.
                        iisMonService.ResetData();
                        foreach (var appName in monitoredApps.Keys)
                        {
                            iisMonService.RecordData(appName);
                        }

                        String perfmonData = this.perfMonService.Export();
                        ICommunicationStatus status = Communication.SendData("data", perfmonData);
                        UpdateStatus(status);
                        bDataSent = true;
                    }
                }
                else
                {
                    // Without the filter, the base Record collects and sends all counters.
                    bDataSent = base.Record();
                }
            }
            catch (Exception )
            {
                // Any failure disables the service before the exception is rethrown.
                bEnableService = false;
                throw;
            }

            
            return bDataSent;
        }



        protected override Dictionary<string, object> GetConnectionInfo()
        {
            Dictionary<string, object> connInfo = base.GetConnectionInfo();

            if (connInfo == null) connInfo = new Dictionary<string, object>();

            String IIS_REG_PATH = @"Software\Microsoft\InetStp";
            String IIS_MAJOR_VERSION = "MajorVersion";
            String IIS_MINOR_VERSION = "MinorVersion";

            String iisVersion = string.Empty;

            // Reads MajorVersion and MinorVersion from the IIS setup key; for example, 10 and 0
            // give "10.0". If the key is absent, no IISVersion entry is added.
            RegistryKey lmKey = Registry.LocalMachine;
            RegistryKey iisKey = lmKey.OpenSubKey(IIS_REG_PATH);
            if (iisKey != null)
            {
                Object majorObj = iisKey.GetValue(IIS_MAJOR_VERSION);
                Object minorObj = iisKey.GetValue(IIS_MINOR_VERSION);
                iisVersion = String.Format("{0}.{1}", majorObj, minorObj);
                connInfo["IISVersion"] = iisVersion;
            }
            return connInfo;

        }
    }
}
