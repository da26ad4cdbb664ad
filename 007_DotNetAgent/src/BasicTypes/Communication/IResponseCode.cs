/*
 * Result of a server exchange: a read-only numeric code and ResponseCodeType, plus a settable
 * message, result flag, instance id, app id and normalized transaction name.
 */
namespace DotNetAgent.BasicTypes.Communication
{
    public interface IResponseCode
    {
        int Code { get; }

        string Message { get; set; }

        ResponseCodeType CodeType { get; }

        bool Result { get; set; }

        string InstanceId { get; set; }

        string NormalizedTransactionName { get; set; }

        string AppId { get; set; }
    }
}
