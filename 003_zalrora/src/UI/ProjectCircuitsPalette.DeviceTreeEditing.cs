/*
 * Handles editing of the connected-device tree shown in the RadGridView: Ctrl+arrow moves, a
 * rebuilt "Move To Branch" context menu, inline Branch No and lock edits, and drag-and-drop
 * reparenting, followed by dependency-property wrappers and menu handlers that hand selected
 * devices to events. Each structural edit changes nodes in DeviceTreeRoots through MoveNodeUp,
 * MoveNodeDown or ReparentNode. It then calls RecomputeDirtyState so the unsaved state follows the
 * tree. The node flags IsOnOriginBranch, PendingBranchNoEdit and BranchNoEditTouched are shared
 * between these handlers. EnsureCellEditWired must run before the cell-edit, begin-edit and
 * drag-over coercion handlers can fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using jalnenex.workingdb;
using Circuit = jalnenex.workingdb.Circuit;
using zalrora.Helpers;
using zalrora.Runtime;
using zalrora.UI.Events;
using SytaRa.Logging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using UserControl = System.Windows.Controls.UserControl;

namespace zalrora.UI
{
    public partial class ProjectCircuitsPalette : UserControl
    {
        /// <summary>
        /// Keyboard shortcuts for the device tree. Ctrl+Up / Ctrl+Down move the
        /// selected node up or down.
        /// </summary>
        private void ConnectedDevicesTree_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Equality, not a flag test: Ctrl+Shift+Up or Ctrl+Alt+Down do not match, so only
            // plain Ctrl with an arrow moves a node.
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            // With several rows selected, only the first selected node is moved.
            var selected = FirstSelectedNode();
            if (selected == null)
            {
                return;
            }

            if (e.Key == Key.Up)
            {
                // Handled is set only when the move happened, so an arrow key at the top or bottom
                // of a level still reaches the grid's own handling.
                if (MoveNodeUp(selected))
                {
                    RecomputeDirtyState();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Down)
            {
                if (MoveNodeDown(selected))
                {
                    RecomputeDirtyState();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the "Move To Branch" submenu on every context-menu open so the
        /// listed targets always reflect the current tree. The first selected node and
        /// its own descendants are excluded (illegal targets), and at most 200 targets
        /// are listed. Clicking a target reparents the selected nodes via
        /// <see cref="MenuMoveToBranchTarget_Click"/>.
        /// </summary>
        private void ConnectedDevicesTree_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Every failure while building the submenu is logged and swallowed, so the context
            // menu still opens with whatever items were added before the exception.
            try { 
            if (menuMoveToBranch == null)
            {
                return;
            }

            // Cleared before the early returns below so items from an earlier opening never linger
            // with stale targets.
            menuMoveToBranch.Items.Clear();

            var selected = FirstSelectedNode();
            if (selected == null || DeviceTreeRoots == null)
            {
                // No selection or no tree: the submenu shows but cannot be opened.
                menuMoveToBranch.IsEnabled = false;
                return;
            }

            // Ids of the selected node and its whole subtree; moving a node under itself or one of
            // its descendants would cut that subtree out of the tree. Matching is by
            // CircuitDeviceId, not by reference.
            var excluded = new HashSet<Guid>(
                selected.EnumerateDescendants(includeSelf: true).Select(n => n.CircuitDeviceId));

            int added = 0;
            // Flatten fixes the menu order, and the indentation from BuildNodeMenuLabel shows the
            // nesting within that order.
            foreach (var candidate in CircuitDeviceTreeBuilder.Flatten(DeviceTreeRoots))
            {
                if (excluded.Contains(candidate.CircuitDeviceId))
                {
                    continue;
                }

                string label = BuildNodeMenuLabel(candidate);
                
                var item = new MenuItem
                {
                    Header = label,
                    Tag = candidate
                };
                // The node travels in Tag, so the click handler needs no lookup by id.
                item.Click += MenuMoveToBranchTarget_Click;
                menuMoveToBranch.Items.Add(item);
                added++;

                // Excluded nodes are skipped before counting, so the limit applies to listed
                // targets only: the 200th added item is the last one.
                if (added >= 200)
                {
                    break;
                }
            }

            // Disabled when every node was excluded, for example when the tree holds only the
            // selected node and its descendants.
            menuMoveToBranch.IsEnabled = added > 0;
            }
            catch (Exception exception)
            {

                ErrorLogger.LogException(exception, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod()?.Name);
            }
        }

        /// <summary>
        /// Builds the submenu text: two spaces of indent per depth level capped at 12, then the
        /// address, then the part number if any. Depth 3 gives 6 spaces, and depth 8 gives 12 like
        /// depth 6.
        /// </summary>
        private static string BuildNodeMenuLabel(CircuitDeviceNode n)
        {
            string indent = new string(' ', Math.Min(n.Depth * 2, 12));
            var d = n.Device;
            // Prefers the dynamic address label from the device view data, then the device's own
            // Address, then a fixed placeholder when both are null.
            string address = d.VwCircuitDeviceData?.DynDeviceAddressLabel ?? d.Address ?? "(no address)";
            string part = CircuitDeviceNode.ResolveEffectivePartNo(d);
            // An empty or null part number adds no dash, so the label ends with the address.
            string partSuffix = string.IsNullOrEmpty(part) ? "" : (" — " + part);
            return indent + address + partSuffix;
        }

        private void MenuMoveToBranchTarget_Click(object sender, RoutedEventArgs e)
        {
            // Tag was set to the target node when the submenu was built; any other sender or Tag
            // is ignored.
            if (!(sender is MenuItem mi) || !(mi.Tag is CircuitDeviceNode target))
            {
                return;
            }

            var selected = new HashSet<CircuitDeviceNode>(SelectedNodes());
            // Only the topmost selected nodes move; a selected node whose ancestor is also
            // selected goes along inside that ancestor's subtree instead of being reparented
            // separately.
            var toMove = selected.Where(s => !HasAncestorInSet(s, selected)).ToList();

            bool any = false;
            foreach (var node in toMove)
            {
                // Already a direct child of the target: no structural move, only the origin-branch
                // flag is brought in line with the target.
                if (node.Parent == target)
                {
                    // A direct child of the origin is put on the origin branch; under any other
                    // node the flag is cleared.
                    bool wanted = target.IsOrigin;
                    if (node.IsOnOriginBranch != wanted)
                    {
                        node.IsOnOriginBranch = wanted;
                        any = true;
                    }
                    continue;
                }

                // ReparentNode reports whether the node actually moved; the flag is only touched
                // on a real move.
                if (ReparentNode(node, target))
                {
                    node.IsOnOriginBranch = target.IsOrigin;
                    any = true;
                }
            }

            // Nothing changed means no dirty-state recompute.
            if (any)
            {
                RecomputeDirtyState();
            }
        }

        #region pinned branch numbers

        /// <summary>
        /// Idempotent wiring of grid handlers. If the grid is still null the flag stays false, so a
        /// later call wires them once the grid exists.
        /// </summary>
        private void EnsureCellEditWired()
        {
            if (_cellEditWired)
            {
                return;
            }

            if (RadGridViewConnectedDevices != null)
            {
                RadGridViewConnectedDevices.CellEditEnded += ConnectedDevicesTree_OnCellEditEnded;
                RadGridViewConnectedDevices.BeginningEdit += ConnectedDevicesTree_OnBeginningEdit;
                // handledEventsToo makes the coercion run even when the grid has already marked
                // the drag-over event handled.
                RadGridViewConnectedDevices.AddHandler(DragDrop.DragOverEvent, new DragEventHandler(OnTreeDragOverCoerce), handledEventsToo: true);
                _cellEditWired = true;
            }
        }

        #region inline editing of the branch-number / pin columns

        /// <summary>
        /// Guards inline editing of the Branch No and lock columns: the origin and nodes
        /// that do not take part in branch numbering cannot be edited. Opening the Branch No
        /// editor starts a fresh edit trip.
        /// </summary>
        private void ConnectedDevicesTree_OnBeginningEdit(object sender, GridViewBeginningEditRoutedEventArgs e)
        {
            // Only the Branch No and lock columns are guarded; edits in other columns pass through
            // untouched.
            string uniqueName = e.Cell?.Column?.UniqueName;
            if (uniqueName != CircuitDeviceNode.PinnedBranchNoColumn && uniqueName != CircuitDeviceNode.BranchNoLockedColumn)
            {
                return;
            }

            if (!(e.Cell?.DataContext is CircuitDeviceNode node))
            {
                return;
            }

            // The origin and nodes outside branch numbering cannot be edited in either column, so
            // the editor never opens for them.
            if (node.IsOrigin || !BranchNumbering.ParticipatesInBranchNumbering(node))
            {
                e.Cancel = true;
                return;
            }

            // Fresh trip: only an actual numeric edit of Branch No may re-pin.
            if (uniqueName == CircuitDeviceNode.PinnedBranchNoColumn)
            {
                // Clearing here keeps a value typed in an earlier, abandoned edit from being
                // applied by this one.
                node.PendingBranchNoEdit = null;
                node.BranchNoEditTouched = false;
            }
        }

        /// <summary>
        /// Commits an inline Branch No / lock edit. A Branch No edit pins only when the
        /// editor trip actually touched the value (<see cref="CircuitDeviceNode.BranchNoEditTouched"/>).
        /// A lock edit is reverted on the node and applied through the pin logic instead.
        /// </summary>
        private void ConnectedDevicesTree_OnCellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {
            CircuitDeviceNode node = null;
            try
            {
                string uniqueName = e.Cell?.Column?.UniqueName;

                // Drop the trip state when an edit ends without a commit — Escape and clicking
                // away must leave nothing behind that a later click could act on.
                if (e.EditAction != GridViewEditAction.Commit
                    && uniqueName == CircuitDeviceNode.PinnedBranchNoColumn
                    && e.Cell?.DataContext is CircuitDeviceNode trippedNode)
                {
                    trippedNode.PendingBranchNoEdit = null;
                    trippedNode.BranchNoEditTouched = false;
                }

                if (e.EditAction != GridViewEditAction.Commit)
                {
                    return;
                }

                // Rows that are not tree nodes are ignored even on commit.
                if (!(e.Cell?.DataContext is CircuitDeviceNode committedNode))
                {
                    return;
                }

                node = committedNode;

                if (uniqueName == CircuitDeviceNode.PinnedBranchNoColumn)
                {
                    // A commit without a touched value leaves the pin unchanged, so opening and
                    // closing the editor cannot re-pin a node at its current number.
                    if (node.BranchNoEditTouched)
                    {
                        // The request is read before the trip state is cleared. A touched but null
                        // value passes null, which is the same value the Unpin menu passes.
                        int? requested = node.PendingBranchNoEdit;
                        node.PendingBranchNoEdit = null;
                        node.BranchNoEditTouched = false;
                        PinBranchOrExplain(node, requested);
                    }
                }
                else if (uniqueName == CircuitDeviceNode.BranchNoLockedColumn)
                {
                    // The checkbox edit has already written its new value. That value is flipped
                    // back, so only TryPinBranch changes the lock. A freshly ticked box pins at
                    // EffectiveBranchNo, and an unticked box passes null.
                    bool wasLocked = node.IsBranchNoLocked;
                    node.IsBranchNoLocked = !wasLocked;

                    PinBranchOrExplain(node, wasLocked ? node.EffectiveBranchNo : null);
                }
            }
            catch (Exception exception)
            {
                ErrorLogger.LogException(exception, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod()?.Name);
            }
            finally
            {
                // Runs on cancel, early return and exception alike, so the dirty state always
                // reflects the node after any edit attempt.
                RecomputeDirtyState();
            }
        }

        private void PinBranchOrExplain(CircuitDeviceNode node, int? number)
        {
            // A failed pin shows its error text; a failure that returns no text is silent.
            if (!BranchNumbering.TryPinBranch(node, number, out string error) && error != null)
            {
                WindowHelper.ShowMessageBox(error, "Branch number");
            }
        }

        private void MenuPinBranch_Click(object sender, RoutedEventArgs e)
        {
            var selected = FirstSelectedNode();
            if (selected == null)
            {
                return;
            }

            // Pins at the number the node currently has, so its present position in the numbering
            // is kept when the tree changes.
            PinBranchOrExplain(selected, selected.EffectiveBranchNo);
            RecomputeDirtyState();
        }

        /// <summary>
        /// Passing null asks TryPinBranch to release the pin on the first selected node.
        /// </summary>
        private void MenuUnpinBranch_Click(object sender, RoutedEventArgs e)
        {
            var selected = FirstSelectedNode();
            if (selected == null)
            {
                return;
            }

            PinBranchOrExplain(selected, null);
            RecomputeDirtyState();
        }

        #endregion

        /// <summary>
        /// Keeps drag moves over the tree allowed; the drag-ended handler decides
        /// whether the drop is applied.
        /// </summary>
        private void OnTreeDragOverCoerce(object sender, DragEventArgs e)
        {
            // Only None is upgraded to Move; any other effect set by the grid is left alone, and
            // whether the drop applies is decided at drag end.
            if (e.Effects == DragDropEffects.None)
            {
                e.Effects = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Applies a drop on the device tree. Inside re-parents the dragged nodes under
        /// the target; Before / After place them beside it. Cancelled drops, drops while
        /// the circuit is locked and drops beside the origin are ignored. Dragged nodes
        /// whose ancestor is dragged too move along with that ancestor.
        /// </summary>
        private void ConnectedDevicesTree_OnPreviewDragEnded(object sender, RadTreeListViewDragEndedEventArgs e)
        {
            try
            {
                // A cancelled drag or an empty drag leaves the tree untouched.
                if (e.IsCanceled)
                {
                    return;
                }

                if (e.DraggedItems == null || e.DraggedItems.Count == 0)
                {
                    return;
                }

                // A locked circuit aborts the drop; SelectedCircuitIsLocked also writes the
                // message.
                if (SelectedCircuitIsLocked())
                {
                    return;
                }

                var target = e.TargetDropItem?.DataContext as CircuitDeviceNode;
                if (target == null)
                {
                    return;
                }

                var dropPosition = e.DropPosition;
                // Before or After on the origin would make a node its sibling; only Inside is
                // accepted there.
                if (target.IsOrigin && dropPosition != TreeListViewDropPosition.Inside)
                {
                    // guardrail: attached devices are always below the origin,
                    // never beside it
                    return;
                }

                // Dragged items that are not tree nodes are dropped from the move.
                var dragged = e.DraggedItems.OfType<CircuitDeviceNode>().ToList();
                if (dragged.Count == 0)
                {
                    return;
                }

                var draggedSet = new HashSet<CircuitDeviceNode>(dragged);

                // Three filters: keep only topmost dragged nodes, drop the target itself, and drop
                // nodes IsAncestor relates to the target, so a node cannot be placed in its own
                // subtree.
                dragged = dragged.Where(n => !HasAncestorInSet(n, draggedSet)).ToList();
                dragged = dragged.Where(n => !ReferenceEquals(n, target)).ToList();
                dragged = dragged.Where(n => !IsAncestor(n, target)).ToList();
                if (dragged.Count == 0)
                {
                    return;
                }

                bool any = false;

                switch (dropPosition)
                {
                    case TreeListViewDropPosition.Inside:
                        foreach (var moved in dragged)
                        {
                            // The old parent is read before the move, because ReparentNode changes
                            // Parent.
                            bool wasUnderOrigin = moved.Parent != null && moved.Parent.IsOrigin;
                            if (ReparentNode(moved, target))
                            {
                                any = true;
                                AdjustOriginBranchFlagAfterMove(moved, wasUnderOrigin);
                            }
                        }

                        // keep the target open so the moved nodes stay visible
                        if (any)
                        {
                            // The target is expanded only when at least one node actually moved
                            // into it.
                            target.IsExpanded = true;
                        }

                        break;

                    case TreeListViewDropPosition.Before:
                        foreach (var moved in dragged)
                        {
                            bool wasUnderOrigin = moved.Parent != null && moved.Parent.IsOrigin;
                            // Before: each node goes into the target's parent just ahead of the
                            // target, so dragged order is kept. A null Parent means the target is
                            // a root.
                            if (ReparentNode(moved, target.Parent, target))
                            {
                                any = true;
                                AdjustOriginBranchFlagAfterMove(moved, wasUnderOrigin);
                            }
                        }

                        break;

                    case TreeListViewDropPosition.After:
                        // keep the dragged order (insert one after the other)
                        for (int i = dragged.Count - 1; i >= 0; i--)
                        {
                            var moved = dragged[i];
                            bool wasUnderOrigin = moved.Parent != null && moved.Parent.IsOrigin;

                            // A root-level target has no Parent, so its siblings are the root
                            // collection.
                            var siblings = target.Parent != null ? target.Parent.Children : DeviceTreeRoots;
                            // The anchor is looked up again on every pass, because the previous
                            // insertion changed what follows the target.
                            int pos = siblings != null ? siblings.IndexOf(target) : -1;
                            var after = siblings != null && pos >= 0 && pos + 1 < siblings.Count
                                ? siblings[pos + 1]
                                : null;

                            if (ReparentNode(moved, target.Parent, after))
                            {
                                any = true;
                                AdjustOriginBranchFlagAfterMove(moved, wasUnderOrigin);
                            }
                        }

                        break;
                }

                if (any)
                {
                    // belt and braces: the origin is structurally always a
                    // root above everything, whatever path the move took
                    EnforceOriginIsOnlyRoot();
                    RecomputeDirtyState();
                    RadGridViewConnectedDevices?.Items?.Refresh();
                }
            }
            catch (Exception exception)
            {
                ErrorLogger.LogException(exception, GetType().Name, System.Reflection.MethodBase.GetCurrentMethod()?.Name);
            }
        }

        /// <summary>
        /// Keeps the branch flag honest after a move: only a node whose new
        /// parent is the origin can be on the origin branch, and a node that
        /// newly arrives under the origin starts off the origin branch.
        /// </summary>
        private static void AdjustOriginBranchFlagAfterMove(CircuitDeviceNode node, bool wasUnderOrigin)
        {
            // Three cases: not under the origin means the flag is cleared; newly under the origin
            // means it starts cleared; already under the origin before the move means the flag is
            // kept.
            bool nowUnderOrigin = node.Parent != null && node.Parent.IsOrigin;
            if (!nowUnderOrigin)
            {
                node.IsOnOriginBranch = false;
                return;
            }

            if (!wasUnderOrigin)
            {
                node.IsOnOriginBranch = false;
            }
        }

        /// <summary>
        /// Walks up the Parent chain, so it depends on Parent references matching the Children
        /// structure. Cost is the node's depth.
        /// </summary>
        private static bool HasAncestorInSet(CircuitDeviceNode node, HashSet<CircuitDeviceNode> set)
        {
            var p = node.Parent;
            while (p != null)
            {
                if (set.Contains(p))
                {
                    return true;
                }

                p = p.Parent;
            }

            return false;
        }

        /// <summary>
        /// Makes the origin node the unique structural root: a nested origin is
        /// pulled out of its parent and inserted as a root; root-level nodes that
        /// are not the origin are adopted under it; and the origin is moved to
        /// position 0.
        /// </summary>
        private void EnforceOriginIsOnlyRoot()
        {
            if (DeviceTreeRoots == null || DeviceTreeRoots.Count == 0)
            {
                return;
            }

            // The first origin found in depth-first order over the roots is used; any later origin
            // is not handled here.
            CircuitDeviceNode foundOrigin = null;
            foreach (var root in DeviceTreeRoots)
            {
                foundOrigin = root.EnumerateDescendants(includeSelf: true).FirstOrDefault(n => n.IsOrigin);
                if (foundOrigin != null)
                {
                    break;
                }
            }

            if (foundOrigin == null)
            {
                return;
            }

            // Not a root means it sits in some node's Children list.
            if (!DeviceTreeRoots.Contains(foundOrigin))
            {
                // origin is nested — pull it out of its current parent
                CircuitDeviceNode currentParent = null;
                // The holder is found through Children.Contains rather than the origin's Parent
                // property.
                foreach (var root in DeviceTreeRoots)
                {
                    foreach (var n in root.EnumerateDescendants(includeSelf: true))
                    {
                        if (n.Children.Contains(foundOrigin))
                        {
                            currentParent = n;
                            break;
                        }
                    }

                    if (currentParent != null)
                    {
                        break;
                    }
                }

                currentParent?.Children.Remove(foundOrigin);

                DeviceTreeRoots.Insert(0, foundOrigin);
            }

            // adopt any other root-level non-origin node under the origin
            var strays = DeviceTreeRoots.Where(n => !ReferenceEquals(n, foundOrigin)).ToList();
            foreach (var stray in strays)
            {
                DeviceTreeRoots.Remove(stray);
                foundOrigin.Children.Add(stray);
            }

            // After adoption the origin is normally the only root; the Move covers the case where
            // it is not at index 0.
            int originIndex = DeviceTreeRoots.IndexOf(foundOrigin);
            if (originIndex > 0)
            {
                DeviceTreeRoots.Move(originIndex, 0);
            }
        }

        /// <summary>
        /// Restores the Parent back-references throughout the tree.
        /// </summary>
        private void RebuildParentBackrefs()
        {
            // Roots get a null Parent and every descendant gets the node whose Children holds it,
            // so walks such as HasAncestorInSet match the Children structure again.
            if (DeviceTreeRoots == null)
            {
                return;
            }

            foreach (var root in DeviceTreeRoots)
            {
                root.Parent = null;
                SetParentRecursive(root);
            }
        }

        /// <summary>
        /// Recursion depth equals tree depth; each child's Parent is set before its own children
        /// are visited.
        /// </summary>
        private static void SetParentRecursive(CircuitDeviceNode parent)
        {
            foreach (var child in parent.Children)
            {
                child.Parent = parent;
                SetParentRecursive(child);
            }
        }
        #endregion

        public void CloseCircuitDropDown()
        {
            // Closes the circuit picker's drop-down list.
            MultiColumnComboBox.CloseDropDown();
        }

        /// <summary>
        /// CLR wrappers over dependency properties. WPF bindings and styles set the dependency
        /// property directly, so logic placed in these setters would not run for them.
        /// </summary>
        public IEnumerable<Circuit> Circuits
        {
            get { return (IEnumerable<Circuit>)GetValue(CircuitsProperty); }
            set { SetValue(CircuitsProperty, value); }
        }

        public IEnumerable<CircuitDevice> CircuitDevices
        {
            get { return (IEnumerable<CircuitDevice>)GetValue(CircuitDevicesProperty); }
            set { SetValue(CircuitDevicesProperty, value); }
        }

        public IEnumerable<VwCircuitDeviceDataT5> DynCircuitDeviceDatas
        {
            get { return (IEnumerable<VwCircuitDeviceDataT5>)GetValue(DynCircuitDeviceDatasProperty); }
            set { SetValue(DynCircuitDeviceDatasProperty, value); }
        }

        public bool EnableConnectedDeviceUpdates
        {
            get { return (bool)GetValue(EnableConnectedDeviceUpdatesProperty); }
            set { SetValue(EnableConnectedDeviceUpdatesProperty, value); }
        }

        public bool EnableLabelUpdates
        {
            get { return (bool)GetValue(EnableLabelUpdatesProperty); }
            set { SetValue(EnableLabelUpdatesProperty, value); }
        }

        public bool EnableCalculations
        {
            get { return (bool)GetValue(EnableCalculationsProperty); }
            set { SetValue(EnableCalculationsProperty, value); }
        }

        public bool EnableLumpSumCalculations
        {
            get { return (bool)GetValue(EnableLumpSumCalculationsProperty); }
            set { SetValue(EnableLumpSumCalculationsProperty, value); }
        }

        public CircuitLimitsSummary CircuitLimitsSummary
        {
            get { return (CircuitLimitsSummary)GetValue(CircuitLimitsSummaryProperty); }
            set { SetValue(CircuitLimitsSummaryProperty, value); }
        }

        /// <summary>
        /// Brush properties are exposed the same way, so a host can restyle the palette through
        /// bindings.
        /// </summary>
        public SolidColorBrush AlternativeBrush
        {
            get { return (SolidColorBrush)GetValue(AlternativeBrushProperty); }
            set { SetValue(AlternativeBrushProperty, value); }
        }

        public SolidColorBrush SelectedBrush
        {
            get { return (SolidColorBrush)GetValue(SelectedBrushProperty); }
            set { SetValue(SelectedBrushProperty, value); }
        }

        public SolidColorBrush AccentHighBrush
        {
            get { return (SolidColorBrush)GetValue(AccentHighBrushProperty); }
            set { SetValue(AccentHighBrushProperty, value); }
        }

        public SolidColorBrush AccentLowBrush
        {
            get { return (SolidColorBrush)GetValue(AccentLowBrushProperty); }
            set { SetValue(AccentLowBrushProperty, value); }
        }

        public SolidColorBrush MarkerBrush
        {
            get { return (SolidColorBrush)GetValue(MarkerBrushProperty); }
            set { SetValue(MarkerBrushProperty, value); }
        }

        public SolidColorBrush MainBrush
        {
            get { return (SolidColorBrush)GetValue(MainBrushProperty); }
            set { SetValue(MainBrushProperty, value); }
        }

        public SolidColorBrush PrimaryBrush
        {
            get { return (SolidColorBrush)GetValue(PrimaryBrushProperty); }
            set { SetValue(PrimaryBrushProperty, value); }
        }

        public SolidColorBrush StrongBrush
        {
            get { return (SolidColorBrush)GetValue(StrongBrushProperty); }
            set { SetValue(StrongBrushProperty, value); }
        }

        #region Dynamic DataSource Data

        private void ProjectHelper_ProjectStatusChangeEvent(string projectpath)
        {
            try
            {
                // Without a local project path the whole main grid is disabled; the data sources
                // are refreshed either way, and any failure is swallowed.
                if (Project.LocalProjectFilePath == null)
                {
                    MainGrid.IsEnabled = false;
                }
                else
                {
                    MainGrid.IsEnabled = true;
                }

                RefreshAllDatasources();
            }
            catch (Exception)
            {
            }
        }

        private void menuSelect_Click(object sender, RoutedEventArgs e)
        {
            // One entry per selected row that resolves to a device, holding its drawing id and
            // entity handle. The event is raised even when the list ends up empty.
            var list = new List<DeviceSelectionClass>();
            foreach (var item in RadGridViewConnectedDevices.SelectedItems)
            {
                var device = ResolveCircuitDevice(item);
                if (device == null)
                {
                    continue;
                }

                list.Add(new DeviceSelectionClass()
                {
                    DrawingId = device.DrawingId,
                    EntityHandle = device.EntityHandle
                });
            }

            EventsHelper.RaiseSelectClickEvent(list);
            e.Handled = true;
        }

        private void menuZoomTo_Click(object sender, RoutedEventArgs e)
        {
            // Same collection as the Select handler, handed to the zoom event instead.
            var list = new List<DeviceSelectionClass>();
            foreach (var item in RadGridViewConnectedDevices.SelectedItems)
            {
                var device = ResolveCircuitDevice(item);
                if (device == null)
                {
                    continue;
                }

                list.Add(new DeviceSelectionClass()
                {
                    DrawingId = device.DrawingId,
                    EntityHandle = device.EntityHandle
                });
            }

            EventsHelper.RaiseZoomToClickEvent(list);
            e.Handled = true;
        }

        /// <summary>
        /// Grid rows are <see cref="CircuitDeviceNode"/> wrappers or plain
        /// <see cref="CircuitDevice"/> items; returns the underlying device.
        /// </summary>
        private static CircuitDevice ResolveCircuitDevice(object item)
        {
            // Tree rows give their wrapped device; any other item is cast, and null comes back for
            // unrelated types.
            if (item is CircuitDeviceNode node)
            {
                return node.Device;
            }

            return item as CircuitDevice;
        }

        /// <summary>
        /// Blocks structural edits while the selected circuit is locked and
        /// says so in the message area. Returns true when the edit must stop.
        /// </summary>
        private bool SelectedCircuitIsLocked()
        {
            var circuit = MultiColumnComboBox.SelectedItem as Circuit;
            // A null IsLocked counts as unlocked, and so does having no circuit selected.
            if (circuit == null || !(circuit.IsLocked ?? false))
            {
                return false;
            }

            EventsHelper.OnWriteMessageEvent("The circuit is locked, and cannot be edited: " + circuit.DisplayName);
            return true;
        }

        private void menuDisconnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The lock check comes before the confirmation prompt, so a locked circuit never
                // shows the question.
                if (SelectedCircuitIsLocked())
                {
                    e.Handled = true;
                    return;
                }

                var deviceIds = new List<Guid>();
                // Ids are collected before the prompt; rows that do not resolve to a device are
                // skipped.
                foreach (var item in RadGridViewConnectedDevices.SelectedItems)
                {
                    var device = ResolveCircuitDevice(item);
                    if (device != null)
                    {
                        deviceIds.Add(device.CircuitDeviceId);
                    }
                }

                // The default button is No, so pressing Enter without choosing does not
                // disconnect.
                if (WindowHelper.ShowMessageBox("Do you want to disconnect the selected devices and subordinates?",
                        "", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                    == MessageBoxResult.Yes)
                {
                    EventsHelper.OnDisconnectClickEvent(deviceIds);
                }
            }
            catch (Exception)
            {
            }

            // Set on every path that leaves the try normally, including after a swallowed
            // exception.
            e.Handled = true;
        }

        #endregion
    }
}
