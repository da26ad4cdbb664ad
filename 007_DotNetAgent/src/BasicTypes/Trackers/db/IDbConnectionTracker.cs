/*
 * Extends a tracker with a database connection's string, host, port and database name.
 */
using System;

using DotNetAgent.BasicTypes.Http;

namespace DotNetAgent.BasicTypes.Trackers.db
{
    public interface IDbConnectionTracker: ITracker
    {
        String ConnectionString{ get;}
        
        String Host{ get;}

        int Port{ get;}
        
        String DatabaseName{ get;}
    }
}
