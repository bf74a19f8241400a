using jalnenex.workingdb;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.UI
{
    /// <summary>
    /// Thin view-model wrapper over CircuitDevice for the tree hierarchy.
    /// Implements INotifyPropertyChanged so the TreeView UI updates on rebuild.
    /// </summary>
    public class CircuitDeviceNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Setting this raises change notices for Depth only on this node; descendants do not raise
        /// their own.
        /// </summary>
        private CircuitDeviceNode _parent;
        private bool _isDirty;
        private int? _effectiveBranchNo;
        private bool _isBranchNoLocked;
        private int? _lockedBranchNo;
        private int? _effectiveOrder;
        private bool _isOnOriginBranch;
        private bool _isExpanded = true;

        public CircuitDeviceNode(CircuitDevice device)
        {
            // Device is fixed here, so ResolveEffectivePartNo for this node always reads the same
            // record.
            Device = device ?? throw new ArgumentNullException(nameof(device));
            Children = new ObservableCollection<CircuitDeviceNode>();
        }

        /// <summary>Underlying persisted record.</summary>
        public CircuitDevice Device { get; }

        /// <summary>Child nodes in current display order.</summary>
        public ObservableCollection<CircuitDeviceNode> Children { get; }

        /// <summary>Parent node; null for root (origin).</summary>
        public CircuitDeviceNode Parent
        {
            get => _parent;
            set
            {
                if (!ReferenceEquals(_parent, value))
                {
                    _parent = value;
                    OnPropertyChanged(nameof(Parent));
                    OnPropertyChanged(nameof(Depth));
                }
            }
        }

        /// <summary>Indentation depth in the tree (0 = root).</summary>
        public int Depth => _parent == null ? 0 : _parent.Depth + 1;

        /// <summary>True when effective BranchCircuitDeviceId or BranchNo differs from persisted Device.</summary>
        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>UI-only expanded state.</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                }
            }
        }

        // ---- Branch No ----

        /// <summary>
        /// Effective branch number of this node; changing it also refreshes BranchNoEdit.
        /// </summary>
        public int? EffectiveBranchNo
        {
            get => _effectiveBranchNo;
            set
            {
                // The guard keeps repeated writes of the same value from notifying, including null
                // to null.
                if (_effectiveBranchNo != value)
                {
                    _effectiveBranchNo = value;
                    OnPropertyChanged(nameof(EffectiveBranchNo));
                    // BranchNoEdit reads this value, so its bound editor must also be told to
                    // refresh.
                    OnPropertyChanged(nameof(BranchNoEdit));
                }
            }
        }

        /// <summary>True when the branch number is explicitly locked.</summary>
        public bool IsBranchNoLocked
        {
            get => _isBranchNoLocked;
            set
            {
                if (_isBranchNoLocked != value)
                {
                    _isBranchNoLocked = value;
                    OnPropertyChanged(nameof(IsBranchNoLocked));
                }
            }
        }

        /// <summary>Locked branch number.</summary>
        public int? LockedBranchNo
        {
            get => _lockedBranchNo;
            set
            {
                if (_lockedBranchNo != value)
                {
                    _lockedBranchNo = value;
                    OnPropertyChanged(nameof(LockedBranchNo));
                }
            }
        }

        /// <summary>UI display/edit value for the BranchNo column editor.
        /// Reads the effective value; writes are kept as a pending edit.</summary>
        public int? BranchNoEdit
        {
            get => EffectiveBranchNo;
            // Writes do not change EffectiveBranchNo; the grid keeps showing the effective value
            // until something applies the pending edit.
            set { PendingBranchNoEdit = value; BranchNoEditTouched = true; }
        }

        /// <summary>Pending user input for BranchNo.</summary>
        public int? PendingBranchNoEdit
        {
            // Null here is a real value, so BranchNoEditTouched is what tells "cleared by the
            // user" from "never edited".
            get;
            set;
        }

        /// <summary>True once the editor sets BranchNoEdit.</summary>
        public bool BranchNoEditTouched
        {
            get;
            set;
        }

        /// <summary>Effective display order.</summary>
        public int? EffectiveOrder
        {
            get => _effectiveOrder;
            set
            {
                if (_effectiveOrder != value)
                {
                    _effectiveOrder = value;
                    OnPropertyChanged(nameof(EffectiveOrder));
                }
            }
        }

        /// <summary>
        /// True when this node's BranchCircuitDeviceId == Origin CircuitDeviceId.
        /// </summary>
        public bool IsOnOriginBranch
        {
            get => _isOnOriginBranch;
            set
            {
                if (_isOnOriginBranch != value)
                {
                    _isOnOriginBranch = value;
                    OnPropertyChanged(nameof(IsOnOriginBranch));
                }
            }
        }

        // ---- Forwarding properties ----

        public Guid CircuitDeviceId => Device.CircuitDeviceId;
        public bool IsOrigin => Device.IsOrigin;

        /// <summary>
        /// Resolved on every read rather than cached.
        /// </summary>
        public string DisplayPartNo => ResolveEffectivePartNo(Device);

        public static string ResolveEffectivePartNo(CircuitDevice device)
        {
            // Lookup order: identity PartNo, then the generation snapshot, then the navigation
            // property, then empty text; never null.
            if (device == null) return string.Empty;
            // Source of truth: device master via identity cache.
            // Fall back to the cache when the navigation property is not loaded.
            var masterView = device.DeviceTable ?? jalnenex.workingdb.CacheHelper.GetDeviceTable(device.DeviceId);
            // A blank or whitespace identity PartNo counts as missing and falls through to the
            // snapshot.
            var identity = jalnenex.workingdb.CacheHelper.GetIdentityDeviceTable(device.DeviceTypeId, masterView);
            if (identity != null && !string.IsNullOrWhiteSpace(identity.PartNo))
                return identity.PartNo;
            // Fallback 1: persisted snapshot from generation.
            return device.VwCircuitDeviceData?.DynPartNo
                   // Fallback 2: current navigation property.
                   ?? device.DeviceTable?.PartNo
                   ?? string.Empty;
        }

        /// <summary>Column names of the palette's Branch No and lock columns: the node properties they edit.</summary>
        public const string PinnedBranchNoColumn = nameof(BranchNoEdit);
        public const string BranchNoLockedColumn = nameof(IsBranchNoLocked);

        /// <summary>
        /// The values a device is saved with at the given flatten order: its branch number (null on
        /// the trunk), its branch parent (the node it hangs from, null on the trunk), its master
        /// sequence and its lengths.
        /// </summary>
        public (int? BranchNo, Guid? BranchParentId, int MasterSequence, decimal? PrevLength, bool? OverrideLength) ToPersistence(int order, int branchNo, bool onBranch)
        {
            return (onBranch ? branchNo : null, onBranch ? Parent?.Device.CircuitDeviceId : null, order, Device.PrevLength, Device.OverrideLength);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        /// <summary>Enumerate this node and all descendants depth-first.</summary>
        public IEnumerable<CircuitDeviceNode> EnumerateDescendants(bool includeSelf = true)
        {
            // Children come before later siblings, which matches the on-screen top-to-bottom
            // order.
            if (includeSelf)
                yield return this;
            foreach (var child in Children)
                foreach (var d in child.EnumerateDescendants(true))
                    yield return d;
        }
    }
}
