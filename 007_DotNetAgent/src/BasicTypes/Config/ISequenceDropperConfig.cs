/*
 * Names the sequence drop config file and yields the sequence names to drop as strings.
 */
namespace DotNetAgent.BasicTypes.Config
{
    using System.Collections.Generic;

    public interface ISequenceDropperConfig : IConfig
    {
        string SequenceDropConfigFile { get; }

        IEnumerable<string> SequenceDropList { get; }
    }
}
