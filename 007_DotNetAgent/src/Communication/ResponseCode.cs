/*
 * Carries the outcome of one exchange: code, message and code type are set at construction, while
 * Result, InstanceId, NormalizedTransactionName and AppId stay open for whoever reads the reply to
 * fill in.
 */
using DotNetAgent.BasicTypes.Communication;

namespace DotNetAgent.Communication
{
    class ResponseCode : IResponseCode
    {
        public ResponseCode(int responseCode, string responseMessage, ResponseCodeType codeType, bool result)
        {
            Code = responseCode;
            Message = responseMessage;
            CodeType = codeType;
            Result = result;
        }
        /// <summary>
        /// Shorter form for callers with no result flag; Result starts as false.
        /// </summary>
        public ResponseCode(int responseCode, string responseMessage, ResponseCodeType codeType)
        {
            Code = responseCode;
            Message = responseMessage;
            CodeType = codeType;
            Result = false;
        }

        public int Code { get; private set; }

        public string Message { get; set; }

        public ResponseCodeType CodeType { get; private set; }
        public bool Result { get; set; }
        public string InstanceId { get; set; }
        public string NormalizedTransactionName { get; set; }
        public string AppId { get; set; }
    }
}
