namespace DotNetAgent.Api.Manager.Enums
{
    /// <summary>
    /// Log level of a notification: Info is logged as information, Error as an error.
    /// </summary>
    public enum LogType
    {
        Info,

        Error
    }
}
