/*
 * A sequence trace with a long duration that is completed with the configuration manager, can be
 * cleared and is written as JSON; GetTraceReason returns a long.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.JSON;

namespace DotNetAgent.BasicTypes.Sequences
{
    public interface ISequenceTrack : IJSONWriter
    {
        long Duration { get; }        

        void CreateCompleteSequenceTrack(IConfigurationManager configManager);

        void Clear();

        long GetTraceReason(IConfigurationManager configManager);
    }
}
