/*
 * Fits the hierarchical layout to a layout grid. It gives the grid columns used by nodes
 * consecutive indices and reorders each layer so nodes follow those indices. It rebuilds the
 * layering when it contradicts the grid rows, gives each layer a row, and dissolves groups whose
 * children lie in different rows. IncreaseLayerRanksForColumnContraints, ColumnCount and GetColumn
 * read the flag and sorted column array that only InsertPseudoColumns sets, so before it runs they
 * see no columns. Before sorting a layer, ComputeColumnIndices fills in indices for group border
 * nodes through ColumnGroupInfo bounds. The row steps build a structure graph of a layer chain and
 * a row-boundary chain and then test it for cycles or sort it topologically.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Grid;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Provides functions for the processing of the <see cref="LayoutGrid"/> features of
    /// the hierarchical layout.
    /// </summary>
    internal sealed class LayoutGridHandler
    {
        /// <summary>
        /// Set by InsertPseudoColumns once at least one node has a column; while false,
        /// IncreaseLayerRanksForColumnContraints returns at once.
        /// </summary>
        private bool isolateLayerIndicesNeeded = false;
        /// <summary>
        /// Distinct columns in ascending order, each at the position of the index
        /// InsertPseudoColumns gave it; null until a node with a column is found, which ColumnCount
        /// and GetColumn treat as no columns.
        /// </summary>
        private LayoutGrid.Column[] sortedColumns = null;

        public LayoutGridHandler()
        {
        }

        internal bool IsolateLayerIndicesNeeded()
        {
            return isolateLayerIndicesNeeded;
        }

        /// <summary>
        /// Sorts the nodes of each layer according to the indices of the
        /// <see cref="LayoutGrid.Column"/>s they are assigned to.
        /// </summary>
        /// <param name="graph">the graph the <paramref name="context"/> refers to</param>
        /// <param name="context">the current context</param>
        public void IncreaseLayerRanksForColumnContraints(
            LayoutGraph graph,
            HierarchicalLayoutContext context)
        {
            if (!IsolateLayerIndicesNeeded())
            {
                return;
            }
            // Column index per node index, -1 for nodes without a column; ComputeColumnIndices
            // then fills in group border nodes, and the loop below overwrites the remaining -1
            // entries of layers that need sorting.
            int[] colIndices = new int[graph.Nodes.Count];
            foreach(Node v in graph.Nodes)
            {
                LayoutGrid.Column column = context.GetNodeContext(v).Column;
                colIndices[v.Index] = column != null ? column.Index : -1;
            }
            Node[] nodesBuffer = null;
            // Arrange nodes contained in each layer according to their column index.
            ComputeColumnIndices(context, colIndices);
            for (int index = 0; index < context.Layers.Count; index++)
            {
                HierarchicalLayoutLayer current = context.Layers[index];
                // Stays true while the nodes with a column index appear with non-decreasing
                // indices in layer order, ignoring nodes with -1. Example: indices 0, -1, 2, 2
                // keep it true, while 2, -1, 0 set it false at the third node, so only that layer
                // is sorted.
                bool sortOrderShiftNecessary = true;
                int l = -1;
                for (ListCell<Node> cell = current.Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    int colIndex = colIndices[node.Index];
                    if (colIndex >= 0)
                    {
                        if (colIndex < l)
                        {
                            sortOrderShiftNecessary = false;
                            break;
                        }
                        else
                        {
                            l = colIndex;
                        }
                    }
                }
                if (sortOrderShiftNecessary)
                {
                    // The nodes of the current layer are arranged with respect to increasing column indices.
                    // nothing to do
                    continue;
                }

                // Set individual column indices for virtual nodes to avoid problems while sorting
                // and store all nodes in an extra array in layer order.
                int lastIndex = -1;
                // The buffer is reused across layers and only regrown when a layer has more nodes
                // than it holds, so only its first layerNodesCount entries are meaningful.
                if (nodesBuffer == null || nodesBuffer.Length < current.Nodes.Count)
                {
                    nodesBuffer = new Node[current.Nodes.Count];
                }
                int layerNodesCount = 0;
                ListCell<Node> it = current.Nodes.FirstCell;
                while (it != null)
                {
                    Node node = it.Info;
                    int nodeIndex = node.Index;
                    int colIndex = colIndices[nodeIndex];
                    HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                    // A node without a column inherits lastIndex, the running index of the nodes
                    // before it, so it sorts next to its predecessor; nodes before the first
                    // indexed node keep -1 and sort to the front. Example: indices 2, -1, 0 become
                    // 2, 2, 0, so the third node sorts before the other two.
                    if (colIndex < 0)
                    {
                        colIndices[nodeIndex] = lastIndex;
                    }
                    else if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
                    {
                        lastIndex = colIndex;
                    }
                    else
                    {
                        lastIndex = Math.Max(lastIndex, colIndex);
                    }
                    nodesBuffer[layerNodesCount] = node;
                    it = it.Next;
                    ++layerNodesCount;
                }
                // Sort the nodes of current layer with respect to the associated column indices.
                ArrayHelper.Sort(nodesBuffer, 0, layerNodesCount, (o1, o2) => colIndices[o1.Index].CompareTo(colIndices[o2.Index]));
                // Update order of nodes in current layer.
                layerNodesCount = 0;
                // Writes the sorted nodes back into the existing list cells, so the list keeps its
                // cells and length while its contents take the new order.
                ListCell<Node> cell1 = current.Nodes.FirstCell;
                while (cell1 != null)
                {
                    cell1.Info = nodesBuffer[layerNodesCount];
                    cell1 = cell1.Next;
                    ++layerNodesCount;
                }
                // The cells were changed directly, so the reordered list is handed to
                // SetNodeOrder.
                current.SetNodeOrder(current.Nodes);
            }
        }

        /// <summary>
        /// Assigns column indices to the group begin and group end nodes that have none. The index of such a node
        /// is bounded by the column indices of the nodes ahead of and behind it in its layer.
        /// </summary>
        /// <param name="context">the layered layout context</param>
        /// <param name="columnIndices">the column indices per node index, to be updated</param>
        private void ComputeColumnIndices(HierarchicalLayoutContext context, int[] columnIndices)
        {
            // One ColumnGroupInfo per group node, shared by all layers, so bounds from a group's
            // border nodes in different layers combine into one index for all of them.
            DictionaryMap<Node, ColumnGroupInfo> columnGroupInfos = new DictionaryMap<Node, ColumnGroupInfo>();
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            for (int l = 0; l < layers.Count; l++)
            {
                HierarchicalLayoutLayer layer = layers[l];
                // Groups whose end node was seen and that wait for the next indexed node to bound
                // them from above. Both lists start empty in every layer, so a group end with no
                // indexed node after it in its layer leaves that side unbounded.
                YList<Node> groupNodesAhead = new YList<Node>();
                YList<Node> groupNodesBehind = new YList<Node>();
                // Index of the last node with a column in this layer, and of the last group border
                // node that had one; -1 until such a node is met, and a lower bound of -1 never
                // raises the starting bound of 0.
                int normalInaheadIdx = -1;
                int normalBehindIdx = -1;
                for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    HierarchicalLayoutNodeContext ctx = context.GetNodeContext(node);
                    int idx = node.Index;
                    HierarchicalLayoutNodeType t = ctx.Type;
                    // An indexed node closes the pending group ends as their upper bound; if it is
                    // itself a group border node, it is also the outer upper bound for the groups
                    // waiting in groupNodesBehind.
                    if (columnIndices[idx] >= 0)
                    {
                        normalInaheadIdx = columnIndices[idx];
                        UpdateUpperBounds(groupNodesAhead, columnGroupInfos, normalInaheadIdx);
                        groupNodesAhead.Clear();
                        if (t == HierarchicalLayoutNodeType.GroupBegin || t == HierarchicalLayoutNodeType.GroupEnd)
                        {
                            normalBehindIdx = normalInaheadIdx;
                            UpdateOuterUpperBounds(groupNodesBehind, columnGroupInfos, normalBehindIdx);
                            groupNodesBehind.Clear();
                        }
                    }
                    else if (t == HierarchicalLayoutNodeType.GroupBegin || t == HierarchicalLayoutNodeType.GroupEnd)
                    {
                        // An unindexed border node joins its group's info, so AssignIndex later
                        // writes one shared index to every such node of that group.
                        Node gn = ctx.GroupNode;
                        ColumnGroupInfo gif = GetColumnGroupInfo(gn, columnGroupInfos);
                        gif.Add(node);
                        // A group begin takes the indexed nodes ahead of it as lower bounds; a
                        // group end waits in both lists for the next indexed node to supply upper
                        // bounds.
                        if (t == HierarchicalLayoutNodeType.GroupBegin)
                        {
                            gif.UpdateLowerBound(normalInaheadIdx);
                            gif.UpdateOuterLowerBound(normalBehindIdx);
                        }
                        else
                        {
                            groupNodesAhead.Add(gn);
                            groupNodesBehind.Add(gn);
                        }
                    }
                }
            }
            // set definitive column index for the group nodes
            foreach (ColumnGroupInfo columnGroupInfo in columnGroupInfos.Values)
            {
                // Runs only after every layer is scanned, because bounds from later layers can
                // still change a group's index.
                columnGroupInfo.AssignIndex(columnIndices);
            }
        }

        /// <summary>
        /// Returns the <see cref="ColumnGroupInfo"/> of the given group node, creating it if there is none yet.
        /// </summary>
        private static ColumnGroupInfo GetColumnGroupInfo(Node groupNode, DictionaryMap<Node, ColumnGroupInfo> columnGroups)
        {
            // A null result means the group has no info yet; the new one is stored so later border
            // nodes of the same group add to it.
            ColumnGroupInfo info = columnGroups[groupNode];
            if (info != null)
            {
                return info;
            }
            ColumnGroupInfo newInfo = new ColumnGroupInfo();
            columnGroups[groupNode] = newInfo;
            return newInfo;
        }

        /// <summary>
        /// Returns the number of distinct columns.
        /// </summary>
        internal int ColumnCount()
        {
            // Null when InsertPseudoColumns has not run or found no node with a column.
            if (sortedColumns == null)
            {
                return 0;
            }
            return sortedColumns.Length;
        }

        /// <summary>
        /// Updates the upper bounds of the given group nodes' <see cref="ColumnGroupInfo"/>s.
        /// </summary>
        /// <param name="groupNodes">the group nodes to update</param>
        /// <param name="columnGroups">a map connecting <tt>Node</tt>s and <see cref="ColumnGroupInfo"/> instances</param>
        /// <param name="norm">the column index of the next node</param>
        private static void UpdateUpperBounds(YList<Node> groupNodes, DictionaryMap<Node, ColumnGroupInfo> columnGroups, int norm)
        {
            foreach (Node node in groupNodes)
            {
                // Every listed group got its info from GetColumnInfo before it was added, so this
                // lookup finds an entry.
                columnGroups[node].UpdateUpperBound(norm);
            }
        }

        /// <summary>
        /// Updates the outer upper bounds of the given group nodes' <see cref="ColumnGroupInfo"/>s.
        /// </summary>
        /// <param name="groupNodes">the group nodes to update</param>
        /// <param name="columnGroups">a map connecting <tt>Node</tt>s and <see cref="ColumnGroupInfo"/> instances</param>
        /// <param name="norm">the column index of the next group node</param>
        private static void UpdateOuterUpperBounds(YList<Node> groupNodes, DictionaryMap<Node, ColumnGroupInfo> columnGroups, int norm)
        {
            foreach (Node node in groupNodes)
            {
                columnGroups[node].UpdateOuterUpperBound(norm);
            }
        }

        /// <summary>
        /// Collects the <see cref="LayoutGrid.Column"/>s the nodes are assigned to, sorts them and
        /// assigns consecutive indices to the distinct ones.
        /// </summary>
        /// <param name="context">the context to retrieve the model data</param>
        public void InsertPseudoColumns(HierarchicalLayoutContext context)
        {
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            // One entry per node with a column, so a column used by several nodes appears several
            // times.
            IList<LayoutGrid.Column> columns = new List<LayoutGrid.Column>();
            for (int l = 0; l < layers.Count; l++)
            {
                HierarchicalLayoutLayer layer = layers[l];
                for (ListCell<Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    LayoutGrid.Column gridColumn = context.GetNodeContext(node).Column;
                    if (gridColumn != null)
                    {
                        columns.Add(gridColumn);
                    }
                }
            }

            if (columns.Count > 0)
            {
                // Sized for the case where all entries are distinct; only the first count + 1
                // slots end up used.
                LayoutGrid.Column[] tmpArray = new LayoutGrid.Column[columns.Count];
                // Any node with a column turns on the sorting step in
                // IncreaseLayerRanksForColumnContraints.
                isolateLayerIndicesNeeded = true;

                // After sorting, columns that compare equal are adjacent, so the loop can give
                // them one index by comparing each column only with its predecessor.
                Sorting.MergeSort(columns);
                int count = 0;

                LayoutGrid.Column last = columns[0];
                tmpArray[count] = last;
                last.SetIndex(count);

                for (int i = 1; i < columns.Count; ++i)
                {
                    LayoutGrid.Column col = columns[i];
                    // Only a column greater than its predecessor opens a new index; equal ones,
                    // including repeats of the same column, reuse count and are not stored again.
                    // Example: A, A, B, C, C get indices 0, 0, 1, 2, 2 and sortedColumns becomes
                    // A, B, C.
                    if (col.CompareTo(last) > 0)
                    {
                        ++count;
                        tmpArray[count] = col;
                    }
                    col.SetIndex(count);
                    last = col;
                }
                // count is the last index used, so count + 1 distinct columns are copied.
                sortedColumns = new LayoutGrid.Column[count + 1];
                Array.Copy(tmpArray, 0, sortedColumns, 0, sortedColumns.Length);
            }

        }

        /// <summary>
        /// Returns the <see cref="LayoutGrid.Column"/> with the given <paramref name="index"/>.
        /// </summary>
        /// <param name="index">the index</param>
        /// <returns>the <see cref="LayoutGrid.Column"/> with the given <paramref name="index"/></returns>
        internal LayoutGrid.Column GetColumn(int index)
        {
            // An index outside the stored range, or any index while no columns exist, gives null
            // instead of throwing.
            if (sortedColumns == null || index < 0 || index >= sortedColumns.Length)
            {
                return null;
            }
            return sortedColumns[index];
        }

        /// <summary>
        /// Returns the columns the nodes are assigned to. In a grouped graph, nodes inside groups without
        /// a column of their own get the column of their nearest ancestor group that has one.
        /// </summary>
        /// <param name="graph">the graph to layout</param>
        /// <returns>the columns of the nodes</returns>
        internal IMapper<Node, LayoutGrid.Column> RetrieveCellColumns(LayoutGraph graph)
        {
            // Per-node column data registered under ColumnDataKey; without it the method returns
            // null.
            IMapper<Node, LayoutGrid.Column> columns = graph.Context.GetItemData<LayoutGrid.Column>(HierarchicalLayoutCore.ColumnDataKey);
            if (columns != null)
            {
                // Only grouped graphs need merging; otherwise the registered mapper itself is
                // returned.
                if (LayoutGraphHelper.IsGrouped(graph))
                {
                    MergeDataCallback callback = new MergeDataCallback(columns);
                    callback.InitGroupStructure(graph);
                    // Each top-level group passes its own column, possibly null, as the inherited
                    // value for its subtree.
                    foreach (Node group in callback.TopLevelGroupNodes())
                    {
                        callback.InitDP(group, callback.GetColumnIndexRectangle(group));
                    }
                    callback.FinishInitialization();
                    // A new mapper: leaves hold their own column or that of their nearest ancestor
                    // group with one, empty groups hold the inherited column, and non-empty groups
                    // get no entry.
                    return callback.data;
                }
                else
                {
                    return columns;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks whether the layering is consistent with the rows of the grid. If it is not, all layers are
        /// removed and the nodes are assigned to new layers ordered by their rows.
        /// </summary>
        internal static void AddDynamicEdges(
            LayoutGraph graph,
            HierarchicalLayoutContext context,
            LayoutGrid grid)
        {
            // Holds the data the comparison lambda below reads.
            CellColumn cellColumn = new CellColumn();
            if (!LayoutGrid.IsLayoutGridFeatureUsed(graph, grid))
            {
                return;
            }

            // The structure graph gets a chain of row boundaries, one more than the rows so that
            // boundary k lies before row k, and a chain of the current layers in order.
            LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
            Node[] columnDummyNodes = new Node[grid.GetRows().Count + 1];
            for (int i = 0; i < columnDummyNodes.Length; ++i)
            {
                columnDummyNodes[i] = structureGraph.CreateNode();
                if (i > 0)
                {
                    structureGraph.CreateEdge(columnDummyNodes[i - 1], columnDummyNodes[i]);
                }
            }
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            Node[] rowDummyNodes = new Node[layers.Count];
            for (int i = 0; i < rowDummyNodes.Length; ++i)
            {
                rowDummyNodes[i] = structureGraph.CreateNode();
                if (i > 0)
                {
                    structureGraph.CreateEdge(rowDummyNodes[i - 1], rowDummyNodes[i]);
                }
            }
            cellColumn.cellDescriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);

            cellColumn.nodeLayerIndices = zaldaNia.Utils.Mappers.CreateMapper<Node, int>();
            // Nodes without a fixed cell are ranked by the average minimum row index of the nodes
            // with a fixed cell in their layer.
            cellColumn.layerDefaultColumnIndices = new int[layers.Count];
            // Carried over between layers: a layer without fixed nodes reuses the previous layer's
            // default, and 0 is used until a layer has one.
            int averageColumnIndex = 0;
            for (int i = 0; i < layers.Count; ++i)
            {
                HierarchicalLayoutLayer layer = layers[i];
                // count of nodes with a fixed cell
                int interestingEntities = 0;
                // sum of their minimum row indices
                int columnIndexSum = 0;
                foreach (Node node in layer.Nodes)
                {

                    RowColumn p = RowColumn.GetRowColumn(node, graph);
                    // Each node ties its layer between the boundary before its first row and the
                    // boundary after its last row; the layering fits the rows exactly when these
                    // edges and both chains form no cycle.
                    structureGraph.CreateEdge(columnDummyNodes[p.GetMinRow()], rowDummyNodes[i]);
                    structureGraph.CreateEdge(rowDummyNodes[i], columnDummyNodes[p.GetMaxRow() + 1]);
                    cellColumn.nodeLayerIndices[node] = i;

                    // Only nodes with a non-dynamic descriptor count toward the average; without a
                    // descriptor map no node counts.
                    LayoutGrid.CellDescriptor cd = cellColumn.cellDescriptors != null ? cellColumn.cellDescriptors[node] : null;
                    if (cd != null && !cd.IsDynamic)
                    {
                        columnIndexSum += p.GetMinRow();
                        ++interestingEntities;
                    }
                }
                if (interestingEntities > 0)
                {
                    // Integer division truncates. Example: fixed nodes in rows 2 and 3 give (2 +
                    // 3) / 2 = 2 as the default for the other nodes of that layer.
                    averageColumnIndex = columnIndexSum / interestingEntities;
                }
                cellColumn.layerDefaultColumnIndices[i] = averageColumnIndex;
            }
            // Acyclic means a topological order exists in which each layer lies within the rows of
            // all its nodes, so the layering is kept. Cycle example: layer 0 holds a node in row 1
            // and layer 1 a node in row 0; layer 0 precedes layer 1, layer 1 precedes boundary 1,
            // and boundary 1 precedes layer 0.
            if (LayoutGraphAlgorithms.IsAcyclic(structureGraph))
            {
                return;
            }
            // The layering is rebuilt from scratch; the former layer of each node survives in
            // nodeLayerIndices, filled before this removal.
            while (context.Layers.Count > 0)
            {
                context.RemoveLayer(0);
            }
            Node[] topologicalOrdering = graph.Collect_All_Nodes();
            // Orders by row key first, which is the fixed row for a node with a non-dynamic
            // descriptor and otherwise its former layer's default, then by former layer index.
            Comparison<Node> comp = (Node o1, Node o2) =>
            {
                int layerIndex1 = cellColumn.nodeLayerIndices[o1];
                int layerIndex2 = cellColumn.nodeLayerIndices[o2];
                LayoutGrid.CellDescriptor d1 = cellColumn.cellDescriptors != null ? cellColumn.cellDescriptors[o1] : null;
                LayoutGrid.CellDescriptor d2 = cellColumn.cellDescriptors != null ? cellColumn.cellDescriptors[o2] : null;
                int c1 = d1 != null && !d1.IsDynamic ? d1.Row.Index : cellColumn.layerDefaultColumnIndices[layerIndex1];
                int c2 = d2 != null && !d2.IsDynamic ? d2.Row.Index : cellColumn.layerDefaultColumnIndices[layerIndex2];
                int colComp = c1.CompareTo(c2);
                if (colComp == 0)
                {
                    // sort by the former layer index
                    return layerIndex1.CompareTo(layerIndex2);
                }
                return colComp;
            };
            ArrayHelper.Sort(topologicalOrdering, comp);
            int newLayerIndex = 0;
            // The first new layer is created before the loop, so the first node has a layer to
            // join.
            HierarchicalLayoutLayer newLayer = context.InsertLayer(HierarchicalLayoutLayerType.Regular, newLayerIndex);
            for (int i = 0; i < topologicalOrdering.Length; ++i)
            {
                // A nonzero comparison between neighbors starts a new layer, so each distinct pair
                // of row key and former layer becomes one layer, in sorted order. Example: keys
                // (0, layer 1), (0, layer 1), (1, layer 0) give two new layers.
                if (i > 0 && comp(topologicalOrdering[i - 1], topologicalOrdering[i]) != 0)
                {
                    newLayerIndex++;
                    newLayer = context.InsertLayer(HierarchicalLayoutLayerType.Regular, newLayerIndex);
                }
                newLayer.Add(topologicalOrdering[i]);
            }
        }

        /// <summary>
        /// Assigns to each layer the grid row that precedes it in a topological order
        /// of the layers and the row boundaries.
        /// </summary>
        internal static void SetupLayerIndices(
            LayoutGraph graph,
            HierarchicalLayoutContext context)
        {
            // Without a layout grid no layer gets a row.
            LayoutGrid columns = LayoutGraphHelper.GetLayoutGrid(graph);
            if (columns == null)
            {
                return;
            }
            LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
            IMapper<Node, HelperRowColumn> nodeHelper = zaldaNia.Utils.Mappers.CreateMapper<Node, HelperRowColumn>();
            IReadOnlyList<HierarchicalLayoutLayer> layers = context.Layers;
            // Layer helpers form a chain in layer order and wrap their layer, so the walk below
            // can store the row in it.
            Node[] layerHelpers = new Node[layers.Count];
            for (int i = 0; i < layerHelpers.Length; ++i)
            {
                layerHelpers[i] = structureGraph.CreateNode();
                nodeHelper[layerHelpers[i]] = new RowReferenceWrapper(layers[i]);
                if (i > 0)
                {
                    structureGraph.CreateEdge(layerHelpers[i - 1], layerHelpers[i]);
                }
            }
            // Rows are placed by Row.Index, so their indices are expected to run from 0 to the row
            // count minus one.
            LayoutGrid.Row[] rows = new LayoutGrid.Row[columns.GetRows().Count];
            foreach (LayoutGrid.Row row in columns.GetRows())
            {
                rows[row.Index] = row;
            }
            // One boundary helper more than there are rows; helper k carries row k and the last
            // one carries null.
            Node[] columnHelpers = new Node[rows.Length + 1];
            for (int i = 0; i < columnHelpers.Length; ++i)
            {
                columnHelpers[i] = structureGraph.CreateNode();
                LayoutGrid.Row row = (i < rows.Length) ? rows[i] : null;
                nodeHelper[columnHelpers[i]] = new RowHelper(row);
                if (i > 0)
                {
                    structureGraph.CreateEdge(columnHelpers[i - 1], columnHelpers[i]);
                }
            }

            for (int i = 0; i < layers.Count; ++i)
            {
                foreach (Node node in layers[i].Nodes)
                {
                    RowColumn minMaxIndex = RowColumn.GetRowColumn(node, graph);
                    // The same edges as in AddDynamicEdges: each node's layer lies between the
                    // boundary of its first row and the boundary after its last row.
                    structureGraph.CreateEdge(columnHelpers[minMaxIndex.GetMinRow()], layerHelpers[i]);
                    structureGraph.CreateEdge(layerHelpers[i], columnHelpers[minMaxIndex.GetMaxRow() + 1]);
                }
            }

            // Walking the topological order, each layer takes the row of the last boundary before
            // it. Boundary minRow precedes the layer and boundary maxRow + 1 follows it, so that
            // row lies between minRow and maxRow for every node of the layer; a layer ahead of
            // every boundary gets null.
            YList<Node> topologyOrder = TopologicalSorting.SortTopologically(structureGraph);
            LayoutGrid.Row lastRow = null;
            foreach (Node n in topologyOrder)
            {
                HelperRowColumn hrc = nodeHelper[n];
                if (hrc.IsColumnHelper())
                {
                    lastRow = hrc.GetRow();
                }
                else
                {
                    hrc.SetRow(lastRow);
                }
            }
        }

        /// <summary>
        /// Dissolves and hides the groups whose children lie in different rows. Every other group gets the cell of
        /// its children, and spanning cells of its children are reduced to single cells.
        /// </summary>
        /// <param name="graph">the graph to process</param>
        /// <param name="grid">the layout grid</param>
        /// <param name="hider">the hider used to hide the dissolved groups</param>
        /// <param name="cellDescriptors">the cell descriptors of the nodes</param>
        internal static void HideGrouping(LayoutGraph graph, LayoutGrid grid, LayoutGraphHider hider, DataMap<Node, LayoutGrid.CellDescriptor> cellDescriptors)
        {
            if (grid != null && LayoutGraphHelper.IsGrouped(graph))
            {
                LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
                YList<Node> invisibleGroups = new YList<Node>();

                IMapper<Node, bool> hasMixedContent = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();

                // Post-order handles inner groups before their parents, so a parent sees each
                // child group's result: its mixed flag, or the cell descriptor it was given below.
                foreach (Node group in PostOrderedGroupNodes(grouping))
                {
                    LayoutGrid.CellDescriptor firstVisibleRow = null;

                    foreach (Node child in grouping.GetChildren(group))
                    {
                        LayoutGrid.CellDescriptor cellDesc = cellDescriptors[child];
                        // A dissolved child group makes its parent mixed too, so dissolution
                        // spreads up to every ancestor.
                        if (hasMixedContent[child])
                        {
                            hasMixedContent[group] = true;
                            break;
                        }
                        else if (cellDesc != null && !cellDesc.IsDynamic)
                        {
                            // Only non-dynamic cells count; children without a descriptor or with
                            // a dynamic one never make a group mixed.
                            if (firstVisibleRow == null)
                            {
                                firstVisibleRow = cellDesc;
                            }
                            else if (firstVisibleRow.Row != cellDesc.Row)
                            {
                                // this group has nodes in multiple 
                                // rows. don't keep the group and prevent any 
                                // ancestor groups from being kept
                                hasMixedContent[group] = true;
                                break;
                            }
                        }
                    }
                    if (hasMixedContent[group])
                    {
                        // A mixed group loses its children, whose parent is set to null, and is
                        // hidden together with the others after the loop.
                        foreach (Node child in grouping.GetChildren(group))
                        {
                            graph.SetParent(child, null);
                        }
                        invisibleGroups.Add(group);
                    }
                    else
                    {
                        // A kept group takes the cell of its first fixed child, or null when it
                        // has none, and its parent compares rows with that cell.
                        cellDescriptors[group] = firstVisibleRow;
                        foreach (Node child in grouping.GetChildren(group))
                        {
                            LayoutGrid.CellDescriptor cdDesc = cellDescriptors.Get(child);
                            // Spanning cells of children become the single cell at their
                            // descriptor's Row and Column.
                            if (cdDesc != null && !cdDesc.IsDynamic && cdDesc.IsSpanning)
                            {
                                cellDescriptors[child] = grid.CreateCellDescriptor(cdDesc.Row, cdDesc.Column);
                            }
                        }
                    }
                }
                // Hidden in one call after all groups are processed, so the grouping view is read
                // while every group is still present.
                hider.HideNodes(invisibleGroups);
            }
        }

        /// <summary>
        /// Sorts the group nodes in post-order.
        /// </summary>
        /// <param name="grouping">the grouping structure to process</param>
        /// <returns>post-ordered group nodes of the given grouping structure</returns>
        private static YList<Node> PostOrderedGroupNodes(LayoutGraphGrouping grouping)
        {
            YList<Node> groups = new YList<Node>();
            // A group's children are queued only after the group itself is taken, so every group
            // is found before its descendant groups; AddFirst reverses that order and puts
            // descendants first. Non-group nodes are taken and dropped.
            YList<Node> queue = grouping.GetChildren(grouping.Root).ToYList();
            while (queue.Count != 0)
            {
                Node item = queue.Pop();
                if (grouping.IsGroupNode(item))
                {
                    groups.AddFirst(item);
                    queue.AddAll(grouping.GetChildren(item));
                }
            }
            return groups;
        }

        /// <summary>
        /// Gathers bounds on the column index for one group's border nodes that have none of their
        /// own. Inner bounds come from any indexed neighbor, outer bounds only from indexed group
        /// border nodes, and each outer update also updates the inner bounds.
        /// </summary>
        private sealed class ColumnGroupInfo
        {
            public ColumnGroupInfo()
            {
                nodes = new YList<Node>();
            }

            internal void Add(Node n)
            {
                nodes.Add(n);
            }

            internal void UpdateLowerBound(int r)
            {
                // A lower bound above the current upper bound is ignored, so lowerBound never
                // exceeds upperBound.
                if (upperBound >= r)
                    lowerBound = Math.Max(lowerBound, r);
            }

            internal void UpdateUpperBound(int r)
            {
                // Likewise an upper bound below the current lower bound is ignored.
                if (lowerBound <= r)
                    upperBound = Math.Min(upperBound, r);
            }

            internal void UpdateOuterLowerBound(int r)
            {
                UpdateLowerBound(r);
                // The same guard keeps outerLowerBound at or below outerUpperBound.
                if (outerUpperBound >= r)
                    outerLowerBound = Math.Max(outerLowerBound, r);
            }

            internal void UpdateOuterUpperBound(int r)
            {
                UpdateUpperBound(r);
                if (outerLowerBound <= r)
                    outerUpperBound = Math.Min(outerUpperBound, r);
            }

            internal void AssignIndex(int[] ids)
            {
                if (outerUpperBound < outerLowerBound)
                    throw new InvalidOperationException();
                int r;
                // Picks lowerBound clamped into the outer range. Example: lower 3 with outer range
                // 1 to 2 gives 2; lower 0 with outer range 1 to 5 gives 1; with no bounds set,
                // lower 0 and outer range 0 to int.MaxValue give 0.
                if (outerLowerBound <= lowerBound && lowerBound <= outerUpperBound)
                    r = lowerBound;
                else if (lowerBound > outerUpperBound)
                    r = outerUpperBound;
                else
                    r = outerLowerBound;
                // Every collected border node of the group gets the same index.
                foreach (Node node in nodes)
                {
                    ids[node.Index] = r;
                }
            }

            private readonly YList<Node> nodes;

            /// <summary>
            /// Lower bounds start at 0 and upper bounds at int.MaxValue, so a side without bounds
            /// stays open.
            /// </summary>
            private int lowerBound;

            private int outerLowerBound;

            private int upperBound = int.MaxValue;

            private int outerUpperBound = int.MaxValue;
        }

        /// <summary>
        /// Builds a column mapper for a grouped graph in which nodes without a column inherit the
        /// one of their nearest ancestor group that has one, reading groupColumns and writing data.
        /// InitGroupStructure must run before InitDP, since it sets grouping and the top-level
        /// group list.
        /// </summary>
        private sealed class MergeDataCallback
        {
            internal MergeDataCallback(IMapper<Node, LayoutGrid.Column> columns)
            {
                groupColumns = columns;
                data = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, LayoutGrid.Column>();
                groups = new YList<Node>();
            }

            internal LayoutGrid.Column GetColumnIndexRectangle(Node groupNode)
            {
                return groupColumns[groupNode];
            }

            internal void NotifyGroupRow(Node groupNode, LayoutGrid.Column rectangle)
            {
                data[groupNode] = rectangle;
            }

            internal YList<Node> TopLevelGroupNodes()
            {
                return groups;
            }

            /// <summary>
            /// Initializes the callback data structures.
            /// </summary>
            internal void InitGroupStructure(LayoutGraph graph)
            {
                grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
                foreach (Node n in graph.Nodes)
                {
                    if (grouping.IsGroupNode(n))
                    {
                        if (grouping.GetParent(n) == null)
                        {
                            groups.Add(n);
                        }
                    }
                    else
                    {
                        // Non-group nodes start with their own column; InitDP later overwrites
                        // those inside groups.
                        data[n] = groupColumns[n];
                    }
                }
            }

            internal void FinishInitialization()
            {
            }

            internal void InitDP(Node groupNode, LayoutGrid.Column parentData)
            {
                ILinkedItemEnumerable<Node> children = grouping.GetChildren(groupNode);
                // An empty group stores the inherited column for itself; non-empty groups never
                // get an entry.
                if (children.Count == 0)
                {
                    NotifyGroupRow(groupNode, parentData);
                    return;
                }

                foreach (Node node in children)
                {
                    LayoutGrid.Column rect = GetColumnIndexRectangle(node);
                    // A child without a column of its own takes the inherited one and, if it is a
                    // group, passes it on to its own children.
                    if (rect == null)
                    {
                        rect = parentData;
                    }

                    if (grouping.IsGroupNode(node))
                    {
                        InitDP(node, rect);
                    }
                    else
                    {
                        NotifyGroupRow(node, rect);
                    }
                }
            }

            internal readonly IMapper<Node, LayoutGrid.Column> data;
            private readonly IMapper<Node, LayoutGrid.Column> groupColumns;
            private readonly YList<Node> groups;
            private LayoutGraphGrouping grouping;
        }

        /// <summary>
        /// Node data for SetupLayerIndices: row boundaries answer true from IsColumnHelper and
        /// carry their row, while layer wrappers answer false and receive a row.
        /// </summary>
        private abstract class HelperRowColumn
        {
            [System.Runtime.CompilerServices.SpecialName]
            public abstract bool IsColumnHelper();

            [System.Runtime.CompilerServices.SpecialName]
            public virtual LayoutGrid.Row GetRow()
            {
                return row;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public virtual void SetRow(LayoutGrid.Row row)
            {
                this.row = row;
            }

            protected HelperRowColumn()
            {
            }

            private LayoutGrid.Row row;
        }

        private class RowHelper : HelperRowColumn
        {
            internal RowHelper(LayoutGrid.Row row)
            {
                SetRow(row);
            }

            [System.Runtime.CompilerServices.SpecialName]
            public override bool IsColumnHelper()
            {
                return true;
            }
        }

        private class RowReferenceWrapper : HelperRowColumn
        {
            private readonly HierarchicalLayoutLayer layer;

            internal RowReferenceWrapper(HierarchicalLayoutLayer layer)
            {
                this.layer = layer;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public override bool IsColumnHelper()
            {
                return false;
            }

            [System.Runtime.CompilerServices.SpecialName]
            public override void SetRow(LayoutGrid.Row row)
            {
                base.SetRow(row);
                // Also stores the row in the wrapped layer, which is the lasting result of
                // SetupLayerIndices.
                layer.Row = (row);
            }
        }

        /// <summary>
        /// State shared by AddDynamicEdges and its comparison lambda: the former layer of each
        /// node, the cell descriptors (possibly null) and the default row key of each layer.
        /// </summary>
        private sealed class CellColumn
        {
            public IMapper<Node, int> nodeLayerIndices;
            public IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors;
            public int[] layerDefaultColumnIndices;

            public CellColumn()
            {
            }
        }
    }
}
