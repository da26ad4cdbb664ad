/*
 * Extends a tracker with database command details: command text and SQL query, connection string,
 * database, host and port, command type, query info, named parameters and the transaction span id.
 */
using System;
using System.Collections.Generic;
using System.Data;

using DotNetAgent.BasicTypes.Http;

namespace DotNetAgent.BasicTypes.Trackers.db
{
    public interface IDbCommandTracker: ITracker
    {
        string CommandText{ get;}

        string SqlQuery{ get;}

        String ConnectionString{ get;}
        
        String DatabaseName{ get;}
        
        String Host{ get;}

        int Port{ get;}

        Boolean IsDbRootTracker{ get;}
        
        CommandType CommandType{ get;}

        IQueryInfo QueryInfo{ get;}

        /// <summary>
        /// Parameter values are typed Object, so readers must cast them.
        /// </summary>
        IDictionary<string,Object> CommandParameters { get;}

        String TransactionSpanId { get;}
    }
}
