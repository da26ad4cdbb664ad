/*
 * Platform choices carried by PlatformEventArgs; Default is zero, so an unset field holds it.
 */
namespace DotNetAgent.Api.Manager.Enums
{
    public enum PlatformEnum
    {
        Default=0,

        DotNet = 1,

        Java = 2
    }
}
