/*
 * Fits a layout grid's columns and rows to the nodes of a layout graph, or moves nodes into their
 * grid cells. cgHS returns early in three cases: the graph has no grid; every column and row
 * already meets its minimum size, abuts its neighbour and contains its fixed nodes inside the
 * paddings; or new integer column and row boundaries can be solved around the current node
 * positions. Otherwise, a selected-only run re-solves around the nodes that are not laid out and
 * pulls laid-out nodes into their cells. A full run groups nodes per cell, stacks columns and rows
 * from zero with enough room for each group, and moves each group to its cell's center. GridUtils
 * caches each node's cell once, and column and row changes go straight into the grid through the
 * GridElement adapters.
 */
namespace W3
{
    using System;
    using System.Linq;
    using zaldaNia.Utils;
    using ReadOnlyGrouping = zaldaNia.Layout.Graph.LayoutGraphGrouping;
    using Grid = zaldaNia.Layout.Grid.LayoutGrid;
    using GridInterop = W3.GraphPathHelpers;

    /// <summary>
    /// Holds only static entry points and private helpers that pass a GridHelper between them.
    /// </summary>
    internal sealed class LgHQ 
    {
        /// <summary>
        /// Only static members are used, so the private constructor keeps the class from being
        /// instantiated.
        /// </summary>
        private LgHQ()
        {    
        }

        /// <summary>
        /// Runs the full adjustment with onlyCheck set to false, so group bounds are recomputed
        /// first whenever a calculator is given.
        /// </summary>
        public static void WgHi
            (
                zaldaNia.Layout.Graph.LayoutGraph graph,
                bool selectedNodesOnly,
                zaldaNia.Layout.Grouping.IGroupBoundsCalculator groupBoundsCalculator,
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize
            )
        {
            cgHS(graph, selectedNodesOnly, groupBoundsCalculator, node2OrigSize, false);
        }

        /// <summary>
        /// selectedNodesOnly picks the branch taken after the early exits. node2OrigSize, when
        /// given, supplies per-node sizes that replace the current size around the current center,
        /// both in the alignment solves and in FixOverlap. onlyCheck skips only the first group
        /// bounds pass.
        /// </summary>
        public static void cgHS
            (
                zaldaNia.Layout.Graph.LayoutGraph graph,
                bool selectedNodesOnly,
                zaldaNia.Layout.Grouping.IGroupBoundsCalculator groupBoundsCalculator,
                zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize,
                bool onlyCheck
            )
        {
            // Without a layout grid there is nothing to fit, and GridUtils reads columns and rows
            // from that grid.
            if (GridInterop.GetLayoutGrid(graph) is null)
            {
                return;
            }

            // The recursive group layout has no core layout, so applying it only recomputes group
            // bounds through the calculator, with empty groups left out.
            zaldaNia.Layout.Grouping.RecursiveGroupLayout recursiveGroupLayout =
                new zaldaNia.Layout.Grouping.RecursiveGroupLayout(null, groupBoundsCalculator);
            recursiveGroupLayout.ConsiderEmptyGroups = false;

            // With onlyCheck set or no calculator, group bounds are taken as they are.
            if (!onlyCheck && groupBoundsCalculator != null)
            {
                // Group bounds must be current before group-node cells and node extents are read
                // below.
                recursiveGroupLayout.ApplyLayout(graph);
            }

            // The read-only grouping view is built once and shared by GridUtils, GridHelper and
            // the group-node filters.
            zaldaNia.Layout.Graph.LayoutGraphGrouping readOnlyGrouping =
                zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);

            GridUtils gridUtils = new GridUtils(graph, readOnlyGrouping);

            // Nothing changes when both axes already satisfy minimum sizes, adjacency and padded
            // containment of fixed nodes.
            if (gridUtils.IsContentRespected())
            {
                return;
            }

            GridHelper gridHelper = new GridHelper(graph, readOnlyGrouping, gridUtils);

            // This solve counts all nodes, treats paddings as hard minimums and ignores current
            // sizes. On success it has already written new positions and sizes into the grid. A
            // successful column solve also stays in place when the row solve then fails and the
            // method continues.
            if (GridRowsAndColumnsAreGridAligned(gridHelper, null, true, false, null))
            {
                return;
            }

            // Read only in the selected-nodes branch. IsLaidOut separates the nodes that the
            // filters and FixOverlap treat as selected from the rest.
            var nodeSelectionInfo = graph.Context.GetData<OrganicScopeData>(OrganicScopeData.DataKey);

            if (selectedNodesOnly)
            {
                // Keeps only nodes that are not laid out, so the grid is fitted around the nodes
                // that stay where they are.
                IMapper<zaldaNia.Layout.Graph.Node, bool> nonSelectedFilter =
                    zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Node, bool>(
                        delegate(zaldaNia.Layout.Graph.Node n) { return !nodeSelectionInfo.IsLaidOut(n); });

                // Here paddings are soft and each element needs at least its current size. The
                // flag is true when this solve fails, including the case where no node passes the
                // filter, because ColumnsAreGridAligned then returns false.
                bool hasNonSelectedNodes =
                    !GridRowsAndColumnsAreGridAligned(gridHelper, nonSelectedFilter, false, true, null);
                if (hasNonSelectedNodes)
                {
                    // A second solve that also drops group nodes and measures nodes by
                    // node2OrigSize where it has a value. Its result is ignored; only the
                    // positions and sizes it writes on success take effect.
                    GridRowsAndColumnsAreGridAligned(gridHelper,
                        zaldaNia.Utils.Mappers.FromDelegate<zaldaNia.Layout.Graph.Node, bool>(delegate(
                            zaldaNia.Layout.Graph.Node node)
                        {
                            return !readOnlyGrouping.IsGroupNode(node) && !nodeSelectionInfo.IsLaidOut(node);
                        }), false, true, node2OrigSize);
                }

                // Laid-out nodes that miss their cell are moved into it. Original sizes are passed
                // only when the second solve ran.
                FixOverlap(gridHelper, nodeSelectionInfo, hasNonSelectedNodes ? node2OrigSize : null);

                if (groupBoundsCalculator != null)
                {
                    // Group bounds are recomputed because FixOverlap may have moved child nodes.
                    recursiveGroupLayout.ApplyLayout(graph);
                }
            }
            else
            {
                // Full branch: each component is the set of nodes sharing one cell, with its
                // extent recorded before the grid changes.
                var components = BuildComponents(gridHelper);
                CalculateRowPositions(gridHelper, components);

                foreach (var component in components)
                {
                    // Shifting by the difference between the cell center and the center of the
                    // component's padded box moves all nodes of a cell together and keeps their
                    // relative placement.
                    zaldaNia.Geometry.PointD newComponentCenter = GetComponentCenter(component);
                    var dx = newComponentCenter.X - component.GetCenterX();
                    var dy = newComponentCenter.Y - component.GetCenterY();
                    LayoutGeometry.MoveNodes(graph, component.GetNodes(), dx, dy);
                }
            }
        }

