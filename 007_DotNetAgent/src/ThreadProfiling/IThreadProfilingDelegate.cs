/*
 * Callback signature that receives one IThreadInfo and returns nothing.
 */
using DotNetAgent.BasicTypes.ThreadProfiling;

namespace DotNetAgent.ThreadProfiling
{
    public delegate void CallbackMethod(IThreadInfo data);
}
