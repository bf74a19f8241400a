/*
 * Provides a force-directed calculator that keeps nodes inside the cells of a layout grid and,
 * when grouping is enabled, draws groups and their children together. The grid is modelled by
 * extra line nodes, one per column boundary and one per row boundary. GridSetupStage adds these
 * nodes to the graph, wraps them in ColumnLine and RowLine objects and links every other node to
 * them through a CellInfo, so the grid forces can act on lines like on ordinary nodes.
 * GridPlacementStage re-places the lines through a rank assignment whenever their order or spacing
 * breaks the grid's rules, then nudges stray nodes back into their cells, and GridSetupStage's
 * Dispose writes the line positions back into the grid columns and rows. GroupSupport keeps a
 * read-only grouping view for the run; NodeRepulsionForce and EdgeAttractionForce are the count
 * providers whose exponents the Get and Set count methods read and write.
 */
#pragma warning disable

using System;
using zaldaNia.Analysis;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Grouping;
using zaldaNia.Utils;
using OBNOTO;

namespace W3
{

    /// <summary>
    /// Combines grid support, optional group support and the two count-provider forces. The
    /// gridSupport instance is also reached from EdgeAttractionForce through its algorithm
    /// reference, which reads the column lines and cell infos while measuring cell distances.
    /// </summary>
    internal class xgHH : ForceCalculatorBase
    {
        /// <summary>
        /// Read only in WNiG; when false, GroupSupport is still constructed but none of its stages
        /// or forces are registered.
        /// </summary>
        private readonly bool groupingEnabled;
        private readonly GridSupport gridSupport;
        private readonly GroupSupport groupSupport;

        /// <summary>
        /// Both helper objects are created here, whatever the flag, so each calculator instance has
        /// its own grid and group state.
        /// </summary>
        public xgHH(bool enableGrouping)
        {
            groupingEnabled = enableGrouping;
            groupSupport = new GroupSupport();
            gridSupport = new GridSupport();
        }

        /// <summary>
        /// Registers the grid stages and forces on every call and the group ones only when grouping
        /// is enabled. The same GridSetupStage object is added as graph handler and as initializer,
        /// so the line nodes created by its KNj8 are the ones its Apply later wraps. Every force is
        /// wrapped in a ggbl with the same extra arguments.
        /// </summary>
        public override void WNiG(ForceDirectedLayoutCore pLayout)
        {
            base.WNiG(pLayout);

            // add the layout stages
            pLayout.AddGraphHandler(gridSupport.GetSetupHandler());
            pLayout.AddInitializer(gridSupport.GetSetupStage());
            pLayout.AddIterationHandler(gridSupport.GetPlacementStage());
            pLayout.AddForce(new ggbl(gridSupport.GetLineSpacingForce(), ggbl.ggbJ, 0, 200));
            pLayout.AddForce(new ggbl(gridSupport.GetLineRepulsionForce(), ggbl.ggbJ, 0, 200));
            pLayout.AddForce(new ggbl(gridSupport.GetCellForce(), ggbl.ggbJ, 0, 200));

            // configure group handling
            if (groupingEnabled)
            {
                // disable group hiding stage
                pLayout.Stages.Get<GroupHidingStage>().Enabled = false;

                // Group setup is an initializer, sizing a start handler and cleanup a finish
                // handler; the two group forces read the grouping and the parent links that setup
                // installs.
                pLayout.AddInitializer(groupSupport.GetGroupSetupStage());
                pLayout.AddStartHandler(groupSupport.GetGroupSizeStage());
                pLayout.AddFinishHandler(groupSupport.GetCleanupStage());
                pLayout.AddForce(new ggbl(groupSupport.GetParentAttractionForce(), ggbl.ggbJ, 0, 200));
                pLayout.AddForce(new ggbl(groupSupport.GetChildAttractionForce(), ggbl.ggbJ, 0, 200));
            }
        }

        /// <summary>
        /// The edge force keeps a reference to this instance so it can reach gridSupport when it
        /// measures cell distances.
        /// </summary>
        internal override INodeForce CreateFirstCountProvider()
        {
            return new EdgeAttractionForce(this);
        }

        /// <summary>
        /// The repulsion force starts with exponent 3 until SetSecondCount changes it.
        /// </summary>
        internal override INodeForce CreateSecondCountProvider()
        {
            return new NodeRepulsionForce();
        }

        public override int GetSecondCount()
        {
            // The exponent is read from the repulsion force built in CreateSecondCountProvider, so
            // secondCountParameter must hold that instance.
            return ((NodeRepulsionForce)secondCountParameter.cgbj()).GetExponent();
        }

        /// <summary>
        /// Writes into the same NodeRepulsionForce instance that GetSecondCount reads, so a value
        /// set here is the one returned there.
        /// </summary>
        public override void SetSecondCount(int nesterovOuterForce)
        {
            ((NodeRepulsionForce)secondCountParameter.cgbj()).SetExponent(nesterovOuterForce);
        }

        /// <summary>
        /// Like GetSecondCount, this depends on firstCountParameter holding the EdgeAttractionForce
        /// from CreateFirstCountProvider; any other type makes the cast throw InvalidCastException.
        /// </summary>
        public override int GetFirstCount()
        {
            return ((EdgeAttractionForce)firstCountParameter.cgbj()).GetExponent();
        }

        /// <summary>
        /// Changes only the base exponent; the cross-cell and inter-group exponents of
        /// EdgeAttractionForce keep their own values.
        /// </summary>
        public override void SetFirstCount(int nesterovEdgeForce)
        {
            ((EdgeAttractionForce)firstCountParameter.cgbj()).SetExponent(nesterovEdgeForce);
        }

        /// <summary>
        /// Rigid nodes are the anchors of the grid: PlaceLines builds its constraint chain from
        /// them and moves only line nodes, the line objects derive their bounds from them, and
        /// AlignNodes never shifts them.
        /// </summary>
        internal static bool IsRigid(OrganicLayoutState.OrganicNodeInfo rigid)
        {
            // A node counts as rigid only when GetSpeed() is exactly 1.
            return rigid.GetSpeed() == 1;
        }

        /// <summary>
        /// Either flag marks a grid line; the grid forces handle nodes with yyA0() as column lines
        /// and nodes with KyAZ() as row lines.
        /// </summary>
        internal static bool IsGridLine(OrganicLayoutState.OrganicNodeInfo node)
        {
            return node.yyA0() || node.KyAZ();
        }

        /// <summary>
        /// True only when group is folded and appears strictly above node in node's GetParent()
        /// chain. The walk starts at the parent, so a node is never its own ancestor here, and an
        /// unfolded group returns false even when it lies on the chain.
        /// </summary>
        internal static bool IsAncestorGroup(OrganicLayoutState.OrganicNodeInfo group, OrganicLayoutState.OrganicNodeInfo node)
        {
            if (!group.IsFolded())
            {
                return false;
            }

            OrganicLayoutState.OrganicNodeInfo ancestor = node.GetParent();
            // The loop ends when the chain runs out, giving null, or when it reaches group; a
            // non-null result therefore means group was found.
            while (ancestor != null && ancestor != group)
            {
                ancestor = ancestor.GetParent();
            }

            return ancestor != null;
        }

        /// <summary>
        /// Holds the per-run grid state that its stages and forces share: the grid, its columns and
        /// rows stored by Index, one line object per boundary and a CellInfo per node.
        /// GridSetupStage fills all of it in KNj8 and Apply and clears it in Dispose, so the
        /// getters and forces are only usable in between.
        /// </summary>
        internal sealed class GridSupport
        {
            private LayoutGrid grid;
            /// <summary>
            /// Largest lyEO() among nodes whose descriptor is not spanning. Setup resets it to 0
            /// and the CellInfo constructor raises it; it widens the minimum column width and row
            /// height.
            /// </summary>
            private double maxNodeRadius;

            /// <summary>
            /// Holds one more entry than there are columns; entry i lies between column i-1 and
            /// column i. It is internal because EdgeAttractionForce tests it for null to see
            /// whether a grid is active.
            /// </summary>
            internal ColumnLine[] columnLines;
            private Myk<OrganicLayoutState.OrganicNodeInfo, CellInfo> cellInfos;
            /// <summary>
            /// Holds one more entry than there are rows; entry i lies between row i-1 and row i.
            /// </summary>
            private RowLine[] rowLines;
            private LayoutGrid.Column[] columns;
            private LayoutGrid.Row[] rows;

            private readonly GridPlacementStage placementStage;
            private readonly GridSetupStage setupStage;
            private readonly LineSpacingForce lineSpacingForce;
            private readonly CellForce cellForce;
            private readonly LineRepulsionForce lineRepulsionForce;

            /// <summary>
            /// Each stage and force receives this instance, so all of them read and write the same
            /// fields.
            /// </summary>
            public GridSupport()
            {
                placementStage = new GridPlacementStage(this);
                lineRepulsionForce = new LineRepulsionForce(this);
                lineSpacingForce = new LineSpacingForce(this);
                setupStage = new GridSetupStage(this);
                cellForce = new CellForce(this);
            }

            public IOrganicStage GetPlacementStage()
            {
                return placementStage;
            }

            public IOrganicStage GetSetupStage()
            {
                return setupStage;
            }

            /// <summary>
            /// Returns the same object as GetSetupStage, seen through its SgU9 side, so graph
            /// setup, the initializer and Dispose share one set of fields.
            /// </summary>
            public SgU9 GetSetupHandler()
            {
                return setupStage;
            }

            public INodeForce GetLineSpacingForce()
            {
                return lineSpacingForce;
            }

            public CellForce GetCellForce()
            {
                return cellForce;
            }

            public LineRepulsionForce GetLineRepulsionForce()
            {
                return lineRepulsionForce;
            }

            /// <summary>
            /// Returns null for an index outside the columns; this happens for the outer neighbour
            /// of the first and last column line, and callers treat null as no column.
            /// </summary>
            internal LayoutGrid.Column GetColumn(int index)
            {
                if (index < 0 || index >= columns.Length)
                {
                    return null;
                }

                return columns[index];
            }

            internal LayoutGrid.Row GetRow(int index)
            {
                if (index < 0 || index >= rows.Length)
                {
                    return null;
                }

                return rows[index];
            }

            /// <summary>
            /// Vertical selects rows, so index then names a row; otherwise it names a column.
            /// </summary>
            internal double GetMinimumLineDistance(int index, bool vertical)
            {
                return vertical ? GetMinimumRowHeight(index) : GetMinimumColumnWidth(index);
            }

            /// <summary>
            /// Takes the larger of the declared MinimumWidth and the two paddings plus room for the
            /// widest non-spanning node. For example MinimumWidth 40, paddings 5 and 5 and
            /// maxNodeRadius 30 give max(40, 10 + 60) = 70. An index outside the columns gives 0.
            /// </summary>
            internal double GetMinimumColumnWidth(int index)
            {
                LayoutGrid.Column column = GetColumn(index);
                if (column == null)
                {
                    return 0;
                }

                var minimumWidth = column.MinimumWidth;
                var padding = column.LeftPadding + column.RightPadding;
                return Math.Max(minimumWidth, padding + 2 * maxNodeRadius);
            }

