/*
 * Wraps a PackageModel, which is an assembly, class and method tree, for a WPF view. At
 * construction the assemblies are projected once into AssemblyViewModels for the tree, while the
 * flat method list is rebuilt from the model on every read of MethodViewModels, and that read also
 * recounts MethodCount. Add, remove and component changes take lists of assembly models and find
 * matching stored nodes by assembly name and path, class name and namespace, and method name and
 * parameter types. They then edit the stored model, set IsModified and raise a change for
 * MethodViewModels so that bindings read it again.
 */
namespace DotNetAgent.Api.Manager.ViewModels
{
    #region imports

    using Common;
    using WelreRel.DotNetAgent.Logging;
    using Models;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using CecilInstrumentation.Models;
    #endregion

    public class PackageViewModel : NotifyPropertyBase
    {
        #region private fields

        /// <summary>
        /// Every lookup and edit works against this model, and GetPackageModel returns this same
        /// instance, so callers see the edits.
        /// </summary>
        private PackageModel packageModel;

        /// <summary>
        /// Tree roots, one per assembly present when Initialize ran; the add and remove methods
        /// below change only packageModel and leave this collection as it is.
        /// </summary>
        private ObservableCollection<TreeViewItemViewModel> assemblyViewModels;

        /// <summary>
        /// Written only by GetMethodViewModels, so it reflects the last time MethodViewModels was
        /// read.
        /// </summary>
        private int methodCount;

        private string searchTerm;
        #endregion

        #region public properties
        /// <summary>
        /// The add, remove and component edits set this to true even when they find no matching
        /// node, and nothing in this class sets it back to false.
        /// </summary>
        public bool IsModified { get; set; }

        public string SearchTerm
        {
            get { return searchTerm; }
            // After the change notification, the text is pushed to every assembly node so that
            // each one receives the new value.
            set
            {
                searchTerm = value;
                OnPropertyChanged("SearchTerm");
                SetSearchText(searchTerm);
            }
        }

        public ObservableCollection<TreeViewItemViewModel> AssemblyViewModels
        {
            get { return assemblyViewModels; }
        }

        /// <summary>
        /// Each read builds a new collection of new view models and recounts methodCount, so it is
        /// meant to be read once per change notification.
        /// </summary>
        public ObservableCollection<TreeViewItemViewModel> MethodViewModels
        {
            get { return GetMethodViewModels(); }
        }

        public int MethodCount
        {
            get { return methodCount; }
        }

        public bool IgnoreMethodCountWarning { get; set; }

        /// <summary>
        /// Shown only when more than 1000 methods were counted and the warning is not ignored: a
        /// count of 1001 gives Visible and 1000 gives Hidden. Hidden keeps the element's layout
        /// space, unlike Collapsed.
        /// </summary>
        public Visibility MethodCountWarning
        {
            get
            {
                if (methodCount > 1000 && !IgnoreMethodCountWarning)
                    return Visibility.Visible;
                else
                    return Visibility.Hidden;
            }
        }

        #endregion

        #region constructor

        public PackageViewModel(PackageModel _packageModel)
        {
            // Set before Initialize so that SearchTerm is not null even if initialization fails.
            this.searchTerm = string.Empty;
            packageModel = _packageModel;
            Initialize();
        }

        /// <summary>
        /// Starts from a newly constructed PackageModel and goes through the same initialization as
        /// the main constructor.
        /// </summary>
        public PackageViewModel()
            : this(new PackageModel())
        {

        }
        #endregion

        #region public methods

        public PackageModel GetPackageModel()
        {
            return packageModel;
        }

        public void ExpandAll()
        {
            // Only nodes whose IsHitTestVisible is set get expanded, while CollapseAll below
            // collapses every node.
            foreach (var assemblyViewModel in assemblyViewModels)
            {
                if (assemblyViewModel.IsHitTestVisible)
                    assemblyViewModel.ExpandAll = true;
            }
        }

        public void CollapseAll()
        {
            foreach (var assemblyViewModel in assemblyViewModels)
            {
                assemblyViewModel.ExpandAll = false;
            }
        }

