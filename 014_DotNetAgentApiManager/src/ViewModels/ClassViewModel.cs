using DotNetAgent.CecilInstrumentation.Models;

namespace DotNetAgent.Api.Manager.ViewModels
{
    /// <summary>
    /// Tree node for one class; its methods are loaded when it is first expanded, checked or
    /// searched.
    /// </summary>
    public class ClassViewModel : TreeViewItemViewModel
    {
        private readonly ClassModel classModel;

        public ClassViewModel(ClassModel _classModel, TreeViewItemViewModel parent)
            : base(parent, true)
        {
            classModel = _classModel;
            Name = classModel.Name;
        }

        public string NameSpace
        {
            get { return classModel.NameSpace; }
        }

        public string FullName
        {
            get { return classModel.FullName; }
        }

        public override void LoadChildren()
        {
            foreach (MethodModel methodModel in classModel.MethodModels)
            {
                Children.Add(new MethodViewModel(methodModel, this));
            }
        }
    }
}
