/*
 * A service that accepts prepare listeners, prepares and sends data, sends exceptions and checks
 * configuration, each call taking an untyped parameter.
 */
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.Listeners;

namespace DotNetAgent.BasicTypes.Services
{
    public interface IAgentService : IService
    {
        void AddPrepareListener(IPrepareListener prepareListener);
        void PrepareAndSend(object param);
       void SendException(IException exception, object param);
       void CheckConfiguration(object param);
    }
}