        /// <summary>
        /// Makes every column and row at least its minimum size and at least the padded extent of
        /// the component in it, then lays them edge to edge from 0. For example, minimum widths 10
        /// and 20 with a component of width 30 in column 0 give widths 30 and 20 and positions 0
        /// and 30; rows work the same way.
        /// </summary>
        private static void CalculateRowPositions(GridHelper gridHelper, zaldaNia.Utils.YList<Component> components)
        {
            GridUtils gridUtils = gridHelper.GetGridUtils();
            var columns = gridUtils.GetColumns();
            var rows = gridUtils.GetRows();
            // Starting from the minimums means a column or row without any component still gets
            // its minimum size.
            var columnWidths = new double[columns.Length];
            var rowHeights = new double[rows.Length];

            for (int i = 0; i < rows.Length; i++)
            {
                rowHeights[i] = rows[i].GetMinimumSize();
            }

            for (int i = 0; i < columns.Length; i++)
            {
                columnWidths[i] = columns[i].GetMinimumSize();
            }

            // A cell has one component, but a column or row can hold several, so the largest
            // demand wins.
            foreach (var component in components)
            {
                int columnIndex = component.GetColumnIndex();
                columnWidths[columnIndex] = Math.Max(columnWidths[columnIndex], component.Width);
                int rowIndex = component.GetRowIndex();
                rowHeights[rowIndex] = Math.Max(rowHeights[rowIndex], component.Height);
            }

            // Positions are cumulative, so each column begins exactly where the previous one ends.
            for (int i = 0; i < columnWidths.Length; i++)
            {
                columns[i].SetSize(columnWidths[i]);
                if (i == 0)
                {
                    columns[i].SetPosition(0.0);
                }
                else
                {
                    columns[i].SetPosition(columns[i - 1].GetPosition() + columnWidths[i - 1]);
                }
            }

            for (int i = 0; i < rowHeights.Length; i++)
            {
                rows[i].SetSize(rowHeights[i]);
                if (i == 0)
                {
                    rows[0].SetPosition(0.0);
                }
                else
                {
                    rows[i].SetPosition(rows[i - 1].GetPosition() + rowHeights[i - 1]);
                }
            }
        }

        /// <summary>
        /// Uses the column and row positions and sizes just written by CalculateRowPositions.
        /// </summary>
        private static zaldaNia.Geometry.PointD GetComponentCenter(Component component)
        {
            CellDescriptor cell = component.GetCell();
            var column = cell.GetColumn();
            var row = cell.GetRow();
            return new zaldaNia.Geometry.PointD(column.Position + column.Width / 2.0, row.Position + row.Height / 2.0);
        }

        /// <summary>
        /// Checks each axis and, if needed, re-solves it through the shared ColumnsAreGridAligned
        /// routine with an axis-specific provider. An axis that already passes AreColumnsValid or
        /// AreRowsValid is left untouched; otherwise a successful solve rewrites that axis.
        /// selectedNodesDP limits which nodes count, and null counts all of them.
        /// </summary>
        private static bool GridRowsAndColumnsAreGridAligned
            (
                GridHelper gridHelper,
                IMapper<zaldaNia.Layout.Graph.Node, bool> selectedNodesDP,
                bool respectCellPaddings,
                bool checkCellPaddings,
                IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize
            )
        {
            zaldaNia.Layout.Graph.LayoutGraph graph = gridHelper.GetGraph();
            GridUtils gridUtils = gridHelper.GetGridUtils();
            var columns = gridUtils.GetColumns();
            var rows = gridUtils.GetRows();

            // The cheap validity check runs first; the constraint solve runs only when it fails.
            bool columnsAreGridAligned = gridUtils.AreColumnsValid(respectCellPaddings);
            if (!columnsAreGridAligned)
            {
                WidthProvider widthProvider = new WidthProvider(gridHelper, node2OrigSize);
                columnsAreGridAligned =
                    ColumnsAreGridAligned(columns, widthProvider, graph, selectedNodesDP, respectCellPaddings,
                        checkCellPaddings);
            }

            var rowsAreGridAligned = gridUtils.AreRowsValid(respectCellPaddings);
            if (!rowsAreGridAligned)
            {
                HeightProvider heightProvider = new HeightProvider(gridHelper, node2OrigSize);
                rowsAreGridAligned = ColumnsAreGridAligned(
                    rows, heightProvider, graph, selectedNodesDP, respectCellPaddings, checkCellPaddings);
            }

            return columnsAreGridAligned && rowsAreGridAligned;
        }

