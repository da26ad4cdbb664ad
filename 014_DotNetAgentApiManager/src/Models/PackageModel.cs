/*
 * Holds a list of assembly models and serializes the entries that match one assembly name, either
 * to an XML tree or to a dictionary for JSON. The add and remove methods change the list in place.
 * ToXml sorts classes and methods by name, and returns null after logging if building the tree
 * throws.
 */
using DotNetAgent.CecilInstrumentation.Models;
using WelreRel.DotNetAgent.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DotNetAgent.Api.Manager.Models
{
    public class PackageModel
    {
        public PackageModel()
        {
            AssemblyModels = new List<AssemblyModel>();
        }

        public List<AssemblyModel> AssemblyModels
        {
            get; private set;
        }

        public void AddAssemblyModel(AssemblyModel assemblyModel)
        {
            AssemblyModels.Add(assemblyModel);
        }

        public void RemoveAssemblyModel(AssemblyModel assemblyModel)
        {
            // Remove uses AssemblyModel equality and removes only the first equal entry; a model
            // that is not in the list is ignored.
            this.AssemblyModels.Remove(assemblyModel);
        }

        public void RemoveAssembly(string assemblyName)
        {
            try
            {
                // Find returns only the first model with that name, so any later model with the
                // same name stays. A missing name does nothing, and any exception is swallowed.
                AssemblyModel assemblyModel = AssemblyModels.Find(p => p.Name == assemblyName);
                if (assemblyModel != null)
                {
                    this.AssemblyModels.Remove(assemblyModel);
                }
            }
            catch
            { }
        }

        public void AddAssemblyModels(IEnumerable<AssemblyModel> assemblyModels)
        {
            this.AssemblyModels.AddRange(assemblyModels);
        }

        public XElement ToXml(string assemblyName)
        {
            try
            {
                // Builds an Assemblies root with one Assembly element per matching model; no match
                // gives an empty root. Classes and methods are ordered by name, so the output does
                // not depend on list order. A null Name or a null attribute value throws, and the
                // catch block handles it.
                return new XElement("Assemblies", AssemblyModels.Where(a => a.Name.Equals(assemblyName)).Select(a => new XElement("Assembly", new XAttribute("Name", a.Name), new XAttribute("Path", a.Path), new XAttribute("FullName", a.FullName), new XAttribute("Architecture", a.Architecture), new XAttribute("Runtime", a.Runtime), new XAttribute("StrongNameKey", a.Snk),
              a.ClassModels.OrderBy(c => c.Name).Select(c => new XElement("Class", new XAttribute("Name", c.Name), new XAttribute("NameSpace", c.NameSpace),
               c.MethodModels.OrderBy(m => m.Name).Select(m => new XElement("Method",
                new XAttribute("Name", m.Name), new XAttribute("Params", m.ParamTypes), new XAttribute("ReturnType", m.ReturnType), new XAttribute("IsRootTracker", m.IsRootTracker), new XAttribute("Component", m.Component))))))));
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at ToXml; Ex: {0}, st: {1}", ex.Message, ex.StackTrace);
            }
            // This is reached only after a logged exception, so callers must expect null.
            return null;
        }

        public Dictionary<string, object> ToJson(string assemblyName)
        {
            // When no assembly matches, an empty dictionary is returned, not null.
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (AssemblyModel assemblyModel in AssemblyModels.Where(a => a.Name.Equals(assemblyName)))
            {
                // Only the named assembly, as in ToXml. The indexer overwrites, so a later assembly
                // with a duplicate name replaces the earlier one. The cast throws unless the model's
                // ToJson yields a Dictionary<string, object>.
                result[assemblyModel.Name] = (Dictionary<string, object>)assemblyModel.ToJson();
            }
            return result;
        }
    }
}