            /// <summary>
            /// Same rule as GetMinimumColumnWidth, using MinimumHeight and the top and bottom
            /// padding.
            /// </summary>
            internal double GetMinimumRowHeight(int index)
            {
                LayoutGrid.Row row = GetRow(index);
                if (row == null)
                {
                    return 0;
                }

                var minimumHeight = row.MinimumHeight;
                var padding = row.TopPadding + row.BottomPadding;
                return Math.Max(minimumHeight, padding + 2 * maxNodeRadius);
            }

            /// <summary>
            /// Setup stores an entry for each line node and for each other node present when it
            /// runs.
            /// </summary>
            internal CellInfo GetCellInfo(OrganicLayoutState.OrganicNodeInfo node)
            {
                return cellInfos[node];
            }

            /// <summary>
            /// Checks that each column line lies within its minimum and maximum and that
            /// neighbouring lines are far enough apart. The required gap is the larger of the two
            /// paddings of the column between them and that column's MinimumWidth; unlike
            /// GetMinimumColumnWidth it leaves out node sizes. Lines at 0 and 50 with paddings 5
            /// and 5 and MinimumWidth 60 need 60, so they are invalid. Setup always creates at
            /// least one line, which the read of entry 0 needs.
            /// </summary>
            internal bool AreColumnLinesValid()
            {
                var previousColumn = columnLines[0];
                if (!previousColumn.IsWithinBounds())
                {
                    return false;
                }

                for (var col = 1; col < columnLines.Length; col++)
                {
                    var currentColumn = columnLines[col];
                    var minDist = Math.Max(currentColumn.GetLeadingPadding() + previousColumn.GetTrailingPadding(), columns[col - 1].MinimumWidth);
                    if (!currentColumn.IsWithinBounds() || currentColumn.GetPosition() < previousColumn.GetPosition() + minDist)
                    {
                        return false;
                    }

                    previousColumn = currentColumn;
                }
                return true;
            }

            /// <summary>
            /// Same check for rows, using the row paddings and MinimumHeight.
            /// </summary>
            internal bool AreRowLinesValid()
            {
                var previousRow = rowLines[0];
                if (!previousRow.IsWithinBounds())
                {
                    return false;
                }

                for (var row = 1; row < rowLines.Length; row++)
                {
                    var currentRow = rowLines[row];
                    var minDist = Math.Max(currentRow.GetLeadingPadding() + previousRow.GetTrailingPadding(), rows[row - 1].MinimumHeight);
                    if (!currentRow.IsWithinBounds() || currentRow.GetPosition() < previousRow.GetPosition() + minDist)
                    {
                        return false;
                    }

                    previousRow = currentRow;
                }

                return true;
            }

            /// <summary>
            /// Registered as an iteration handler. It re-places lines only when the validity checks
            /// fail, then pulls ordinary nodes that overlap their cell borders back inside.
            /// </summary>
            internal sealed class GridPlacementStage : IOrganicStage
            {
                private readonly GridSupport support;
                /// <summary>
                /// Makes the constraint graph acyclic by cutting constraints around rigid nodes.
                /// Only edges touching a rigid node that has a line after it are ever hidden or
                /// removed; chains between rigid nodes and between lines are kept.
                /// </summary>
                private void BreakCycles(zaldaNia.Layout.Graph.LayoutGraph graph, IMapper<zaldaNia.Layout.Graph.Node, bool> isRigidNode)
                {
                    if (LayoutGraphAlgorithms.IsAcyclic(graph))
                    {
                        return;
                    }

                    var hiddenEdges = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, YList<zaldaNia.Layout.Graph.Edge>>();
                    var sources = new YList<zaldaNia.Layout.Graph.Node>();

                    var hider = new zaldaNia.Layout.Graph.LayoutGraphHider(graph);

                    YList<zaldaNia.Layout.Graph.Edge> cycle;
                    // Each pass finds one cycle and cuts the first rigid node in it that has an
                    // edge to a line node: that edge is hidden together with every edge from a
                    // line node into the same rigid node. The loop ends once FindCycle returns an
                    // empty cycle.
                    while ((cycle = FeedbackEdgeSet.FindCycle(graph, true)).Count != 0)
                    {
                        foreach (var edge in cycle)
                        {
                            var source = edge.Source;
                            if (isRigidNode[source] && !isRigidNode[edge.Target])
                            {
                                sources.Add(source);

                                var edges = new YList<zaldaNia.Layout.Graph.Edge>();
                                hiddenEdges[source] = edges;
                                edges.Add(edge);
                                hider.Hide(edge);

                                foreach (var inEdge in source.InEdges)
                                {
                                    if (!isRigidNode[inEdge.Source])
                                    {
                                        edges.Add(inEdge);
                                        hider.Hide(inEdge);
                                    }
                                }
                                break;
                            }
                        }
                    }

                    // Hidden edges come back one source at a time, in the order the sources were
                    // found. If restoring a group makes the graph cyclic again, that group is
                    // removed from the graph for good, so only constraints that fit an acyclic
                    // order survive.
                    foreach (var node in sources)
                    {
                        var edges = hiddenEdges[node];
                        hider.UnhideEdges(edges);

                        if (!LayoutGraphAlgorithms.IsAcyclic(graph))
                        {
                            foreach (var edge in edges)
                            {
                                graph.Remove(edge);
                            }
                        }
                    }
                }

                /// <summary>
                /// Lays the lines out one after another from start, each gap being the minimum
                /// width or height of the column or row behind the line, and moves the line nodes
                /// to match. Start 0 with minimum gaps 70 and 80 puts three lines at 0, 70 and 150.
                /// The other coordinate of each line node is set to 0.
                /// </summary>
                private void PlaceLinesUniformly(bool vertical, double start)
                {
                    double coord = start;
                    GridLine[] lines = vertical ? (GridLine[])support.rowLines : support.columnLines;

                    for (int i = 0; i < lines.Length; i++)
                    {
                        var line = lines[i];
                        line.SetPosition(coord);
                        if (vertical)
                        {
                            line.GetNode().GetNode().Layout.SetCenter(0, coord);
                        }
                        else
                        {
                            line.GetNode().GetNode().Layout.SetCenter(coord, 0);
                        }
                        // For the last line nothing follows, and GetMinimumLineDistance gives 0
                        // for that index anyway.
                        coord += support.GetMinimumLineDistance(i, vertical);
                    }
                }

                /// <summary>
                /// Recomputes line positions in one direction so lines keep their gaps and stay
                /// clear of rigid nodes, while rigid nodes stay put. A constraint graph gets a
                /// chain through the rigid nodes in coordinate order, a chain through the lines,
                /// and edges from each rigid node to the line after it and from each line to the
                /// rigid nodes after it, all with whole-number minimum lengths. After cycle
                /// breaking and splitting of all edges that touch a line, a rank assignment yields
                /// integer coordinates that are shifted back and written to the line nodes only.
                /// </summary>
                private void PlaceLines(YList<OrganicLayoutState.OrganicNodeInfo> rigidNodes, bool vertical)
                {
                    var comparer = new NodeComparer
                    {
                        Vertical = vertical
                    };

                    // With no rigid nodes there is nothing to keep, so the lines are laid out from
                    // 0.
                    if (rigidNodes.Count == 0)
                    {
                        PlaceLinesUniformly(comparer.Vertical, 0);
                        return;
                    }

                    var kindLookup = new NodeKindLookup();
                    var constraintGraph = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
                    var minLengths = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
                    kindLookup.Data = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, ConstraintNodeData>();

                    var constraintNodes = new Myk<OrganicLayoutState.OrganicNodeInfo, zaldaNia.Layout.Graph.Node>();
                    // Sorts the caller's list in place by the current coordinate; Apply passes the
                    // same list again for rows, where it is re-sorted by Y.
                    rigidNodes.Sort(comparer.Compare);

                    OrganicLayoutState.OrganicNodeInfo previousNode = null;
                    zaldaNia.Layout.Graph.Node previousConstraintNode = null;

                    foreach (var node in rigidNodes)
                    {
                        zaldaNia.Layout.Graph.Node constraintNode = constraintGraph.CreateNode();
                        kindLookup.Data[constraintNode] = new ConstraintNodeData(node, 0);
                        constraintNodes[node] = constraintNode;

                        if (previousConstraintNode != null)
                        {
                            var edge = constraintGraph.CreateEdge(previousConstraintNode, constraintNode);
                            // Keeps the present gap between neighbouring rigid nodes, rounded up:
                            // centers at 10.2 and 40.5 give a minimum length of 31.
                            var distance = comparer.Vertical ? (int)Math.Ceiling(node.GetCenterY() - previousNode.GetCenterY()) : (int)Math.Ceiling(node.GetCenterX() - previousNode.GetCenterX());
                            minLengths[edge] = distance;
                        }

                        previousNode = node;
                        previousConstraintNode = constraintNode;
                    }

                    // Sum of the minimum gaps between neighbouring lines; it sets the weight of
                    // the rigid chain below.
                    var totalLineDistance = 0;

                    zaldaNia.Layout.Graph.Node previousLineNode = null;

                    GridLine[] lines = comparer.Vertical ? (GridLine[])support.rowLines : support.columnLines;
                    foreach (var line in lines)
                    {
                        zaldaNia.Layout.Graph.Node lineNode = constraintGraph.CreateNode();
                        kindLookup.Data[lineNode] = new ConstraintNodeData(line.GetNode(), 1);
                        constraintNodes[line.GetNode()] = lineNode;

                        if (line.GetIndex() > 0)
                        {
                            var edge = constraintGraph.CreateEdge(previousLineNode, lineNode);
                            var lineDistance = (int)Math.Ceiling(support.GetMinimumLineDistance(line.GetIndex() - 1, comparer.Vertical));
                            minLengths[edge] = lineDistance;
                            totalLineDistance = totalLineDistance + lineDistance;
                        }

                        foreach (var precedingNode in line.GetPrecedingNodes())
                        {
                            if (IsRigid(precedingNode))
                            {
                                var source = constraintNodes[precedingNode];
                                var edge = constraintGraph.CreateEdge(source, lineNode);
                                // A rigid node before the line must end before it: its lyEO() plus
                                // the line's leading padding, for example 20 + 5 gives 25.
                                var distance = (int)Math.Ceiling(line.GetLeadingPadding() + precedingNode.lyEO());
                                minLengths[edge] = distance;
                            }
                        }

                        foreach (var followingNode in line.GetFollowingNodes())
                        {
                            if (IsRigid(followingNode))
                            {
                                var target = constraintNodes[followingNode];
                                var edge = constraintGraph.CreateEdge(lineNode, target);
                                // A rigid node after the line must start after it: the line's
                                // trailing padding plus the node's lyEO().
                                var distance = (int)Math.Ceiling(line.GetTrailingPadding() + followingNode.lyEO());
                                minLengths[edge] = distance;
                            }
                        }

                        previousLineNode = lineNode;
                    }

                    // Cycle breaking treats constraint nodes whose ConstraintNodeData has kind 0
                    // as rigid.
                    BreakCycles(constraintGraph, Mappers.FromDelegate((DataGetter<zaldaNia.Layout.Graph.Node, bool>)kindLookup.IsRigidNode));

                    // The offset below comes from the last rigid node alone and can only align
                    // nodes connected to it, so a disconnected graph instead gets uniformly spaced
                    // lines starting at the top or left of the first rigid node in sorted order.
                    if (!GraphConnectivity.IsConnected(constraintGraph))
                    {
                        var firstNode = rigidNodes.First;
                        PlaceLinesUniformly(comparer.Vertical, comparer.Vertical ? firstNode.GetTop() : firstNode.GetLeft());
                        return;
                    }

                    var weights = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
                    // Chain edges between rigid nodes weigh twice the total line gap, while split
                    // helper edges weigh 1; line gaps of 70 and 80 give a rigid weight of 300.
                    var rigidWeight = 2 * totalLineDistance;

                    foreach (var edge in constraintGraph.Collect_All_Edges())
                    {
                        var sourceData = kindLookup.Data[edge.Source];
                        var targetData = kindLookup.Data[edge.Target];

                        // Only edges between two rigid nodes keep their minimum length; every edge
                        // touching a line is split by SplitEdge and then reduced to minimum length
                        // 0 and weight 0, so only its direction still constrains the ranks.
                        if (sourceData.IsRigidNode() && targetData.IsRigidNode())
                        {
                            weights[edge] = rigidWeight;
                        }
                        else
                        {
                            SplitEdge(constraintGraph, edge, minLengths, weights);
                            minLengths[edge] = 0;
                            weights[edge] = 0;
                        }
                    }

                    var coordinates = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
                    // Fills coordinates with an integer rank for every node of the constraint
                    // graph, including the helper nodes added by SplitEdge.
                    RankAssignment.AssignRanks(constraintGraph, coordinates, weights, minLengths, null, null, null, false);

                    // previousConstraintNode still holds the last rigid node of the sorted chain.
                    // Its rank and real center give the shift: rank 40 and center 340 yield an
                    // offset of 300, so a line ranked 10 moves to 310.
                    var lastData = kindLookup.Data[previousConstraintNode];
                    var offset = (comparer.Vertical ? lastData.GetNode().GetCenterY() : lastData.GetNode().GetCenterX()) - coordinates[previousConstraintNode];

                    foreach (var node in constraintGraph.Nodes)
                    {
                        var nodeData = kindLookup.Data[node];
                        // Only line nodes move. Rigid nodes keep their coordinates, and helper
                        // nodes from SplitEdge were given no ConstraintNodeData.
                        if (nodeData != null && !nodeData.IsRigidNode())
                        {
                            var coordinate = coordinates[node];
                            if (comparer.Vertical)
                            {
                                nodeData.GetNode().SetCenterY(coordinate + offset);
                            }
                            else
                            {
                                nodeData.GetNode().SetCenterX(coordinate + offset);
                            }
                        }
                    }
                }
                /// <summary>
                /// Adds a helper node w with an edge from the source that keeps the original
                /// minimum length and no weight, and an edge from the target with minimum length 0
                /// and weight 1. w must lie at least the old length past the source and not before
                /// the target, and the weighted edge charges for any gap between target and w: a
                /// target that already lies the full length past the source costs nothing, one 4
                /// units short costs 4.
                /// </summary>
                private void SplitEdge(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Edge edge, IMapper<zaldaNia.Layout.Graph.Edge, int> minLengths, IMapper<zaldaNia.Layout.Graph.Edge, int> weights)
                {
                    var node = graph.CreateNode();

                    var e1 = graph.CreateEdge(edge.Source, node);
                    minLengths[e1] = minLengths[edge];
                    weights[e1] = 0;

                    var e2 = graph.CreateEdge(edge.Target, node);
                    minLengths[e2] = 0;
                    weights[e2] = 1;
                }