        /// <summary>
        /// Tries to give the grid elements of one axis integer positions and sizes. Every counted
        /// node's extent must stay inside its element, elements must follow in index order without
        /// gaps, and no node is moved. It collects per-element extents, rejects crossing orders,
        /// builds a constraint graph of boundary nodes, ranks it and checks that every node
        /// coordinate was kept exactly. Elements are written only at the end, so a false result
        /// leaves them unchanged.
        /// </summary>
        private static bool ColumnsAreGridAligned
        (
            GridElement[] gridElements,
            Provider provider,
            zaldaNia.Layout.Graph.LayoutGraph graph,
            IMapper<zaldaNia.Layout.Graph.Node, bool> selectedNodesDP,
            bool respectCellPaddings,
            bool checkCellPaddings
        )
        {
            // Per element, mins and maxs hold the smallest start and the largest end of its
            // counted nodes. MaxValue in mins marks an element with no counted node.
            double[] mins = new double[gridElements.Length];
            double[] maxs = new double[gridElements.Length];
            for (int i = 0; i < gridElements.Length; i++)
                {
                    mins[i] = double.MaxValue;
                    maxs[i] = double.MinValue;
                }

            bool anySelected = false;
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
    {
                // provider.GetIndex maps the node to its column or row, and that index must lie
                // within gridElements.
                if (selectedNodesDP is null || selectedNodesDP[node])
                {
                    int? index = provider.GetIndex(node);
                    mins[index.Value] = Math.Min(mins[index.Value], provider.GetMin(node));
                    maxs[index.Value] = Math.Max(maxs[index.Value], provider.GetMax(node));
                    anySelected = true;
                }
            }

            // With no counted node there is nothing to anchor the solve, and callers read false as
            // failure.
            if (!anySelected)
        {
            return false;
        }

            // From index 1 on, an element holding nodes must not start before the end of the
            // previous such element; otherwise no gapless order of elements can contain both.
            double maxLeft = double.MinValue;

            for (int i = 1; i < gridElements.Length; i++)
            {
                if (mins[i] < double.MaxValue)
                {
                    if (maxLeft > mins[i])
                    {
                        return false;
                    }
                    else
                    {
                        maxLeft = maxs[i];
                    }

                }
            }

            // Coordinates become ranks. Each temporary node is a coordinate, and an edge with
            // minimum length L forces the target's rank to be at least the source's rank plus L.
            zaldaNia.Layout.Graph.LayoutGraph temp = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> minLengths = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgeDirections = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
            // edgeDirectionDominant grows by every soft minimum length added below and becomes the
            // weight of each edge at the origin node. Each soft helper edge gets
            // edgeDirectionEvaluative as its weight, so keeping node coordinates exact is weighted
            // above meeting soft sizes and paddings.
            int edgeDirectionDominant = 1;
            int edgeDirectionEvaluative = 1;

            // Neuen Knoten erstellen in temp
            zaldaNia.Layout.Graph.Node tempN1 = temp.CreateNode();

            // edgesOnN3s[i] runs from element i's start boundary to its end boundary, so after
            // ranking its source and target give that element's position and end. lastN4 starts as
            // the start boundary of element 0.
            zaldaNia.Layout.Graph.Edge[] edgesOnN3s = new zaldaNia.Layout.Graph.Edge[gridElements.Length];
            zaldaNia.Layout.Graph.Node lastN4 = temp.CreateNode();

            // Iteration durch gridElements
            int i_2 = 0;
            // Each element adds an end boundary node that becomes the next element's start, which
            // chains the elements edge to edge in index order.
            foreach (var gridElement in gridElements)
            {
                // Neuen Knoten erstellen in temp
                var n3 = temp.CreateNode();

                // Neue Kante erstellen in temp
                edgesOnN3s[i_2] = temp.CreateEdge(lastN4, n3);

                // Berechnung der Gesamtbreite des Elements in temp
                int sum = (int)Math.Ceiling(checkCellPaddings ? Math.Max(gridElement.GetMinimumSize(), gridElement.GetSize()) : gridElement.GetMinimumSize());

                // The size demand is the minimum size rounded up, or, with checkCellPaddings, the
                // larger of minimum and current size. With paddings respected it is a hard minimum
                // on the boundary edge. Otherwise a helper node must lie at least the demand after
                // the start and not before the end, and the weighted edge from the end penalises
                // any shortfall.
                if (respectCellPaddings)
                {
                    minLengths[edgesOnN3s[i_2]] = sum;
                }
                else
                {
                    var lastN5 = temp.CreateNode();
                    var edge = temp.CreateEdge(lastN4, lastN5);
                    minLengths[edge] = sum;
                    edgeDirectionDominant += (int)minLengths[edge];
                    var temp6 = temp.CreateEdge(n3, lastN5);
                    edgeDirections[temp6] = edgeDirectionEvaluative;
                }

                // Only elements holding counted nodes get anchors: minNode at the start of their
                // node extent and n12 at its end, both measured from the origin node.
                if (mins[i_2] < double.MaxValue)
                {
                    var minNode = temp.CreateNode();

                    // Edges cannot carry a negative length, so a negative coordinate turns the
                    // edge into the origin. The start is rounded outward: 12.3 gives an edge of 12
                    // from the origin, and -5.5 gives an edge of 6 into it, placing minNode at -6.
                    var temp7 = mins[i_2] < 0 ? temp.CreateEdge(minNode, tempN1) : temp.CreateEdge(tempN1, minNode);

                    minLengths[temp7] = mins[i_2] < 0 ? (int)Math.Ceiling(-mins[i_2]) : (int)Math.Floor(mins[i_2]);

                    // The element's start boundary must lie at least the leading padding before
                    // the node extent, hard or soft in the same way as the size demand.
                    var edge8 = temp.CreateEdge(lastN4, minNode);

                    if (respectCellPaddings)
                    {
                        minLengths[edge8] = (int)Math.Ceiling(gridElement.GetLeadingPadding());
                    }
                    else
                    {
                        var temp9 = temp.CreateNode();
                        var edge10 = temp.CreateEdge(lastN4, temp9);

                        minLengths[edge10] = (int)Math.Ceiling(gridElement.GetLeadingPadding());
                        edgeDirectionDominant += (int)minLengths[edge10];

                        var edge11 = temp.CreateEdge(minNode, temp9);
                        edgeDirections[edge11] = edgeDirectionEvaluative;
                    }

                    var n12 = temp.CreateNode();

                    // The end is rounded outward as well: 47.2 gives 48, and -3.7 gives an edge of
                    // 3 into the origin, placing n12 at -3.
                    var temp13 = maxs[i_2] < 0 ? temp.CreateEdge(n12, tempN1) : temp.CreateEdge(tempN1, n12);

                    minLengths[temp13] = maxs[i_2] < 0d ? (int)Math.Floor(-maxs[i_2]) : (int)Math.Ceiling(maxs[i_2]);

                    // The element's end boundary must lie at least the trailing padding after the
                    // node extent.
                    var edge14 = temp.CreateEdge(n12, n3);
                    if (respectCellPaddings)
                    {
                        minLengths[edge14] = (int)Math.Ceiling(gridElement.GetTrailingPadding());
                    }
                    else
                    {
                        var temp15 = temp.CreateNode();
                        var edge16 = temp.CreateEdge(n12, temp15);

                        minLengths[edge16] = (int)Math.Ceiling(gridElement.GetTrailingPadding());
                        edgeDirectionDominant += (int)minLengths[edge16];

                        var edge17 = temp.CreateEdge(n3, temp15);
                        edgeDirections[edge17] = edgeDirectionEvaluative;
                    }
                }

                lastN4 = n3;
                i_2++;
            }

            // Edge directions at the origin depend on each coordinate's sign. An element ending at
            // a positive coordinate followed by one starting at a negative coordinate closes a
            // loop through the chain, and ranking needs an acyclic graph, so such input reports
            // failure.
            if (zaldaNia.Analysis.LayoutGraphAlgorithms.HasCycle(temp))
            {
                return false;
            }

            // Origin-edge weights are set only here, once edgeDirectionDominant holds its final
            // sum.
            foreach (zaldaNia.Layout.Graph.Edge edge2 in tempN1.Edges)
            {
                edgeDirections[edge2] = edgeDirectionDominant;
            }

            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> startPlaces = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();

            // Ranking minimises the weighted edge lengths under the minimum lengths, and
            // startPlaces receives each temporary node's rank.
            RankAssignment.AssignRanks(temp, startPlaces, edgeDirections, minLengths, null, null, null, false);

            // Every anchor edge must come out at exactly its minimum length, which means every
            // node bound sits on its rounded coordinate. Any stretch means the grid cannot be
            // fitted without moving nodes.
            bool temp18 = tempN1.Edges.All(delegate(zaldaNia.Layout.Graph.Edge e) { return NodesAreInCorrectDirection(e, startPlaces, minLengths); });

            if (!temp18)
            {
                return false;
            }

            // Ranks are shifted so the origin is coordinate 0, matching node coordinates. For
            // example, origin rank 5 and boundary ranks 5 and 35 give position 0 and size 30.
            var num = startPlaces[tempN1];

            for (int i = 0; i < gridElements.Length; i++)
                {
                    var gridElement = gridElements[i];

                    var startPlace = edgesOnN3s[i];
                    int value5 = startPlaces[startPlace.Source] - num;
                    gridElement.SetPosition(value5);
                    int value6 = startPlaces[startPlace.Target] - num;
                    gridElement.SetSize(value6 - value5);
                }

            return true;
        }

