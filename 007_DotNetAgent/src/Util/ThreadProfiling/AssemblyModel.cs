/*
 * Collects the ClassModel entries of one assembly, keyed by class name.
 */
using System;
using System.Collections.Generic;

namespace DotNetAgent.Util.ThreadProfiling
{
    public class AssemblyModel
    {
        public Dictionary<String, ClassModel> ClassModels { get; private set; }
        public String Name { get; set; }

        public AssemblyModel(String assemblyName)
        {
            ClassModels = new Dictionary<string, ClassModel>();
            Name = assemblyName;
        }

        public void AddClassModel(ClassModel classModel)
        {
            // Dictionary.Add throws ArgumentException when a class with the same name is already
            // present; removing an absent name does nothing.
            ClassModels.Add(classModel.Name, classModel);
        }

        public void RemoveClassModel(ClassModel classModel)
        {
            ClassModels.Remove(classModel.Name);
        }
    }
}
