using System;
using System.Collections.Generic;

namespace DotNetAgent.Config
{
    /// <summary>
    /// Service interface for querying XML configuration files.
    /// </summary>
    public interface IXmlConfigurationService
    {
        /// <summary>
        /// Queries an XML configuration file for a specific element with optional matching criteria.
        /// </summary>
        /// <param name="configPath">Full path to the XML configuration file</param>
        /// <param name="elementName">Name of the XML element to search for</param>
        /// <param name="matchCriteria">Optional attribute matching criteria (attribute name to value)</param>
        /// <param name="resultAttribute">Optional attribute name to extract from matching elements</param>
        string QueryXmlConfig(
            string configPath,
            string elementName,
            Dictionary<string, string> matchCriteria,
            string resultAttribute);

        /// <summary>
        /// Queries an XML configuration file and returns multiple attribute values from matching elements.
        /// </summary>
        /// <param name="configPath">Full path to the XML configuration file</param>
        /// <param name="elementName">Name of the XML element to search for</param>
        /// <param name="matchCriteria">Optional attribute matching criteria</param>
        /// <param name="resultAttributes">Attribute names to extract</param>
        /// <returns>Dictionary of attribute name-value pairs</returns>
        Dictionary<string, string> QueryXmlConfigMultiple(
            string configPath,
            string elementName,
            Dictionary<string, string> matchCriteria,
            params string[] resultAttributes);
    }
}