                /// <summary>
                /// Does nothing while no grid is active. Columns and rows are checked and re-placed
                /// independently, and node alignment runs every time, whether or not a line moved.
                /// </summary>
                public void Apply(OrganicLayoutContext context, OrganicLayoutState data)
                {
                    if (support.grid == null)
                    {
                        return;
                    }

                    var rigidNodes = CollectRigidNodes(data);
                    if (!support.AreColumnLinesValid())
                    {
                        PlaceLines(rigidNodes, false);
                    }

                    if (!support.AreRowLinesValid())
                    {
                        PlaceLines(rigidNodes, true);
                    }

                    AlignNodes(data);
                }

                /// <summary>
                /// Collects the node infos of all rigid nodes in graph order; PlaceLines later
                /// sorts this list in place.
                /// </summary>
                private YList<OrganicLayoutState.OrganicNodeInfo> CollectRigidNodes(OrganicLayoutState data)
                {
                    var rigids = new YList<OrganicLayoutState.OrganicNodeInfo>();
                    foreach (var node in data.GetLayoutGraph().Nodes)
                    {
                        var rigid = data.Egvf(node);
                        if (IsRigid(rigid))
                        {
                            rigids.Add(rigid);
                        }
                    }

                    return rigids;
                }

                /// <summary>
                /// Moves an ordinary node only when it overlaps a border of its cell, never when it
                /// already fits. Folded nodes, grid lines and rigid nodes stay where they are.
                /// </summary>
                public void AlignNodes(OrganicLayoutState data)
                {
                    foreach (var node in data.GetLayoutGraph().Nodes)
                    {
                        var nodeData = data.Egvf(node);

                        if (nodeData.IsFolded() || IsGridLine(nodeData) || IsRigid(nodeData))
                        {
                            continue;
                        }

                        CellInfo info = support.GetCellInfo(nodeData);
                        // horizontal node alignment
                        {
                            // The usable span of the cell runs from the left line plus its
                            // trailing padding to the right line minus its leading padding. Lines
                            // at 0 and 100 with paddings 10 give a span from 10 to 90 and a center
                            // of 50.
                            var leftColEnd = info.GetLeftColumn().GetPosition() + info.GetLeftColumn().GetTrailingPadding();
                            var rightColStart = info.GetRightColumn().GetPosition() - info.GetRightColumn().GetLeadingPadding();
                            var center = (rightColStart + leftColEnd) / 2;

                            // A node whose left edge crosses the span is pushed right just far
                            // enough, but never past the center: center 15 with lyEO() 20 moves to
                            // min(50, 30) = 30, while lyEO() 60 stops at 50. When this test fires,
                            // the right side is not checked in the same pass.
                            if (leftColEnd > nodeData.GetCenterX() - nodeData.lyEO())
                            {
                                var x = Math.Min(center, leftColEnd + nodeData.lyEO());
                                nodeData.SetCenterX(x);
                            }
                            else if (rightColStart < nodeData.GetCenterX() + nodeData.lyEO())
                            {
                                var x = Math.Max(center, rightColStart - nodeData.lyEO());
                                nodeData.SetCenterX(x);
                            }
                        }

                        // vertical node alignment
                        {
                            // Same rule vertically, using the top line's trailing padding and the
                            // bottom line's leading padding.
                            var topRowEnd = info.GetTopRow().GetPosition() + info.GetTopRow().GetTrailingPadding();
                            var bottomRowStart = info.GetBottomRow().GetPosition() - info.GetBottomRow().GetLeadingPadding();
                            var middle = (bottomRowStart + topRowEnd) / 2;

                            if (topRowEnd > nodeData.GetCenterY() - nodeData.lyEO())
                            {
                                var y = Math.Min(middle, topRowEnd + nodeData.lyEO());
                                nodeData.SetCenterY(y);
                            }
                            else if (bottomRowStart < nodeData.GetCenterY() + nodeData.lyEO())
                            {
                                var y = Math.Max(middle, bottomRowStart - nodeData.lyEO());
                                nodeData.SetCenterY(y);
                            }
                        }
                    }
                }

                internal GridPlacementStage(GridSupport gridSupport)
                {
                    support = gridSupport;
                }

                /// <summary>
                /// Tags each constraint graph node with the layout node it stands for; kind 0 marks
                /// a rigid node and kind 1 a grid line.
                /// </summary>
                internal sealed class ConstraintNodeData
                {
                    private readonly sbyte kind;
                    private readonly OrganicLayoutState.OrganicNodeInfo node;

                    internal ConstraintNodeData(OrganicLayoutState.OrganicNodeInfo node, sbyte kind)
                    {
                        this.node = node;
                        this.kind = kind;
                    }

                    public OrganicLayoutState.OrganicNodeInfo GetNode()
                    {
                        return node;
                    }

                    public bool IsRigidNode()
                    {
                        return kind == 0;
                    }
                }

                /// <summary>
                /// Orders node infos by center Y when Vertical is set and by center X otherwise,
                /// through W3.IEnumerableExtensions.Compare.
                /// </summary>
                internal sealed class NodeComparer
                {
                    public bool Vertical;

                    internal int Compare(OrganicLayoutState.OrganicNodeInfo o1, OrganicLayoutState.OrganicNodeInfo o2)
                    {
                        var n1 = o1;
                        var n2 = o2;
                        return Vertical ? W3.IEnumerableExtensions.Compare(n1.GetCenterY(), n2.GetCenterY()) : W3.IEnumerableExtensions.Compare(n1.GetCenterX(), n2.GetCenterX());
                    }
                }

                /// <summary>
                /// Wraps the data mapper so BreakCycles can ask for rigidity through a delegate.
                /// </summary>
                internal sealed class NodeKindLookup
                {
                    public IMapper<zaldaNia.Layout.Graph.Node, ConstraintNodeData> Data;

                    internal bool IsRigidNode(zaldaNia.Layout.Graph.Node node)
                    {
                        return Data[node].IsRigidNode();
                    }
                }
            }

            /// <summary>
            /// Owns the grid's life cycle: KNj8 looks up the grid and adds bare line nodes to the
            /// graph, Apply wraps them in line objects and builds every CellInfo, and Dispose
            /// writes the results back into the grid and removes the line nodes. KNj8 must run
            /// before Apply and Apply before Dispose, because each uses the arrays the previous
            /// step filled.
            /// </summary>
            internal sealed class GridSetupStage : IOrganicStage, SgU9
            {
                /// <summary>
                /// Holds one node per row boundary, rows plus one in total; created in KNj8 and
                /// removed in Dispose.
                /// </summary>
                private zaldaNia.Layout.Graph.Node[] rowLineNodes;
                private zaldaNia.Layout.Graph.Node[] columnLineNodes;
                /// <summary>
                /// Set in Apply once any node is rigid, then passed to LgHQ.WgHi in Dispose.
                /// </summary>
                private bool hasRigidNodes;
                private IMapper<zaldaNia.Layout.Graph.Node, bool> rigidNodes;

