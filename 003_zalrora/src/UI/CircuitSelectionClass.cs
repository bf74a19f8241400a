/*
 * Serves as a tree-node view model for circuit selection, where each node carries circuit and
 * origin data plus a three-state check that can be bound to a checkbox. A node with children
 * computes IsChecked from them instead of from its stored field, and setting it to true or false
 * pushes that value down to every child. Each node subscribes to its children's PropertyChanged
 * and to its child collection's CollectionChanged, so a check change deep in the tree is re-raised
 * as IsChecked at every ancestor in turn. Replacing ChildCircuits moves those subscriptions from
 * the old collection to the new one.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using System.Collections.ObjectModel;

namespace zalrora.UI
{   
    // New ViewModel for directly bound items belonging to Origin
    public class CircuitSelectionClass : INotifyPropertyChanged
    {
        private Guid _circuitId;
        private string _displayName;
        private bool? _isChecked;
        /// <summary>
        /// Created with the field so the constructor can hook its CollectionChanged; children added
        /// later get their PropertyChanged subscription through that handler.
        /// </summary>
        private ObservableCollection<CircuitSelectionClass> _childCircuits = new ObservableCollection<CircuitSelectionClass>();
        private int _hierarchyLevel;
        private bool _isOriginNode;
        private Guid? _originDrawingId;
        private string _originEntityHandle;
        private byte[] _blockImage;
        private string _panelName;
        private string _partNo;

        public CircuitSelectionClass()
        {
            // Without this, children added to the initial collection would never be subscribed,
            // and their check changes would not reach this node.
            _childCircuits.CollectionChanged += ChildCircuits_CollectionChanged;
        }
        public Guid CircuitId
        {
            get => _circuitId;
            set
            {
                if (value.Equals(_circuitId)) return;
                _circuitId = value;
                OnPropertyChanged();
            }
        }

        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (value == _displayName) return;
                _displayName = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Together with IsOriginNode this drives IsCheckboxEnabled: level 0 or 1 on a non-origin
        /// node gives an enabled checkbox, while level 2 or deeper disables it.
        /// </summary>
        public int HierarchyLevel
        {
            get => _hierarchyLevel;
            set
            {
                if (value == _hierarchyLevel) return;
                _hierarchyLevel = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCheckboxEnabled)); // Notify IsCheckboxEnabled changed
            }
        }

        public ObservableCollection<CircuitSelectionClass> ChildCircuits
        {
            get => _childCircuits;
            set
            {
                // The old collection and its items are unhooked before the switch so the old
                // children stop relaying into this node. The new collection's existing items are
                // hooked here because CollectionChanged only reports later additions.
                if (Equals(value, _childCircuits)) return;
                if (_childCircuits != null)
                {
                    _childCircuits.CollectionChanged -= ChildCircuits_CollectionChanged;
                    foreach (var child in _childCircuits) child.PropertyChanged -= Child_PropertyChanged;
                }
                _childCircuits = value;
                if (_childCircuits != null)
                {
                    _childCircuits.CollectionChanged += ChildCircuits_CollectionChanged;
                    foreach (var child in _childCircuits) child.PropertyChanged += Child_PropertyChanged;
                }
                OnPropertyChanged();
            }
        }

        public bool IsOriginNode
        {
            get => _isOriginNode;
            set
            {
                if (value == _isOriginNode) return;
                _isOriginNode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsCheckboxEnabled)); // Notify IsCheckboxEnabled changed
            }
        }

        public Guid? OriginDrawingId
        {
            get => _originDrawingId;
            set
            {
                if (value == _originDrawingId) return;
                _originDrawingId = value;
                OnPropertyChanged();
            }
        }

        public string OriginEntityHandle
        {
            get => _originEntityHandle;
            set
            {
                if (value == _originEntityHandle) return;
                _originEntityHandle = value;
                OnPropertyChanged();
            }
        }

        public byte[] BlockImage
        {
            get => _blockImage;
            set
            {
                // Equals on arrays compares references, so assigning a new array with the same
                // bytes still raises a change.
                if (Equals(value, _blockImage)) return;
                _blockImage = value;
                OnPropertyChanged();
            }
        }

        // Additional properties for Origin data
        public string PanelName
        {
            get => _panelName;
            set {
                if (value == _panelName) return;
                _panelName = value;
                OnPropertyChanged();
            }
        }

        public string PartNo
        {
            get => _partNo;
            set {
                if (value == _partNo) return;
                _partNo = value;
                OnPropertyChanged();
            }
        }

        // Determine if the checkbox should be enabled
        public bool IsCheckboxEnabled => !IsOriginNode && HierarchyLevel < 2;

        public bool? IsChecked
        {
            get
            {
                // Dynamically compute state if children exist
                if (ChildCircuits.Count > 0)
                {
                    // Example: children true and false give null here, and children true and true
                    // reach the All-true branch and give true. A node with no children returns its
                    // stored _isChecked instead.
                    if (ChildCircuits.Any(c => c.IsChecked == true) &&
                        ChildCircuits.Any(c => c.IsChecked == false))
                        return null; // Mixed state
                    // A child whose own state is null matches none of the checks above, so a mix
                    // involving null children falls through to the mixed state.
                    if (ChildCircuits.All(c => c.IsChecked == true))
                        return true;
                    if (ChildCircuits.All(c => c.IsChecked == false))
                        return false;

                    return null; // Any other combination is mixed
                }

                // Return manually set state for nodes without children
                return _isChecked;
            }
            // Setting null leaves the children untouched. While children exist the stored
            // _isChecked is not read back, so the getter keeps reporting the children's combined
            // state.
            set
            {
                // The guard compares against the computed getter, so a parent whose children
                // were changed one by one still propagates when set to a value it last stored.
                if (value == IsChecked) return;

                // Propagate downward: Update all children if state is explicitly set
                if (value == true)
                {
                    foreach (var child in ChildCircuits)
                    {
                        // Each child's own setter recurses into its children, so the whole subtree
                        // is set. Each child that actually changes is also relayed up to this node
                        // as an IsChecked notice, adding one event per such child.
                        child.IsChecked = true;
                    }
                }
                else if (value == false)
                {
                    foreach (var child in ChildCircuits)
                    {
                        child.IsChecked = false;
                    }
                }

                // Only a leaf node's getter returns this value; for a parent, the computed state
                // already reflects the children just set.
                _isChecked = value;
                // Only this node raises a change here; each parent relays it through its
                // subscription to its children.
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ChildCircuits_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (CircuitSelectionClass child in e.OldItems) child.PropertyChanged -= Child_PropertyChanged;
            if (e.NewItems != null)
                foreach (CircuitSelectionClass child in e.NewItems) child.PropertyChanged += Child_PropertyChanged;
            // Adding or removing children changes the computed check state, so IsChecked is
            // re-raised even when no child's own value changed.
            OnPropertyChanged(nameof(IsChecked));
        }

        private void Child_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Other child property changes are not relayed, since only IsChecked feeds this node's
            // computed state.
            if (e.PropertyName == nameof(IsChecked)) OnPropertyChanged(nameof(IsChecked));
        }
    }
}
