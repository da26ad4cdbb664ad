/*
 * Holds one payload string together with a flag for whether it may be encoded.
 */
namespace DotNetAgent.Communication
{
    public class DataWorkItem
    {
        public string Payload { get; set; }

        public bool CanEncode { get; set; }

    }
}
