/*
 * A mutable pair of a response code and untyped data, with Clear to reset both.
 */
namespace DotNetAgent.BasicTypes.Communication
{
    public interface ICommunicationStatus
    {
        IResponseCode Status { get; set; }

        object Data { get; set; }

        void Clear();
    }
}
