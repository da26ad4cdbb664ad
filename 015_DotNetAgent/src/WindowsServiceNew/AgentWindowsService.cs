/*
 * Runs as a Windows service that, on start, copies settings from the DotNetAgent configuration
 * into the DotNetCoreAgent configuration and into the exporter's JSON configuration, then starts
 * the exporter service if it is stopped. StartService does all of the work on the start thread,
 * reading the old configuration once and fanning the same values out to both targets. Any failure
 * along the way ends the run early and is written through Utility.LogException instead of stopping
 * the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using DotNetAgent.Util;
using System.Collections;
using JSONAdaptor;

namespace DotNetAgent.WindowsServiceNew {
    class AgentWindowsService : ServiceBase {

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// InitializeComponent runs first and sets its own ServiceName, so the assignment after it
        /// is the name that takes effect.
        /// </summary>
        public AgentWindowsService() {
            InitializeComponent();
            this.ServiceName = "calteriodotnetagent";
            this.CanStop = true;
            this.CanShutdown = true;
            

        }

        /// <summary>
        /// All copying and the exporter restart finish before OnStart returns.
        /// </summary>
        protected override void OnStart(string[] args) {
            StartService(args);

        }
        protected override void OnStop() {

        }

        internal void StartService(string[] args) {
            try
            {
                string dotnetagentconfpath = Path.Combine(Utility.GetDotNetAgentPath(), Utility.CALTERIO_CONF);
                string dotnetcoreagentconfpath = Path.Combine(Utility.GetDotNetCoreAgentPath(), Utility.CALTERIO_CONF);
                // When the DotNetAgent configuration file is absent, nothing is copied and the
                // exporter is left alone.
                if (File.Exists(dotnetagentconfpath))
                {
                    PropertyFileReader pfr = PropertyFileReader.ReadFromFile(dotnetagentconfpath);
                    string licensekey = pfr.GetStringProperty(Utility.LICENSE_KEY, string.Empty);
                    string logDir = pfr.GetStringProperty(Utility.LOG_DIR, string.Empty);
                    string saltvalue = pfr.GetStringProperty(Utility.SALT_KEY, string.Empty);
                    string ivvalue = pfr.GetStringProperty(Utility.IV, string.Empty);
                    // Only non-empty values are carried over. For example, a file with a license
                    // key but no log directory yields a dictionary holding just the key, salt and
                    // IV entries.
                    Dictionary<string, object> properties = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(licensekey))
                    {
                        properties.Add(Utility.LICENSE_KEY, licensekey);

                    }
                    if (!string.IsNullOrEmpty(logDir))
                    {
                        properties.Add(Utility.LOG_DIR, logDir);
                    }

                    if (!string.IsNullOrEmpty(saltvalue))
                    {
                        properties.Add(Utility.SALT_KEY, saltvalue);
                    }
                    if (!string.IsNullOrEmpty(ivvalue))
                    {
                        properties.Add(Utility.IV, ivvalue);
                    }
                    // Writes the collected entries into the DotNetCoreAgent configuration path;
                    // the directory exists because GetDotNetCoreAgentPath creates it.
                    PropertyFileWriter pwriter = new PropertyFileWriter(properties, dotnetcoreagentconfpath);
                    pwriter.ReplaceProperties(dotnetcoreagentconfpath, true);


                    // The install path comes from a machine-level environment variable; if it is
                    // unset or the JSON file is missing, the resulting exception is caught below.
                    string exportpath = Path.Combine(Path.Combine(Environment.GetEnvironmentVariable(Utility.EVSAVO_APM_INSTALL_PATH, EnvironmentVariableTarget.Machine), "Data Exporter", "conf"), Utility.CONFIGURATION_JSON);

                    Hashtable HashObj = (Hashtable)JSONAdaptor.JSONFormatter.Instance.ReadObjectFromFile(exportpath);
                    // Unlike the configuration copy, these three entries are written even when
                    // empty, overwriting any existing values with empty strings.
                    HashObj[Utility.LICENSE_KEY] = licensekey;

                    HashObj[Utility.EXPORTER_SALT_KEY] = saltvalue;

                    HashObj[Utility.EXPORTER_IV] = ivvalue;
                    
                    string jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(HashObj);

                    File.WriteAllText(exportpath, jsonString);


                    ServiceController sc = new ServiceController(Utility.DATA_EXPORTER_SERVICE_NAME);

                    // Only a stopped or stopping exporter is started here; a running one is not
                    // touched.
                    if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending)
                    {
                        // Wait for the service to fully stop
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));

                        // Explicit wait to ensure resources are released
                        Thread.Sleep(1000);

                        // Refresh and start
                        sc.Refresh();
                        sc.Start();
                        // WaitForStatus throws a timeout exception after 60 seconds, which lands
                        // in the catch below.
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                   
                }
            }catch(Exception e)
            {
                // Swallows the error so the service still reports a successful start.
                Utility.LogException(e);
            }




        }

        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "AgentWindowsService";
        }




    }
}
