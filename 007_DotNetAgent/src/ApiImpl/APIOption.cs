/*
 * Numbers the API call kinds; default(APIOption) is Start, value zero, not Default.
 */
namespace DotNetAgent.ApiImpl
{
    internal enum APIOption
    {
        Start = 0,

        Stop = 1,

        Error = 2,

        Param = 3,

        Sum = 4,

        Avg = 5,

        TxnName = 6,

        Default = 7
    }
}
