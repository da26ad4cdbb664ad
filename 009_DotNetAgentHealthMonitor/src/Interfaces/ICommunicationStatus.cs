using System;
using System.Linq;

namespace DotNetAgent.HealthMonitor.Interfaces
{
    /// <summary>
    /// Interface containing dynamic properties (whose value changes on Timer) for Communication with the Server.
    /// If the communication is with APM Insight Host.
    /// </summary>
    public interface ICommunicationStatus
    {
        /// <summary>
        /// Tells whether agent is communicating with the APM Insight host.
        /// </summary>
        bool IsApmHost { get; }
        
        /// <summary>
        /// Host Name.
        /// </summary>
        string ApmHost { get; set; }

        /// <summary>
        /// Port Number.
        /// </summary>
        string ApmPort { get; set; }

        /// <summary>
        /// License Key of the Application.
        /// </summary>
        string LicenseKey { get; }

        /// <summary>
        /// Tells whether the communication to the server is successful or not.
        /// </summary>
		bool IsServerConnected { get; set; }

        /// <summary>
        /// Tells whether the license count is exceeded or not.
        /// </summary>
		bool IsLicenseCountExceeded { get; }

        /// <summary>
        /// Error from the exception in last failed communication to the server.
        /// </summary>
		string LastKnownError { get; set; }
       
        /// <summary>
        /// Last successful Communication URL.
        /// </summary>
        string SuccessUrl { get; set; }

        /// <summary>
        /// Update the communication with the server.
        /// </summary>
        /// <param name="isServerConnected">Tells whether this is successful communication or a failed communication.</param>
        /// <param name="commException">If this is a failed communication, the exception that occurred.</param>
        /// <param name="url">Communication URL.</param>
        void UpdateCommunicationStatus(bool isServerConnected, System.Exception commException, string url);
    }
}
