/*
 * Contract for a listener that IAgentService.AddPrepareListener accepts, exposing a readiness
 * flag, a prepare step and a reset.
 */
namespace DotNetAgent.BasicTypes.Listeners
{
    public interface IPrepareListener
    {        
        void PrepareData();
        bool CanPrepareData { get; }
        void Clear();        
    }
}
