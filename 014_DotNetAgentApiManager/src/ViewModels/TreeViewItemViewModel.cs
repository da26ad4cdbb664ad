/*
 * Base view model for a node in a WPF tree that loads its children lazily, keeps tri-state check
 * boxes in step and filters nodes by search text. A lazy node holds one shared placeholder child
 * until it is expanded, checked or searched; the placeholder is then removed and the virtual
 * LoadChildren fills Children. Check changes flow down to children and back up through
 * VerifyCheckState, while search text flows down and visibility flows up through Parent.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DotNetAgent.Api.Manager.Common;

namespace DotNetAgent.Api.Manager.ViewModels
{
    public class TreeViewItemViewModel : NotifyPropertyBase
    {
        private readonly ObservableCollection<TreeViewItemViewModel> _children;
        private readonly TreeViewItemViewModel _parent;
        private bool _isExpanded;
        private bool _isSelected;
        private bool _isMethod;
        private bool _expandAll;
        private bool _isMatch;
        private Visibility _visibility;
        private bool _isEnabled = true;
        private bool? isChecked = false;
        private bool isHitTestVisible = true;
        private string _searchText = string.Empty;
        #region Constructors

        protected TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoadChildren)
        {
            _parent = parent;

            _children = new ObservableCollection<TreeViewItemViewModel>();

            // The placeholder makes the tree show an expander before any real child exists.
            if (lazyLoadChildren)
            {
                _children.Add(DummyChild);
            }
        }

        protected TreeViewItemViewModel(TreeViewItemViewModel parent, bool lazyLoadChildren, bool isMethod):this(parent,lazyLoadChildren)
        {
            _isMethod = isMethod;
        }

        // This is used to create the DummyChild instance.
        private TreeViewItemViewModel()
        {
        }

        #endregion

        #region Properties

        public virtual string Name { get; set; }

        
        public ObservableCollection<TreeViewItemViewModel> Children
        {
            get { return _children; }
        }

        
        public bool HasDummyChild
        {
            get
            {
                if (Children == null) return false;
                // Compared by reference against the one static placeholder, so a node counts as
                // unloaded only while that object is its sole child.
                return Children.Count == 1 && Children[0] == DummyChild;
            }
        }


        public bool IsExpanded
        {
            get { return _isExpanded; }

            set
            {

                // When the node can't take hits, its expansion state is left as is, and the
                // placeholder, if still present, is collapsed instead.
                if (IsHitTestVisible)
                {
                   
                        _isExpanded = value;
                        OnPropertyChanged("IsExpanded");


                        // Expand all the way up to the root.
                        if (_isExpanded && _parent != null) _parent.IsExpanded = true;

                        // Lazy load the child items, if necessary.
                        if (HasDummyChild && !IsMatch)
                        {
                            // The placeholder must go before LoadChildren so the loaded items
                            // don't sit beside it; a node whose IsMatch is true keeps its
                            // placeholder here.
                            Children.Remove(DummyChild);

                            LoadChildren();
                        }
                }
                else
                {
                    if (HasDummyChild) Children[0].Visibility = Visibility.Collapsed;
                    
                }
            }
        }

        public bool ExpandAll
        {
            get { return _expandAll; }

            set
            {
                _expandAll = value;
                // Setting IsExpanded first may load lazy children, so the loop below also reaches
                // the freshly loaded nodes and the whole subtree opens.
                IsExpanded = _expandAll;
                if (Children != null)
                {
                    foreach (var child in Children)
                    {
                        child.ExpandAll = value;
                    }
                }
            }
        }

        public bool IsHitTestVisible
        {
            get { return isHitTestVisible; }
            set
            {
                isHitTestVisible = value;
                OnPropertyChanged("IsHitTestVisible");
            }
        }
        public bool IsSelected
        {
            get { return _isSelected; }

            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool? IsChecked
        {
            get { return isChecked; }

            set
            {
                SetIsChecked(value, true, true);
                
            }
        }
        /// <summary>
        /// updateChildren pushes a definite value down the subtree, and updateParent asks the
        /// parent to recompute from its children; the early return on an unchanged value ends both
        /// recursions.
        /// </summary>
        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (value == isChecked) return;

            isChecked = value;

            // Children are loaded before propagating, so a checked lazy node passes its state to
            // real children rather than to the placeholder.
            if (HasDummyChild)
            {
                Children.Remove(DummyChild);

                LoadChildren();
            }

            if (updateChildren && isChecked.HasValue)
            {
                foreach (var child in Children)
                {
                    // Children are told not to update the parent, so the parent is rechecked once
                    // below rather than once per child.
                    child.SetIsChecked(isChecked, true, false);
                }
            }

            if (updateParent && _parent != null)
            {
                _parent.VerifyCheckState();
            }

            OnPropertyChanged("IsChecked");
        }

        /// <summary>
        /// If all children are equal, the node takes that value; any difference gives null. For
        /// example, true, true, false yields null; true, true, true yields true; and no children
        /// yields null. The result is applied without touching children and then passed on upward.
        /// </summary>
        private void VerifyCheckState()
        {
            bool? state = null;

            for (int i = 0; i < Children.Count; ++i)
            {
                bool? current = Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }

            SetIsChecked(state, false, true);    
        }

        public bool IsMethod
        {
            get { return _isMethod; }
            set
            {
                if (value != _isMethod)
                {
                    _isMethod = value;
                    OnPropertyChanged("IsMethod");
                }
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value; 
                OnPropertyChanged("IsEnabled");
            }
        }

        /// <summary>
        /// Matches case-insensitively anywhere in Name, so "order" matches "GetOrders" at index 3
        /// and sets IsMatch to true; an empty text or name returns false without changing IsMatch.
        /// </summary>
        public bool NameContainsText(string text)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(Name))
                return false;

            return IsMatch = Name.IndexOf(text, System.StringComparison.InvariantCultureIgnoreCase) > -1;

        }
        #endregion

        #region Public Methods

        public virtual void LoadChildren()
        {
        }

        public TreeViewItemViewModel Parent
        {
            get { return _parent; }
        }

        public bool IsMatch
        {
            get { return _isMatch; }
            set
            {
                _isMatch = value;
                OnPropertyChanged("IsMatch");
            }
        }

        public Visibility Visibility
        {
            get { return _visibility; }
            set
            {
                _visibility = value;
                // A visible node makes its parent visible, which repeats up to the root; the
                // parent is expanded only while this node has search text.
                if (Parent != null && _visibility == Visibility.Visible)
                {
                    Parent.Visibility = Visibility.Visible;
                    if (string.IsNullOrEmpty(_searchText))
                        Parent.IsExpanded = false;
                    else
                        Parent.IsExpanded = true;
                }
                OnPropertyChanged("Visibility");
            }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                _searchText = value;


                // Children are loaded first so the search also reaches nodes that were never
                // expanded.
                if (HasDummyChild)
                {
                    Children.Remove(DummyChild);

                    LoadChildren();
                }

                if (NameContainsText(_searchText) || string.IsNullOrEmpty(_searchText))
                {
                    Visibility = Visibility.Visible;
                }
                else
                {
                    Visibility = Visibility.Collapsed;
                }
                if (Children != null)
                {
                    // Children are updated after this node, so a matching child can make this node
                    // visible again through the Visibility setter even when its own name did not
                    // match.
                    foreach (var child in Children)
                    {
                        child.SearchText = _searchText;
                    }
                }
            }
        }
       
        #endregion

        #region Data

        /// <summary>
        /// One placeholder is shared by every node; the parameterless constructor leaves its
        /// _children and _parent null, which is why Children is checked for null.
        /// </summary>
        static readonly TreeViewItemViewModel DummyChild = new TreeViewItemViewModel();

        #endregion
    }
}
