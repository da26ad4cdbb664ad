/*
 * Picks the communication protocol from the current agent config. Direct communication gives
 * DirectCommunicationProtocol when cache is true and HttpCommunicationProtocol otherwise. Without
 * direct communication it gives InterProcessCommunicationProtocol. Each protocol gets the same
 * configManager.
 */
using WelreRel.DotNetAgent.Logging;

using DotNetAgent.BasicTypes;
using DotNetAgent.BasicTypes.Config;
using DotNetAgent.BasicTypes.Services;
using DotNetAgent.BasicTypes.Protocol;

namespace DotNetAgent.Communication
{
    public class CommunicationProtocolFactory
    {
        public static ICommunicationProtocol CreateCommProtocol(bool cache,IAgentCommunicationService commService, IConfigurationManager configManager)
        {
            ICommunicationProtocol protocol = null;

            IAgentConfig currentConfig = configManager.GetCurrentConfig<IAgentConfig>();
            // With no current config, no protocol is built and the method returns null, so callers
            // must check.
            if (currentConfig != null)
            {
                if (currentConfig.DirectCommunication)
                {   
                    if (cache) {
                        protocol = new DirectCommunicationProtocol(configManager);  
                    } else {                        
                        protocol = new HttpCommunicationProtocol(configManager);
                    }
                }
                else
                {
                    protocol = new InterProcessCommunicationProtocol(configManager);
                }


            }


            return protocol;
        }
    }
}
