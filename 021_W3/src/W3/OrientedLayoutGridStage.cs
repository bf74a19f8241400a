/*
 * Runs a core layout on a layout grid that has been rotated and, where needed, mirrored to match
 * the orientation stored in the graph context, then writes the resulting positions back onto the
 * caller's grid. ApplyLayoutImpl checks the preconditions and may first reorder rows and columns.
 * It then has CreateOrientedGrid build the rotated copy, record the original-to-copy row and
 * column mappings and swap in translated cell descriptors. Groups that span several cells are
 * pulled out of the grouping and hidden while the core layout runs, and are then sized to their
 * cells. ApplyGridGeometry finally maps the geometry back, and a finally block restores the hider,
 * the grouping, the original descriptors and the restore token.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Organic;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Layout stage that lets a core layout work on a grid laid out in its own frame. The fields
    /// below are filled by CreateOrientedGrid during one ApplyLayoutImpl call and read back by
    /// ApplyGridGeometry in that same call.
    /// </summary>
    internal class OrientedLayoutGridStage : LayoutStageBase
    {
        #region Fields

        /// <summary>
        /// The grid taken from the graph; ApplyGridGeometry writes the final positions and sizes
        /// onto its columns and rows, and ReplaceSpanningGroups builds single-cell descriptors with
        /// it.
        /// </summary>
        private LayoutGrid grid;
        /// <summary>
        /// Orientation read from the OrientationStage in the graph context; TopToBottom when no
        /// such stage is registered.
        /// </summary>
        private LayoutOrientation orientation;
        /// <summary>
        /// True only when the orientation stage reports its current orientation as mirrored; this
        /// flips which end of an axis the index order starts from.
        /// </summary>
        private bool mirrored;
        /// <summary>
        /// Keyed by each original row; the value is the row of the oriented grid for TopToBottom
        /// and BottomToTop, and a column of it for LeftToRight and RightToLeft.
        /// </summary>
        private Myk<IComparable, IComparable> rowMapping;
        /// <summary>
        /// Keyed by each original column; the value is an oriented column when the axes are kept
        /// and an oriented row when they are swapped.
        /// </summary>
        private Myk<IComparable, IComparable> columnMapping;

        /// <summary>
        /// Set only when an organic layout is supplied; when null, SkipOrderOptimization always
        /// skips the row and column order optimization.
        /// </summary>
        private readonly OrganicLayout organicLayout;
        #endregion

        /// <summary>
        /// Creates a new instance that arranges the nodes on a grid adjusted to the active
        /// <see cref="OrientationStage">orientation</see>.
        /// <para>If <code>null</code> is supplied as <code>coreLayout</code> parameter, this
        /// stage will not actually apply a layout.</para>
        /// </summary>
        /// <param name="coreLayout">the layout algorithm to determine the node arrangement</param>
        internal OrientedLayoutGridStage([CanBeNull] ILayoutAlgorithm coreLayout) : base(coreLayout)
        {
            // Any other core layout type leaves organicLayout null, which turns off order
            // optimization.
            if (coreLayout is OrganicLayout) {
                organicLayout = (OrganicLayout) coreLayout;
            }
        }

        /// <summary>
        /// The base receives null, so CoreLayout is null after this constructor and ApplyLayoutImpl
        /// returns at its first check while it stays null.
        /// </summary>
        internal OrientedLayoutGridStage(OrganicLayout organicCoreLayout) : base(null)
        {
            organicLayout = organicCoreLayout;
        }

        #region private stuff

        #region Simplified layout for organic

        /// <summary>
        /// Returns true when no organic layout is known, or when the organic scope data does not
        /// describe a full layout, so that a partial run keeps the existing row and column order.
        /// </summary>
        private bool SkipOrderOptimization(LayoutGraph graph)
        {
            if (organicLayout == null) {
                return true;
            }
            return !graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey).IsFullLayout;
        }

        /// <summary>
        /// For each top-level node, gives its group the single fixed cell of its members and copies
        /// that cell to every descendant. Nested groups are handled only as descendants of their
        /// top-level ancestor.
        /// </summary>
        private static void PropagateGroupCells(LayoutGraph graph, LayoutGrid layoutGrid)
        {
            if (layoutGrid == null || GraphPathHelpers.IsFlat(graph)) {
                // quick exit, no grid to consider
                return;
            }
            var grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            var cellDescriptors = graph.Context.GetItemMapper<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey, true);
            // Only the root's direct children are visited, so a nested group inherits the cell
            // settled for its outermost ancestor.
            foreach (var child in grouping.GetChildren(grouping.Root)) {
                var descriptor = cellDescriptors[child];
                cellDescriptors[child] = descriptor; // add mapping for nodes without cell descriptors
                if (grouping.IsGroupNode(child)) {
                    // check members
                    var groupDescriptor = descriptor;
                    // The descendant set is fetched once and reused both for checking and for
                    // propagating.
                    var descendants = grouping.GetDescendants(child);
                    foreach (var descendant in descendants) {
                        var descendantDescriptor = cellDescriptors[descendant];
                        if (descendantDescriptor != null && !descendantDescriptor.IsDynamic) {
                            // The first fixed descriptor found fills an empty or dynamic group
                            // descriptor. Any later fixed descriptor must then be equal to it, so
                            // two members in different cells throw.
                            if (groupDescriptor == null || groupDescriptor.IsDynamic) {
                                groupDescriptor = descendantDescriptor;
                            }
                            else if (!descendantDescriptor.Equals(groupDescriptor)) {
                                // group node spans multiple cells
                                throw new ArgumentException("Found group that spans multiple cell!");
                            }
                        }
                    }

                    // Dynamic or missing group descriptors are not propagated, so descendants
                    // without a fixed cell keep whatever they had.
                    if (groupDescriptor != null && !groupDescriptor.IsDynamic) {
                        // propagate cell descriptor to children
                        foreach (var node in descendants) {
                            cellDescriptors[node] = groupDescriptor;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Determines whether the given graph contains at least one valid group.
        /// A group is valid if it has set fixed contents or fixed bounds.
        /// </summary>
        private bool ContainsFixedGroup(LayoutGraph graph)
        {
            // HasLayoutGrid is the guard here, so without a grid no node is examined and the check
            // is false.
            if (!GraphPathHelpers.HasLayoutGrid(graph)) {
                // no grouping, quick exit
                return false;
            }
            var groupData = graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey);
            var found = false;
            foreach (var node in graph.Nodes) {
                // A group counts only when all three hold: it is a group node, the organic scope
                // lays it out, and it has a fixing policy. The first match ends the scan.
                if (graph.IsGroupNode(node) && groupData.IsLaidOut(node) && groupData.HasFixingPolicy(node)) {
                    found = true;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Order of steps: guards, descriptor clean-up, optional order optimization on the original
        /// grid, oriented grid creation, spanning group removal, core layout, group sizing,
        /// geometry write-back. Every context change is undone in the finally block, even when the
        /// core layout throws.
        /// </summary>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            if (CoreLayout == null) {
                // magic layout
                return;
            }
            LayoutGrid layoutGrid;
            if ((layoutGrid = GraphPathHelpers.GetLayoutGrid(graph)) == null) {
                // no grid descriptor? just invoke core layout without messing with anything
                ApplyCoreLayout(graph);
                return;
            }
            if (ContainsFixedGroup(graph)) {
                // grid doesn't make much sense in groups sets as no actual rows exists in the drawing
                throw new ArgumentException("Found group that has fixed contents or bounds!");
            }
            // The returned token, when not null, undoes this clean-up in the finally block after
            // all other state is restored.
            var restoreToken = LayoutGrid.HandleBadCellDescriptors(graph);
            // Read again after the clean-up, since the grid is taken from the graph a second time
            // after HandleBadCellDescriptors.
            grid = GraphPathHelpers.GetLayoutGrid(graph);
            // Saved before CreateOrientedGrid and ReplaceSpanningGroups replace the descriptor
            // data, so the finally block can put the caller's descriptors back.
            var originalDescriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
            // Optimization runs on the original grid, before orientation, so the reordered indices
            // carry into the rotated copy.
            if (!SkipOrderOptimization(graph) && !graph.IsEmpty) {
                if (layoutGrid.OptimizeColumnOrder) {
                    layoutGrid.OptimizeColumns(graph);
                }
                if (layoutGrid.OptimizeRowOrder) {
                    layoutGrid.OptimizeRows(graph);
                }
            }
            // From here on layoutGrid is the oriented copy, while the grid field still refers to
            // the original one.
            layoutGrid = CreateOrientedGrid(graph, layoutGrid);
            var spanningGroups = new YList<Node>();
            var hider = new LayoutGraphHider(graph);
            LayoutGraphGrouping grouping = null;
            // Spanning groups are taken out of the grouping and hidden, so the core layout never
            // places them; their bounds are derived from their cells afterwards.
            if (GraphPathHelpers.HasLayoutGrid(graph)) {
                grouping = ReplaceSpanningGroups(spanningGroups, graph);
                hider.HideNodes(spanningGroups);
            }
            try {
                // Runs after the oriented descriptors and the replaced grouping are in place, so
                // the cells pushed down to group members belong to the oriented grid.
                PropagateGroupCells(graph, grid);
                // An empty graph still needs grid geometry, so ArrangeMinimumGrid gives each
                // oriented column and row its minimum size instead.
                if (graph.Nodes.Count > 0) {
                    ApplyCoreLayout(graph);
                }
                else {
                    ArrangeMinimumGrid(layoutGrid);
                }
                // Hidden spanning groups must be back in the graph before their bounds and edges
                // are set below.
                hider.UnhideAll();
                // Read again because the context now holds the descriptors set by
                // CreateOrientedGrid or ReplaceSpanningGroups, whose cells belong to the oriented
                // grid that was just laid out.
                var descriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
                foreach (var node in spanningGroups) {
                    var descriptor = descriptors != null ? descriptors[node] : null;
                    if (descriptor != null && !descriptor.IsDynamic) { // may be null for nodes "outside" the grid definition
                        // The group's bounds become the union of its cells. Example: columns at 0
                        // (width 50) and 50 (width 30), one row at 10 (height 40), give a 80 x 40
                        // box at (0, 10).
                        double minX = double.MaxValue;
                        double minY = double.MaxValue;
                        double maxX = double.MinValue;
                        double maxY = double.MinValue;
                        foreach (var cell in descriptor.Cells) {
                            var column = cell.Column;
                            minX = Math.Min(minX, column.Position);
                            maxX = Math.Max(maxX, column.Position + column.Width);
                            var row = cell.Row;
                            minY = Math.Min(minY, row.Position);
                            maxY = Math.Max(maxY, row.Position + row.Height);
                        }
                        // The size is set before the location, and both come from the same
                        // extremes.
                        node.Layout.SetSize(maxX - minX, maxY - minY);
                        node.Layout.SetLocation(minX, minY);
                    }
                }
                // Edges at spanning groups were routed while these groups were hidden, so their
                // paths are reset after the groups move.
                foreach (var groupNode in spanningGroups) {
                    foreach (var edge in groupNode.Edges) {
                        edge.ResetPath(true);
                    }
                }
                // Runs last, once the oriented grid's columns and rows carry the core layout's
                // result.
                ApplyGridGeometry();
            }
            finally {
                // Calling UnhideAll again is needed on the exception path, where the earlier call
                // may have been skipped.
                hider.UnhideAll();
                if (grouping != null) {
                    grouping.Restore();
                }
                // Puts back the descriptors saved before any change, replacing both the oriented
                // and the regrouped descriptor data.
                graph.Context.AddItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey, originalDescriptors);
                if (restoreToken != null) {
                    restoreToken.Restore();
                }
            }
        }

        /// <summary>
        /// Copies each oriented column and row back onto the original grid through the mappings. On
        /// a reversed axis the position is taken from the far edge of the counterpart, Position
        /// plus its width or height.
        /// </summary>
        private void ApplyGridGeometry()
        {
            // Both axes are kept here; only the column direction can be reversed, and only when
            // mirrored.
            if (orientation == LayoutOrientation.TopToBottom) {
                foreach (var column in grid.GetColumns()) {
                    var mappedColumn = (LayoutGrid.Column) columnMapping[column];
                    // Example: a mapped column at 100 with width 40 gives the original column
                    // position 140.
                    if (mirrored) {
                        column.Position = mappedColumn.Position + mappedColumn.Width;
                    }
                    else {
                        column.Position = mappedColumn.Position;
                    }
                    column.Width = mappedColumn.Width;
                }
                foreach (var row in grid.GetRows()) {
                    var mappedRow = (LayoutGrid.Row) rowMapping[row];
                    row.Position = mappedRow.Position;
                    row.Height = mappedRow.Height;
                }
            }
            else if (orientation == LayoutOrientation.LeftToRight) {
                // Original columns became oriented rows, so their width is the row height.
                // Original rows became oriented columns, with the far edge used unless mirrored.
                foreach (var column in grid.GetColumns()) {
                    var mappedRow = (LayoutGrid.Row) columnMapping[column];
                    column.Position = mappedRow.Position;
                    column.Width = mappedRow.Height;
                }
                foreach (var row in grid.GetRows()) {
                    var mappedColumn = (LayoutGrid.Column) rowMapping[row];
                    // Not mirrored, CreateOrientedGrid reversed the row order into columns, so the
                    // far edge is taken in that case only.
                    if (mirrored) {
                        row.Position = mappedColumn.Position;
                    }
                    else {
                        row.Position = mappedColumn.Position + mappedColumn.Width;
                    }
                    row.Height = mappedColumn.Width;
                }
            }
            else if (orientation == LayoutOrientation.RightToLeft) {
                // Columns were stored as rows in reversed index order, so their position is always
                // the far edge of the mapped row.
                foreach (var column in grid.GetColumns()) {
                    var mappedRow = (LayoutGrid.Row) columnMapping[column];
                    column.Position = mappedRow.Position + mappedRow.Height;
                    column.Width = mappedRow.Height;
                }
                foreach (var row in grid.GetRows()) {
                    var mappedColumn = (LayoutGrid.Column) rowMapping[row];
                    if (mirrored) {
                        row.Position = mappedColumn.Position + mappedColumn.Width;
                    }
                    else {
                        row.Position = mappedColumn.Position;
                    }
                    row.Height = mappedColumn.Width;
                }
            }
            else if (orientation == LayoutOrientation.BottomToTop) {
                // Columns use the far edge unless mirrored; rows always use it, because
                // CreateOrientedGrid always reverses rows for this orientation.
                foreach (var column in grid.GetColumns()) {
                    var mappedColumn = (LayoutGrid.Column) columnMapping[column];
                    if (mirrored) {
                        column.Position = mappedColumn.Position;
                    }
                    else {
                        column.Position = mappedColumn.Position + mappedColumn.Width;
                    }
                    column.Width = mappedColumn.Width;
                }
                foreach (var row in grid.GetRows()) {
                    var mappedRow = (LayoutGrid.Row) rowMapping[row];
                    row.Position = mappedRow.Position + mappedRow.Height;
                    row.Height = mappedRow.Height;
                }
            }
        }

        /// <summary>
        /// Lays out an empty graph's grid by packing columns from x = 0 and rows from y = 0 at
        /// their minimum sizes. Example: minimum widths 30 and 40 give positions 0 and 30.
        /// </summary>
        private void ArrangeMinimumGrid(LayoutGrid layoutGrid)
        {
            double x = 0;
            double y;
            for (var i = 0; i < layoutGrid.GetColumns().Count; i++) {
                var column = layoutGrid.GetColumn(i);
                column.Position = x;
                column.Width = column.MinimumWidth;
                x += column.Width;
            }
            y = 0;
            for (var j = 0; j < layoutGrid.GetRows().Count; j++) {
                var row = layoutGrid.GetRow(j);
                row.Position = y;
                row.Height = row.MinimumHeight;
                y += row.Height;
            }
        }

        /// <summary>
        /// Rebuilds the grouping so that spanning groups drop out of the hierarchy, collecting them
        /// into spanningGroups for the caller to hide. It also registers a fresh descriptor mapper
        /// and gives each remaining group a single cell. It returns null when the grid field is not
        /// set.
        /// </summary>
        private LayoutGraphGrouping ReplaceSpanningGroups(YList<Node> spanningGroups, LayoutGraph graph)
        {
            // The grid field holds the original grid, not the oriented copy passed around in
            // ApplyLayoutImpl.
            var layoutGrid = grid;
            if (layoutGrid != null) {
                var parents = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
                var descriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
                foreach (var node in graph.Nodes) {
                    var descriptor = descriptors[node];
                    // Every node except a group whose descriptor is spanning stays in the
                    // hierarchy; such spanning groups are only collected.
                    if (!graph.IsGroupNode(node) || descriptor == null || !descriptor.IsSpanning) {
                        var parent = graph.GetParent(node);
                        var parentDescriptor = parent != null ? descriptors[parent] : null;
                        // Climbs past spanning ancestors, so a member is reattached to its nearest
                        // ancestor that has no descriptor or a non-spanning one, or to no parent.
                        while (parentDescriptor != null && parentDescriptor.IsSpanning) {
                            parent = graph.GetParent(parent);
                            parentDescriptor = parent != null ? descriptors[parent] : null;
                        }
                        // Nodes added to spanningGroups get no entry here.
                        parents[node] = parent;
                    }
                    else {
                        spanningGroups.Add(node);
                    }
                }
                // The new hierarchy keeps the same group nodes but uses the parents computed
                // above; Restore in ApplyLayoutImpl's finally block undoes it.
                var grouping = LayoutGraphGrouping.ReplaceGrouping(graph, graph.IsGroupNode, node => parents[node]);
                var newDescriptors = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayoutGrid.CellDescriptor>();
                // Registered before it is filled; the copy below starts from the descriptors that
                // were active on entry.
                graph.Context.AddItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey, newDescriptors);
                foreach (var node in graph.Nodes) {
                    newDescriptors[node] = descriptors[node];
                }
                // Each group in the new hierarchy gets the cell of its first fixed non-spanning
                // descendant.
                foreach (var node in graph.Nodes) {
                    if (grouping.IsGroupNode(node)) {
                        var descendants = grouping.GetDescendants(node);
                        LayoutGrid.CellDescriptor groupDescriptor = null;
                        foreach (var descendant in descendants) {
                            var descendantDescriptor = newDescriptors[descendant];
                            if (descendantDescriptor != null && !descendantDescriptor.IsDynamic) {
                                // A single-cell descendant settles the group's cell at once and
                                // ends the search.
                                if (!descendantDescriptor.IsSpanning) {
                                    groupDescriptor = descendantDescriptor;
                                    break;
                                }
                                // Only spanning descendants so far: the first one supplies a
                                // single-cell descriptor, which a later non-spanning descendant
                                // still replaces.
                                if (groupDescriptor == null) {
                                    groupDescriptor = layoutGrid.CreateCellDescriptor(descendantDescriptor.Row, descendantDescriptor.Column);
                                }
                            }
                        }
                        // Groups with no fixed descendant keep their copied descriptor.
                        if (groupDescriptor != null) {
                            newDescriptors[node] = groupDescriptor;
                            foreach (var descendant in descendants) {
                                newDescriptors[node] = groupDescriptor;
                            }
                        }
                    }
                }
                return grouping;
            }
            return null;
        }

        /// <summary>
        /// Same key the OrientationStage is stored under in the graph context.
        /// </summary>
        [NotNull]
        private static readonly ValueDataKey<OrientationStage> OrientationStageDataKey = OrientationStage.OrientationStageKey;

        /// <summary>
        /// Returns the orientation stage from the graph context, or null when none is registered.
        /// </summary>
        private static OrientationStage GetOrientationStage(LayoutGraph graph)
        {
            return graph.Context.GetData(OrientationStageDataKey);
        }

        /// <summary>
        /// Builds a new grid matching the active orientation and fills the orientation, mirrored
        /// and mapping fields. It then installs translated cell descriptors in the graph context
        /// and returns the new grid. Horizontal orientations swap the axes, so original columns
        /// become rows.
        /// </summary>
        private LayoutGrid CreateOrientedGrid(LayoutGraph graph, LayoutGrid layoutGrid)
        {
            var orientationStage = GetOrientationStage(graph);
            // Without an orientation stage the grid is used as is: TopToBottom, not mirrored.
            orientation = orientationStage?.Orientation ?? LayoutOrientation.TopToBottom;
            mirrored = orientationStage != null && orientationStage.IsMirrored(orientationStage.Orientation);
            // Fresh mappings per call, so nothing from an earlier layout is carried over.
            rowMapping = new Myk<IComparable, IComparable>();
            columnMapping = new Myk<IComparable, IComparable>();
            var descriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
            LayoutGrid orientedGrid = null;
            var orientedDescriptors = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayoutGrid.CellDescriptor>();
            var mapped = false;
            // grid can be in arbitrary orientation:
            if (orientation == LayoutOrientation.TopToBottom) {
                // Same dimensions as the original grid; mirroring reverses the column order and
                // swaps left and right padding. Example: with 3 columns, mirrored, column 0 maps
                // to column 2.
                var lastColumn = layoutGrid.GetColumns().Count - 1;
                orientedGrid = new LayoutGrid(layoutGrid.GetRows().Count, layoutGrid.GetColumns().Count, 0d, 0d, 0d, 0d);
                foreach (var column in layoutGrid.GetColumns()) {
                    LayoutGrid.Column newColumn;
                    if (mirrored) {
                        newColumn = orientedGrid.GetColumn(lastColumn - column.Index);
                        newColumn.RightPadding = column.LeftPadding;
                        newColumn.LeftPadding = column.RightPadding;
                    }
                    else {
                        newColumn = orientedGrid.GetColumn(column.Index);
                        newColumn.RightPadding = column.RightPadding;
                        newColumn.LeftPadding = column.LeftPadding;
                    }
                    newColumn.IndexFixed = column.IndexFixed;
                    newColumn.MinimumWidth = column.MinimumWidth;
                    newColumn.Tightness = column.Tightness;
                    columnMapping[column] = newColumn;
                }
                // Rows keep their index and padding in this orientation.
                foreach (var row in layoutGrid.GetRows()) {
                    var newRow = orientedGrid.GetRow(row.Index);
                    newRow.IndexFixed = row.IndexFixed;
                    newRow.MinimumHeight = row.MinimumHeight;
                    newRow.TopPadding = row.TopPadding;
                    newRow.BottomPadding = row.BottomPadding;
                    newRow.Tightness = row.Tightness;
                    rowMapping[row] = newRow;
                }
                mapped = MapDescriptors(graph, orientedGrid, descriptors, orientedDescriptors, true);
            }
            else if (orientation == LayoutOrientation.LeftToRight) {
                // Axes swapped: original column i becomes row i, with minimum width as minimum
                // height and left and right padding as top and bottom padding.
                orientedGrid = new LayoutGrid(layoutGrid.GetColumns().Count, layoutGrid.GetRows().Count, 0d, 0d, 0d, 0d);
                foreach (var column in layoutGrid.GetColumns()) {
                    var newRow = orientedGrid.GetRow(column.Index);
                    newRow.IndexFixed = column.IndexFixed;
                    newRow.MinimumHeight = column.MinimumWidth;
                    newRow.TopPadding = column.LeftPadding;
                    newRow.BottomPadding = column.RightPadding;
                    newRow.Tightness = column.Tightness;
                    columnMapping[column] = newRow;
                }
                {
                    // Original rows become columns, reversed unless mirrored. Example: with 4 rows
                    // and no mirroring, row 0 maps to column 3.
                    var lastRow = layoutGrid.GetRows().Count - 1;
                    foreach (var row in layoutGrid.GetRows()) {
                        LayoutGrid.Column newColumn = null;
                        if (mirrored) {
                            newColumn = orientedGrid.GetColumn(row.Index);
                            newColumn.RightPadding = row.BottomPadding;
                            newColumn.LeftPadding = row.TopPadding;
                        }
                        else {
                            newColumn = orientedGrid.GetColumn(lastRow - row.Index);
                            newColumn.RightPadding = row.TopPadding;
                            newColumn.LeftPadding = row.BottomPadding;
                        }
                        newColumn.IndexFixed = row.IndexFixed;
                        newColumn.MinimumWidth = row.MinimumHeight;
                        newColumn.Tightness = row.Tightness;
                        rowMapping[row] = newColumn;
                    }
                    mapped = MapDescriptors(graph, orientedGrid, descriptors, orientedDescriptors, false);
                }
            }
            else if (orientation == LayoutOrientation.RightToLeft) {
                // Original columns become rows in reversed order, right padding on top.
                orientedGrid = new LayoutGrid(layoutGrid.GetColumns().Count, layoutGrid.GetRows().Count, 0d, 0d, 0d, 0d);
                var lastColumn = layoutGrid.GetColumns().Count - 1;
                foreach (var column in layoutGrid.GetColumns()) {
                    var newRow = orientedGrid.GetRow(lastColumn - column.Index);
                    newRow.IndexFixed = column.IndexFixed;
                    newRow.MinimumHeight = column.MinimumWidth;
                    newRow.TopPadding = column.RightPadding;
                    newRow.BottomPadding = column.LeftPadding;
                    newRow.Tightness = column.Tightness;
                    columnMapping[column] = newRow;
                }
                {
                    var lastRow = layoutGrid.GetRows().Count - 1;
                    foreach (var row in layoutGrid.GetRows()) {
                        LayoutGrid.Column newColumn;
                        // Mirrored reverses the row order into columns; otherwise row i becomes
                        // column i.
                        if (mirrored) {
                            newColumn = orientedGrid.GetColumn(lastRow - row.Index);
                            newColumn.RightPadding = row.TopPadding;
                            newColumn.LeftPadding = row.BottomPadding;
                        }
                        else {
                            newColumn = orientedGrid.GetColumn(row.Index);
                            newColumn.RightPadding = row.BottomPadding;
                            newColumn.LeftPadding = row.TopPadding;
                        }
                        newColumn.IndexFixed = row.IndexFixed;
                        newColumn.MinimumWidth = row.MinimumHeight;
                        newColumn.Tightness = row.Tightness;
                        rowMapping[row] = newColumn;
                    }
                    mapped = MapDescriptors(graph, orientedGrid, descriptors, orientedDescriptors, false);
                }
            }
            else if (orientation == LayoutOrientation.BottomToTop) {
                // Same dimensions; columns are reversed unless mirrored, and rows are always
                // reversed with top and bottom padding swapped.
                orientedGrid = new LayoutGrid(layoutGrid.GetRows().Count, layoutGrid.GetColumns().Count, 0d, 0d, 0d, 0d);
                var lastColumn = layoutGrid.GetColumns().Count - 1;
                foreach (var column in layoutGrid.GetColumns()) {
                    LayoutGrid.Column newColumn = null;
                    if (mirrored) {
                        newColumn = orientedGrid.GetColumn(column.Index);
                        newColumn.RightPadding = column.RightPadding;
                        newColumn.LeftPadding = column.LeftPadding;
                    }
                    else {
                        newColumn = orientedGrid.GetColumn(lastColumn - column.Index);
                        newColumn.RightPadding = column.LeftPadding;
                        newColumn.LeftPadding = column.RightPadding;
                    }
                    newColumn.IndexFixed = column.IndexFixed;
                    newColumn.MinimumWidth = column.MinimumWidth;
                    newColumn.Tightness = column.Tightness;
                    columnMapping[column] = newColumn;
                }
                {
                    var lastRow = layoutGrid.GetRows().Count - 1;
                    foreach (var row in layoutGrid.GetRows()) {
                        var newRow = orientedGrid.GetRow(lastRow - row.Index);
                        newRow.IndexFixed = row.IndexFixed;
                        newRow.MinimumHeight = row.MinimumHeight;
                        newRow.TopPadding = row.BottomPadding;
                        newRow.BottomPadding = row.TopPadding;
                        newRow.Tightness = row.Tightness;
                        rowMapping[row] = newRow;
                    }
                    mapped = MapDescriptors(graph, orientedGrid, descriptors, orientedDescriptors, true);
                }
            }
            // When no node had a fixed descriptor, every node is put into cell (0, 0) of the
            // oriented grid.
            if (!mapped) {
                var defaultDescriptor = orientedGrid.CreateCellDescriptor(0, 0);
                foreach (var node in graph.Nodes) {
                    orientedDescriptors[node] = defaultDescriptor;
                }
            }
            // Replaces the caller's descriptors in the context; ApplyLayoutImpl restores them in
            // its finally block.
            graph.Context.AddItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey, orientedDescriptors);
            return orientedGrid;
        }

        /// <summary>
        /// Translates each node's fixed descriptor into the oriented grid through the mapping
        /// fields; null and dynamic descriptors get no entry. Returns true when at least one node
        /// was translated.
        /// </summary>
        private bool MapDescriptors(LayoutGraph graph, LayoutGrid orientedGrid, IMapper<Node, LayoutGrid.CellDescriptor> sourceDescriptors,
            IMapper<Node, LayoutGrid.CellDescriptor> targetDescriptors, bool keepAxes)
        {
            var mapped = false;
            // With keepAxes false, oriented rows come from original columns via columnMapping and
            // oriented columns from original rows via rowMapping.
            var toRows = keepAxes ? rowMapping : columnMapping;
            var toColumns = keepAxes ? columnMapping : rowMapping;
            foreach (var node in graph.Nodes) {
                var descriptor = sourceDescriptors[node];
                if (descriptor != null && !descriptor.IsDynamic) {
                    // Each cell of a spanning descriptor is mapped one by one into parallel row
                    // and column lists that form the new span.
                    if (descriptor.IsSpanning) {
                        var columns = new YList<LayoutGrid.Column>();
                        var rows = new YList<LayoutGrid.Row>();
                        foreach (var cell in descriptor.Cells) {
                            // The IComparable cast lets a column serve as the key when the axes
                            // are swapped.
                            var row = (LayoutGrid.Row) toRows[keepAxes ? cell.Row : (IComparable) cell.Column];
                            rows.Add(row);
                            var column = (LayoutGrid.Column) toColumns[keepAxes ? cell.Column : (IComparable) cell.Row];
                            columns.Add(column);
                        }
                        var spanDescriptor = orientedGrid.CreateCellSpanDescriptor(rows, columns);
                        targetDescriptors[node] = spanDescriptor;
                    }
                    else {
                        var row = (LayoutGrid.Row) toRows[keepAxes ? descriptor.Row : (IComparable) descriptor.Column];
                        var column = (LayoutGrid.Column) toColumns[keepAxes ? descriptor.Column : (IComparable) descriptor.Row];
                        var newDescriptor = orientedGrid.CreateCellDescriptor(row, column);
                        targetDescriptors[node] = newDescriptor;
                    }
                    // Set for single and spanning descriptors alike; nodes skipped above leave it
                    // unchanged.
                    mapped = true;
                }
            }
            return mapped;
        }
        #endregion
    }
}
