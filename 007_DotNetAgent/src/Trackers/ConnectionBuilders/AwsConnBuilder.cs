/*
 * Passes the signature on to ConnectionInfoBuilder and adds no behaviour of its own.
 */
using DotNetAgent.BasicTypes;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class AwsConnBuilder : ConnectionInfoBuilder
    {
        public AwsConnBuilder(IJointPointSignature signature) : base(signature)
        {

        }
    }
}
