/*
 * Looks up attribute values in an XML file. It finds the first element of a given name whose
 * attributes match all the criteria and returns the requested attributes as a dictionary. Callers
 * get an empty dictionary, not an exception, when the file is missing or unreadable or has no
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using WelreRel.DotNetAgent.Logging;

namespace DotNetAgent.Config
{
    /// <summary>
    /// Service for reading rule information from XML configuration files
    /// Used by strategies to query rule details
    /// </summary>
    public class XmlConfigurationService : IXmlConfigurationService
    {
        public string QueryXmlConfig(string configPath, string elementName, 
            Dictionary<string, string> matchCriteria, string resultAttribute)
        {
            var result = QueryXmlConfigMultiple(configPath, elementName, matchCriteria, resultAttribute);
            string value;
            // Null when the attribute is absent or empty, since empty values are never put in the
            // result.
            return result != null && result.TryGetValue(resultAttribute, out value) ? value : null;
        }

        public Dictionary<string, string> QueryXmlConfigMultiple(string configPath, string elementName,
            Dictionary<string, string> matchCriteria, params string[] resultAttributes)
        {
            try
            {
                if (!System.IO.File.Exists(configPath))
                {
                    AgentLogger.Instance.Log.DebugFormat("Config file not found: {0}", configPath);
                    return new Dictionary<string, string>();
                }

                // DTDs are skipped and no external resources are resolved while the document
                // loads.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                XElement doc;
                using (var reader = XmlReader.Create(configPath, settings))
                {
                    doc = XElement.Load(reader);
                }
                var matchingElement = FindMatchingElement(doc, elementName, matchCriteria);
                
                if (matchingElement == null)
                    return new Dictionary<string, string>();

                return ExtractAttributes(matchingElement, resultAttributes);
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.WarnFormat("Error reading XML config {0}: {1}", configPath, ex.Message);
                return new Dictionary<string, string>();
            }
        }

        private XElement FindMatchingElement(XElement root, string elementName, Dictionary<string, string> matchCriteria)
        {
            // Descendants leaves out the root element itself; the first match in document order
            // wins.
            return root.Descendants(elementName)
                .FirstOrDefault(element => AllCriteriaMatch(element, matchCriteria));
        }

        private bool AllCriteriaMatch(XElement element, Dictionary<string, string> criteria)
        {
            // Values are compared ordinally ignoring case, so "/Shop" matches "/shop". A missing
            // attribute never matches a non-null value, and empty criteria match the first element
            // of that name.
            return criteria.All(kvp =>
            {
                var attrValue = element.Attribute(kvp.Key)?.Value;
                return string.Equals(attrValue, kvp.Value, StringComparison.OrdinalIgnoreCase);
            });
        }

        private Dictionary<string, string> ExtractAttributes(XElement element, string[] attributeNames)
        {
            var result = new Dictionary<string, string>();
            
            foreach (var attrName in attributeNames)
            {
                var value = element.Attribute(attrName)?.Value;
                // Example: <application ApplicationPath="/Shop" RuleName="r1" PUID=""/> queried
                // for RuleName and PUID yields only RuleName = "r1".
                if (!string.IsNullOrEmpty(value))
                    result[attrName] = value;
            }

            return result;
        }
    }
}
