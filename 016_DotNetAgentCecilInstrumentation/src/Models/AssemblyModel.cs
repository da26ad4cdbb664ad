/*
 * Holds one configured assembly, with its name, path, full name, architecture, runtime and
 * strong-name key path, plus the classes to instrument in it. The classes come either from Class
 * child elements of an Assembly XML element or from a JSON-derived dictionary keyed by dotted
 * class name. ToJson turns them back into a dictionary that maps each class full name to its
 * method map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System;
namespace DotNetAgent.CecilInstrumentation.Models
{
    public class AssemblyModel
    {
        public AssemblyModel(string name, string path, string fullName, string architecture, string runtime, string snk)
        {
            Initialize(name, path, fullName, architecture, runtime, snk);
            ClassModels = new List<ClassModel>();
        }

        public AssemblyModel(string name, string path, string fullName, string architecture, string runtime, string snk, XElement classElement)
        {
            Initialize(name, path, fullName, architecture, runtime, snk);
            // A Class element with no Name or NameSpace attribute throws NullReferenceException
            // when the list is built on the next line.
            var classes = classElement.Elements(Constants.XmlConstants.CLASS).Select(xe => new ClassModel(
                                                                    xe.Attribute(Constants.XmlConstants.NAME).Value,
                                                                    xe.Attribute(Constants.XmlConstants.NAMESPACE).Value,
                                                                    xe));
            ClassModels = new List<ClassModel>(classes);
        }

        public AssemblyModel(string name, string path, string fullName, string architecture, string runtime, string snk, Dictionary<string, object> classElement)
        {
            Initialize(name, path, fullName, architecture, runtime, snk);
            // Each key is a dotted full class name, split into namespace and class name. Each
            // value is taken as a Hashtable of methods and converted to a dictionary by
            // SimpleJSON.
            var classes = classElement.Select(ce => new ClassModel(GetClass(ce.Key),
                                                                   GetNameSpace(ce.Key),
                                                                   (Dictionary<string, object>)JSONAdaptor.JSONParser.SimpleJSON.ConvertHashTableToDictionary((classElement[ce.Key] as Hashtable))));
            ClassModels = new List<ClassModel>(classes);
        }

        private void Initialize(string name, string path, string fullName, string architecture, string runtime, string snk)
        {
            Name = name;
            Path = path;
            FullName = fullName;
            Architecture = architecture;
            Runtime = runtime;
            Snk = snk;
        }

        /// <summary>
        /// Joins every segment but the last with dots. Example: "A.B.C" splits into A, B, C, and
        /// the loop builds "A." and then "A.B". A name with no dot gives an empty string.
        /// </summary>
        private string GetNameSpace(string p)
        {
            var splitted = p.Split(Convert.ToChar("."));
            string nameSpace = string.Empty;
            for (int i = 0; i < splitted.Length - 1; i++)
            {
                nameSpace += splitted[i];
                nameSpace += (i == splitted.Length - 2) ? "" : ".";
            }
            return nameSpace;
        }
        /// <summary>
        /// Returns the last dotted segment: "A.B.C" gives "C", and "C" gives "C".
        /// </summary>
        private string GetClass(string p)
        {
            var splitted = p.Split(Convert.ToChar("."));
            return splitted.Skip(splitted.Length - 1).ElementAt(0);
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public string FullName { get; set; }
        public string Architecture { get; set; }
        public string Runtime { get; set; }
        public string Snk { get; set; }

        public List<ClassModel> ClassModels { get; private set; }
        public void AddClassModel(ClassModel classModel)
        {
            ClassModels.Add(classModel);
        }

        public void RemoveClassModel(ClassModel classModel)
        {
            ClassModels.Remove(classModel);
        }
        /// <summary>
        /// Classes with the same FullName overwrite one another, so the last one wins.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            var JsonObject = new Dictionary<string, object>();
            foreach (var classModel in ClassModels)
            {
                JsonObject[classModel.FullName] = classModel.ToJson();
            }
            return JsonObject;
        }
    }
}
