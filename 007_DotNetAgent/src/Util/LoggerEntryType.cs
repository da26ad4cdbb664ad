/*
 * Log severity levels numbered 1 to 3; a default value of 0 matches no member.
 */
namespace DotNetAgent.Util
{
    public enum LoggerEntryType
    {
        Error = 1,
        Warning = 2,
        Information = 3
    }
}
