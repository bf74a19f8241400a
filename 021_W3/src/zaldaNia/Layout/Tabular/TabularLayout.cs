/*
 * Arranges the nodes of a layout graph in a table of rows and columns. ApplyLayout configures
 * labeling and an optional time limit, then runs ApplyLayoutCore inside the stage stack.
 * ApplyLayoutCore first hides the content of top-level groups and any spanning group nodes. It
 * then builds or checks a grid according to LayoutMode and puts each remaining node into one cell.
 * Next it sizes every row and column to its largest node plus margins, label overhang and padding,
 * and places rows, columns and nodes from the top-left corner. Per-run data lives in instance
 * fields that are filled step by step and cleared at the end, so assignment must precede sizing
 * and sizing must precede placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Algorithms;
using zaldaNia.Algorithms.Util;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tabular
{
    /// <summary>
    /// Layout whose core places each node into one cell of a LayoutGrid. Extra work such as
    /// labeling runs as stages in LayoutStages, wrapped around that core.
    /// </summary>
    public class TabularLayout : ILayoutAlgorithm
    {
        /// <summary>
        /// Starts with a default node descriptor and a GenericLabeling stage; the GenericLabeling
        /// property later finds this stage in the stack.
        /// </summary>
        public TabularLayout()
        {
            _nodeDescriptor = new TabularLayoutNodeDescriptor();
            LayoutStages.Append(new GenericLabeling { Enabled = true, FillEmptyScope = false, StopDuration = TimeSpan.Zero });
        }

        /// <summary>
        /// Time limit for a run. The default TimeSpan.MaxValue means no limit; otherwise
        /// RemainingStopDuration hands the unused part to the edge-aware cell assignment.
        /// </summary>
        public TimeSpan StopDuration
        {
            get => _stopDuration;
            set
            {
                // Zero is accepted; only negative spans are rejected.
                if (value.Ticks < 0)
                {
                    throw new ArgumentException("Negative stop duration");
                }

                _stopDuration = value;
            }
        }

        /// <summary>
        /// Looks the labeling stage up in LayoutStages, where the constructor added it.
        /// </summary>
        [NotNull]
        public GenericLabeling GenericLabeling => LayoutStages.Get<GenericLabeling>();

        /// <summary>
        /// Takes effect only when the graph supplies no free-node comparison. In that case free
        /// nodes are placed by W3.GridCellAssigner instead of filling free cells in row-major
        /// order.
        /// </summary>
        public bool ConsiderEdges { get; set; } = false;

        /// <summary>
        /// Fallback descriptor for nodes that have no descriptor of their own. Null is rejected, so
        /// GetNodeDescriptor always has a value to return.
        /// </summary>
        [NotNull]
        public TabularLayoutNodeDescriptor DefaultNodeDescriptor
        {
            get => _nodeDescriptor;
            set
            {
                if (value == null)
                {
                    throw new ArgumentException("Default descriptor must not be null!");
                }

                _nodeDescriptor = value;
            }
        }

        /// <summary>
        /// FromSketch rebuilds the grid from node coordinates, and FixedSize requires a given grid
        /// with enough cells. Any other value builds a near-square grid from the node count.
        /// </summary>
        public TabularLayoutMode LayoutMode { get; set; }

        /// <summary>
        /// Gets or sets whether the layout algorithm should consider the node label bounds as part of a the node bounds.
        /// </summary>
        public NodeLabelPlacement NodeLabelPlacement { get; set; } = NodeLabelPlacement.Consider;

        /// <summary>
        /// Only for NodeLabelPlacement.Consider does label overhang enlarge row and column padding.
        /// </summary>
        internal bool ConsiderLabels => NodeLabelPlacement == NodeLabelPlacement.Consider;

        /// <summary>
        /// Gets or sets the edge label placement strategy that should be used.
        /// </summary>
        /// <remarks>
        /// Defaults to <see cref="TabularLayoutEdgeLabelPlacement.Generic"/>.
        /// </remarks>
        public TabularLayoutEdgeLabelPlacement EdgeLabelPlacement { get; set; } = TabularLayoutEdgeLabelPlacement.Generic;

        /// <summary>
        /// Stages that ApplyLayout links around ApplyLayoutCore.
        /// </summary>
        [NotNull]
        public LayoutStageStack LayoutStages => _layoutStages;


        public virtual void ApplyLayout(LayoutGraph graph)
        {
            // Collects every change made for this run, so that Restore at the end undoes the
            // labeling configuration and any registered stop time.
            var restoreTokens = new W3.RestoreTokenCore();
            // set label placement of the GenericLabeling
            restoreTokens.AddToken(W3.GenericLabelingConfiguration.ConfigureGenericLabeling(LayoutStages, graph, NodeLabelPlacement, EdgeLabelPlacement));
            // Only a finite duration is registered with the abort controller; the default MaxValue
            // leaves the controller untouched.
            if (StopDuration < TimeSpan.MaxValue) {
                LayoutAbortController lac = graph.Context.LayoutAbortController;
                restoreTokens.AddAction(lac.registerStopTime(StopDuration));
            }
            // ApplyLayoutCore becomes the innermost layout of the stage chain.
            LayoutStageStack.LinkCoreLayouts(LayoutStages.Stack, ApplyLayoutCore).ApplyLayout(graph);
            restoreTokens.Restore();
        }
 
        /// <summary>
        /// Step order matters here. Cell data is read before hiding, because HideNodeLabels needs
        /// it. Cells are assigned before sizing, and sizing writes the X and Y offsets that
        /// UpdatePositions reads.
        /// </summary>
        protected internal void ApplyLayoutCore([NotNull] LayoutGraph graph)
        {
            // Returning before any grid work lets later steps assume at least one node, for
            // example RecalculateGrid reading nodes[0].
            if (graph.Nodes.Count == 0) {
                return;
            }
            // The token returned here is restored at the very end, after all cell data has been
            // used.
            RestoreToken token = LayoutGrid.HandleBadCellDescriptors(graph);
            // Reference time that RemainingStopDuration measures elapsed time from.
            _start = DateTime.Now;
            _initialGrid = graph.GetLayoutGrid();
            RetrieveNodeCells(graph);

            LayoutGraphHider labelHider = HideNodeLabels(graph);
            IMapper<Node, GroupNodeInfo> groupNodeInfoMapper = Mappers.CreateMapper<Node, GroupNodeInfo>();
            // The per-node offsets stored in groupNodeInfoMapper are what RestoreGroupNodes later
            // uses to move group content.
            LayoutGraphHider hider = HideGroupNodes(graph, groupNodeInfoMapper);

            // Drives both the FixedSize capacity check and the auto-size grid dimensions.
            int nodeCount = graph.Nodes.Count;

            _nodeXOffsetMapper = graph.CreateNodeDataMap<double>();
            _nodeYOffsetMapper = graph.CreateNodeDataMap<double>();
            // Per-node descriptors read by GetNodeDescriptor; the map may be null.
            _nodeDescriptorMapper = graph.Context.GetItemData(NodeDescriptorDataKey);
            LayoutGrid source = _initialGrid;
            // Without a grid an empty one is used; FixedSize rejects that case below.
            var grid = source ?? new LayoutGrid(0, 0, 0, 0, 0, 0);
            if (LayoutMode == TabularLayoutMode.FromSketch) {
                RecalculateGrid(graph, grid);
            } else if(LayoutMode == TabularLayoutMode.FixedSize) {
                if (source == null) {
                    throw new ArgumentException("No LayoutGrid defined.");
                }
                // Example: 2 rows times 3 columns gives 6 cells, so 7 nodes throw.
                if (grid.Rows.Count*grid.Columns.Count < nodeCount) {
                    throw new ArgumentException("Number of nodes is larger than the specified number of table cells.");
                }
            } else {
                // Near-square grid with sqrt columns and as few rows as still fit. Example: 10
                // nodes give sqrt 4. The loop drops one row because 3×4=12 still holds 10, then
                // stops because 2×4=8 does not, leaving 3 rows of 4 columns.
                int sqrt = (int)Math.Ceiling(Math.Sqrt(nodeCount));
                int columns = sqrt;
                // Here columns counts rows: one row is dropped while one fewer row of sqrt cells
                // would still hold all nodes.
                while ((columns-1)*sqrt >= nodeCount) {
                    --columns;
                }
                // The first row and column are taken before clearing, so every new row and column
                // can copy their settings when they exist.
                LayoutGrid.Row rowTemplate = grid.GetRow(0);
                LayoutGrid.Column columnTemplate = grid.GetColumn(0);
                grid.GetRows().Clear();
                grid.GetColumns().Clear();
                while (grid.Rows.Count < columns) {
                    LayoutGrid.Row row = grid.AddRow(0,0);
                    if (rowTemplate != null) {
                        CopyRowDimensions(row, rowTemplate);
                    }
                }
                while (grid.Columns.Count < sqrt) {
                    LayoutGrid.Column column = grid.AddColumn(0,0);
                    if (columnTemplate != null) {
                        CopyColumnDimensions(column, columnTemplate);
                    }
                }
            }
            // Row and column counts are final from here on; the cell arrays built next use
            // rowCount×columnCount slots.
            AssignCellsToNodes(graph, grid);

            // Sets row heights and per-node Y offsets; the column pass after it does the same for
            // widths and X offsets.
            CalculateRowHeights(graph, grid);

            CalculateColumnWidths(graph, grid);

            // Needs both offset maps and a descriptor in every slot of _descriptorArray.
            UpdatePositions(grid);

            // Group content is moved only after its group has its new location.
            RestoreGroupNodes(hider, groupNodeInfoMapper);

            // Spanning group nodes are fitted after UpdatePositions has set row and column
            // positions.
            RestoreNodeLabels(labelHider);
            //clean up edges
            foreach (Edge layoutEdge in graph.Edges) {
                layoutEdge.ResetPath(true);
            }

            // The offset maps were created on the graph, so they are disposed there.
            if (_nodeXOffsetMapper != null)
            {
                graph.DisposeDataMap(_nodeXOffsetMapper);
            }

            if (_nodeYOffsetMapper != null)
            {
                graph.DisposeDataMap(_nodeYOffsetMapper);
            }

            // Clearing the per-run fields drops references to this graph's data between runs.
            _cellDescriptorMapper = null;
            _nodeInCellArray = null;
            _descriptorArray = null;
            _nodeDescriptorMapper = null;
            _nodeXOffsetMapper = null;
            _nodeYOffsetMapper = null;
            token?.Restore();
        }

        /// <summary>
        /// Builds _cellDescriptorMapper from the graph's result data for
        /// LayoutGridCellDescriptorResultDataKey. When input descriptors exist, each non-dynamic
        /// one is copied over it, creating the map first if needed. If neither exists the field
        /// stays null, and assignments are then not written back anywhere.
        /// </summary>
        private void RetrieveNodeCells([NotNull] LayoutGraph graph) {
            _cellDescriptorMapper = graph.Context.GetItemData(LayoutGridCellDescriptorResultDataKey);
            IMapper<Node, LayoutGrid.CellDescriptor> prev = graph.Context.GetItemData(LayoutGrid.LayoutGridCellDescriptorDataKey);
            if (prev != null) {
                if (_cellDescriptorMapper == null) {
                    _cellDescriptorMapper = Mappers.CreateMapper<Node, LayoutGrid.CellDescriptor>();
                }
                foreach (Node node in graph.Nodes) {
                    LayoutGrid.CellDescriptor cell = prev[node];
                    // Null and dynamic descriptors are not copied. Those nodes keep whatever the
                    // result data already holds, or none, and then get a cell automatically.
                    if ((cell != null) && !cell.IsDynamic) {
                        _cellDescriptorMapper[node] = cell;
                    }
                }
            }
        }

        /// <summary>
        /// Time left from StopDuration since _start. Example: a 5 s limit after 2 s leaves 3 s, and
        /// the result drops below zero once the limit has passed. MaxValue stays unlimited.
        /// </summary>
        private TimeSpan RemainingStopDuration() {
            if (_stopDuration == TimeSpan.MaxValue) {
                return TimeSpan.MaxValue;
            }
            return _stopDuration - (DateTime.Now - _start);
        }

        //re-add hidden nodes and fit them to the bounds of their cells
        private void RestoreNodeLabels(LayoutGraphHider labelHider) {
            // Brings back the group nodes hidden by HideNodeLabels and stretches each over the
            // combined box of all its cells' columns and rows. The list of hidden nodes is copied
            // before UnhideAll so it can still be walked afterwards.
            if (labelHider != null) {
                YList<Node> hiddenNodes = new YList<Node>(labelHider.HiddenNodes);
                labelHider.UnhideAll();
                foreach (Node node in hiddenNodes) {
                    // Non-null for these nodes, because HideNodeLabels hides only nodes that have
                    // a spanning descriptor.
                    LayoutGrid.CellDescriptor cell = _cellDescriptorMapper[node];
                    // Example: cells in a column at 0 of width 50 and a column at 50 of width 40,
                    // both in a row at 0 of height 30. This gives x 0..90 and y 0..30, so the node
                    // becomes 90×30 at (0,0).
                    double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
                    foreach (LayoutGrid.Cell c in cell.Cells) {
                        LayoutGrid.Column col = c.Column;
                        minx = Math.Min(minx, col.Position);
                        maxx = Math.Max(maxx, col.Position + col.Width);
                        LayoutGrid.Row row = c.Row;
                        miny = Math.Min(miny, row.Position);
                        maxy = Math.Max(maxy, row.Position + row.Height);
                    }

                    var height = maxy - miny;
                    node.Layout.SetSize(maxx - minx, height);
                    node.Layout.SetLocation(minx, miny);
                }
            }
        }

        //hide group nodes that span cells
        private LayoutGraphHider HideNodeLabels(LayoutGraph graph)
        {
            // Hides group nodes whose cell descriptor spans several cells and keeps them away
            // until RestoreNodeLabels. A hider is returned for every grouped graph, even when
            // nothing was hidden; null means the graph is not grouped.
            if (graph.IsGrouped()) {
                var hider = new LayoutGraphHider(graph);
                var labelNodes = new YList<Node>();
                // Without cell data no node can be found to span, so nothing is hidden.
                if (_cellDescriptorMapper != null) {
                    foreach (Node node in graph.Nodes) {
                        LayoutGrid.CellDescriptor cell = _cellDescriptorMapper[node];
                        if (graph.IsGroupNode(node) && cell != null && cell.IsSpanning) {
                            labelNodes.Add(node);
                        }
                    }
                }
                hider.HideNodes(labelNodes);
                return hider;
            }

            return null;
        }

        //re-add node info
        private static void RestoreGroupNodes(LayoutGraphHider hider, IMapper<Node, GroupNodeInfo> groupNodeInfoMapper)
        {
            // Unhides every descendant hidden by HideGroupNodes and places it at its top-level
            // group's new location plus the stored offset. Example: a child at (120,80) in a group
            // at (100,50) has offset (20,30). If the group moves to (0,0), the child lands at
            // (20,30).
            if (hider != null && groupNodeInfoMapper != null)
            {
                YList<Node> hiddenNodes = new YList<Node>(hider.HiddenNodes);
                hider.UnhideAll();
                foreach (Node v in hiddenNodes)
                {
                    GroupNodeInfo info = groupNodeInfoMapper[v];
                    // Nodes without stored info keep whatever location they have.
                    if (info != null)
                    {
                        NodeLayout parentLayout = info.GroupNode.Layout;
                        double dy = parentLayout.Y + info.Y;
                        v.Layout.SetLocation(parentLayout.X + info.X, dy);
                    }
                }
            }
        }

        //hide group node content
        private static LayoutGraphHider HideGroupNodes(LayoutGraph graph, IMapper<Node, GroupNodeInfo> groupNodeInfoMapper)
        {
            // For each top-level group node, records the offset of every descendant from the
            // group's corner, together with that group. All those descendants are then hidden, so
            // the cell steps treat each top-level group as a single node. Ungrouped graphs return
            // null.
            if (graph.IsGrouped()) {
                var topLevelGroupNodeInfos = new YList<Node>(); 
                var grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
                foreach (Node v in graph.Nodes) {
                    if (grouping.IsGroupNode(v) && grouping.GetParent(v) == null) {
                        NodeLayout parentLayout = v.Layout;
                        foreach (Node child in grouping.GetDescendants(v)) {
                            NodeLayout childLayout = child.Layout;
                            groupNodeInfoMapper[child] = new GroupNodeInfo(childLayout.X - parentLayout.X, childLayout.Y - parentLayout.Y, v);
                            topLevelGroupNodeInfos.Add(child);
                        }
                    }                    
                }
                var hider = new LayoutGraphHider(graph);
                hider.HideNodes(topLevelGroupNodeInfos);
                return hider;
            }
            return null;
        }

        //assign the nodes to the cells of the grid: nodes with a fixed cell first, the others to the free cells
        private void AssignCellsToNodes([NotNull] LayoutGraph graph, [NotNull] LayoutGrid grid) {

            // Slots are indexed row-major through GetAssignmentIndex. Nodes with a given cell
            // claim it first, and all others collect in autoAssignNodes. On return every slot of
            // _descriptorArray holds a descriptor, occupied or not, which UpdatePositions relies
            // on. _nodeInCellArray holds the node of each slot, or null.
            YList<Node> autoAssignNodes = new YList<Node>();
            int rowCount = grid.Rows.Count;
            int columnCount = grid.Columns.Count;
            // AutoSize ignores given cells, so every node is assigned automatically.
            bool autoSizeLayoutMode = (LayoutMode == TabularLayoutMode.AutoSize);
            int gridSize = rowCount*columnCount;
            bool[] assignedCells = new bool[gridSize];
            _nodeInCellArray = new Node[gridSize];
            _descriptorArray = new LayoutGrid.CellDescriptor[gridSize];
            // Holds only the fixed assignments and is handed to the edge-aware assigner.
            IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptorMapper = Mappers.CreateMapper<Node, LayoutGrid.CellDescriptor>();
            foreach (Node node in graph.Nodes) {
                bool cellAssignmentFound = false;
                if (_cellDescriptorMapper != null && !autoSizeLayoutMode) {
                    LayoutGrid.CellDescriptor currentCD = _cellDescriptorMapper[node];
                    if (currentCD != null) {
                        IEnumerable<LayoutGrid.Cell> cells = currentCD.Cells;
                        // A fixed node must name exactly one cell.
                        if (cells.Count() > 1) { //multi-cells not allowed
                            throw new ArgumentException("Multi-cells are not allowed.");
                        }
                        LayoutGrid.Cell cell = cells.First();
                        // Example: with 4 columns, row 1 and column 2 give slot 6.
                        int assignmentIndex = GetAssignmentIndex(columnCount, cell.Row.Index, cell.Column.Index);
                        if (!assignedCells[assignmentIndex]) {
                            assignedCells[assignmentIndex] = true;
                            _nodeInCellArray[assignmentIndex] = node;
                            _descriptorArray[assignmentIndex] = currentCD;
                            cellDescriptorMapper[node] = currentCD;
                            cellAssignmentFound = true;
                        } else {
                            // A second fixed node on an already taken cell throws.
                            throw new ArgumentException("Multiple nodes mapped to same layout grid cell.");
                        }
                    }
                }
                if (!cellAssignmentFound) {
                    autoAssignNodes.Add(node);
                }
            }
            // Optional comparison from graph data that orders the free nodes before they are
            // placed.
            Comparison<Node> cmp = graph.Context.GetData(NodeComparisonKey);
            if (autoAssignNodes.Count != 0 && cmp != null) {
                autoAssignNodes.Sort(cmp);
            }
            // Edge-aware path. It runs only with no comparison set, ConsiderEdges on and at least
            // one free node. The assigner fills a row and a column for every graph node, and all
            // of them are then written into the slot arrays; an unset column reads as 0.
            if (cmp == null && ConsiderEdges && autoAssignNodes.Count > 0) {
                IMapper<Node, int> rowIndexMapper = graph.CreateNodeDataMap<int>();
                IMapper<Node, int?> columnIndexMapper = graph.CreateNodeDataMap<int?>();
                W3.GridCellAssigner.AssignCells(graph, cellDescriptorMapper, rowCount, columnCount, rowIndexMapper, columnIndexMapper, RemainingStopDuration());
                foreach (Node node in graph.Nodes) {
                    int row = rowIndexMapper[node];
                    int? column = columnIndexMapper[node];
                    LayoutGrid.CellDescriptor cellDescriptor = grid.CreateCellDescriptor(row, column.GetValueOrDefault());
                    if (_cellDescriptorMapper != null) {
                        _cellDescriptorMapper[node] = cellDescriptor;
                    }
                    int index = GetAssignmentIndex(columnCount, row, column.GetValueOrDefault());
                    _nodeInCellArray[index] = node;
                    _descriptorArray[index] = cellDescriptor;
                }
                graph.DisposeDataMap(rowIndexMapper);
                graph.DisposeDataMap(columnIndexMapper);

                // Cells left empty by the assigner still get a descriptor, so UpdatePositions
                // finds a row and a column in every slot.
                for (int i = 0; i < _descriptorArray.Length; i++) {
                    LayoutGrid.CellDescriptor cellDescriptor = _descriptorArray[i];
                    if (cellDescriptor == null) {
                        int[] rowAndColumn = CalculateRowAndColumnIndex(i, columnCount);
                        _descriptorArray[i] = grid.CreateCellDescriptor(rowAndColumn[0], rowAndColumn[1]);
                    }
                }
                // Skips the sequential fill below.
                return;
            }

            
            // First free slot in row-major order, or -1 when all cells are fixed.
            int index2 = NextIndex(assignedCells, 0);
            while (autoAssignNodes.Count != 0) {
                // More free nodes than free cells.
                if (index2 < 0) {
                    throw new InvalidOperationException("No free cells left for non-fixed nodes");
                }
                // Each popped node takes the current free slot. That slot is not marked in
                // assignedCells, but the next search starts just after it, so it is never handed
                // out twice.
                Node current = autoAssignNodes.Pop();
                int[] indices = CalculateRowAndColumnIndex(index2, columnCount);
                LayoutGrid.CellDescriptor cell22 = grid.CreateCellDescriptor(indices[0], indices[1]);
                if (_cellDescriptorMapper != null) {
                    _cellDescriptorMapper[current] = cell22;
                }
                _descriptorArray[index2] = cell22;
                _nodeInCellArray[index2] = current;

                index2 = NextIndex(assignedCells, index2+1);
            }
            // Remaining free slots get empty descriptors.
            while (index2 >= 0) {
                int[] indices = CalculateRowAndColumnIndex(index2, columnCount);
                _descriptorArray[index2] = grid.CreateCellDescriptor(indices[0], indices[1]);
                index2 = NextIndex(assignedCells, index2 + 1);
            }
        }

        /// <summary>
        /// First unmarked index at or after start, or -1 when there is none; a start at or past the
        /// end also gives -1.
        /// </summary>
        private static int NextIndex([NotNull] bool[] assignedCells, int start) {
            for(int i = start; i < assignedCells.Length; ++i) {
                if (!assignedCells[i]) {
                    return i;
                }
            }
            return -1;
        }

        //equalize node heights of rows
        private void CalculateRowHeights([NotNull] LayoutGraph graph, [NotNull] LayoutGrid layoutGrid) {
            // Three passes per row. The first finds the tallest node, at least MinimumHeight. The
            // second finds the top and bottom padding every node needs, and the third stores each
            // node's Y offset inside the row. An empty row keeps paddings of 0, so its height is
            // MinimumHeight.
            YList<LayoutGrid.Row> rows = layoutGrid.GetRows();
            int columnCount = layoutGrid.Columns.Count;
            foreach (LayoutGrid.Row row in rows) {
                double maxHeight = row.MinimumHeight;
                bool emptyRow = true;
                int column = 0;
                // Slot of the row's first column; consecutive slots walk across the row.
                int index = GetAssignmentIndex(columnCount, row.Index, 0);
                while (column < columnCount) {
                    Node n = _nodeInCellArray[index];
                    if (n != null) {
                        maxHeight = Math.Max(maxHeight, n.Layout.Height);
                        emptyRow = false;
                    }
                    ++column;
                    ++index;
                }
                double topPadding = 0;
                double bottomPadding = 0;
                if (!emptyRow) {
                    int index2 = GetAssignmentIndex(columnCount, row.Index, 0);
                    int column2 = 0;
                    while (column2 < columnCount) {
                        Node n = _nodeInCellArray[index2];
                        if (n != null) {
                            NodeLayout l = n.Layout;
                            double topLabelOutside = 0;
                            double bottomLabelOutside = 0;
                            // Label parts above or below the node count as an inset, and the
                            // larger of that and the node's margin applies.
                            if (ConsiderLabels) {
                                RectD bounds = GetLabelBounds(n);
                                if (bounds.Y < l.Y) {
                                    topLabelOutside = l.Y - bounds.Y;
                                }
                                if (bounds.Y + bounds.Height > l.Y + l.Height) {
                                    bottomLabelOutside = bounds.Y + bounds.Height - (l.Y + l.Height);
                                }
                            }
                            InsetsD insets = graph.GetMargins(n);
                            double rowTopInsets = Math.Max(insets.Top, topLabelOutside);
                            double rowBottomInsets = Math.Max(insets.Bottom, bottomLabelOutside);
                            double verticalAlignment = GetNodeDescriptor(n).VerticalAlignment;
                            // Space left free by a shorter node, (maxHeight − height) × alignment
                            // above it, counts against the padding it needs. Example: maxHeight
                            // 100, node height 60, alignment 0.5 and top margin 30 with row
                            // padding 0 give 30 − 20 = 10.
                            topPadding = Math.Max(topPadding, rowTopInsets + row.TopPadding - (maxHeight - l.Height)*verticalAlignment);
                            bottomPadding = Math.Max(bottomPadding, rowBottomInsets + row.BottomPadding - (maxHeight - l.Height)*(1 - verticalAlignment));
                        }
                        ++column2;
                        ++index2;
                    }
                    int column3 = 0;
                    int index3 = GetAssignmentIndex(columnCount, row.Index, 0);
                    while (column3 < columnCount) {
                        Node node = _nodeInCellArray[index3];
                        if (node != null) {
                            double verticalAlignment2 = GetNodeDescriptor(node).VerticalAlignment;
                            // Continuing the example: offset = 10 + 40 × 0.5 = 30, so the node's
                            // top sits exactly its margin of 30 below the row's top.
                            double newNodeY = topPadding + (maxHeight - node.Layout.Height)*verticalAlignment2;
                            _nodeYOffsetMapper[node] = newNodeY;
                        }
                        ++column3;
                        ++index3;
                    }
                }
                // Row height is the tallest node plus the largest needed top and bottom padding;
                // the paddings never go below 0.
                row.Height = maxHeight + topPadding + bottomPadding;
            }
        }

        //equalize widths of columns
        private void CalculateColumnWidths([NotNull] LayoutGraph graph, [NotNull] LayoutGrid layoutGrid) {
            // Same scheme as CalculateRowHeights, with widths, left and right padding,
            // HorizontalAlignment and X offsets.
            YList<LayoutGrid.Column> columns = layoutGrid.GetColumns();
            int columnCount = columns.Count;
            int rowCount = layoutGrid.Rows.Count;
            foreach (LayoutGrid.Column column in columns) {
                // Slot of this column in row 0; adding columnCount moves one row down. Example:
                // with 4 columns, column 2 visits slots 2, 6, 10, and so on.
                int columnIndex = GetAssignmentIndex(columnCount, 0, column.Index);
                double maxWidth = column.MinimumWidth;
                bool emptyColumn = true;
                int row = 0;
                int index = columnIndex;
                while (row < rowCount) {
                    Node n = _nodeInCellArray[index];
                    if (n != null) {
                        maxWidth = Math.Max(maxWidth, n.Layout.Width);
                        emptyColumn = false;
                    }
                    ++row;
                    index += columnCount;
                }
                double leftPadding = 0;
                double rightPadding = 0;
                if (!emptyColumn) {
                    int row2 = 0;
                    int index2 = columnIndex;
                    while (row2 < rowCount) {
                        Node n = _nodeInCellArray[index2];
                        if (n != null) {
                            NodeLayout l = n.Layout;
                            double leftLabelOutside = 0;
                            double rightLabelOutside = 0;
                            if (ConsiderLabels) {
                                RectD bounds = GetLabelBounds(n);
                                if (bounds.X < l.X) {
                                    leftLabelOutside = l.X - bounds.X;
                                }
                                if (bounds.X + bounds.Width > l.X + l.Width) {
                                    rightLabelOutside = bounds.X + bounds.Width - (l.X + l.Width);
                                }
                            }
                            InsetsD insets = graph.GetMargins(n);
                            double columnLeftInsets = Math.Max(insets.Left, leftLabelOutside);
                            double columnRightInsets = Math.Max(insets.Right, rightLabelOutside);
                            double horizontalAlignment = GetNodeDescriptor(n).HorizontalAlignment;
                            // Space left of a narrower node reduces the left padding it needs. An
                            // alignment of 0 puts all free space to its right, 1 all to its left.
                            leftPadding = Math.Max(leftPadding, columnLeftInsets + column.LeftPadding - (maxWidth - l.Width)*horizontalAlignment);
                            rightPadding = Math.Max(rightPadding, columnRightInsets + column.RightPadding - (maxWidth - l.Width)*(1 - horizontalAlignment));
                        }
                        ++row2;
                        index2 += columnCount;
                    }
                    int row3 = 0;
                    int index3 = columnIndex;
                    while (row3 < rowCount) {
                        Node node = _nodeInCellArray[index3];
                        if (node != null) {
                            double horizontalAlignment2 = GetNodeDescriptor(node).HorizontalAlignment;
                            double newNodeX = leftPadding + (maxWidth - node.Layout.Width)*horizontalAlignment2;
                            _nodeXOffsetMapper[node] = newNodeX;
                        }
                        ++row3;
                        index3 += columnCount;
                    }
                }
                // An empty column keeps only MinimumWidth, because both paddings stay 0.
                column.Width = maxWidth + leftPadding + rightPadding;
            }
        }

        private void RecalculateGrid([NotNull] LayoutGraph graph, [NotNull]LayoutGrid grid) {
            // Rebuilds the grid from the current node coordinates. Nodes are grouped into
            // horizontal bands and vertical bands, and each node's pair of bands gives its cell
            // unless two nodes share a cell. The resulting cells go into _cellDescriptorMapper,
            // where AssignCellsToNodes later reads them as fixed cells.
            IMapper<Node, int> rowMapper = Mappers.CreateMapper<Node, int>();
            IMapper<Node, int> columnMapper = Mappers.CreateMapper<Node, int>();
            int rows = 0;
            int columns = 0;
            Node[] nodes = graph.Collect_All_Nodes();
            YDictionary<int, Node> indexMap = new YDictionary<int, Node>();
            // sort nodes by y coordinate
            W3.ArrayHelper.Sort(nodes, new Comparison<Node>(new YCoordinateComparer().Compare));
            // Sweep over nodes sorted by top edge. A node starts a new band when its top is at or
            // below the current band's lowest bottom; otherwise it joins and may extend that
            // bottom. Example: nodes at y 0 (height 30), y 20 (height 30) and y 60 give bands
            // {first, second} ending at 50 and {third}.
            List<List<Node>> rowList = new List<List<Node>>();
            List<Node> currentRow = new List<Node>();
            rowList.Add(currentRow);
            // Relies on at least one node.
            NodeLayout layout = nodes[0].Layout;
            double rowEnd = layout.Y + layout.Height;
            currentRow.Add(nodes[0]);
            for (int j = 1; j < nodes.Length; j++) {
                Node node = nodes[j];
                NodeLayout l = node.Layout;
                double nodeEnd = l.Y + l.Height;
                if (l.Y >= rowEnd) {
                    currentRow = new List<Node>();
                    rowList.Add(currentRow);
                    rowEnd = nodeEnd;
                } else if (nodeEnd > rowEnd) {
                    rowEnd = nodeEnd;
                }
                currentRow.Add(node);
                // Stores the band index of each node; rows ends up as the size of the largest
                // band.
                rowMapper[node] = rowList.Count - 1;
                rows = Math.Max(rows, currentRow.Count);
            }

            // sort nodes by x coordinate
            W3.ArrayHelper.Sort(nodes, new Comparison<Node>(new XCoordinateComparer().Compare));
            // Same sweep on left edges and widths, giving vertical bands.
            List<List<Node>> columnList = new List<List<Node>>();
            List<Node> currentColumn = new List<Node>();
            columnList.Add(currentColumn);
            layout = nodes[0].Layout;
            double columnEnd = layout.X + layout.Width;
            currentColumn.Add(nodes[0]);
            for (int j = 1; j < nodes.Length; j++) {
                Node node = nodes[j];
                NodeLayout l = node.Layout;
                double nodeEnd = l.X + l.Width;
                if (l.X >= columnEnd) {
                    currentColumn = new List<Node>();
                    columnList.Add(currentColumn);
                    columnEnd = nodeEnd;
                } else if (nodeEnd > columnEnd) {
                    columnEnd = nodeEnd;
                }
                currentColumn.Add(node);
                columnMapper[node] = columnList.Count - 1;
                columns = Math.Max(columns, currentColumn.Count);
            }

            // Without a conflict the grid has one row per horizontal band and one column per
            // vertical band.
            int rList = rowList.Count;
            int cList = columnList.Count;
            bool searchConflict = true;
            // searchConflict stays true only if no two nodes share the same band pair.
            foreach (Node n in graph.Nodes) {
                int r = rowMapper[n];
                int c = columnMapper[n];
                int index = GetAssignmentIndex(columnList.Count, r, c);
                if (!indexMap.ContainsKey(index)) {
                    indexMap[index] = n;
                } else {
                    searchConflict = false;
                    break;
                }
            }
            if (!searchConflict) {
                // On a conflict, one band direction becomes the grid's lines and nodes are packed
                // in order within each line. The direction chosen is the one whose band count
                // differs less from the size of its largest band.
                int colDif = Math.Abs(rowList.Count - rows);
                int rowDif = Math.Abs(columnList.Count - columns);
                rList = 0;
                cList = 0;
                if (colDif < rowDif) {
                    //grid with rows of equal size
                    int index = 0;
                    // Each horizontal band becomes a grid row, filled left to right by its nodes
                    // sorted by X.
                    foreach (List<Node> row in rowList) {
                        W3.CollectionUtils.Sort(row, new XCoordinateComparer());
                        int j = 0;
                        foreach (Node n in row) {
                            indexMap[GetAssignmentIndex(rows, index, j)] = n;
                            rList = Math.Max(index + 1, rList);
                            cList = Math.Max(j + 1, cList);
                            j++;
                        }
                        index++;
                    }
                } else {
                    //grid with columns of equal size
                    int index = 0;
                    // Each vertical band becomes a grid column, filled top to bottom by its nodes
                    // sorted by Y.
                    foreach (List<Node> col in columnList) {
                        W3.CollectionUtils.Sort(col, new YCoordinateComparer());
                        int j = 0;
                        foreach (Node n in col) {
                            indexMap[GetAssignmentIndex(columnList.Count, j, index)] = n;
                            rList = Math.Max(j + 1, rList);
                            cList = Math.Max(index + 1, cList);
                            j++;
                        }
                        index++;
                    }
                }
            }

            // create new rows and columns from template row and column
            LayoutGrid.Row row2 = grid.GetRow(0);
            LayoutGrid.Column column2 = grid.GetColumn(0);
            // The templates were taken just before clearing; each new row and column copies their
            // settings when they existed.
            grid.GetRows().Clear();
            grid.GetColumns().Clear();
            for (int j = 0; j < rList; j++) {
                LayoutGrid.Row r = grid.AddRow(0, 0);
                if (row2 != null) {
                    CopyRowDimensions(r, row2);
                }
            }
            for (int j = 0; j < cList; j++) {
                LayoutGrid.Column co = grid.AddColumn(0, 0);
                if (column2 != null) {
                    CopyColumnDimensions(co, column2);
                }
            }
            // Ensures the new cells can be stored, so FromSketch nodes reach AssignCellsToNodes
            // with fixed cells.
            if (_cellDescriptorMapper == null) {
                _cellDescriptorMapper = Mappers.CreateMapper<Node, LayoutGrid.CellDescriptor>();
            }
            // create new cell descriptors that point to new rows/columns
            for (int j = 0; j < rList*cList; j++) {
                // Keys are decoded with cList as the row length; only keys yielding a node get a
                // descriptor.
                Node node = indexMap[j];
                if (node != null) {
                    int[] indices = CalculateRowAndColumnIndex(j, cList);
                    LayoutGrid.CellDescriptor cellDescriptor = grid.CreateCellDescriptor(indices[0], indices[1]);
                    _cellDescriptorMapper[node] = cellDescriptor;
                }
            }
        }

        /// <summary>
        /// Copies every size and position setting of the template, including IndexFixed and
        /// Tightness.
        /// </summary>
        private static void CopyColumnDimensions(LayoutGrid.Column column, LayoutGrid.Column template) {
            column.MinimumWidth = template.MinimumWidth;
            column.RightPadding = template.RightPadding;
            column.LeftPadding = template.LeftPadding;
            column.Width = template.Width;
            column.Position = template.Position;
            column.Tightness = template.Tightness;
            column.IndexFixed = template.IndexFixed;
        }

        private static void CopyRowDimensions(LayoutGrid.Row row, LayoutGrid.Row template) {
            row.MinimumHeight = template.MinimumHeight;
            row.BottomPadding = template.BottomPadding;
            row.TopPadding = template.TopPadding;
            row.Height = template.Height;
            row.Position = template.Position;
            row.Tightness = template.Tightness;
            row.IndexFixed = template.IndexFixed;
        }

        //update positions of the rows and columns,
        //update positions of the nodes based on the determined rows and columns
        private void UpdatePositions(LayoutGrid grid) {
            // Walks slots row-major, keeping a running x that restarts at each row and a running y
            // that grows by each finished row's height. Example: widths 50 and 40 with row heights
            // 30 and 20 put the cells at x 0 and 50, and y 0 and 30. Each node goes to its cell
            // corner plus its stored offsets.
            int columnCount = grid.Columns.Count;
            double columnX = 0;
            double rowY = 0;
            for (int i = 0; i < _descriptorArray.Length; i++) {
                LayoutGrid.CellDescriptor cellDescriptor = _descriptorArray[i];
                Node node = _nodeInCellArray[i];
                if (node != null) {
                    double y = rowY + _nodeYOffsetMapper[node];
                    node.Layout.SetLocation(columnX + _nodeXOffsetMapper[node], y);
                }
                // Every slot has a descriptor after AssignCellsToNodes, occupied or not.
                LayoutGrid.Column column = cellDescriptor.Column;
                column.Position = columnX;
                columnX += column.Width;
                // At the last column the row gets its position, y advances and x restarts.
                if (column.Index == columnCount - 1) {
                    LayoutGrid.Row r = cellDescriptor.Row;
                    r.Position = rowY;
                    rowY += r.Height;
                    columnX = 0;
                }
            }
        }

        /// <summary>
        /// Uses the node's own descriptor when graph data provides one, otherwise
        /// DefaultNodeDescriptor.
        /// </summary>
        private TabularLayoutNodeDescriptor GetNodeDescriptor([NotNull] Node n)
        {
            if (_nodeDescriptorMapper == null || _nodeDescriptorMapper[n] == null)
            {
                return _nodeDescriptor;
            }
            return _nodeDescriptorMapper[n];
        }

        /// <summary>
        /// Smallest box around the node and all its labels. Example: node 0..40 wide with a label
        /// from −10 to 20 gives x −10 and width 50.
        /// </summary>
        private static RectD GetLabelBounds([NotNull] Node n)
        {
            NodeLayout layout = n.Layout;
            double minx = layout.X, maxx = layout.X + layout.Width, miny = layout.Y, maxy = layout.Y + layout.Height;
            foreach (NodeLabel l in n.Labels)
            {
                RectD labelBounds = l.Layout.GetBounds();
                minx = Math.Min(minx, labelBounds.X);
                maxx = Math.Max(maxx, labelBounds.X + labelBounds.Width);
                miny = Math.Min(miny, labelBounds.Y);
                maxy = Math.Max(maxy, labelBounds.Y + labelBounds.Height);
            }
            return new RectD(minx, miny, maxx - minx, maxy - miny);
        }

        /// <summary>
        /// Row-major slot: rowSize is the number of columns per row, so row 2 and column 1 with 4
        /// columns give 9.
        /// </summary>
        private static int GetAssignmentIndex(int rowSize, int row, int column) {
            return row*rowSize + column;
        }

        /// <summary>
        /// Inverse of GetAssignmentIndex: slot 9 with 4 columns gives row 2 and column 1.
        /// </summary>
        private static int[] CalculateRowAndColumnIndex(int assignmentIndex, int columnCount) {
            int row = assignmentIndex / columnCount;
            int column = assignmentIndex - (row*columnCount);
            return new[]{row, column};
        }

        /// <summary>
        /// Graph data key for per-node descriptors read by GetNodeDescriptor.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<TabularLayoutNodeDescriptor> NodeDescriptorDataKey = W3.LayoutDataKeys.TabularNodeDescriptorDataKey;
        /// <summary>
        /// Graph data key for the comparison that orders free nodes; when set, it also turns off
        /// the edge-aware path.
        /// </summary>
        [NotNull]
        internal static readonly ValueDataKey<Comparison<Node>> NodeComparisonKey = W3.LayoutDataKeys.TabularFreeNodeComparisonDataKey;
        /// <summary>
        /// Graph data key whose node data receives the final cell descriptors and also seeds
        /// RetrieveNodeCells.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<LayoutGrid.CellDescriptor> LayoutGridCellDescriptorResultDataKey = W3.LayoutDataKeys.TabularLayoutGridCellDescriptorResultDataKey;

        /// <summary>
        /// MaxValue means unlimited.
        /// </summary>
        private TimeSpan _stopDuration = TimeSpan.MaxValue;

        private readonly LayoutStageStack _layoutStages = new LayoutStageStack();
        private TabularLayoutNodeDescriptor _nodeDescriptor;
        private IMapper<Node, TabularLayoutNodeDescriptor> _nodeDescriptorMapper;
        /// <summary>
        /// Slot arrays of length rows×columns, indexed row-major, are set per run by
        /// AssignCellsToNodes.
        /// </summary>
        private Node[] _nodeInCellArray;
        private LayoutGrid.CellDescriptor[] _descriptorArray;
        private IMapper<Node, LayoutGrid.CellDescriptor> _cellDescriptorMapper;
        /// <summary>
        /// Offsets of each node from its cell's corner, written by the height and width passes and
        /// read by UpdatePositions.
        /// </summary>
        private IMapper<Node, double> _nodeXOffsetMapper;
        private IMapper<Node, double> _nodeYOffsetMapper;
        private DateTime _start;
        private LayoutGrid _initialGrid;

        /// <summary>
        /// Orders nodes by their top edge.
        /// </summary>
        private sealed class YCoordinateComparer : IComparer<Node>
        {
            public int Compare(Node first, Node second)
            {
                NodeLayout firstLayout = first.Layout;
                NodeLayout secondLayout = second.Layout;
                return W3.IEnumerableExtensions.Compare(firstLayout.Y, secondLayout.Y);
            }
        }

        /// <summary>
        /// Orders nodes by their left edge.
        /// </summary>
        private sealed class XCoordinateComparer : IComparer<Node>
        {
            public int Compare(Node first, Node second)
            {
                NodeLayout firstLayout = first.Layout;
                NodeLayout secondLayout = second.Layout;
                return W3.IEnumerableExtensions.Compare(firstLayout.X, secondLayout.X);
            }
        }

        /// <summary>
        /// Offset of a hidden descendant from its top-level group's corner, together with that
        /// group.
        /// </summary>
        private sealed class GroupNodeInfo
        {
            internal readonly double X;
            internal readonly double Y;
            internal readonly Node GroupNode;

            public GroupNodeInfo(double x, double y, Node groupNode)
            {
                X = x;
                Y = y;
                GroupNode = groupNode;
            }
        }
    }
}
