/*
 * Maps XML whose root element is configuration, with an isAgentEnabled attribute and an
 * application child element carrying a name attribute, for use with XmlSerializer.
 */
using System.Xml.Serialization;

namespace DotNetAgent.Util.Models
{
	[XmlRoot("configuration")]
	public class AgentAppConfigModel
	{
		[XmlAttribute("isAgentEnabled")]
		public bool IsAgentEnabled { get; set; }
		[XmlElement("application")]
		public ApplicationConfigModel ApplicationConfig { get; set; }
	}

	public class ApplicationConfigModel
	{

		
		[XmlAttribute("name")]
		public string ApplicationName { get; set; }
		
	}
}
