namespace DotNetAgent.BasicTypes.Sequences
{
    /// <summary>
    /// Holds the sequence being tracked (implemented by SequenceManager in Agent.cs).
    /// </summary>
    public interface ISequenceManager
    {
        ISequence CurrentSequence { get; set; }
    }
}
