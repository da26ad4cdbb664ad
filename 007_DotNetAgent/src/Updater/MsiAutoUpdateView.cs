/*
 * Wraps an MSI update controller for the agent updater. It builds an MsiAutoUpdateConfig from the
 * update arguments and attaches handlers to the controller's download, update and rollback events.
 * Each outcome becomes a numeric lastKnownError plus a base-class event. Callers start with
 * DownloadNew. Once the download-completed event fires, they read the last error and, if they
 * accept the package, call UninstallAndInstall, which leads to the update or rollback events.
 */
using AutoUpdate;
using AutoUpdate.Msi;
using System.Collections.Generic;
using System;

namespace DotNetAgent.Updater {

    using System.Collections.Generic;
    using AutoUpdate;

    public class MsiAutoUpdateView : AutoUpdateBaseView, IAutoUpdateView {
		private MsiAutoUpdateConfig config;
		public AutoUpdateConfig Config { get { return config; } }

        public void DownloadNew() {
            this.controller.DownloadNewVersion();
        }

        public void UninstallAndInstall() {
            controller.UninstallAndInstall();
        }

        public MsiAutoUpdateView(Dictionary<string, string> args) {
            controller = new MsiUpdateApplicationController(this);
            Initialize(args);
        }

        /// <summary>
        /// Echoes the main settings to the console, then stores the configuration that Config
        /// exposes. The MSI is always set up as a per-machine install with an empty install
        /// directory, and the method, JSON data, debug flag and proxy configuration are copied onto
        /// it.
        /// </summary>
        protected override void Initialize(string productCode, string uri, string appVersion,
            string fileName, string commandLineParams = "",
            string serviceName = "", string method = "", string jsonData = "",
            bool isDebug = false, string proxyconfig = "") {

            Console.WriteLine("PCode:{1}{0}Uri:{2}{0}Version:{3}{0}File {4}{0} params:{5}{0} service: {6}{0}",
                Environment.NewLine, productCode, uri, appVersion, fileName, commandLineParams, serviceName);

            config = new MsiAutoUpdateConfig(uri, appVersion, fileName, productCode,
                commandLineParams, installDir: "") {
                    Method = method, Data = jsonData, IsDebugEnvironment = isDebug,
                    InstallationType = AutoUpdate.Enumerations.InstallTypeEnum.PerMachine,
                    ProxyConfig = proxyconfig
                };

            // Every handler wired below first records a code in lastKnownError, so a subscriber to
            // the base-class events can read which stage ended the run.
            this.controller = UpdateApplicationController.CreateController(this);

            this.controller.DownloadSuccess += controller_DownloadSuccess;
            this.controller.DownloadProgress += controller_DownloadProgress;
            this.controller.DownloadFailed += controller_DownloadFailed;
            this.controller.UpdateSuccess += controller_UpdateSuccess;
            this.controller.UpdateFailed += controller_UpdateFailed;
            this.controller.RollbackSuccess += controller_RollbackSuccess;
            this.controller.RollbackFailed += controller_RollbackFailed;

        }

        /// <summary>
        /// The failure codes recorded are 2 for a failed download, 4 for a failed update and 3 for
        /// a failed rollback. A successful download, progress report or update resets the code to
        /// 0.
        /// </summary>
        void controller_DownloadFailed(object sender, UpdateApplicationErrorEventArgs e) {
            this.lastKnownError = 2;
            RaiseDownloadErrorEvent(e);
        }

        void controller_UpdateFailed(object sender, UpdateApplicationErrorEventArgs e) {
            this.lastKnownError = 4;
            RaiseErrorEvent(e);
        }

        void controller_RollbackFailed(object sender, UpdateApplicationErrorEventArgs e) {
            this.lastKnownError = 3;
            RaiseErrorEvent(e);
        }

        void controller_DownloadSuccess(object sender, UpdateApplicationEventArgs e) {
            this.lastKnownError = 0;
            RaiseDownloadCompletedEvent();
        }

        void controller_DownloadProgress(object sender, UpdateApplicationEventArgs e) {
            this.lastKnownError = 0;
        }

        void controller_UpdateSuccess(object sender, UpdateApplicationEventArgs e) {
            this.lastKnownError = 0;
            RaiseUpdateEvent();
        }

        /// <summary>
        /// A successful rollback records 4 and raises the update event, so subscribers see a
        /// nonzero last error after a rollback.
        /// </summary>
        void controller_RollbackSuccess(object sender, UpdateApplicationEventArgs e) {
            this.lastKnownError = 4;
            RaiseUpdateEvent();
        }

    }
}
