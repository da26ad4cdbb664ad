using System;
using System.Web;

namespace DotNetAgent.Util
{
    public class HttpContextUtility
    {
        /// <summary>
        /// Milliseconds the request waited between ASP.NET receiving it (HttpContext.Timestamp) and
        /// the agent starting its transaction (requestBeginTime, UTC); 0 when it cannot be told.
        /// </summary>
        public long GetQueueTime(HttpContext context, DateTime requestBeginTime)
        {
            if (context == null)
            {
                return 0;
            }
            long waited = (long)(requestBeginTime.ToUniversalTime() - context.Timestamp.ToUniversalTime()).TotalMilliseconds;
            return waited > 0 ? waited : 0;
        }
    }
}
