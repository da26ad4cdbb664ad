/*
 * Holds the server connection settings and the outcome of the latest connection attempt, which
 * UpdateCommunicationStatus records.
 */
using DotNetAgent.HealthMonitor.Interfaces;
using System;

namespace DotNetAgent.HealthMonitor.Model
{
    public class CommunicationStatusModel : ICommunicationStatus
    {
        public CommunicationStatusModel(string apmHost, string apmPort, string licenseKey)
        {
            this.ApmHost = apmHost;
            this.ApmPort = apmPort;
            this.LicenseKey = licenseKey;
            // Every instance starts with IsApmHost true; nothing here sets it false.
            this.IsApmHost = true;

        }

        public void UpdateCommunicationStatus(bool isServerConnected, Exception commException, string url)
        {
            this.IsServerConnected = isServerConnected;
            // A null exception clears the error to an empty string instead of keeping the previous
            // one.
            this.LastKnownError = commException != null ? commException.Message : string.Empty;
            // SuccessUrl changes only on success, so after a failed attempt it still holds the
            // last URL that worked.
            if(isServerConnected)
            {
                this.SuccessUrl = url;
            }
        }

        public bool IsApmHost { get; set; }
        public string ApmHost { get; set; }

        public string ApmPort { get; set; }

        public string LicenseKey { get; set; }

        public bool IsServerConnected { get; set; }

        public bool IsLicenseCountExceeded { get; set; }

        public string LastKnownError { get; set; }

        public string SuccessUrl { get; set; }
    }
}
