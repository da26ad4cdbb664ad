namespace DotNetAgent.BasicTypes.Communication
{
    using System;

    /// <summary>
    /// Outcome codes for agent and server exchanges. NotConnected and LicenseExpired are the only
    /// negative members, and the values run without gaps from -2 to 17.
    /// </summary>
    public enum ResponseCodeType
    {
        NotConnected = -2,

        LicenseExpired = -1,

        /// <summary>
        /// Zero: default(ResponseCodeType) and any unassigned field of this type read as
        /// LicenseInstancesExceeded, not Normal or Empty.
        /// </summary>
        LicenseInstancesExceeded = 0,

        InstanceAddFailed = 1,

        InsufficientCredits = 2,

        AgentShutdown = 3,

        AgentDelete = 4,

        AgentInvalid = 5,

        UnManageAgent = 6,

        ManageAgent = 7,

        LicenseOk = 8,

        ConfigUpdated = 9,

        LicenseKeyChanged = 10,

        Normal = 11,

        Exception = 12,

        Empty = 13,

        InvalidRequest = 14,

        ConfigUnavailable = 15,

        TransactionDropped = 16,

        TransactionSampled = 17
    }
}
