/*
 * Lists the monitor states the agent reports. Each has a DescriptionAttribute whose text
 * EnumToDescription shows, and EnumToColor maps the value to a colour. Values are explicit, so
 * declaration order carries no meaning: negatives mark monitors that are deleted, skipped or not
 * running, 0 to 2 are agent states, 700 to 704 are license results, and 900 to 911 cover agent,
 * deletion, suspension and active states.
 */
using System;
using System.ComponentModel;

namespace DotNetAgent.HealthMonitor.Enumerations
{
    /// <summary>
    /// Monitor Status Enum
    /// </summary>
	public enum MonitorStatus
	{
        [Description("Application not included for monitoing")]
        Skipped = -2,       
        [Description("Monitor has been deleted")]
        Deleted = -1,
        [Description("Application has not sent data to the server")]
        NotStarted = 0,
        [Description("Monitor is in Unmanaged state")]
        UnManaged = 1,
        [Description("Monitor is in Managed state")]
        Managed = 2,
        [Description("License Status: OK, Monitor has started")]
        Started = 700,
        [Description("License Expired. Kindly renew subscription")]
        LicenseExpired = 701,
        [Description("License Instance count exceeded. Use addon packs or change subscription")]
        LicenseExceeded = 702,
        [Description("Instance addition failed. Please contact support")]
        InstanceAddFailed = 703,
        [Description("Insufficient credit to add monitors. Purchase more credits")]
		InsufficientCredits = 704,
        [Description("Agent state is invalid. Check if license key is properly configured")]
        InvalidAgent = 901,
        [Description("Application has been deleted. To monitor again, delete the respective calterio.net.info file and restart the APM Insight service. ")]
        MarkedForDeletion = 900,
        [Description("Monitor is in Suspended state")]
        Suspended = 910,
        [Description("Monitor is in Active state")]
		Active = 911,
        /// <summary>
        /// NotRunning has no case in EnumToColor, so it is drawn in the orange fallback.
        /// </summary>
        [Description("Service is not running. Restart the service to start monitoring")]
        NotRunning = -3,
	}
}
