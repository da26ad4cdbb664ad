/*
 * Handles shutdown given a response code from the communication layer.
 */
using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent.BasicTypes.Services
{
    public interface IShutdownHandler
    {
        void ShutDown(IResponseCode response);
    }
}
