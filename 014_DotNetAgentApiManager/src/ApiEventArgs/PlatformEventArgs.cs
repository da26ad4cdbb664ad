/*
 * Event data naming a platform and whether it is being enabled or disabled; both values are set
 * only in the constructor.
 */
namespace DotNetAgent.Api.Manager.ApiEventArgs
{
    public class PlatformEventArgs : System.EventArgs
    {
        public PlatformEventArgs(DotNetAgent.Api.Manager.Enums.PlatformEnum platformType, bool enable)
        { 
            PlatformType = platformType;
            Enable = enable;
        }
        public DotNetAgent.Api.Manager.Enums.PlatformEnum PlatformType { get; private set;}
        public bool Enable { get; private set;}
    }
}
