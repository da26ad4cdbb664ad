/*
 * Maps each of three agent exception types to a response code, one method per type, so callers
 * choose the overload by the exception they caught.
 */
namespace DotNetAgent.BasicTypes.Communication
{
    using DotNetAgent.BasicTypes.Exceptions;

    public interface IExceptionResponseManager
    {
        IResponseCode CheckWebExceptionResponse(AgentWebException ex);

        IResponseCode CheckStatusCodeException(StatusCodeException ex);

        IResponseCode CheckNoConnection(NoConnectionException ex);
    }
}