                private readonly GridSupport support;

                /// <summary>
                /// Does nothing when no grid was found. Otherwise it copies line positions into the
                /// grid's columns and rows, removes the line nodes, stretches the outer columns and
                /// rows to cover the graph and finally clears all shared grid state.
                /// </summary>
                public void Dispose(zaldaNia.Layout.Graph.LayoutGraph graph)
                {
                    if (support.grid == null)
                    {
                        return;
                    }

                    // Each column takes the clamped position of its left line, and its width is
                    // the distance to the next line, never below 0.
                    for (var index = 0; index < support.columns.Length; index++)
                    {
                        var column = support.columns[index];

                        column.Position = support.columnLines[index].GetClampedPosition();
                        var width = support.columnLines[index + 1].GetClampedPosition() - support.columnLines[index].GetClampedPosition();
                        column.Width = Math.Max(0, width);

                        // A column narrower than MinimumWidth pushes the next line far enough, but
                        // only while that stays strictly below the next line's maximum. Lines at 0
                        // and 30 with MinimumWidth 50 and maximum 100 move the next line to 50 for
                        // a width of 50; with maximum 40 the width stays 30. Going left to right,
                        // a moved line becomes the start of the next column.
                        if (width < column.MinimumWidth)
                        {
                            var nextPosition = support.columnLines[index].GetClampedPosition() + column.MinimumWidth;
                            if (nextPosition < support.columnLines[index + 1].maximum)
                            {
                                support.columnLines[index + 1].SetPosition(nextPosition);
                                column.Width = Math.Max(0, column.MinimumWidth);
                            }
                        }
                    }

                    for (var index = 0; index < support.rows.Length; index++)
                    {
                        var row = support.rows[index];
                        row.Position = support.rowLines[index].GetClampedPosition();
                        var height = support.rowLines[index + 1].GetClampedPosition() - support.rowLines[index].GetClampedPosition();
                        row.Height = Math.Max(0, height);

                        // Same widening rule for rows, pushing the line below down to
                        // MinimumHeight where its maximum allows.
                        if (height < row.MinimumHeight)
                        {
                            var nextPosition = support.rowLines[index].GetClampedPosition() + row.MinimumHeight;
                            if (nextPosition < support.rowLines[index + 1].maximum)
                            {
                                support.rowLines[index + 1].SetPosition(nextPosition);
                                row.Height = Math.Max(0, row.MinimumHeight);
                            }
                        }
                    }

                    // Line nodes are removed before measuring, so the bounds below cover only the
                    // real nodes and edges.
                    for (var i = 0; i < columnLineNodes.Length; i++)
                    {
                        graph.Remove(columnLineNodes[i]);
                    }

                    for (var i = 0; i < rowLineNodes.Length; i++)
                    {
                        graph.Remove(rowLineNodes[i]);
                    }

                    // Bounds of the remaining graph, used to stretch the outer columns and rows so
                    // that every node fits inside the grid.
                    var bounds = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(graph, graph.Nodes, graph.Edges, true, true, false);
                    {
                        // The first column keeps its right end and grows left to reach the graph's
                        // left edge minus its left padding, while keeping at least MinimumWidth.
                        // Position 100 and width 80 end at 180; with bounds.X 60, LeftPadding 10
                        // and MinimumWidth 50 the new position is min(50, 130) = 50 and the width
                        // 130.
                        var firstColumn = support.columns[0];
                        var end = firstColumn.Position + firstColumn.Width;
                        var position = Math.Min(bounds.X - firstColumn.LeftPadding, end - firstColumn.MinimumWidth);
                        firstColumn.Position = position;
                        firstColumn.Width = Math.Max(0, end - position);
                    }
                    {
                        // The last column keeps its position and widens to reach the graph's right
                        // edge plus its right padding, never below MinimumWidth.
                        var lastColumn = support.columns[support.columns.Length - 1];
                        var width = Math.Max(lastColumn.MinimumWidth, RectangleOps.MaxX(bounds) + lastColumn.RightPadding - lastColumn.Position);
                        lastColumn.Width = width;
                    }
                    {
                        // Same rule for the first row, growing upward to the top of the bounds
                        // minus its top padding.
                        var firstRow = support.rows[0];
                        var end = firstRow.Position + firstRow.Height;
                        var position = Math.Min(bounds.Y - firstRow.TopPadding, end - firstRow.MinimumHeight);
                        firstRow.Position = position;
                        firstRow.Height = Math.Max(0, end - position);
                    }
                    {
                        // Same rule for the last row, reaching the bottom of the bounds plus its
                        // bottom padding.
                        var lastRow = support.rows[support.rows.Length - 1];
                        var height = Math.Max(lastRow.MinimumHeight, RectangleOps.MaxY(bounds) + lastRow.BottomPadding - lastRow.Position);
                        lastRow.Height = height;
                    }

                    LgHQ.WgHi(graph, hasRigidNodes, null, null);

                    // With grid back to null, the placement stage and the cell force skip their
                    // work and EdgeAttractionForce sees no column lines until the next KNj8.
                    columnLineNodes = null;
                    rowLineNodes = null;
                    support.columns = null;
                    support.rows = null;
                    support.columnLines = null;
                    support.rowLines = null;
                    support.grid = null;
                    rigidNodes = null;
                }

                /// <summary>
                /// Looks up the grid for the graph; without one, Apply, Dispose and the placement
                /// stage return early. Columns and rows are stored at their Index, so the indices
                /// must run from 0 to count minus 1 or the array write throws. Then columns plus
                /// one and rows plus one new nodes are added to serve as the lines.
                /// </summary>
                public void KNj8(zaldaNia.Layout.Graph.LayoutGraph graph)
                {
                    support.grid = GraphPathHelpers.GetLayoutGrid(graph);
                    if (support.grid == null)
                    {
                        return;
                    }

                    var columnCount = support.grid.GetColumns().Count;
                    support.columns = new LayoutGrid.Column[columnCount];
                    foreach (var column in support.grid.GetColumns())
                    {
                        support.columns[column.Index] = column;
                    }

                    var rowCount = support.grid.GetRows().Count;
                    support.rows = new LayoutGrid.Row[rowCount];
                    foreach (var row in support.grid.GetRows())
                    {
                        support.rows[row.Index] = row;
                    }

                    columnLineNodes = new zaldaNia.Layout.Graph.Node[columnCount + 1];
                    for (var i = 0; i < columnLineNodes.Length; i++)
                    {
                        columnLineNodes[i] = graph.CreateNode();
                    }

                    rowLineNodes = new zaldaNia.Layout.Graph.Node[rowCount + 1];
                    for (var i = 0; i < rowLineNodes.Length; i++)
                    {
                        rowLineNodes[i] = graph.CreateNode();
                    }
                }

                /// <summary>
                /// Turns the line nodes into ColumnLine and RowLine objects and gives every node a
                /// CellInfo. Lines must exist before the node CellInfos are built, since those
                /// constructors look lines up by index and register nodes with them; maxNodeRadius
                /// is reset before that for the same reason.
                /// </summary>
                public void Apply(OrganicLayoutContext context, OrganicLayoutState data)
                {
                    if (support.grid == null)
                    {
                        return;
                    }

                    support.cellInfos = new Myk<OrganicLayoutState.OrganicNodeInfo, CellInfo>();

                    support.columnLines = new ColumnLine[columnLineNodes.Length];
                    for (var index = 0; index < columnLineNodes.Length; index++)
                    {
                        var lineData = data.Egvf(columnLineNodes[index]);
                        lineData.CyAQ();

                        var column = new ColumnLine(lineData, index, support.GetColumn(index - 1), support.GetColumn(index));
                        support.columnLines[index] = column;
                        // A line's CellInfo names the line itself on both sides, which lets the
                        // forces find a line's index through GetLeftColumn() or GetTopRow().
                        support.cellInfos[lineData] = new CellInfo(support, lineData, column, column);
                    }

                    support.rowLines = new RowLine[rowLineNodes.Length];
                    for (var index = 0; index < rowLineNodes.Length; index++)
                    {
                        var lineData = data.Egvf(rowLineNodes[index]);
                        lineData.YyAG();

                        var row = new RowLine(lineData, index, support.GetRow(index - 1), support.GetRow(index));
                        support.rowLines[index] = row;
                        support.cellInfos[lineData] = new CellInfo(support, lineData, row, row);
                    }

                    support.maxNodeRadius = 0;

                    var graph = data.GetLayoutGraph();
                    var cellDescriptors = graph.Context.GetItemData<LayoutGrid.CellDescriptor>(LayoutGrid.LayoutGridCellDescriptorDataKey);
                    rigidNodes = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, bool>();
                    foreach (var node in graph.Nodes)
                    {
                        var nodeData = data.Egvf(node);
                        var isRigid = IsRigid(nodeData);
                        rigidNodes[node] = isRigid;
                        hasRigidNodes |= isRigid;

                        // Line nodes already have a CellInfo; every other node gets one from its
                        // cell descriptor, and a null descriptor gives a CellInfo spanning the
                        // whole grid.
                        if (!IsGridLine(nodeData))
                        {
                            var descriptor = cellDescriptors[node];
                            support.cellInfos[nodeData] = new CellInfo(support, nodeData, descriptor);
                        }
                    }
                }

                internal GridSetupStage(GridSupport gridSupport)
                {
                    support = gridSupport;
                }
            }

            /// <summary>
            /// Pulls each grid line toward its neighbouring lines of the same direction; default
            /// exponent 2. Ordinary nodes get nothing from it.
            /// </summary>
            internal sealed class LineSpacingForce : INodeForce
            {
                private int exponent = 2;
                private readonly GridSupport support;

                public int GetExponent()
                {
                    return exponent;
                }

                public void SetExponent(int value)
                {
                    exponent = value;
                }

                /// <summary>
                /// Returns a signed pull toward otherPosition, zero when the two are within 0.001.
                /// The reference length is at least 300, so ideal distances below that make no
                /// difference. With exponent k the magnitude is (distance / length)^k: distance 100
                /// and length 300 give about 0.33 for k = 1 and 0.11 for k = 2.
                /// </summary>
                private double ComputeForce(double position, double otherPosition, double idealDistance)
                {
                    var delta = otherPosition - position;
                    var distance = Math.Abs(delta);
                    if (distance < 0.001)
                    {
                        return 0;
                    }

                    var length = Math.Max(300, idealDistance);
                    double factor;
                    switch (GetExponent())
                    {
                        case 1:
                            factor = 1 / length;
                            break;
                        case 2:
                            factor = distance / (length * length);
                            break;
                        default:
                            factor = MathUtil.Pow(distance / length, GetExponent()) / distance;
                            break;
                    }

                    return factor * delta;
                }

