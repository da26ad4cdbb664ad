/*
 * Fixes the component name to PROCESS_REQUEST whatever the signature says; the server and URL
 * steps keep the base no-op behavior.
 */
namespace DotNetAgent.Trackers.ConnectionBuilders
{
    public class ProcessRequestConnBuilder : ConnectionInfoBuilder
    {
        public ProcessRequestConnBuilder(BasicTypes.IJointPointSignature signature)
            : base(signature)
        {
        }

        public override void BuildComponent()
        {
            try
            {
                ComponentName = "PROCESS_REQUEST"; // No I18N
            }
            catch 
            {
            }
        }
    }
}
