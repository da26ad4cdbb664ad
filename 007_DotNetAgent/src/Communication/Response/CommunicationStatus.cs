/*
 * Pairs a response code with the raw reply body from a send; Clear drops only the body and keeps
 * the status.
 */
using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent.Communication.Response
{
    public class CommunicationStatus : ICommunicationStatus
    {
        public CommunicationStatus(IResponseCode status, object data)
        {
            Status = status;
            Data = data;
        }
        public IResponseCode Status { get; set; }

        public object Data { get; set; }

        public void Clear()
        {
            Data = null;
        }
    }
}
