/*
 * A protocol variant with a settable file name and access to the configuration manager.
 */
using DotNetAgent.BasicTypes.Config;

namespace DotNetAgent.BasicTypes.Protocol
{
    public interface IFileCommunicationProtocol : ICommunicationProtocol
    {
        string FileName { get; set; }

        IConfigurationManager ConfigManager { get; }
        
    }
}
