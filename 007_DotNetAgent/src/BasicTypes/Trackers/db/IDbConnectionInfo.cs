/*
 * Exposes a read-only connection string, database and database user on top of the external
 * connection info.
 */
namespace DotNetAgent.BasicTypes.Trackers.db
{
    public interface IDbConnectionInfo : IExternalConnectionInfo, IConnectionInfo
    {
        string ConnectionString
        {
            get;

        }

        string Database 
        { 
            get; 

        }

        string DbUser
        {
            get;

        }

    


    }
}
