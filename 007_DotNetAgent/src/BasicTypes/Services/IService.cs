/*
 * Start and stop lifecycle shared by the agent's services, each call taking an untyped parameter.
 */
namespace DotNetAgent.BasicTypes.Services
{
    public interface IService
    {

        void Start(object param);

        void Stop(object param);
    }
}
