/*
 * Describes a SQL statement's database, text, table and operation, with two flags and an
 * affected-record count. IsExternal is the only settable property, and the record count changes
 * only through SetRecordsAffected.
 */
using System;

namespace DotNetAgent.BasicTypes.Trackers.db
{
    public interface IQueryInfo
    {
        String Database{ get; }
        
        String Sql{ get; }
		
		String Table{ get; }

        String Operation{ get; }

        Boolean IsQueryNormal{ get; }

        Boolean IsLengthNormal{ get; }

        int RecordsAffected{ get; }
		
        Boolean IsExternal
        {
            get;
            set;
        }

        void SetRecordsAffected(int count);
    }
}