        /// <summary>
        /// True only when the rank difference across the edge equals its minimum length exactly,
        /// not merely when it is at least that length.
        /// </summary>
        private static bool NodesAreInCorrectDirection
            (
            zaldaNia.Layout.Graph.Edge edge,
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, int> positionMapper,
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> expectedMinDistanceMapper)
        {
            return expectedMinDistanceMapper[edge] == (positionMapper[edge.Target] - positionMapper[edge.Source]);
        }

        /// <summary>
        /// Returns the node's current bounds, or a rectangle of its original size around its
        /// current center when node2OrigSize is given and has a value for the node.
        /// </summary>
        private static zaldaNia.Geometry.RectD GetNewBounds
            (
            zaldaNia.Layout.Graph.Node node,
            IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize
            )
        {
            var origSize = node2OrigSize is null ? default(System.Nullable<zaldaNia.Geometry.SizeD>) : node2OrigSize[node];
            if (!origSize.HasValue)
            {
                return node.Layout.Bounds;
            }

            zaldaNia.Geometry.PointD center = node.Layout.Center;
            zaldaNia.Geometry.SizeD size = origSize.Value;
            return new zaldaNia.Geometry.RectD(center.X - size.Width / 2.0, center.Y - size.Height / 2.0, size.Width, size.Height);
        }

