/*
 * Keeps the base builder's behaviour, except that the component name is always copied straight
 * from the signature.
 */
using DotNetAgent.BasicTypes;
using DotNetAgent.Util;

namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class AzureFunctionConnBuilder : ConnectionInfoBuilder
    {
        public AzureFunctionConnBuilder(IJointPointSignature signature) : base(signature)
        {

        }

        public override void BuildComponent()
        {
            this.ComponentName = Signature.ComponentName;
        }
    }
}
