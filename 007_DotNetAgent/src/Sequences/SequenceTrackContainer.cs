/*
 * Declares an empty class that has only a parameterless constructor and holds no state.
 */
namespace DotNetAgent.Sequences
{
    public class SequenceTrackContainer
    {
        public SequenceTrackContainer()
        {

        }
        
    }
}