        public void SetSnk(string assemblyPath, string snk)
        {
            // Takes the first assembly whose Path equals the argument by ordinal, case-sensitive
            // comparison, and an unknown path is silently ignored.
            var assemblyModel = packageModel.AssemblyModels.FirstOrDefault(am => am.Path.Equals(assemblyPath));
            if (assemblyModel != null)
                assemblyModel.Snk = snk;
        }

        /// <summary>
        /// Finds the tree item for the first method of the first class of the given model, which is
        /// the same method AddAssemblyModels inserts. The assembly and class nodes along the way
        /// are expanded as they are found, so they stay expanded even if no method item matches.
        /// Null is returned when the model has no class or no method, when a level has no match, or
        /// after an exception has been logged.
        /// </summary>
        public TreeViewItemViewModel FindMethodItem(AssemblyModel assemblyModel)
        {
            try
            {
                MethodModel methodModel = null;
                ClassModel classModel = null;
                // Both counts are checked so that the [0] indexes below stay within range.
                if (assemblyModel.ClassModels.Count > 0 && assemblyModel.ClassModels[0].MethodModels.Count > 0)
                {
                    methodModel = assemblyModel.ClassModels[0].MethodModels[0];
                    classModel = assemblyModel.ClassModels[0];
                }

                if (methodModel != null)
                {
                    //package->assemblymodels-> class models-> method models
                    var assemblyViewModel =
                       assemblyViewModels.FirstOrDefault(
                           avm => avm.Name.Equals(assemblyModel.Name) && (avm as AssemblyViewModel).Path.Equals(assemblyModel.Path));
                    if (assemblyViewModel != null)
                    {
                        assemblyViewModel.IsExpanded = true;
                        // Class nodes are matched by both name and namespace, so classes with the
                        // same name in different namespaces stay apart.
                        var classViewModel =
                            assemblyViewModel.Children.FirstOrDefault(
                                cvm =>
                                cvm.Name.Equals(classModel.Name) &&
                                (cvm as ClassViewModel).NameSpace.Equals(classModel.NameSpace));
                        if (classViewModel != null)
                        {
                            classViewModel.IsExpanded = true;
                            // Method nodes are matched by name together with ParamTypes, which
                            // keeps overloads apart.
                            return classViewModel.Children.FirstOrDefault(
                                mvm =>
                                mvm.Name.Equals(methodModel.Name) &&
                                (mvm as MethodViewModel).ParamTypes.Equals(methodModel.ParamTypes));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at FindMethodItem; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }

            return null;
        } 

        /// <summary>
        /// Each entry carries one method to add: only its first class and that class's first method
        /// are used, and entries with no class or no method are skipped. The notification is raised
        /// once after the whole list, and true is returned even when an exception was logged
        /// partway through, with the earlier entries already applied.
        /// </summary>
        public bool AddAssemblyModels(List<AssemblyModel> assemblyModels)
        {
            try
            {
                foreach (var assemblyModel in assemblyModels)
                {
                    if (assemblyModel.ClassModels.Count > 0 && assemblyModel.ClassModels[0].MethodModels.Count > 0)
                    {
                        var methodModel = assemblyModel.ClassModels[0].MethodModels[0];
                        var classModel = assemblyModel.ClassModels[0];
                        AddAssemblyModel(assemblyModel, classModel, methodModel);
                    }
                }
                OnPropertyChanged("MethodViewModels");
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at PackageViewModel AddAssemblyModels; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
            return true;
        }

        /// <summary>
        /// Unlike add and remove, this visits every method of every class in each entry and raises
        /// the notification once at the end.
        /// </summary>
        public void SetComponent(List<AssemblyModel> assemblyModels, string component)
        {
            try
            {
                foreach (var assemblyModel in assemblyModels)
                {
                    foreach (var classModel in assemblyModel.ClassModels)
                    {
                        foreach (var method in classModel.MethodModels)
                        {
                            SetComponent(assemblyModel, classModel, method, component);
                        }
                    }
                }
                OnPropertyChanged("MethodViewModels");
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at PackageViewModel SetComponent; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
        }

        /// <summary>
        /// The stored method, not the passed-in one, gets the component, so the argument models can
        /// be separate copies. A method with no stored match is skipped, but IsModified is still
        /// set.
        /// </summary>
        private void SetComponent(AssemblyModel assemblyModel, ClassModel classModel, MethodModel methodModel, string component)
        {
            try
            {
                //package->assemblymodels-> class models-> method models
                var assemblyModelRet =
                    packageModel.AssemblyModels.FirstOrDefault(
                        avm => avm.Name.Equals(assemblyModel.Name) && avm.Path.Equals(assemblyModel.Path));
                if (assemblyModelRet != null)
                {
                    var classModelRet = assemblyModelRet.ClassModels.FirstOrDefault(
                            cvm =>
                            cvm.Name.Equals(classModel.Name) && cvm.NameSpace.Equals(classModel.NameSpace));
                    if (classModelRet != null)
                    {
                        var methodModelRet = classModelRet.MethodModels.FirstOrDefault(
                            mvm => mvm.Name.Equals(methodModel.Name) && mvm.ParamTypes.Equals(methodModel.ParamTypes));
                        if (methodModelRet != null)
                        {
                            methodModelRet.SetComponent(component);
                        }
                    }
                }
                IsModified = true;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at Package model RemoveAssembly; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
        }

        /// <summary>
        /// Mirrors AddAssemblyModels: only the first class's first method of each entry is removed,
        /// entries without one are skipped, and true is returned whether or not errors were logged.
        /// </summary>
        public bool RemoveAssemblyModels(List<AssemblyModel> assemblyModels)
        {
            try
            {
                foreach (var assemblyModel in assemblyModels)
                {
                    if (assemblyModel.ClassModels.Count > 0 && assemblyModel.ClassModels[0].MethodModels.Count > 0)
                    {
                        var methodModel = assemblyModel.ClassModels[0].MethodModels[0];
                        var classModel = assemblyModel.ClassModels[0];
                        RemoveAssemblyModel(assemblyModel, classModel, methodModel);
                    }
                }
                OnPropertyChanged("MethodViewModels");
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at PackageViewModel RemoveAssemblyModels; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
            return true;
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Walks assemblies, then classes, then methods in model order and wraps each method in a
        /// new MethodViewModel whose parent chain is a new ClassViewModel and AssemblyViewModel,
        /// separate from the nodes in AssemblyViewModels. For example, two assemblies with 3 and 4
        /// methods give 7 items and a MethodCount of 7. On an exception the partial list is
        /// returned, the count holds how far the walk got, and the two notifications are not
        /// raised.
        /// </summary>
        private ObservableCollection<TreeViewItemViewModel> GetMethodViewModels()
        {
            var methodViewsModels = new ObservableCollection<TreeViewItemViewModel>();
            // Reset before the walk so that repeated reads do not add up.
            methodCount = 0;
            try
            {
                foreach (var assemblyModel in packageModel.AssemblyModels)
                {
                    foreach (var classModel in assemblyModel.ClassModels)
                    {
                        foreach (var method in classModel.MethodModels)
                        {
                            methodViewsModels.Add(new MethodViewModel(method,
                                                                      new ClassViewModel(classModel,
                                                                                         new AssemblyViewModel(
                                                                                             assemblyModel))));
                            methodCount++;
                        }
                    }
                }
                // Raised here because MethodCount and MethodCountWarning have no setters and only
                // change when this walk runs.
                OnPropertyChanged("MethodCount");
                OnPropertyChanged("MethodCountWarning");
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at GetMethodViewModels; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
            return methodViewsModels;
        }

        /// <summary>
        /// Merges at the highest missing level. An unknown assembly is added whole with all its
        /// classes and methods, and an unknown class is added whole to the existing assembly. A
        /// known class gets the method only if it has no method with the same name and ParamTypes,
        /// so repeated adds are ignored.
        /// </summary>
        private void AddAssemblyModel(AssemblyModel assemblyModel, ClassModel classModel, MethodModel methodModel)
        {
            try
            {
                //package->assemblymodels-> class models-> method models
                var assemblyModelRet =
                    packageModel.AssemblyModels.FirstOrDefault(
                        avm => avm.Name.Equals(assemblyModel.Name) && avm.Path.Equals(assemblyModel.Path));
                if (assemblyModelRet != null)
                {
                    var classModelRet = assemblyModelRet.ClassModels.FirstOrDefault(
                            cvm =>
                            cvm.Name.Equals(classModel.Name) && cvm.NameSpace.Equals(classModel.NameSpace));
                    if (classModelRet != null)
                    {
                        //class already existing, check if we have to add method model to that class
                        var methodModelRet = classModelRet.MethodModels.FirstOrDefault(
                            mvm => mvm.Name.Equals(methodModel.Name) && mvm.ParamTypes.Equals(methodModel.ParamTypes));
                        if (methodModelRet == null)
                        {
                            //add method model to class model
                            classModelRet.AddMethodModel(methodModel);
                        }
                    }
                    else
                    {
                        //add class model with method to assembly model
                        assemblyModelRet.AddClassModel(classModel);
                    }
                }
                else
                {
                    //add assembly model(with class model->method model
                    packageModel.AddAssemblyModel(assemblyModel);
                }
                IsModified = true;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at AddAssemblyModel; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes the matching stored method and then prunes upward: a class left with no methods
        /// is removed, then an assembly left with no classes. For example, removing the only method
        /// of an assembly's only class removes the whole assembly, while with two methods only the
        /// method goes.
        /// </summary>
        private void RemoveAssemblyModel(AssemblyModel assemblyModel, ClassModel classModel, MethodModel methodModel)
        {
            try
            {
                //package->assemblymodels-> class models-> method models
                var assemblyModelRet =
                    packageModel.AssemblyModels.FirstOrDefault(
                        avm => avm.Name.Equals(assemblyModel.Name) && avm.Path.Equals(assemblyModel.Path));
                if (assemblyModelRet != null)
                {
                    var classModelRet = assemblyModelRet.ClassModels.FirstOrDefault(
                            cvm =>
                            cvm.Name.Equals(classModel.Name) && cvm.NameSpace.Equals(classModel.NameSpace));
                    if (classModelRet != null)
                    {
                        //class existing, check if the method model is in that class
                        var methodModelRet = classModelRet.MethodModels.FirstOrDefault(
                            mvm => mvm.Name.Equals(methodModel.Name) && mvm.ParamTypes.Equals(methodModel.ParamTypes));
                        if (methodModelRet != null)
                        {
                            classModelRet.MethodModels.Remove(methodModelRet);
                            //remove class from classmodels if its last one
                            if (classModelRet.MethodModels.Count == 0)
                                assemblyModelRet.RemoveClassModel(classModelRet);
                            // This can only be true after the class above was removed, because the
                            // class count does not drop otherwise.
                            if (assemblyModelRet.ClassModels.Count == 0)
                                packageModel.RemoveAssemblyModel(assemblyModelRet);
                        }
                    }
                }
                IsModified = true;
            }
            catch (Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at Package model RemoveAssembly; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
        }

        private void SetSearchText(string searchText)
        {
            foreach (var assemblyViewModel in assemblyViewModels)
            {
                assemblyViewModel.SearchText = searchText;
            }
        }

        private void Initialize()
        {
            try
            {
                // Builds one AssemblyViewModel per stored assembly, in model order; if this
                // throws, the error is logged and the collection is left unassigned.
                assemblyViewModels = new ObservableCollection<TreeViewItemViewModel>(packageModel.AssemblyModels.Select(
                    assembly => (TreeViewItemViewModel)new AssemblyViewModel(assembly)).ToList());
            }
            catch(Exception ex)
            {
                AgentLogger.Instance.Log.CriticalErrorFormat("Exception at Initializing Package View model; Ex: {0}, st: {1}", ex.Message,
                                                         ex.StackTrace);
            }
        }

        #endregion
    }
}
