/*
 * Validates an XML file against an XSD schema and collects every validation message instead of
 * stopping at the first one. A missing XML file gives an empty list. CleanInvalidXmlChars removes
 * characters that lie outside the XML character ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace DotNetAgent.CecilInstrumentation.Utils
{
    public class XmlValidator
    {
        public static IList<string> ValidateXml(string xmlPath, string xsdPath)
        {
            IList<string> lstMessages = new List<string>();
            if (File.Exists(xmlPath))
            {

                XmlSchemaSet schemas = new XmlSchemaSet();
                schemas.Add(string.Empty, xsdPath);
                XDocument xDocument = new XDocument();

                // With CheckCharacters off, the reader loads characters outside the XML ranges
                // instead of throwing, so the file still reaches schema validation.
                XmlReaderSettings xmlReaderSettings = new XmlReaderSettings { CheckCharacters = false };
                using (StringReader strReader = new StringReader(File.ReadAllText(xmlPath)))
                using (var xmlReader = XmlReader.Create(strReader, xmlReaderSettings))
                {
                    xDocument = XDocument.Load(xmlReader);
                }

                // The callback receives both errors and warnings, and each message is added to the
                // list.
                xDocument.Validate(schemas,
                  (o, e) =>
                  {
                      lstMessages.Add(e.Message);
                  });
            }
            return lstMessages;
        }

        public static string CleanInvalidXmlChars(string text)
        {
            string re = @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\uD800-\uDFFF]";
            return Regex.Replace(text, re, "");
        }
    }
}
