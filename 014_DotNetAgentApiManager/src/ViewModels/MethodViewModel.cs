/*
 * Wraps one MethodModel for the tree and the lists. It exposes the method's fields and its class
 * node. It can also build a minimal AssemblyModel that holds only this method.
 */
using DotNetAgent.CecilInstrumentation.Models;

namespace DotNetAgent.Api.Manager.ViewModels
{
    /// <summary>
    /// Tree node and list row for one method.
    /// </summary>
    public class MethodViewModel : TreeViewItemViewModel
    {
        private readonly MethodModel methodModel;
        private readonly ClassViewModel classViewModel;

        public MethodViewModel(MethodModel _methodModel, ClassViewModel _classViewModel)
            : base(_classViewModel, false, true)
        {
            methodModel = _methodModel;
            classViewModel = _classViewModel;
            Name = methodModel.Name;
        }

        public string ParamTypes
        {
            get { return methodModel.ParamTypes; }
        }

        public string ReturnType
        {
            get { return methodModel.ReturnType; }
        }

        public string Component
        {
            get { return methodModel.Component; }
        }

        public ClassViewModel ClassViewModel
        {
            get { return classViewModel; }
        }

        /// <summary>
        /// The method on its own: its assembly with just its class holding just this method.
        /// </summary>
        public AssemblyModel GetAssemblyModel()
        {
            // The cast needs the class node's parent to be an AssemblyViewModel; any other parent
            // throws InvalidCastException.
            AssemblyViewModel assembly = (AssemblyViewModel)classViewModel.Parent;
            AssemblyModel assemblyModel = new AssemblyModel(assembly.Name, assembly.Path, assembly.FullName, assembly.Architecture, assembly.Runtime, assembly.StrongNameKey);
            // Builds new class and assembly models, so a class with five methods yields a
            // ClassModel with just this one.
            ClassModel classModel = new ClassModel(classViewModel.Name, classViewModel.NameSpace);
            classModel.AddMethodModel(methodModel);
            assemblyModel.AddClassModel(classModel);
            return assemblyModel;
        }
    }
}