                /// <summary>
                /// Adds the pulls from the line before and the line after, each scaled by the
                /// minimum width of the column between them; the outermost lines have only one
                /// neighbour.
                /// </summary>
                private double ComputeColumnForce(OrganicLayoutState.OrganicNodeInfo line)
                {
                    var force = 0.0;
                    var index = support.GetCellInfo(line).GetLeftColumn().GetIndex();
                    if (index > 0)
                    {
                        force = force + ComputeForce(line.GetCenterX(), support.columnLines[index - 1].GetPosition(), support.GetMinimumColumnWidth(index - 1));
                    }

                    if (index + 1 < support.columnLines.Length)
                    {
                        force = force + ComputeForce(line.GetCenterX(), support.columnLines[index + 1].GetPosition(), support.GetMinimumColumnWidth(index));
                    }

                    return force;
                }

                /// <summary>
                /// Row version of ComputeColumnForce, scaled by the minimum heights of the
                /// neighbouring rows.
                /// </summary>
                private double ComputeRowForce(OrganicLayoutState.OrganicNodeInfo line)
                {
                    var force = 0.0;
                    var index = support.GetCellInfo(line).GetTopRow().GetIndex();
                    if (index > 0)
                    {
                        force = force + ComputeForce(line.GetCenterY(), support.rowLines[index - 1].GetPosition(), support.GetMinimumRowHeight(index - 1));
                    }

                    if (index + 1 < support.rowLines.Length)
                    {
                        force = force + ComputeForce(line.GetCenterY(), support.rowLines[index + 1].GetPosition(), support.GetMinimumRowHeight(index));
                    }

                    return force;
                }

                /// <summary>
                /// Column lines get only an x component and row lines only a y component through
                /// TgKU; for other nodes result is left as passed in.
                /// </summary>
                public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context, rgKi result)
                {
                    if (node.yyA0())
                    {
                        result.TgKU(ComputeColumnForce(node), 0, 0);
                    }
                    else if (node.KyAZ())
                    {
                        result.TgKU(0, ComputeRowForce(node), 0);
                    }

                    return result;
                }

                internal LineSpacingForce(GridSupport gridSupport)
                {
                    support = gridSupport;
                }
            }

            /// <summary>
            /// Pushes a line away from its neighbouring lines, and pushes it back hard once it has
            /// crossed one; default exponent 3.
            /// </summary>
            internal sealed class LineRepulsionForce : INodeForce
            {
                private int exponent = 3;
                private readonly GridSupport support;

                public int GetExponent()
                {
                    return exponent;
                }

                public void SetExponent(int value)
                {
                    exponent = value;
                }

                /// <summary>
                /// isNext means otherPosition belongs to the following line, which should lie at a
                /// larger coordinate. When the order is broken (delta &gt;= 0 for the next line,
                /// &lt;= 0 for the previous one) the push is (distance + minDistance)^k back to the
                /// correct side; equal positions count as broken, so distance 0 never reaches the
                /// division. Otherwise the magnitude is (minDistance / distance)^k away from the
                /// other line: 30 at distance 60 gives 0.125 for k = 3.
                /// </summary>
                private double ComputeForce(double position, double otherPosition, double minDistance, bool isNext)
                {
                    var delta = position - otherPosition;
                    var isViolated = isNext && delta >= 0 || !isNext && delta <= 0;

                    var distance = Math.Abs(delta);
                    if (isViolated)
                    {
                        var force = MathUtil.Pow(distance + minDistance, GetExponent());
                        return isNext ? -force : force;
                    }

                    double factor;
                    switch (GetExponent())
                    {
                        case 1:
                            factor = minDistance / (distance * distance);
                            break;
                        case 2:
                            factor = minDistance * minDistance / (distance * distance * distance);
                            break;
                        default:
                            factor = MathUtil.Pow(minDistance / distance, GetExponent()) / distance;
                            break;
                    }

                    return delta * factor;
                }

                /// <summary>
                /// Uses the neighbouring columns' minimum widths as the spacing scale, but never
                /// less than 30.
                /// </summary>
                private double ComputeColumnForce(OrganicLayoutState.OrganicNodeInfo line)
                {
                    var force = 0.0;
                    var index = support.GetCellInfo(line).GetLeftColumn().GetIndex();
                    if (index > 0)
                    {
                        force = force + ComputeForce(line.GetCenterX(), support.columnLines[index - 1].GetPosition(), Math.Max(30, support.GetMinimumColumnWidth(index - 1)), false);
                    }

                    if (index + 1 < support.columnLines.Length)
                    {
                        force = force + ComputeForce(line.GetCenterX(), support.columnLines[index + 1].GetPosition(), Math.Max(30, support.GetMinimumColumnWidth(index)), true);
                    }

                    return force;
                }

                /// <summary>
                /// Row version, with the neighbouring rows' minimum heights and the same floor of
                /// 30.
                /// </summary>
                private double ComputeRowForce(OrganicLayoutState.OrganicNodeInfo line)
                {
                    var force = 0.0;
                    var index = support.GetCellInfo(line).GetTopRow().GetIndex();
                    if (index > 0)
                    {
                        force = force + ComputeForce(line.GetCenterY(), support.rowLines[index - 1].GetPosition(), Math.Max(30, support.GetMinimumRowHeight(index - 1)), false);
                    }

                    if (index + 1 < support.rowLines.Length)
                    {
                        force = force + ComputeForce(line.GetCenterY(), support.rowLines[index + 1].GetPosition(), Math.Max(30, support.GetMinimumRowHeight(index)), true);
                    }

                    return force;
                }

                public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context, rgKi result)
                {
                    if (node.yyA0())
                    {
                        result.TgKU(ComputeColumnForce(node), 0, 0);
                    }
                    else if (node.KyAZ())
                    {
                        result.TgKU(0, ComputeRowForce(node), 0);
                    }

                    return result;
                }

                internal LineRepulsionForce(GridSupport gridSupport)
                {
                    support = gridSupport;
                }
            }

            /// <summary>
            /// Keeps ordinary nodes inside the lines of their cell and keeps each line clear of the
            /// nodes registered with it; default exponent 3.
            /// </summary>
            internal sealed class CellForce : INodeForce
            {
                private int exponent = 3;
                private readonly GridSupport support;

                public int GetExponent()
                {
                    return exponent;
                }

                public void SetExponent(int value)
                {
                    exponent = value;
                }

                /// <summary>
                /// Works like the line repulsion, but the gap is measured from the node's edge:
                /// freeDistance is distance minus radius, at least 0.001. Outside a violation the
                /// magnitude is (padding / freeDistance)^k, so zero padding gives no force; a node
                /// center at 100 with lyEO() 20 and a left line at 50 with padding 10 gets (10/30)³
                /// ≈ 0.037 pushing right. A violation returns (distance + radius + padding)^k
                /// toward the correct side.
                /// </summary>
                private double ComputeForce(double position, double otherPosition, double radius, double padding, bool isNext)
                {
                    var delta = position - otherPosition;
                    var isViolated = isNext && delta >= 0 || !isNext && delta <= 0;

                    var distance = Math.Abs(delta);
                    if (isViolated)
                    {
                        var force = MathUtil.Pow(distance + radius + padding, GetExponent());
                        return isNext ? -force : force;
                    }

                    var freeDistance = Math.Max(distance - radius, 0.001);

                    double factor;
                    switch (GetExponent())
                    {
                        case 1:
                            factor = padding / (freeDistance * distance);
                            break;
                        case 2:
                            factor = padding * padding / (freeDistance * freeDistance * distance);
                            break;
                        default:
                            factor = MathUtil.Pow(padding / freeDistance, GetExponent()) / distance;
                            break;
                    }

                    return delta * factor;
                }

                /// <summary>
                /// Row lines are pushed in y by the nodes listed before and after them, column
                /// lines likewise in x, and every other node by the four lines around its cell.
                /// Nothing is added while no grid is active or for folded nodes.
                /// </summary>
                public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo node, OrganicLayoutContext context, rgKi result)
                {
                    if (support.grid == null || node.IsFolded())
                    {
                        return result;
                    }

                    var x = node.GetCenterX();
                    var y = node.GetCenterY();

                    if (node.KyAZ())
                    {
                        var rowLine = support.GetCellInfo(node).GetTopRow();
                        var force = 0.0;
                        // For a line, the radius is the neighbouring node's lyEO() and the padding
                        // is the line's own on that side.
                        var leadingPadding = rowLine.GetLeadingPadding() + 0;
                        foreach (var precedingNode in rowLine.GetPrecedingNodes())
                        {
                            force = force + ComputeForce(y, precedingNode.GetCenterY(), precedingNode.lyEO(), leadingPadding, false);
                        }

                        var trailingPadding = rowLine.GetTrailingPadding() + 0;
                        foreach (var followingNode in rowLine.GetFollowingNodes())
                        {
                            force = force + ComputeForce(y, followingNode.GetCenterY(), followingNode.lyEO(), trailingPadding, true);
                        }

                        result.TgKU(0, force, 0);
                    }
                    else if (node.yyA0())
                    {
                        var columnLine = support.GetCellInfo(node).GetLeftColumn();
                        var force = 0.0;
                        var leadingPadding = columnLine.GetLeadingPadding() + 0;
                        foreach (var precedingNode in columnLine.GetPrecedingNodes())
                        {
                            force = force + ComputeForce(x, precedingNode.GetCenterX(), precedingNode.lyEO(), leadingPadding, false);
                        }

                        var trailingPadding = columnLine.GetTrailingPadding() + 0;
                        foreach (var followingNode in columnLine.GetFollowingNodes())
                        {
                            force = force + ComputeForce(x, followingNode.GetCenterX(), followingNode.lyEO(), trailingPadding, true);
                        }

                        result.TgKU(force, 0, 0);
                    }
                    else
                    {
                        // An ordinary node uses its own lyEO() against each line, with the padding
                        // of the cell side it faces.
                        var forceX = 0.0;
                        var info = support.GetCellInfo(node);
                        forceX = forceX + ComputeForce(x, info.GetLeftColumn().GetPosition(), node.lyEO(), info.GetLeftColumn().GetTrailingPadding() + 0, false);
                        forceX = forceX + ComputeForce(x, info.GetRightColumn().GetPosition(), node.lyEO(), info.GetRightColumn().GetLeadingPadding() + 0, true);

                        var forceY = 0.0;
                        forceY += ComputeForce(y, info.GetTopRow().GetPosition(), node.lyEO(), info.GetTopRow().GetTrailingPadding() + 0, false);
                        forceY += ComputeForce(y, info.GetBottomRow().GetPosition(), node.lyEO(), info.GetBottomRow().GetLeadingPadding() + 0, true);

                        result.TgKU(forceX, forceY, 0);
                    }

                    return result;
                }

