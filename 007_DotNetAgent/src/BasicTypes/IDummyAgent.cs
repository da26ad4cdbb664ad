namespace DotNetAgent.BasicTypes
{
    /// <summary>
    /// Marks the stand-in agent used when the real one could not be created; it never connects.
    /// </summary>
    public interface IDummyAgent : IAgent
    {
    }
}
