/*
 * Connection info builder for web client calls that only marks them as not external and inherits
 * all build steps from ConnectionInfoBuilder.
 */
using System.Web;
using WelreRel.DotNetAgent.Logging;
using System.Security;
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class WebClientConnBuilder : ConnectionInfoBuilder
    {
        public WebClientConnBuilder(IJointPointSignature signature)
            : base(signature)
        {
            IsExternal = false;
        }
            
    }
}