        /// <summary>
        /// Moves each non-group, laid-out node whose bounds neither overlap nor touch its target
        /// area into that area, one axis at a time. The target is the inner box of the node's fixed
        /// cell, or the whole grid when the node has no fixed cell. Only the center changes: a size
        /// from node2OrigSize is used in the computation but is not applied to the node.
        /// </summary>
        private static void FixOverlap
            (
            GridHelper gridHelperParam,
            OrganicScopeData nodeSelectionInfo,
            IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize
            )
        {
            zaldaNia.Layout.Graph.LayoutGraph graph = gridHelperParam.GetGraph();
            zaldaNia.Layout.Graph.LayoutGraphGrouping readOnlyGrouping = gridHelperParam.GetGrouping();
            GridUtils gridUtils = gridHelperParam.GetGridUtils();
            // Computed once, from column and row values as they stand after the earlier solves.
            zaldaNia.Geometry.RectD? restrictionArea = gridUtils.GetGridBounds();

            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                if (!readOnlyGrouping.IsGroupNode(node) && nodeSelectionInfo.IsLaidOut(node))
                {
                    zaldaNia.Geometry.RectD newNodeBounds = GetNewBounds(node, node2OrigSize);

                    var effectiveJumpBounds = gridUtils.GetInnerCellBounds(node) ?? restrictionArea;
                    // Nodes that already overlap or touch their area are left where they are.
                    if (effectiveJumpBounds.HasValue && !RectangleOps.OverlapsOrTouches(effectiveJumpBounds.Value, newNodeBounds))
                {
                        zaldaNia.Geometry.RectD jumpAreaToUse = effectiveJumpBounds.Value;

                        var nodeWidth2 = newNodeBounds.Width / 2;
                        double newNodeCenterX = newNodeBounds.X + nodeWidth2;
                        // If the area is narrower than the node, the node is centered on it.
                        // Otherwise a node left of the area is aligned to its left edge, and a
                        // node sticking out to the right is aligned to its right edge. For
                        // example, an area at X 100 with width 50 and a node at X 20 with width 30
                        // give center X 115.
                        if (jumpAreaToUse.Width < newNodeBounds.Width)
                        {
                            newNodeCenterX = jumpAreaToUse.X + jumpAreaToUse.Width / 2;
                        }
                        else if (jumpAreaToUse.X > newNodeBounds.X)
                        {
                            newNodeCenterX = jumpAreaToUse.X + nodeWidth2;
                        }
                        else if (jumpAreaToUse.X + jumpAreaToUse.Width < newNodeBounds.X + newNodeBounds.Width)
                        {
                            newNodeCenterX = jumpAreaToUse.X + jumpAreaToUse.Width - nodeWidth2;
                        }

                        var nodeHeight2 = newNodeBounds.Height / 2;
                        double newNodeCenterY = newNodeBounds.Y + nodeHeight2;
                        // The vertical placement follows the same three cases, using the top and
                        // bottom edges.
                        if (jumpAreaToUse.Height < newNodeBounds.Height)
                        {
                            newNodeCenterY = jumpAreaToUse.Y + jumpAreaToUse.Height / 2;
                        }
                        else if (jumpAreaToUse.Y > newNodeBounds.Y)
                        {
                            newNodeCenterY = jumpAreaToUse.Y + nodeHeight2;
                        }
                        else if (jumpAreaToUse.Y + jumpAreaToUse.Height < newNodeBounds.Y + newNodeBounds.Height)
                        {
                            newNodeCenterY = jumpAreaToUse.Y + jumpAreaToUse.Height - nodeHeight2;
                        }

                        node.Layout.SetCenter(newNodeCenterX, newNodeCenterY);
                    }
                }
            }
        }

        /// <summary>
        /// Groups every node, group nodes included, by its cached cell. CellDescriptor equality on
        /// column and row lets separate descriptor instances for the same cell share one component.
        /// Components are listed in the order their first node appears in graph.Nodes.
        /// </summary>
        private static zaldaNia.Utils.YList<Component> BuildComponents
            (
            GridHelper gridHelper
            )
        {
            GridUtils gridUtils = gridHelper.GetGridUtils();
            zaldaNia.Layout.Graph.LayoutGraph graph = gridHelper.GetGraph();

            zaldaNia.Utils.YList<Component> components = new zaldaNia.Utils.YList<Component>();
            Myk<CellDescriptor, Component> cell2Component = new Myk<CellDescriptor, Component>();
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
            {
                var cell = gridUtils.GetCell(node);

                // A null lookup result is treated as a cell that has no component yet.
                Component component = cell2Component[cell];
                if (component is null)
                {
                    component = new Component(cell);
                    cell2Component[cell] = component;
                    components.Add(component);
                }
                component.Add(node);
            }
            return components;
        }

        /// <summary>
        /// Bundles the graph, the grouping view and the grid utilities so the helpers pass a single
        /// argument.
        /// </summary>
        private sealed class GridHelper
        {
            private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
            private readonly GridUtils gridUtils;
            private readonly zaldaNia.Layout.Graph.LayoutGraphGrouping grouping;

            internal GridHelper(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.LayoutGraphGrouping grouping, GridUtils gridUtils)
            {
                this.graph = graph;
                this.gridUtils = gridUtils;
                this.grouping = grouping;
            }

            public zaldaNia.Layout.Graph.LayoutGraph GetGraph()
            {
                return graph;
            }

            public GridUtils GetGridUtils()
            {
                return gridUtils;
            }

            public zaldaNia.Layout.Graph.LayoutGraphGrouping GetGrouping()
            {
                return grouping;
            }
        }

        /// <summary>
        /// Horizontal Provider. A node's index is the column index of its cached cell, and its
        /// extent runs from its left to its right edge, or spans the original width around the
        /// current center when node2OrigSize has a value for the node.
        /// </summary>
        private sealed class WidthProvider: Provider
        {
            private readonly GridHelper gridHelper;
            private readonly IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize;

            internal WidthProvider(GridHelper gridHelper, IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize)
            {
                this.gridHelper = gridHelper;
                this.node2OrigSize = node2OrigSize;
            }

            public int GetIndex(zaldaNia.Layout.Graph.Node node)
            {
                return gridHelper.GetGridUtils().GetCell(node).GetColumn().Index;
            }

            public double GetMin(zaldaNia.Layout.Graph.Node node)
            {
                // With no mapper given, size stays null and the current layout is used.
                System.Nullable<zaldaNia.Geometry.SizeD> size = node2OrigSize?[node];
                if (size.HasValue)
                {
                    return node.Layout.CenterX - size.Value.Width / 2;
                }
                else
                {
                    return node.Layout.X;
                }
            }

            public double GetMax(zaldaNia.Layout.Graph.Node node)
            {
                System.Nullable<zaldaNia.Geometry.SizeD> size = node2OrigSize?[node];
                if (size.HasValue)
                {
                    return node.Layout.CenterX + size.Value.Width / 2;
                }
                else
                {
                    return node.Layout.X + node.Layout.Width;
                }
            }
        }

        /// <summary>
        /// Vertical counterpart of WidthProvider, using rows, Y coordinates and heights.
        /// </summary>
        private sealed class HeightProvider: Provider
        {
            private readonly GridHelper gridHelper;
            private readonly IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize;

            internal HeightProvider(GridHelper gridHelper, IMapper<zaldaNia.Layout.Graph.Node, System.Nullable<zaldaNia.Geometry.SizeD>> node2OrigSize)
            {
                this.gridHelper = gridHelper;
                this.node2OrigSize = node2OrigSize;
            }

            public int GetIndex(zaldaNia.Layout.Graph.Node node)
            {
                return gridHelper.GetGridUtils().GetCell(node).GetRow().Index;
            }

            public double GetMin(zaldaNia.Layout.Graph.Node node)
            {
                System.Nullable<zaldaNia.Geometry.SizeD> size = node2OrigSize?[node];
                if (size.HasValue)
                {
                    return node.Layout.CenterY - size.Value.Height / 2;
                }
                else
                {
                    return node.Layout.Y;
                }
            }

            public double GetMax(zaldaNia.Layout.Graph.Node node)
            {
                System.Nullable<zaldaNia.Geometry.SizeD> size = node2OrigSize?[node];
                if (size.HasValue)
                {
                    return node.Layout.CenterY + size.Value.Height / 2;
                }
                else
                {
                    return node.Layout.Y + node.Layout.Height;
                }
            }
        }

        /// <summary>
        /// Wraps the layout grid and the graph's cell descriptor data. The constructor copies
        /// columns and rows into arrays indexed by their Index, which requires indices 0 to
        /// Count-1. It also caches one cell per node, and every later GetCell call reads that
        /// cache.
        /// </summary>
        private sealed class GridUtils
        {
            private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
            private readonly Grid grid;
            private readonly zaldaNia.Layout.Graph.LayoutGraphGrouping grouping;
            /// <summary>
            /// Cells assigned to nodes in the graph data; a descriptor marked IsDynamic is handled
            /// as if no cell were assigned.
            /// </summary>
            private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, Grid.CellDescriptor> cellDescriptors;
            private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, CellDescriptor> node2Cell;
            private readonly GridElement[] columns;
            private readonly GridElement[] rows;

            internal GridUtils(zaldaNia.Layout.Graph.LayoutGraph graph, ReadOnlyGrouping grouping)
            {
                this.graph = graph;
                grid = GridInterop.GetLayoutGrid(graph);
                this.grouping = grouping;
                cellDescriptors = graph.Context.GetItemData<Grid.CellDescriptor>(Grid.LayoutGridCellDescriptorDataKey);
                
                var gridColumns = grid.GetColumns();
                columns = new GridElement[gridColumns.Count];
                foreach (Grid.Column col in gridColumns)
                {
                    GetColumns()[col.Index] = new ColumnElement(col);
                }

                var gridRows = grid.GetRows();
                rows = new GridElement[gridRows.Count];
                foreach (Grid.Row row in gridRows)
                {
                    GetRows()[row.Index] = new RowElement(row);
                }

                node2Cell = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, CellDescriptor>();
                foreach (zaldaNia.Layout.Graph.Node n in graph.Nodes)
                {
                    // Cells are fixed here, so a node moved later keeps the cell computed from its
                    // position at this point.
                    node2Cell[n] = DetermineCell(n);
                }
            }

            public GridElement[] GetColumns()
            {
                return columns;
            }

            public GridElement[] GetRows()
            {
                return rows;
            }

            /// <summary>
            /// Spans from the smallest column start to the largest column end, and likewise for
            /// rows.
            /// </summary>
            public zaldaNia.Geometry.RectD? GetGridBounds()
            {
                if (grid is null)
                {
                    return null;
                }

                double minX = double.MaxValue;
                double maxX = double.MinValue;
                for (int i = 0; i < GetColumns().Length; i++)
                {
                    GridElement iter = GetColumns()[i];
                    minX = Math.Min(minX, iter.GetPosition());
                    maxX = Math.Max(maxX, iter.GetPosition() + iter.GetSize());
                }

                double minY = double.MaxValue;
                double maxY = double.MinValue;
                for (int i = 0; i < GetRows().Length; i++)
                {
                    GridElement iter = GetRows()[i];
                    minY = Math.Min(minY, iter.GetPosition());
                    maxY = Math.Max(maxY, iter.GetPosition() + iter.GetSize());
                }
                return new zaldaNia.Geometry.RectD(minX, minY, maxX - minX, maxY - minY);
            }

            private static bool IsInColumn(Grid.Column col, zaldaNia.Geometry.PointD point)
            {
                return point.X >= col.Position && point.X < col.Position + col.Width;
            }

            private static bool IsInRow(Grid.Row row, zaldaNia.Geometry.PointD point)
            {
                return point.Y >= row.Position && point.Y < row.Position + row.Height;
            }

            /// <summary>
            /// Picks the first column and the first row whose half-open span contains the point. A
            /// coordinate outside every span falls back to index 0 on that axis.
            /// </summary>
            private static CellDescriptor FindCell(zaldaNia.Geometry.PointD point, Grid grid)
            {
                Grid.Column column = grid.GetColumn(0);
                foreach (Grid.Column col in grid.GetColumns())
                {
                    if (IsInColumn(col, point))
                    {
                        column = col;
                        break;
                    }
                }

                Grid.Row row = grid.GetRow(0);
                foreach (Grid.Row rw in grid.GetRows())
                {
                    if (IsInRow(rw, point))
                    {
                        row = rw;
                        break;
                    }
                }
                return new CellDescriptor(column, row);
            }

            public CellDescriptor GetCell(zaldaNia.Layout.Graph.Node node)
            {
                return node2Cell[node];
            }

            /// <summary>
            /// Resolution order: for a group node with children, the first child's fixed cell; then
            /// the node's own fixed cell; then the cell under the node's center. Dynamic
            /// descriptors are passed over at each step.
            /// </summary>
            private CellDescriptor DetermineCell(zaldaNia.Layout.Graph.Node n)
            {
                Grid.CellDescriptor descriptor;
                if (grouping.IsGroupNode(n))
                {
                    zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Node> children = grouping.GetChildren(n);
                    if (children.Count > 0)
                    {
                        descriptor = cellDescriptors[children.First];
                        if (descriptor != null && !descriptor.IsDynamic)
                        {
                            return new CellDescriptor(descriptor);
                        }
                    }
                }

                descriptor = cellDescriptors[n];
                if (descriptor != null && !descriptor.IsDynamic)
                {
                    return new CellDescriptor(descriptor);
                }
                return FindCell(n.Layout.Center, grid);
            }

            /// <summary>
            /// Returns the cell area inside the paddings for a node with a fixed cell, or null
            /// otherwise. A negative inner size is clamped to 0, and the zero-size box is then
            /// placed by the padding ratio: position 0, width 10, left padding 6 and right padding
            /// 9 give width 0, ratio 0.4 and x 4.
            /// </summary>
            public zaldaNia.Geometry.RectD? GetInnerCellBounds(zaldaNia.Layout.Graph.Node node)
            {
                // Missing descriptor data gives null here, and therefore no inner box.
                Grid.CellDescriptor cell = cellDescriptors?[node];
                if (cell is null || cell.IsDynamic)
                {
                    return null;
                }

                Grid.Column column = cell.Column;
                Grid.Row row = cell.Row;
                double columnWidth = Math.Max(0, column.Width- column.LeftPadding - column.RightPadding);
                double rowHeight = Math.Max(0, row.Height - row.TopPadding - row.BottomPadding);

                double x;
                if (columnWidth == 0)
                {
                    double ratio = column.LeftPadding / (column.LeftPadding + column.RightPadding);
                    x = column.Position + column.Width * ratio;
                }
                else
                {
                    x = column.Position + column.LeftPadding;
                }

                double y;
                if (rowHeight == 0)
                {
                    double ratio = row.TopPadding / (row.TopPadding + row.BottomPadding);
                    y = row.Position + row.Height * ratio;
                }
                else
                {
                    y = row.Position + row.TopPadding;
                }

                return new zaldaNia.Geometry.RectD(x, y, columnWidth, rowHeight);
            }

            /// <summary>
            /// True when there is no grid. Otherwise rows must meet their minimum heights (checked
            /// only when respecting paddings), each row must start where the previous one ends, and
            /// every node with a fixed cell must lie vertically inside its row, inside the paddings
            /// when respecting them. All comparisons allow a tolerance of 1e-6.
            /// </summary>
            public bool AreRowsValid(bool respectCellPaddings)
            {
                if (grid is null)
                {
                    return true;
                }

                if (respectCellPaddings)
                {
                    for (int i = 0; i < GetRows().Length; i++)
                    {
                        GridElement iter = GetRows()[i];
                        if (iter.GetSize() + 1e-6 < iter.GetMinimumSize())
                        {
                            return false;
                        }
                    }
                }

                // A row that starts before the previous one, or leaves a gap or overlap beyond the
                // tolerance, fails the check.
                for (int i = 1; i < GetRows().Length; i++)
                {
                    double position = GetRows()[i].GetPosition();
                    double prevIndex = GetRows()[i - 1].GetPosition();
                    double prevSize = GetRows()[i - 1].GetSize();
                    if ((position + 1e-6 < prevIndex) || Math.Abs(position - prevIndex - prevSize) > 1e-6)
                    {
                        return false;
                    }
                }

                // Descriptors are read directly rather than from the cache, so only fixed
                // assignments are checked, not cells found by position.
                var cellDescriptorDP = graph.Context.GetItemData<Grid.CellDescriptor>(Grid.LayoutGridCellDescriptorDataKey);
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                {
                    Grid.CellDescriptor cell = cellDescriptorDP?[node];
                    if (cell != null && !cell.IsDynamic)
                    {
                        Grid.Row row = cell.Row;
                        double y = node.Layout.Y;
                        double position = row.Position;
                        double paddingTop = respectCellPaddings ? row.TopPadding : 0;
                        double paddingBottom = respectCellPaddings ? row.BottomPadding : 0;
                        // Fails when the node's top lies above the row's padded top, or its bottom
                        // lies below the padded bottom.
                        if (position + paddingTop > y + 1e-6 || position + row.Height - paddingBottom + 1e-6 < y + node.Layout.Height)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Horizontal counterpart of AreRowsValid, using widths, X coordinates and left and
            /// right paddings.
            /// </summary>
            public bool AreColumnsValid(bool respectCellPaddings)
            {
                if (grid is null)
                {
                    return true;
                }

                if (respectCellPaddings)
                {
                    for (int i = 0; i < GetColumns().Length; i++)
                    {
                        GridElement iter = GetColumns()[i];
                        if (iter.GetSize() + 1e-6 < iter.GetMinimumSize())
                        {
                            return false;
                        }
                    }
                }

                for (int i = 1; i < GetColumns().Length; i++)
                {
                    double position = GetColumns()[i].GetPosition();
                    double prevIndex = GetColumns()[i - 1].GetPosition();
                    double prevSize = GetColumns()[i - 1].GetSize();
                    if ((position + 1.0E-6 < prevIndex) || Math.Abs(position - prevIndex - prevSize) > 1e-6)
                    {
                        return false;
                    }
                }

                var cellDescriptorDP = graph.Context.GetItemData<Grid.CellDescriptor>(Grid.LayoutGridCellDescriptorDataKey);
                foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes)
                {
                    Grid.CellDescriptor cell = cellDescriptorDP != null ? cellDescriptorDP[node] : null;
                    if (cell != null && !cell.IsDynamic)
                    {
                        Grid.Column col = cell.Column;
                        double x = node.Layout.X;
                        double position = col.Position;
                        double paddingLeft = respectCellPaddings ? col.LeftPadding : 0;
                        double paddingRight = respectCellPaddings ? col.RightPadding : 0;
                        if (position + paddingLeft > x + 1e-6 || position + col.Width - paddingRight + 1e-6 < x + node.Layout.Width)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// The strict check behind the first early exit: both axes, with paddings respected.
            /// </summary>
            public bool IsContentRespected()
            {
                return AreColumnsValid(true) && AreRowsValid(true);
            }
        }

        /// <summary>
        /// Adapts a grid row to GridElement. Top and bottom paddings are the leading and trailing
        /// ones, and the setters write straight into the row.
        /// </summary>
        private sealed class RowElement: GridElement
        {
            private readonly Grid.Row row;

            internal RowElement(Grid.Row row)
            {
                this.row = row;
            }

            public double GetPosition()
            {
                return row.Position;
            }

            public double GetLeadingPadding()
            {
                return row.TopPadding;
            }

            public double GetTrailingPadding()
            {
                return row.BottomPadding;
            }

            public void SetPosition(double position)
            {
                row.Position = position;
            }

            public double GetMinimumSize()
            {
                return row.MinimumHeight;
            }

            public void SetSize(double size)
            {
                row.Height = size;
            }

            public double GetSize()
            {
                return row.Height;
            }
        }

        /// <summary>
        /// Adapts a grid column to GridElement. Left and right paddings are the leading and
        /// trailing ones, and the setters write straight into the column.
        /// </summary>
        private sealed class ColumnElement: GridElement
        {
            private readonly Grid.Column column;

            internal ColumnElement(Grid.Column column)
            {
                this.column = column;
            }

            public double GetPosition()
            {
                return column.Position;
            }

            public double GetLeadingPadding()
            {
                return column.LeftPadding;
            }

            public double GetTrailingPadding()
            {
                return column.RightPadding;
            }

            public void SetPosition(double position)
            {
                column.Position = position;
            }

            public double GetMinimumSize()
            {
                return column.MinimumWidth;
            }

            public void SetSize(double size)
            {
                column.Width = size;
            }

            public double GetSize()
            {
                return column.Width;
            }
        }

        /**
		 * A descriptor for the grid cell associated with a particular node.
		 */
        private sealed class CellDescriptor
        {
            private readonly Grid.Column column;
            private readonly Grid.Row row;

            internal CellDescriptor(Grid.CellDescriptor cell)
            {
                column = cell.Column;
                row = cell.Row;
            }

            internal CellDescriptor(Grid.Column col, Grid.Row row)
            {
                column = col;
                this.row = row;
            }

            public Grid.Column GetColumn()
            {
                return column;
            }

            public Grid.Row GetRow()
            {
                return row;
            }

            /// <summary>
            /// Two descriptors are equal when they have the same type and hold equal columns and
            /// equal rows, which lets BuildComponents key components by cell. GetHashCode combines
            /// the same two values so the two methods stay consistent.
            /// </summary>
            public override bool Equals(object o)
            {
                if (this == o)
                {
                    return true;
                }

                if (o == null || GetType() != o.GetType())
                {
                    return false;
                }

                CellDescriptor that = (CellDescriptor)o;

                if (GetColumn() != null ? !GetColumn().Equals(that.GetColumn()) : that.GetColumn() != null)
                {
                    return false;
                }

                if (GetRow() != null ? !GetRow().Equals(that.GetRow()) : that.GetRow() != null)
                {
                    return false;
                }

                return true;
            }

            public override int GetHashCode()
            {
                return System.HashCode.Combine(GetColumn(), GetRow());
            }
        }

        /**
         * An entity composed of the nodes that are placed in a particular cell.
         */
        private sealed class Component
        {
            private readonly CellDescriptor cell;
            private readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> nodes;
            /// <summary>
            /// Bounding box of the added nodes, starting empty so that the first Add sets every
            /// edge.
            /// </summary>
            private double minX = double.MaxValue;
            private double maxX = double.MinValue;
            private double minY = double.MaxValue;
            private double maxY = double.MinValue;

            internal Component(CellDescriptor cell)
            {
                this.cell = cell;
                nodes = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>();
            }

            public CellDescriptor GetCell()
            {
                return cell;
            }

            public  zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node> GetNodes()
            {
                return nodes;
            }

            public void Add(zaldaNia.Layout.Graph.Node node)
            {
                GetNodes().Add(node);
                // Bounds are read at the time of Add, so later moves of the node do not update the
                // box.
                zaldaNia.Geometry.RectD bounds = node.Layout.Bounds;
                minX = Math.Min(minX, bounds.X);
                maxX = Math.Max(maxX, bounds.X + bounds.Width);
                minY = Math.Min(minY, bounds.Y);
                maxY = Math.Max(maxY, bounds.Y + bounds.Height);
            }

            /// <summary>
            /// Used as an index into the column arrays in CalculateRowPositions.
            /// </summary>
            public int GetColumnIndex()
            {
                return GetCell().GetColumn().Index;
            }

            public int GetRowIndex()
            {
                return GetCell().GetRow().Index;
            }

            /// <summary>
            /// The node extent plus the cell's left and right paddings, which CalculateRowPositions
            /// uses as the width the component needs.
            /// </summary>
            public double Width
            {
                get{
                    Grid.Column col = GetCell().GetColumn();
                    return maxX - minX + col.LeftPadding + col.RightPadding;
                }
            }


            public double Height
            {
                get{
                    Grid.Row row = GetCell().GetRow();
                    return maxY - minY + row.TopPadding + row.BottomPadding;
                }
            }

            /// <summary>
            /// Center of the padded box: minX 10, maxX 40 and paddings 5 and 3 give width 38 and
            /// center 10 - 5 + 19 = 24.
            /// </summary>
            public double GetCenterX()
            {
                Grid.Column col = GetCell().GetColumn();
                return minX - col.LeftPadding + Width / 2;
            }

            public double GetCenterY()
            {
                Grid.Row row = GetCell().GetRow();
                return minY - row.TopPadding + Height / 2;
            }
        }

        /// <summary>
        /// An axis-neutral view of a column or row, so that ColumnsAreGridAligned and the layout
        /// helpers share code. Leading and trailing mean left and right for columns, or top and
        /// bottom for rows.
        /// </summary>
        private interface GridElement
        {
            double GetLeadingPadding();
            double GetTrailingPadding();
            double GetPosition();
            void SetPosition(double position);
            double GetMinimumSize();
            void SetSize(double size);
            double GetSize();
        }

        /// <summary>
        /// A node's index along one axis and its extent on that axis, which anchor the solve in
        /// ColumnsAreGridAligned.
        /// </summary>
        private interface Provider
        {
            double GetMin(zaldaNia.Layout.Graph.Node node);
            double GetMax(zaldaNia.Layout.Graph.Node node);
            int GetIndex(zaldaNia.Layout.Graph.Node node);
        }
    }

}