                internal CellForce(GridSupport gridSupport)
                {
                    support = gridSupport;
                }
            }

            /// <summary>
            /// Links a node to the lines around it. Line nodes use kind 0 or 1 and name only their
            /// own line; ordinary nodes use kind 2, hold all four lines and are registered with
            /// them by the constructor.
            /// </summary>
            internal sealed class CellInfo
            {
                private readonly sbyte kind;
                private readonly OrganicLayoutState.OrganicNodeInfo node;
                private readonly RowLine bottomRow;
                private readonly ColumnLine leftColumn;
                private readonly ColumnLine rightColumn;
                private readonly RowLine topRow;
                private readonly GridSupport support;

                internal CellInfo(GridSupport gridSupport, OrganicLayoutState.OrganicNodeInfo node, ColumnLine leftColumn, ColumnLine rightColumn)
                {
                    support = gridSupport;
                    this.leftColumn = leftColumn;
                    this.rightColumn = rightColumn;
                    this.node = node;
                    bottomRow = null;
                    topRow = null;
                    kind = 0;
                }

                internal CellInfo(GridSupport gridSupport, OrganicLayoutState.OrganicNodeInfo node, RowLine topRow, RowLine bottomRow)
                {
                    support = gridSupport;
                    this.bottomRow = bottomRow;
                    this.topRow = topRow;
                    this.node = node;
                    rightColumn = null;
                    leftColumn = null;
                    kind = 1;
                }

                internal CellInfo(GridSupport gridSupport, OrganicLayoutState.OrganicNodeInfo node, LayoutGrid.CellDescriptor descriptor)
                {
                    support = gridSupport;
                    this.node = node;
                    kind = 2;

                    if (descriptor != null)
                    {
                        var minColumn = int.MaxValue;
                        var maxColumn = int.MinValue;
                        var minRow = int.MaxValue;
                        var maxRow = int.MinValue;

                        foreach (var cell in descriptor.Cells)
                        {
                            var columnIndex = cell.Column.Index;
                            minColumn = Math.Min(minColumn, columnIndex);
                            maxColumn = Math.Max(maxColumn, columnIndex);

                            var rowIndex = cell.Row.Index;
                            minRow = Math.Min(minRow, rowIndex);
                            maxRow = Math.Max(maxRow, rowIndex);
                        }

                        leftColumn = support.columnLines[minColumn];
                        rightColumn = support.columnLines[maxColumn + 1];

                        topRow = support.rowLines[minRow];
                        bottomRow = support.rowLines[maxRow + 1];

                        // Only nodes whose descriptor is not spanning raise maxNodeRadius, which
                        // feeds the minimum column width and row height.
                        if (!descriptor.IsSpanning)
                        {
                            support.maxNodeRadius = Math.Max(support.maxNodeRadius, node.lyEO());
                        }
                    }
                    else
                    {
                        leftColumn = support.columnLines[0];
                        rightColumn = support.columnLines[support.columnLines.Length - 1];

                        topRow = support.rowLines[0];
                        bottomRow = support.rowLines[support.rowLines.Length - 1];
                    }

                    // The node follows its left and top lines and precedes its right and bottom
                    // lines; for rigid nodes this also narrows those lines' ranges, and CellForce
                    // and PlaceLines read the lists back.
                    GetLeftColumn().AddFollowingNode(node);
                    GetRightColumn().AddPrecedingNode(node);
                    GetTopRow().AddFollowingNode(node);
                    GetBottomRow().AddPrecedingNode(node);
                }

                public bool IsColumnLine()
                {
                    return kind == 0;
                }

                public bool IsRowLine()
                {
                    return kind == 1;
                }

                public OrganicLayoutState.OrganicNodeInfo GetNode()
                {
                    return node;
                }

                public RowLine GetBottomRow()
                {
                    return bottomRow;
                }

                public ColumnLine GetLeftColumn()
                {
                    return leftColumn;
                }

                public ColumnLine GetRightColumn()
                {
                    return rightColumn;
                }

                public RowLine GetTopRow()
                {
                    return topRow;
                }
            }

            /// <summary>
            /// Base for a boundary line backed by a layout node, holding the nodes on either side
            /// and the range from minimum to maximum the line may take. The range starts unbounded
            /// and is narrowed only when rigid nodes are registered through the subclasses.
            /// </summary>
            internal abstract class GridLine
            {
                protected readonly OrganicLayoutState.OrganicNodeInfo node;
                protected readonly YList<OrganicLayoutState.OrganicNodeInfo> precedingNodes;
                protected readonly YList<OrganicLayoutState.OrganicNodeInfo> followingNodes;
                protected int index;
                protected double minimum;

                /// <summary>
                /// Left reachable from the enclosing classes because Dispose compares pushed line
                /// positions against it.
                /// </summary>
                protected internal double maximum;

                internal GridLine(OrganicLayoutState.OrganicNodeInfo node, int index)
                {
                    this.node = node;
                    this.index = index;
                    minimum = double.MinValue;
                    precedingNodes = new YList<OrganicLayoutState.OrganicNodeInfo>();
                    maximum = double.MaxValue;
                    followingNodes = new YList<OrganicLayoutState.OrganicNodeInfo>();
                }

                public int GetIndex()
                {
                    return index;
                }

                /// <summary>
                /// A line outside its range makes the grid invalid and leads Apply to re-place that
                /// direction's lines.
                /// </summary>
                public bool IsWithinBounds()
                {
                    var position = GetPosition();
                    return position >= minimum && position <= maximum;
                }

                public OrganicLayoutState.OrganicNodeInfo GetNode()
                {
                    return node;
                }

                /// <summary>
                /// Dispose reports line positions through this, so a line outside its range counts
                /// as lying at the nearest bound: a range from 130 to 200 and position 120 give
                /// 130.
                /// </summary>
                public double GetClampedPosition()
                {
                    var position = GetPosition();
                    if (position < minimum)
                    {
                        return minimum;
                    }

                    return position > maximum ? maximum : position;
                }

                public YList<OrganicLayoutState.OrganicNodeInfo> GetPrecedingNodes()
                {
                    return precedingNodes;
                }

                public YList<OrganicLayoutState.OrganicNodeInfo> GetFollowingNodes()
                {
                    return followingNodes;
                }

                public abstract double GetPosition();
                public abstract void SetPosition(double position);
                public abstract double GetLeadingPadding();
                public abstract double GetTrailingPadding();

                public abstract void AddPrecedingNode(OrganicLayoutState.OrganicNodeInfo precedingNode);
                public abstract void AddFollowingNode(OrganicLayoutState.OrganicNodeInfo followingNode);
            }

            /// <summary>
            /// A vertical boundary whose position is its node's center X. Leading padding is the
            /// right padding of the column before it and trailing padding the left padding of the
            /// column after it, each 0 when that column is absent.
            /// </summary>
            internal sealed class ColumnLine : GridLine
            {
                internal readonly LayoutGrid.Column previousColumn;
                internal readonly LayoutGrid.Column nextColumn;

                internal ColumnLine(OrganicLayoutState.OrganicNodeInfo node, int index, LayoutGrid.Column previousColumn, LayoutGrid.Column nextColumn) : base(node, index)
                {
                    this.nextColumn = nextColumn;
                    this.previousColumn = previousColumn;
                }

                public override double GetPosition()
                {
                    return GetNode().GetCenterX();
                }

                public override void SetPosition(double position)
                {
                    GetNode().SetCenterX(position);
                }

                public override double GetLeadingPadding()
                {
                    return previousColumn?.RightPadding ?? 0;
                }

                public override double GetTrailingPadding()
                {
                    return nextColumn?.LeftPadding ?? 0;
                }

                /// <summary>
                /// A rigid node before the line raises the minimum to its right edge plus the
                /// leading padding, so a right edge of 120 with padding 10 gives 130. Non-rigid
                /// nodes are only recorded.
                /// </summary>
                public override void AddPrecedingNode(OrganicLayoutState.OrganicNodeInfo precedingNode)
                {
                    if (IsRigid(precedingNode))
                    {
                        minimum = Math.Max(minimum, precedingNode.GetRight() + GetLeadingPadding());
                    }

                    precedingNodes.Add(precedingNode);
                }

                /// <summary>
                /// A rigid node after the line lowers the maximum to its left edge minus the
                /// trailing padding, so a left edge of 300 with padding 10 gives 290.
                /// </summary>
                public override void AddFollowingNode(OrganicLayoutState.OrganicNodeInfo followingNode)
                {
                    if (IsRigid(followingNode))
                    {
                        maximum = Math.Min(maximum, followingNode.GetLeft() - GetTrailingPadding());
                    }

                    followingNodes.Add(followingNode);
                }
            }

            /// <summary>
            /// Horizontal counterpart of ColumnLine using center Y, the bottom padding of the row
            /// above and the top padding of the row below.
            /// </summary>
            internal sealed class RowLine : GridLine
            {
                private readonly LayoutGrid.Row previousRow;
                private readonly LayoutGrid.Row nextRow;

                internal RowLine(OrganicLayoutState.OrganicNodeInfo node, int index, LayoutGrid.Row previousRow, LayoutGrid.Row nextRow) : base(node, index)
                {
                    this.previousRow = previousRow;
                    this.nextRow = nextRow;
                }

                public override double GetPosition()
                {
                    return node.GetCenterY();
                }

                public override void SetPosition(double position)
                {
                    node.SetCenterY(position);
                }

                public override double GetLeadingPadding()
                {
                    return previousRow?.BottomPadding ?? 0;
                }

                public override double GetTrailingPadding()
                {
                    return nextRow?.TopPadding ?? 0;
                }

                /// <summary>
                /// A rigid node above the line keeps it at the node's bottom plus leading padding
                /// or greater: bottom 80 with padding 5 gives a minimum of 85.
                /// </summary>
                public override void AddPrecedingNode(OrganicLayoutState.OrganicNodeInfo precedingNode)
                {
                    if (IsRigid(precedingNode))
                    {
                        minimum = Math.Max(minimum, precedingNode.GetBottom() + GetLeadingPadding());
                    }

                    precedingNodes.Add(precedingNode);
                }

                /// <summary>
                /// A rigid node below the line caps its maximum at the node's top minus the
                /// trailing padding.
                /// </summary>
                public override void AddFollowingNode(OrganicLayoutState.OrganicNodeInfo followingNode)
                {
                    if (IsRigid(followingNode))
                    {
                        maximum = Math.Min(maximum, followingNode.GetTop() - GetTrailingPadding());
                    }

                    followingNodes.Add(followingNode);
                }
            }
        }

        /// <summary>
        /// Holds the grouping view and the ordered list of nodes for one run; GroupSetupStage fills
        /// them, GroupSizeStage and ChildAttractionForce read them, and GroupCleanupStage drops the
        /// view.
        /// </summary>
        internal sealed class GroupSupport
        {
            internal zaldaNia.Layout.Graph.LayoutGraphGrouping grouping;
            private YList<zaldaNia.Layout.Graph.Node> nodes;

            private readonly IOrganicStage groupSizeStage;
            private readonly IOrganicStage groupSetupStage;
            private readonly INodeForce childAttractionForce;
            private readonly ParentAttractionForce parentAttractionForce;

            public GroupSupport()
            {
                groupSizeStage = new GroupSizeStage(this);
                groupSetupStage = new GroupSetupStage(this);
                childAttractionForce = new ChildAttractionForce(this);
                parentAttractionForce = new ParentAttractionForce();
            }

            public IOrganicStage GetGroupSizeStage()
            {
                return groupSizeStage;
            }

            public IOrganicStage GetGroupSetupStage()
            {
                return groupSetupStage;
            }

            public INodeForce GetChildAttractionForce()
            {
                return childAttractionForce;
            }

            public ParentAttractionForce GetParentAttractionForce()
            {
                return parentAttractionForce;
            }

            /// <summary>
            /// Returns a new cleanup stage on each call; every such stage acts on this support's
            /// grouping.
            /// </summary>
            public IOrganicStage GetCleanupStage()
            {
                return new GroupCleanupStage(this);
            }

            private sealed class GroupCleanupStage : IOrganicStage
            {
                private readonly GroupSupport support;

                public GroupCleanupStage(GroupSupport groupSupport)
                {
                    support = groupSupport;
                }

                /// <summary>
                /// Only the grouping is cleared, which makes ChildAttractionForce and
                /// GroupSizeStage skip their work; nodes stays until the next setup replaces it.
                /// </summary>
                public void Apply(OrganicLayoutContext context, OrganicLayoutState data)
                {
                    support.grouping = null;
                }
            }

            /// <summary>
            /// Pulls a group node toward each of its children; default exponent 1. Non-group nodes
            /// and runs without a grouping get nothing.
            /// </summary>
            internal sealed class ChildAttractionForce : INodeForce
            {
                private int exponent = 1;
                private readonly GroupSupport support;

                public int GetExponent()
                {
                    return exponent;
                }

                public void SetExponent(int value)
                {
                    exponent = value;
                }

                public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, rgKi result)
                {
                    var node = nodeData.GetNode();
                    if (support.grouping != null && support.grouping.IsGroupNode(node))
                    {
                        var position = nodeData.qyA6();
                        var data = context.aNDC();
                        var radius = nodeData.lyEO();

                        foreach (var child in support.grouping.GetChildren(node))
                        {
                            var childData = data.Egvf(child);
                            var childPosition = childData.qyA6();

                            var dx = childPosition.OgKH() - position.OgKH();
                            var dy = childPosition.EgKa() - position.EgKa();
                            var dz = childPosition.BgKt() - position.BgKt();
                            var distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                            // Each child at least 0.001 away adds a pull of magnitude (distance /
                            // lyEO())^k: distance 100 and lyEO() 50 give 2 for k = 1 and 4 for k =
                            // 2. A zero lyEO() is replaced by 0.001 first.
                            if (!(distance < 0.001))
                            {
                                if (radius == 0)
                                {
                                    radius = 0.001;
                                }

                                double factor;
                                switch (GetExponent())
                                {
                                    case 1:
                                        factor = 1 / radius;
                                        break;
                                    case 2:
                                        factor = distance / (radius * radius);
                                        break;
                                    default:
                                        factor = MathUtil.Pow(distance / radius, GetExponent()) / distance;
                                        break;
                                }

                                result.VgKJ(dx * factor, dy * factor, dz * factor);
                            }
                        }
                    }

                    return result;
                }

                internal ChildAttractionForce(GroupSupport groupSupport)
                {
                    support = groupSupport;
                }
            }

            /// <summary>
            /// Each time it runs, it recomputes every eligible group's extent from its children and
            /// passes ryEr a blend of 40 percent of the current lyEO() and 60 percent of that
            /// extent.
            /// </summary>
            internal sealed class GroupSizeStage : IOrganicStage
            {
                private readonly GroupSupport support;

                public void Apply(OrganicLayoutContext context, OrganicLayoutState data)
                {
                    var grouping = support.grouping;
                    if (grouping != null)
                    {
                        // Walks the descendant list from the end, so children listed later than
                        // their group are resized before the group reads them.
                        for (var cell = support.nodes.LastCell; cell != null; cell = cell.Previous)
                        {
                            var group = cell.Info;
                            // Only group nodes of the grouping whose node info does not report
                            // IsGroupNode() are resized.
                            if (grouping.IsGroupNode(group) && !data.Egvf(group).IsGroupNode())
                            {
                                var children = grouping.GetChildren(group);
                                var minX = double.MaxValue;
                                var minY = double.MaxValue;
                                var minZ = double.MaxValue;
                                var maxX = double.MinValue;
                                var maxY = double.MinValue;
                                var maxZ = double.MinValue;
                                foreach (var child in children)
                                {
                                    var childData = data.Egvf(child);
                                    var x = childData.GetCenterX();
                                    var y = childData.GetCenterY();
                                    var z = childData.GetCenterZ();
                                    var radius = childData.lyEO();
                                    minX = Math.Min(minX, x - radius);
                                    maxX = Math.Max(maxX, x + radius);
                                    minY = Math.Min(minY, y - radius);
                                    maxY = Math.Max(maxY, y + radius);
                                    minZ = Math.Min(minZ, z - radius);
                                    maxZ = Math.Max(maxZ, z + radius);
                                }

                                var groupData = data.Egvf(group);
                                // Half the widest side of the children's box, at least 50:
                                // children centered at 0 and 100 with lyEO() 10 span 120 in x and
                                // give 60. A group without children keeps an empty box, the
                                // differences become negative infinity and the floor of 50
                                // applies.
                                var groupRadius = (maxX - minX) / 2;

                                groupRadius = Math.Max(groupRadius, (maxY - minY) / 2);
                                groupRadius = Math.Max(groupRadius, (maxZ - minZ) / 2);
                                groupRadius = Math.Max(50, groupRadius);

                                // A current 60 and a new extent of 100 give 0.4 × 60 + 0.6 × 100 =
                                // 84, so sizes change gradually from run to run.
                                groupData.ryEr(groupData.lyEO() * 0.4 + groupRadius * 0.6);
                            }
                        }
                    }
                }
                internal GroupSizeStage(GroupSupport groupSupport)
                {
                    support = groupSupport;
                }
            }

            /// <summary>
            /// Prepares grouping data before the layout loop: folds groups, links children to their
            /// parents' node infos and sets each group's starting size and overlap radius.
            /// </summary>
            internal sealed class GroupSetupStage : IOrganicStage
            {
                private readonly GroupSupport support;

                /// <summary>
                /// Resets the grouping, then builds it only when the graph has a layout grid;
                /// otherwise grouping and nodes stay null and group sizing and child attraction do
                /// nothing.
                /// </summary>
                public void Apply(OrganicLayoutContext context, OrganicLayoutState data)
                {
                    support.grouping = null;
                    support.nodes = null;

                    var graph = data.GetLayoutGraph();
                    if (!GraphPathHelpers.HasLayoutGrid(graph))
                    {
                        return;
                    }

                    support.grouping = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);
                    foreach (var node in graph.Nodes)
                    {
                        var nodeData = data.Egvf(node);

                        // IsAncestorGroup only accepts folded groups, so folding here is what lets
                        // the repulsion and edge forces skip pairs of a group and its descendants.
                        if (support.grouping.IsGroupNode(node))
                        {
                            nodeData.SetFolded(true);
                        }

                        // Top-level nodes are given no parent here, and ParentAttractionForce
                        // leaves nodes without a parent alone.
                        if (support.grouping.GetParent(node) != support.grouping.Root)
                        {
                            nodeData.SetParent(data.Egvf(support.grouping.GetParent(node)));
                        }
                    }

                    // The root's full descendant list is kept for GroupSizeStage, which walks it
                    // in the same reverse order as the loop below.
                    support.nodes = LinkedItemEnumerableExtensions.ToYList(support.grouping.GetDescendants(support.grouping.Root));
                    {
                        var spacing = context.sNj7() * 0.5 + context.XNjg() * 0.5;
                        // Walking from the end sizes children listed after their group before the
                        // group's own size is computed from them.
                        for (var cell = support.nodes.LastCell; cell != null; cell = cell.Previous)
                        {
                            var group = cell.Info;
                            if (support.grouping.IsGroupNode(group) && !data.Egvf(group).IsGroupNode())
                            {
                                var areaSum = 0.0;
                                var children = support.grouping.GetChildren(group);
                                var minX = double.MaxValue;
                                var minY = double.MaxValue;
                                var minZ = double.MaxValue;
                                var maxX = double.MinValue;
                                var maxY = double.MinValue;
                                var maxZ = double.MinValue;

                                foreach (var child in children)
                                {
                                    var childData = data.Egvf(child);

                                    var childRadius = childData.lyEO();
                                    areaSum = areaSum + childRadius * childRadius * 3;

                                    var x = childData.GetCenterX();
                                    var y = childData.GetCenterY();
                                    var z = childData.GetCenterZ();
                                    var radius = childData.lyEO();
                                    minX = Math.Min(minX, x - radius);
                                    maxX = Math.Max(maxX, x + radius);
                                    minY = Math.Min(minY, y - radius);
                                    maxY = Math.Max(maxY, y + radius);
                                    minZ = Math.Min(minZ, z - radius);
                                    maxZ = Math.Max(maxZ, z + radius);
                                }

                                var childSize = Math.Sqrt(areaSum / (children.Count + 1)) + spacing * 0.9;

                                // The estimate is stored through SetOverlapRadius, separately from the radius,
                                // and is later read back as GetOverlapRadius() by the parent attraction force.
                                // For example, with 4 children of radius 10 and spacing 20:
                                // areaSum = 1200, childSize = sqrt(240) + 18 ≈ 33.5,
                                // estimatedRadius ≈ sqrt(33.5² · 4) · 0.5 + 20 ≈ 53.5, and 0.9 of
                                // that is about 48.2.
                                var estimatedRadius = Math.Sqrt(childSize * childSize * children.Count) * 0.5 + spacing;
                                var groupData = data.Egvf(group);
                                groupData.SetOverlapRadius(estimatedRadius * 0.9);

                                // The starting size is half the widest side of the children's box,
                                // at least 50, the same formula GroupSizeStage uses later but
                                // without blending.
                                var groupRadius = (maxX - minX) / 2;
                                groupRadius = Math.Max(groupRadius, (maxY - minY) / 2);
                                groupRadius = Math.Max(groupRadius, (maxZ - minZ) / 2);
                                groupRadius = Math.Max(50, groupRadius);

                                groupData.ryEr(groupRadius);
                            }
                        }
                    }
                }

                internal GroupSetupStage(GroupSupport groupSupport)
                {
                    support = groupSupport;
                }
            }

            /// <summary>
            /// Pulls a child toward its parent group once it has moved beyond half the parent's
            /// overlap radius; default exponent 1.
            /// </summary>
            internal sealed class ParentAttractionForce : INodeForce
            {
                private int exponent = 1;
                public int GetExponent()
                {
                    return exponent;
                }

                public void SetExponent(int value)
                {
                    exponent = value;
                }

                public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, rgKi result)
                {
                    var parent = nodeData.GetParent();
                    // Parents whose node info reports IsGroupNode() exert no pull, and neither
                    // does a missing parent.
                    var hasMovableParent = parent != null && !parent.IsGroupNode();
                    if (!hasMovableParent)
                    {
                        return result;
                    }

                    var position = nodeData.qyA6();
                    var parentPosition = parent.qyA6();

                    double dx = parentPosition.OgKH() - position.OgKH();
                    double dy = parentPosition.EgKa() - position.EgKa();
                    double dz = parentPosition.BgKt() - position.BgKt();
                    var distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    // Only the part of the distance beyond half of the parent's GetOverlapRadius() pulls the
                    // child. A child within that sphere feels nothing.
                    var overflow = distance - parent.GetOverlapRadius() * 0.5;
                    if (overflow < 0.001)
                    {
                        return result;
                    }

                    var halfSize = parent.GetOverlapRadius() * 0.5;
                    // This guards the divisions below when the parent's GetOverlapRadius() is zero.
                    if (halfSize == 0)
                    {
                        halfSize = 0.001;
                    }

                    // With exponent k the magnitude is (overflow / halfSize)^k: an overlap radius
                    // of 100 gives halfSize 50, and a child at distance 80 has overflow 30 and
                    // feels 0.6 for k = 1 or 0.36 for k = 2.
                    double factor;
                    switch (GetExponent())
                    {
                        case 1:
                            factor = overflow / (halfSize * distance);
                            break;
                        case 2:
                            factor = overflow * overflow / (halfSize * halfSize * distance);
                            break;
                        default:
                            factor = MathUtil.Pow(overflow / halfSize, GetExponent()) / distance;
                            break;
                    }

                    // When the parent's radius has grown larger than GetOverlapRadius(), the pull is scaled by
                    // the square root of the ratio. A radius four times GetOverlapRadius() doubles the force.
                    if (parent.lyEO() > parent.GetOverlapRadius())
                    {
                        factor *= Math.Sqrt(parent.lyEO() / parent.GetOverlapRadius());
                    }

                    result.TgKU(dx * factor, dy * factor, dz * factor);
                    return result;
                }
            }
        }

        /// <summary>
        /// Pushes each ordinary node away from the other nodes, scanning every node of the graph on
        /// each call; default exponent 3. Grid lines neither feel nor exert this force.
        /// </summary>
        internal sealed class NodeRepulsionForce : INodeForce
        {
            private int exponent = 3;

            public int GetExponent()
            {
                return exponent;
            }

            public void SetExponent(int value)
            {
                exponent = value;
            }

            public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, rgKi result)
            {
                if (IsGridLine(nodeData))
                {
                    return result;
                }

                var node = nodeData.GetNode();
                var position = nodeData.qyA6();
                var data = context.aNDC();
                var radius = nodeData.lyEO();

                foreach (var other in data.GetLayoutGraph().Nodes)
                {
                    if (other == node)
                    {
                        continue;
                    }

                    var otherData = data.Egvf(other);
                    // Nodes reporting IsGroupNode() exert no repulsion on others.
                    if (otherData.IsGroupNode() || IsGridLine(otherData))
                    {
                        continue;
                    }

                    // A group and any of its descendants do not repel each other, so children
                    // can stay inside their groups.
                    if (IsAncestorGroup(nodeData, otherData) || IsAncestorGroup(otherData, nodeData))
                    {
                        continue;
                    }

                    var otherPosition = otherData.qyA6();
                    double dx = position.OgKH() - otherPosition.OgKH();
                    double dy = position.EgKa() - otherPosition.EgKa();
                    double dz = position.BgKt() - otherPosition.BgKt();
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                    if (distance == 0)
                    {
                        continue;
                    }

                    var otherRadius = otherData.lyEO();
                    // The gap is measured between the two lyEO() extents, at least 0.001, so
                    // overlapping nodes get a very large push. With the spacing from
                    // context.XNjg() the magnitude is (spacing / freeDistance)^k: spacing 20,
                    // distance 100 and lyEO() values 20 and 20 leave 60 and give about 0.037 for k
                    // = 3.
                    double freeDistance = Math.Max(distance - (radius + otherRadius), 0.001);

                    var spacing = context.XNjg();
                    double factor;

                    switch (GetExponent())
                    {
                        case 1:
                            factor = spacing / (freeDistance * distance);
                            break;
                        case 2:
                            factor = spacing * spacing / (freeDistance * freeDistance * distance);
                            break;
                        default:
                            factor = MathUtil.Pow(spacing / freeDistance, GetExponent()) / distance;
                            break;
                    }

                    result.VgKJ(dx * factor, dy * factor, dz * factor);
                }

                return result;
            }
        }

        /// <summary>
        /// Pulls each node toward the other ends of its edges. The edge length from
        /// dgvZ(edge).tyAx() is lengthened for edges that cross grid cells and scaled for edges
        /// between different parents, each case with its own exponent; an exponent of 0 turns that
        /// kind of edge off.
        /// </summary>
        internal sealed class EdgeAttractionForce : INodeForce
        {
            private int exponent = 2;
            private readonly xgHH algorithm;
            /// <summary>
            /// Replaces the base exponent for edges whose ends have different GetParent() values
            /// but share a cell.
            /// </summary>
            private int interGroupExponent = 1;
            /// <summary>
            /// Replaces the base exponent for edges whose ends lie in different grid cells.
            /// </summary>
            private int crossCellExponent = 1;
            /// <summary>
            /// Multiplies the length of edges between different parents; the default 1 leaves it
            /// unchanged.
            /// </summary>
            private double interGroupLengthFactor = 1;

            public int GetExponent()
            {
                return exponent;
            }

            public void SetExponent(int value)
            {
                exponent = value;
            }

            public int GetInterGroupExponent()
            {
                return interGroupExponent;
            }

            public void SetInterGroupExponent(int value)
            {
                interGroupExponent = value;
            }

            public int GetCrossCellExponent()
            {
                return crossCellExponent;
            }

            public void SetCrossCellExponent(int value)
            {
                crossCellExponent = value;
            }

            public double GetInterGroupLengthFactor()
            {
                return interGroupLengthFactor;
            }

            public void SetInterGroupLengthFactor(double value)
            {
                interGroupLengthFactor = value;
            }

            internal EdgeAttractionForce(xgHH algorithm)
            {
                this.algorithm = algorithm;
            }

            private double GetCellDistance(OrganicLayoutState.OrganicNodeInfo first, OrganicLayoutState.OrganicNodeInfo second)
            {
                if (algorithm.gridSupport.columnLines == null)
                {
                    return 0;
                }

                var firstInfo = algorithm.gridSupport.GetCellInfo(first);
                var secondInfo = algorithm.gridSupport.GetCellInfo(second);

                if (firstInfo == null || secondInfo == null)
                {
                    return 0;
                }

                var firstLeft = firstInfo.GetLeftColumn().GetIndex();
                var firstRight = firstInfo.GetRightColumn().GetIndex();
                var secondLeft = secondInfo.GetLeftColumn().GetIndex();
                var secondRight = secondInfo.GetRightColumn().GetIndex();

                int columnDistance;
                if (firstLeft >= secondRight)
                {
                    columnDistance = firstLeft - secondRight + 1;
                }
                else if (secondLeft >= firstRight)
                {
                    columnDistance = secondLeft - firstRight + 1;
                }
                else
                {
                    columnDistance = 0;
                }

                var firstTop = firstInfo.GetTopRow().GetIndex();
                var firstBottom = firstInfo.GetBottomRow().GetIndex();
                var secondTop = secondInfo.GetTopRow().GetIndex();
                var secondBottom = secondInfo.GetBottomRow().GetIndex();

                int rowDistance;
                if (firstTop >= secondBottom)
                {
                    rowDistance = firstTop - secondBottom + 1;
                }
                else if (secondTop >= firstBottom)
                {
                    rowDistance = secondTop - firstBottom + 1;
                }
                else
                {
                    rowDistance = 0;
                }

                if (rowDistance == 0)
                {
                    return columnDistance;
                }

                if (columnDistance == 0)
                {
                    return rowDistance;
                }

                return Math.Sqrt(columnDistance * columnDistance + rowDistance * rowDistance);
            }

            public rgKi NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, rgKi result)
            {
                var node = nodeData.GetNode();
                var position = nodeData.qyA6();

                result.NgKS();
                foreach (var edge in node.Edges)
                {
                    var opposite = edge.Opposite(node);
                    // Self-loops have the node at both ends and add nothing.
                    if (opposite == node)
                    {
                        continue;
                    }

                    var data = context.aNDC();
                    var oppositeData = data.Egvf(opposite);
                    // Edges between a folded group and one of its descendants are left to the
                    // group forces.
                    if (IsAncestorGroup(nodeData, oppositeData) || IsAncestorGroup(oppositeData, nodeData))
                    {
                        continue;
                    }

                    var length = data.dgvZ(edge).tyAx();
                    var edgeExponent = GetExponent();
                    var cellDistance = GetCellDistance(nodeData, oppositeData);
                    // Cross-cell edges take precedence over the parent test: length 50 across 2
                    // cells becomes 250 and uses the cross-cell exponent even when the parents
                    // differ.
                    if (cellDistance > 0)
                    {
                        length += cellDistance * 100;
                        edgeExponent = GetCrossCellExponent();
                    }
                    else if (nodeData.GetParent() != oppositeData.GetParent())
                    {
                        length *= GetInterGroupLengthFactor();
                        edgeExponent = GetInterGroupExponent();
                    }

                    if (edgeExponent == 0)
                    {
                        continue;
                    }

                    var oppositePosition = oppositeData.qyA6();

                    double dx = oppositePosition.OgKH() - position.OgKH();
                    double dy = oppositePosition.EgKa() - position.EgKa();
                    double dz = oppositePosition.BgKt() - position.BgKt();
                    double distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (distance < 0.001)
                    {
                        continue;
                    }

                    // A zero length is replaced by 0.001 so the divisions below stay finite.
                    if (length == 0)
                    {
                        length = 0.001;
                    }

                    // For exponent 1 or 2 the pull has magnitude (distance / length)^k toward the
                    // other end: distance 200 and length 100 give 2 for k = 1 and 4 for k = 2.
                    double factor;
                    switch (edgeExponent)
                    {
                        case 1:
                            factor = 1 / length;
                            break;
                        case 2:
                            factor = distance / (length * length);
                            break;
                        default:
                            factor = MathUtil.Pow(distance / length, GetExponent()) / distance;
                            break;
                    }

                    result.VgKJ(dx * factor, dy * factor, dz * factor);
                }

                return result;
            }
        }
    }
}
