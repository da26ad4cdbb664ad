namespace DotNetAgent.Api.Manager.Enums
{
    /// <summary>
    /// How a notification is shown: a plain message, or the weaver's result with its output.
    /// </summary>
    public enum NotifyType
    {
        Message,

        Weaver
    }
}
