/*
 * Callback pair called at the start and end of a join point, each taking untyped data.
 */
namespace DotNetAgent.BasicTypes
{
    public interface IAdvisor
    {
        void OnBeginJoinPoint(object data);

        void OnEndJoinPoint(object data);
    }
}
