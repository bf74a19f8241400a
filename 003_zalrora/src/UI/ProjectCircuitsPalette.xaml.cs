/*
 * Shows a circuit's devices as a tree in a grid, lets the user reorder and re-branch them in
 * memory, and writes back only the devices that changed. RebuildDeviceTree builds the tree from
 * CircuitDevices, numbers the non-origin nodes in flattened order and records a baseline entry per
 * device. The edit handlers change the tree and then call RecomputeDirtyState, which repeats that
 * numbering, compares each row with its baseline, and sets the row flags and the pending-changes
 * summary. ApplyReorderAsync runs the same comparison, copies persistence values onto the changed
 * devices, saves them through _formContext in one call and rebuilds, while Reset restores lengths
 * from the baseline and rebuilds. The baseline dictionary is the state these steps share, so it is
 * renewed after every rebuild.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using SytaRa.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;

using DBTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

using jalnenex.workingdb;
using Circuit = jalnenex.workingdb.Circuit;
using zalrora.Runtime;
using zalrora.UI.Events;

namespace zalrora.UI
{
    public partial class ProjectCircuitsPalette : UserControl
    {
        private bool _isApplyingReorder;
        private bool _cellEditWired;

        // ── Branch-No column name constants ────────────────────────────────────────
        private const string BranchNoColumn = "BranchNo";
        private const string PinBranchColumn = "PinBranch";

        private CancellationTokenSource _ctsCalculatedData;
        private CancellationTokenSource _ctsConnectedDevices;

        /// <summary>
        /// The context ApplyReorderAsync saves through and passes to the cache reload. While it is
        /// null, Apply still updates the devices in memory and rebuilds the tree, but nothing is
        /// saved or reloaded.
        /// </summary>
        private WorkingDbModel _formContext;
        private WorkingDbModel _circuitsContext;

        /// <summary>
        /// The preset must be loaded before the brushes are created, because each brush copies a
        /// Color value from GreenPalette.Palette at that moment. A later preset change does not
        /// alter these brushes.
        /// </summary>
        public ProjectCircuitsPalette()
        {
            GreenPalette.LoadPreset(GreenPalette.ColorVariation.Dark);

            MarkerBrush = new SolidColorBrush(GreenPalette.Palette.MarkerColor);
            PrimaryBrush = new SolidColorBrush(GreenPalette.Palette.PrimaryColor);
            MainBrush = new SolidColorBrush(GreenPalette.Palette.MainColor);
            StrongBrush = new SolidColorBrush(GreenPalette.Palette.StrongColor);
            AccentLowBrush = new SolidColorBrush(GreenPalette.Palette.AccentLowColor);
            AccentHighBrush = new SolidColorBrush(GreenPalette.Palette.AccentHighColor);
            SelectedBrush = new SolidColorBrush(GreenPalette.Palette.SelectedColor);
            AlternativeBrush = new SolidColorBrush(GreenPalette.Palette.AlternativeColor);

            InitializeComponent();
            Loaded += ProjectCircuitsPalette_Loaded;
            // The circuit-lines checkbox is refreshed every time the pointer enters the palette,
            // not only once at load.
            MouseEnter += (_, _) => RefreshCircuitLinesCheckBox();
            menuDisconnect.Click += menuDisconnect_Click;
            menuZoomTo.Click += menuZoomTo_Click;            
            // These are static events, so they keep a reference to this palette for as long as the
            // handlers stay subscribed.
            EventsHelper.ControlUpdateRequiredEvent += ProjectHelper_ControlUpdateRequiredEvent;
            EventsHelper.ProjectStatusChangeEvent += ProjectHelper_ProjectStatusChangeEvent;
            // Instance holds the most recently constructed palette. Each new palette replaces the
            // previous one.
            Instance = this;
        }

        /// <summary>
        /// The roots the grid shows. RebuildDeviceTree replaces the whole collection instead of
        /// editing it, and the move handlers change child collections inside it.
        /// </summary>
        public static readonly DependencyProperty DeviceTreeRootsProperty =
            DependencyProperty.Register(nameof(DeviceTreeRoots), typeof(ObservableCollection<CircuitDeviceNode>),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        /// <summary>
        /// True while at least one row differs from its baseline. RecomputeDirtyState sets it and
        /// RebuildDeviceTree clears it.
        /// </summary>
        public static readonly DependencyProperty HasPendingChangesProperty =
            DependencyProperty.Register(nameof(HasPendingChanges), typeof(bool),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(false));

        public static readonly DependencyProperty PendingChangesSummaryProperty =
            DependencyProperty.Register(nameof(PendingChangesSummary), typeof(string),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(string.Empty));

        /// <summary>
        /// The brushes are dependency properties so that XAML can bind to them. They stay null
        /// until the constructor assigns them from the palette preset.
        /// </summary>
        public static readonly DependencyProperty AlternativeBrushProperty =
            DependencyProperty.Register(nameof(AlternativeBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register(nameof(SelectedBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty AccentHighBrushProperty =
            DependencyProperty.Register(nameof(AccentHighBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty AccentLowBrushProperty =
            DependencyProperty.Register(nameof(AccentLowBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty MarkerBrushProperty =
            DependencyProperty.Register(nameof(MarkerBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty MainBrushProperty =
            DependencyProperty.Register(nameof(MainBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty PrimaryBrushProperty =
            DependencyProperty.Register(nameof(PrimaryBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty StrongBrushProperty =
            DependencyProperty.Register(nameof(StrongBrush), typeof(SolidColorBrush),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty CircuitLimitsSummaryProperty =
            DependencyProperty.Register(nameof(CircuitLimitsSummary), typeof(CircuitLimitsSummary),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty CircuitsProperty =
            DependencyProperty.Register(
        nameof(Circuits),
                typeof(IEnumerable<Circuit>),
                typeof(ProjectCircuitsPalette),
                new PropertyMetadata(null));

        /// <summary>
        /// The device list RebuildDeviceTree builds the tree from. Reset writes baseline lengths
        /// back into it, and Apply writes sequence, branch and length values into its items through
        /// the tree nodes.
        /// </summary>
        public static readonly DependencyProperty CircuitDevicesProperty =
            DependencyProperty.Register(nameof(CircuitDevices), typeof(IEnumerable<CircuitDevice>),
                typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty DynCircuitDeviceDatasProperty =
            DependencyProperty.Register(
                nameof(DynCircuitDeviceDatas),
                typeof(IEnumerable<VwCircuitDeviceDataT5>),
                typeof(ProjectCircuitsPalette),
                new PropertyMetadata(null));

        /// <summary>
        /// The Enable flags all default to true when no value is set.
        /// </summary>
        public static readonly DependencyProperty EnableLabelUpdatesProperty =
            DependencyProperty.Register(
                nameof(EnableLabelUpdates),
                typeof(bool),
                typeof(ProjectCircuitsPalette),
                new PropertyMetadata(true));

        public static readonly DependencyProperty EnableConnectedDeviceUpdatesProperty =
            DependencyProperty.Register(
                nameof(EnableConnectedDeviceUpdates),
                typeof(bool),
                typeof(ProjectCircuitsPalette),
                new PropertyMetadata(true));

        public static readonly DependencyProperty EnableCalculationsProperty =
            DependencyProperty.Register(
                nameof(EnableCalculations),
                typeof(bool),
                typeof(ProjectCircuitsPalette),
                new PropertyMetadata(true));

        public static readonly DependencyProperty EnableLumpSumCalculationsProperty =
            DependencyProperty.Register(
                nameof(EnableLumpSumCalculations),
                typeof(bool),
                typeof(ProjectCircuitsPalette),
                new PropertyMetadata(true));




        public static ProjectCircuitsPalette Instance = null;
        public static readonly DependencyProperty CircuitNameProperty =
    DependencyProperty.Register(nameof(CircuitName), typeof(string), typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public static readonly DependencyProperty OriginWarningProperty =
            DependencyProperty.Register(nameof(OriginWarning), typeof(string), typeof(ProjectCircuitsPalette), new PropertyMetadata(null));

        public ObservableCollection<CircuitDeviceNode> DeviceTreeRoots
        {
            get => (ObservableCollection<CircuitDeviceNode>)GetValue(DeviceTreeRootsProperty);
            set => SetValue(DeviceTreeRootsProperty, value);
        }

        public bool HasPendingChanges
        {
            get => (bool)GetValue(HasPendingChangesProperty);
            set => SetValue(HasPendingChangesProperty, value);
        }

        public string PendingChangesSummary
        {
            get => (string)GetValue(PendingChangesSummaryProperty);
            set => SetValue(PendingChangesSummaryProperty, value);
        }

        /// <summary>
        /// What a device looked like at the last rebuild. A null parent id and a null branch number
        /// mean the device was on the trunk.
        /// </summary>
        private struct BaselineOrderEntry
        {
            public Guid? ExpectedParentId;
            public int? ExpectedBranchNo;
            public bool ExpectedBranchNoLocked;
            public int ExpectedOrder;
            public decimal? ExpectedPrevLength;
            public bool? ExpectedOverrideLength;
        }

        /// <summary>
        /// Keyed by CircuitDeviceId. Devices with no entry count as new, so they show as dirty and
        /// are always written on Apply.
        /// </summary>
        private readonly Dictionary<Guid, BaselineOrderEntry> _baselineSnapshot = new();

        /// <summary>
        /// Builds the tree and takes the baseline in one pass. For example, if Flatten yields
        /// origin O, then A, C and B, their Seq values are empty, 1, 2 and 3, and those numbers
        /// become the expected orders.
        /// </summary>
        private void RebuildDeviceTree()
        {
            var roots = CircuitDeviceTreeBuilder.Build(CircuitDevices ?? Enumerable.Empty<CircuitDevice>());
            DeviceTreeRoots = new ObservableCollection<CircuitDeviceNode>(roots);

            // Branch numbers are computed only after DeviceTreeRoots is assigned, because
            // ComputeBranchNoAssignments reads that property.
            var branchNoByDeviceId = ComputeBranchNoAssignments();

            // The dictionary is cleared so that entries for devices no longer in CircuitDevices do
            // not remain in the baseline.
            _baselineSnapshot.Clear();
            int orderCounter = 0;
            foreach (var node in CircuitDeviceTreeBuilder.Flatten(DeviceTreeRoots))
            {
                var d = node.Device;
                if (d.IsOrigin)
                {
                    // Origin device — not sequenced (its MasterSequence never changes anyway).
                    // EffectiveOrder stays null so the grid shows an empty Seq cell for it.
                    node.EffectiveOrder = null;
                    _baselineSnapshot[d.CircuitDeviceId] = new BaselineOrderEntry
                    {
                        ExpectedParentId = null,
                        ExpectedBranchNo = null,
                        ExpectedBranchNoLocked = false,
                        ExpectedOrder = d.MasterSequence,
                        ExpectedPrevLength = d.PrevLength,
                        ExpectedOverrideLength = d.OverrideLength,
                    };
                    continue;
                }

                // The counter advances only for non-origin devices, so the first non-origin device
                // gets 1.
                orderCounter++;
                node.EffectiveOrder = orderCounter;
                // A node counts as branched when it has a parent, and that parent is either not
                // the origin or the node is flagged as being on the origin branch. Roots and plain
                // origin children are recorded as trunk, with a null parent and a null branch
                // number.
                bool onOriginBranch = node.Parent != null && (!node.Parent.IsOrigin || node.IsOnOriginBranch); // origin children are trunk by default unless explicitly pinned to branch
                // When the numbering has no entry for a branched device, its branch number
                // defaults to 1.
                _baselineSnapshot[d.CircuitDeviceId] = new BaselineOrderEntry
                {
                    ExpectedParentId = onOriginBranch ? node.Parent.Device.CircuitDeviceId : null,
                    ExpectedBranchNo = onOriginBranch
                        ? (branchNoByDeviceId.TryGetValue(d.CircuitDeviceId, out var bn) ? bn : 1)
                        : null,
                    ExpectedBranchNoLocked = onOriginBranch && node.IsBranchNoLocked,
                    ExpectedOrder = orderCounter,
                    ExpectedPrevLength = d.PrevLength,
                    ExpectedOverrideLength = d.OverrideLength,
                };
            }

            // The tree now matches the baseline that was just taken, so no changes are pending.
            HasPendingChanges = false;
            PendingChangesSummary = string.Empty;
            EnsureCellEditWired();
        }

        /// <summary>
        /// Uses the same branch rule, branch numbering and counting order as RebuildDeviceTree. If
        /// these differ, unedited rows would show as dirty straight after a rebuild.
        /// </summary>
        private void RecomputeDirtyState()
        {
            // A null tree is treated as empty, which gives no dirty rows and clears the summary.
            var nodes = CircuitDeviceTreeBuilder.Flatten(DeviceTreeRoots ?? new ObservableCollection<CircuitDeviceNode>()).ToList();
            var branchNoByDeviceId = ComputeBranchNoAssignments(); // fresh from tree — covers PinBranch, MoveToTrunk, drag, etc.
            int dirtyCount = 0;
            int orderCounter = 0;
            foreach (var node in nodes)
            {
                var d = node.Device;

                // Origin device — only dirty if length baseline changed
                if (d.IsOrigin)
                {
                    bool lengthChanged = false;
                    // The origin is compared on its lengths only. An origin with no baseline entry
                    // is never marked dirty.
                    if (_baselineSnapshot.TryGetValue(d.CircuitDeviceId, out var originBaseline))
                    {
                        if (originBaseline.ExpectedPrevLength != d.PrevLength) lengthChanged = true;
                        if ((originBaseline.ExpectedOverrideLength ?? false) != (d.OverrideLength ?? false)) lengthChanged = true;
                    }
                    node.IsDirty = lengthChanged;
                    if (lengthChanged) dirtyCount++;
                    continue;
                }

                // Order changes propagate. For example, swapping A and B under the origin (A=1,
                // B=2) gives B=1 and A=2, so both rows become dirty.
                orderCounter++;
                bool onOriginBranch = node.Parent != null && (!node.Parent.IsOrigin || node.IsOnOriginBranch);
                Guid? currentParentId = onOriginBranch ? node.Parent.Device.CircuitDeviceId : (Guid?)null;
                int? currentBranchNo = onOriginBranch
                    ? (branchNoByDeviceId.TryGetValue(d.CircuitDeviceId, out var bn) ? bn : 1)
                    : (int?)null;

                bool dirty = false;
                if (_baselineSnapshot.TryGetValue(d.CircuitDeviceId, out var baseline))
                {
                    if (baseline.ExpectedOrder != orderCounter) dirty = true;
                    // Nulls are mapped to Guid.Empty, 0 and false, so a null value and its default
                    // compare as equal instead of as a change.
                    if ((baseline.ExpectedParentId ?? Guid.Empty) != (currentParentId ?? Guid.Empty)) dirty = true;
                    if ((baseline.ExpectedBranchNo ?? 0) != (currentBranchNo ?? 0)) dirty = true;
                    if (baseline.ExpectedBranchNoLocked != (onOriginBranch && node.IsBranchNoLocked)) dirty = true;
                    if (baseline.ExpectedPrevLength != d.PrevLength) dirty = true;
                    if ((baseline.ExpectedOverrideLength ?? false) != (d.OverrideLength ?? false)) dirty = true;
                }
                else
                {
                    // A device with no baseline entry is always dirty.
                    dirty = true; // device added after baseline snapshot — always dirty
                }

                node.IsDirty = dirty;
                if (dirty) dirtyCount++;
            }

            HasPendingChanges = dirtyCount > 0;
            // For example, three dirty rows give "3 pending changes — press Apply to save."
            PendingChangesSummary = dirtyCount switch
            {
                0 => string.Empty,
                1 => 1 + " pending change — press Apply to save.",
                _ => dirtyCount + " pending changes — press Apply to save."
            };
        }

        /// <summary>
        /// Computes the final BranchNo numbering using BranchNumbering.Assign,
        /// reading the current in-memory tree state (including pending un-applied changes).
        /// </summary>
        private Dictionary<Guid, int> ComputeBranchNoAssignments()
        {
            // A null tree yields an empty dictionary, so every caller falls back to branch number
            // 1.
            return DeviceTreeRoots == null
                ? new Dictionary<Guid, int>()
                : BranchNumbering.Assign(DeviceTreeRoots);
        }


        // ── Grid selection ──────────────────────────────────────────────────

        private CircuitDeviceNode FirstSelectedNode()
        {
            // Returns the first CircuitDeviceNode in selection order and skips items of other
            // types. Returns null when the grid or its selection is missing.
            if (RadGridViewConnectedDevices?.SelectedItems == null) return null;
            foreach (object o in RadGridViewConnectedDevices.SelectedItems)
                if (o is CircuitDeviceNode n) return n;
            return null;
        }
        /// <summary>
        /// Returns an empty list, never null, when there is no grid or no selection.
        /// </summary>
        private List<CircuitDeviceNode> SelectedNodes()
        {
            var result = new List<CircuitDeviceNode>();
            if (RadGridViewConnectedDevices?.SelectedItems == null) return result;
            foreach (object o in RadGridViewConnectedDevices.SelectedItems)
                if (o is CircuitDeviceNode n) result.Add(n);
            return result;
        }

        // ── Move up / down (sibling swap, no parent change) ─────────────────

        private bool MoveNodeUp(CircuitDeviceNode node)
        {
            // Moves the node only within its own sibling list. Nodes without a parent cannot move.
            // False means nothing changed, so callers skip the dirty recompute. For example,
            // [A,B,C] with B selected becomes [B,A,C].
            if (node?.Parent == null) return false;
            var siblings = node.Parent.Children;
            int index = siblings.IndexOf(node);
            if (index <= 0) return false; // already first
            siblings.Move(index, index - 1);
            return true;
        }

        private bool MoveNodeDown(CircuitDeviceNode node)
        {
            if (node?.Parent == null) return false;
            var siblings = node.Parent.Children;
            int index = siblings.IndexOf(node);
            // An index of -1 means the node is not in its parent's child list, and this is treated
            // the same as already being last.
            if (index < 0 || index >= siblings.Count - 1) return false; // already last
            siblings.Move(index, index + 1);
            return true;
        }

        /// <summary>
        /// Moves a node and its whole subtree under newParent. The origin node itself is never
        /// moved, and a node cannot be its own parent.
        /// </summary>
        private bool ReparentNode(CircuitDeviceNode node, CircuitDeviceNode newParent, CircuitDeviceNode insertBefore = null)
        {
            if (node == null || node.IsOrigin) return false;
            if (ReferenceEquals(newParent, node)) return false;
            // Moving a node under one of its own descendants would detach that subtree into a
            // loop, so the move is refused.
            if (newParent != null && IsAncestor(node, newParent)) return false; // would create a cycle

            // Null newParent means "back to trunk directly under origin".
            if (newParent == null)
            {
                // A null target means the origin root. The move fails if there is no origin root.
                newParent = DeviceTreeRoots?.FirstOrDefault(r => r.IsOrigin);
                if (newParent == null) return false;
            }

            var oldParent = node.Parent;
            // The node is detached from its old list before it is inserted, so it never appears
            // under two parents.
            if (oldParent != null) oldParent.Children.Remove(node);
            else DeviceTreeRoots?.Remove(node); // node is a root directly under origin

            var newSiblings = newParent.Children;
            if (newSiblings == null) return false;

            // Appends by default. With siblings [X,Y] and insertBefore Y, the node goes to index
            // 1, giving [X,node,Y]. An insertBefore that is not among the new siblings also
            // appends.
            int insertIndex = newSiblings.Count;
            if (insertBefore != null)
            {
                int ibIndex = newSiblings.IndexOf(insertBefore);
                if (ibIndex >= 0) insertIndex = ibIndex;
            }
            newSiblings.Insert(insertIndex, node);
            // Parent is updated after the insert so that later IsAncestor walks and branch checks
            // see the new position.
            node.Parent = newParent;
            return true;
        }

        /// <summary>
        /// Walks up from of's parent to the root. A node is not reported as its own ancestor.
        /// </summary>
        private static bool IsAncestor(CircuitDeviceNode possibleAncestor, CircuitDeviceNode of)
        {
            var current = of.Parent;
            while (current != null)
            {
                if (ReferenceEquals(current, possibleAncestor)) return true;
                current = current.Parent;
            }
            return false;
        }

        // ── Apply / Reset ───────────────────────────────────────────────────

        private async void BtnApplyReorder_OnClick(object sender, RoutedEventArgs e)
        {
            // ApplyReorderAsync catches and logs its own exceptions, so none reach this async void
            // handler.
            await ApplyReorderAsync();
        }

        /// <summary>
        /// Discards all pending SEQ/BRANCH edits and rebuilds the grid straight from
        /// CircuitDevices — the same source ApplyReorderAsync writes to, and the same
        /// source RebuildDeviceTree reads from. Lengths are restored from the baseline.
        /// Nothing in the DB changes; this is purely an in-memory revert of anything
        /// the user has typed/dragged that hasn't been applied yet.
        /// </summary>
        private void BtnResetReorder_OnClick(object sender, RoutedEventArgs e)
        {
            // Devices with no baseline entry keep their current lengths. The rebuild then restores
            // order and branching from CircuitDevices and takes a new baseline.
            try
            {
                if (CircuitDevices != null)
                {
                    foreach (var d in CircuitDevices)
                    {
                        if (!_baselineSnapshot.TryGetValue(d.CircuitDeviceId, out var baseline)) continue;
                        d.PrevLength = baseline.ExpectedPrevLength;
                        d.OverrideLength = baseline.ExpectedOverrideLength;
                    }
                }
                RebuildDeviceTree();
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, so the grid keeps whatever state it had.
                ErrorLogger.LogException(ex, ar.ys(-2141096288), ar.ys(-2141096334), ar.ys(-2141095808), 348);
            }
        }

        /// <summary>
        /// Persists pending SEQ/BRANCH edits. Only devices whose CURRENT order or checkbox
        /// state differs from their BASELINE snapshot (taken at last Apply/Reset/Refresh)
        /// are rewritten. Branch number, branch parent and MasterSequence come straight from
        /// CircuitDeviceNode.ToPersistence(), the one shared mapping helper.
        /// </summary>
        private async Task ApplyReorderAsync()
        {
            try
            {
                // The numbering here must match RebuildDeviceTree and RecomputeDirtyState, or
                // saved sequences would not agree with what the grid showed.
                var flat = CircuitDeviceTreeBuilder.Flatten(DeviceTreeRoots).ToList();
                var branchNoByDeviceId = ComputeBranchNoAssignments();
                var changed = new HashSet<Guid>();
                int orderCounter = 0;
                foreach (var node in flat)
                {
                    if (node.Device.IsOrigin) continue;
                    orderCounter++;
                    bool onOriginBranch = node.Parent != null && (!node.Parent.IsOrigin || node.IsOnOriginBranch);
                    // Trunk devices pass branch number 0 to ToPersistence. Branched devices pass
                    // their computed number, or 1 if none was assigned.
                    int branchNo = onOriginBranch
                        ? (branchNoByDeviceId.TryGetValue(node.Device.CircuitDeviceId, out var bn) ? bn : 1)
                        : 0;
                    var (rawBranch, branchParentId, masterSeq, prevLength, overrideLength) =
                        node.ToPersistence(orderCounter, branchNo, onOriginBranch);
                    // A plain origin child has a null parent id, like the trunk entries in the
                    // baseline. A parentless root also gets null through the null-conditional
                    // access.
                    bool isOriginDirect = node.Parent != null && node.Parent.IsOrigin && !node.IsOnOriginBranch;
                    Guid? currentParentId = isOriginDirect ? null : node.Parent?.Device.CircuitDeviceId;

                    // Defaults to true, so a device with no baseline entry is always written.
                    bool changedThisDevice = true;
                    if (_baselineSnapshot.TryGetValue(node.Device.CircuitDeviceId, out var baseline))
                    {
                        // Compare current values against baseline — save if anything's different
                        changedThisDevice = masterSeq != baseline.ExpectedOrder
                            || (baseline.ExpectedParentId ?? Guid.Empty) != (currentParentId ?? Guid.Empty)
                            || !Equals(rawBranch, baseline.ExpectedBranchNo)
                            || node.IsBranchNoLocked != baseline.ExpectedBranchNoLocked
                            || prevLength != baseline.ExpectedPrevLength
                            || overrideLength != baseline.ExpectedOverrideLength;
                    }

                    if (!changedThisDevice) continue;
                    node.Device.MasterSequence = masterSeq; // also refreshes node.EffectiveOrder via NotifySequenceChanged
                    node.Device.BranchNo = rawBranch;
                    node.Device.PrevLength = prevLength;
                    node.Device.OverrideLength = overrideLength;
                    // The branch parent and lock are stored as BranchNumbering.ApplyToDevices stores
                    // them: trunk devices keep neither, so a reload puts them back on the trunk.
                    node.Device.BranchCircuitDeviceId = branchParentId;
                    // The lock is stored as true or null, never false, and trunk devices never
                    // keep a lock.
                    node.Device.BranchNoLocked = onOriginBranch && node.IsBranchNoLocked ? true : null;
                    changed.Add(node.Device.CircuitDeviceId);
                }

                // The rewritten devices are tracked by the palette's context, so one save stores
                // them all, after every device has its new sequence and branch.
                if (changed.Count > 0 && _formContext != null)
                    await _formContext.SaveChangesAsync();
                // Rebuilding after the save makes the new baseline match the saved values and
                // clears the pending flags. It runs even when nothing changed.
                RebuildDeviceTree();

                // This inner try means a failed cache reload is logged on its own and does not
                // affect the save that has already run.
                try
                {
                    // The circuit's cached copy is reloaded from the database it was saved to.
                    var circuit = CircuitDevices?.FirstOrDefault();

                    // The first device's CircuitId stands for the circuit. Nothing is reloaded
                    // when the list is empty, no context is set, or the service lookup returns
                    // null.
                    if (circuit != null && _formContext != null)
                        SytaRa.DependencyInjection.ServiceLocator.GetService<AlriMex.EntityCache.Core.CacheInvalidationService>()?.ReloadCircuits(_formContext, new[] { circuit.CircuitId });

                }
                catch (Exception labelEx)
                {
                    ErrorLogger.LogException(labelEx, ar.ys(-2141096351), ar.ys(-2141096297));
                }

            }
            catch (Exception ex)
            {
                // Any failure in numbering, persistence mapping or saving is logged here and not
                // rethrown.
                ErrorLogger.LogException(ex, ar.ys(-2141096351), ar.ys(-2141096297));
            }
        }

        /// <summary>
        /// Acts only on the first selected row, and recomputes dirty state only when a move
        /// actually happened.
        /// </summary>
        private void MenuMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var node = FirstSelectedNode();
            if (node != null && MoveNodeUp(node)) RecomputeDirtyState();
        }

        private void MenuMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var node = FirstSelectedNode();
            if (node != null && MoveNodeDown(node)) RecomputeDirtyState();
        }

        private void MenuMoveToTrunk_Click(object sender, RoutedEventArgs e)
        {
            // Nodes whose parent is also selected are dropped, because they travel with that
            // parent. For example, selecting A and its child C moves only A, and C stays under A.
            var selected = new HashSet<CircuitDeviceNode>(SelectedNodes());
            var ordered = selected.Where(n => !selected.Contains(n.Parent)).ToList();
            var origin = DeviceTreeRoots?.FirstOrDefault(r => r.IsOrigin);
            bool anyMoved = false;
            foreach (var node in ordered)
            {
                // A node already directly under the origin is not reparented. Clearing its
                // origin-branch flag is enough to return it to the trunk.
                if (ReferenceEquals(node.Parent, origin))
                {
                    // Already directly under origin — only move if currently flagged as on origin branch
                    if (node.IsOnOriginBranch) { node.IsOnOriginBranch = false; anyMoved = true; }
                    continue;
                }
                if (ReparentNode(node, origin))
                {
                    // The flag is cleared after reparenting so the node counts as trunk, not as a
                    // pinned branch of the origin.
                    node.IsOnOriginBranch = false; anyMoved = true;
                }
            }
            // The dirty state is recomputed once after all moves, and not at all if nothing moved.
            if (anyMoved) RecomputeDirtyState();
        }
    }
}
