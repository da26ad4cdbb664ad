/*
 * Gives access to the sequence-track and application-data managers, lets callers rebuild the
 * filters and exception filters from strings, and creates a module from an untyped object.
 */
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Services;

namespace DotNetAgent.BasicTypes.Managers
{
    public interface IAgentManager
    {

        ISequenceTrackManager SeqeunceTrackManager
        {
            get;
        }

        IApplicationDataManager ApplicationDataManager
        {
            get;            
        }
        
        void ReInitializeFilters(string filters);

        void ReInitializeExceptionFilters(string filters);

        void CreateModule(object data);



    }
}
