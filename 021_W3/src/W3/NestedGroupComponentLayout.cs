/*
 * Lays out a grouped graph one nested group at a time, from the innermost groups out.
 * AssignComponentNumbers gives each group with no boundary edges its own component number. The
 * remaining nodes get one final number. ApplyLayoutImpl detaches the whole graph, then reinserts
 * one component at a time and runs the base layout on it. It sizes the group node that encloses
 * that component to fit, grid-snapped, and records where the contents sit. After every component
 * is laid out, the whole graph is restored and each component is moved into its enclosing group
 * node's final position, outermost first.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grouping;

namespace W3 {
    internal sealed class NestedGroupComponentLayout : ComponentLayout {
        private readonly GroupBoundsCalculator groupBoundsCalculator;
        public NestedGroupComponentLayout([zaldaNia.Annotations.CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout) {
            groupBoundsCalculator = new GroupBoundsCalculator();
        }
        /// <summary>
        /// Returns how many numbers were used. Numbers start at 0 and only a group that actually
        /// received members advances the counter, so the numbers run 0..count-1 with no gaps.
        /// </summary>
        private int AssignComponentNumbers([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraphGrouping grouping, [zaldaNia.Annotations.NotNull] zaldaNia.Layout.Partial.GroupBoundaryEdges groupingEdges, [zaldaNia.Annotations.NotNull] IMapper<zaldaNia.Layout.Graph.Node, int> compNumber) {
            // The reversed descendant list fixes the order in which groups claim their members,
            // and that order decides the component numbers.
            YList<zaldaNia.Layout.Graph.Node> descendants = LinkedItemEnumerableExtensions.ToYList<zaldaNia.Layout.Graph.Node>(grouping.GetDescendants(grouping.Root));
            descendants.Reverse();
            // -1 marks a node as unassigned, and AssignComponent only claims nodes that still hold
            // a negative value.
            foreach (zaldaNia.Layout.Graph.Node node in graph.Nodes) {
                compNumber[node] = -1;
            }
            int count = 0;
            foreach (zaldaNia.Layout.Graph.Node node2 in descendants) {
                // A group qualifies only when both its incoming and outgoing boundary-edge
                // collections report tRP of 0. Members of any other group fall through to an
                // enclosing group or the final root pass.
                if (grouping.IsGroupNode(node2) && groupingEdges.GetIncomingEdges(node2).tRP == 0 && groupingEdges.GetOutgoingEdges(node2).tRP == 0 && AssignComponent(grouping, node2, compNumber, count) > 0) {
                    count++;
                }
            }
            // A null root takes every top-level node not yet claimed, so the root-level component
            // always gets the highest number.
            if (AssignComponent(grouping, null, compNumber, count) > 0) {
                count++;
            }
            return count;
        }
        /// <summary>
        /// Gives number to every unclaimed child of root and recurses into child groups, returning
        /// how many nodes were claimed. A subgroup claimed earlier keeps its own number and is not
        /// entered. That group node itself still gets this number, which makes it a placeholder
        /// inside this component.
        /// </summary>
        internal int AssignComponent(zaldaNia.Layout.Graph.LayoutGraphGrouping grouping, zaldaNia.Layout.Graph.Node root, IMapper<zaldaNia.Layout.Graph.Node, int> compNumber, int number) {
            int assigned = 0;
            foreach (zaldaNia.Layout.Graph.Node node in grouping.GetChildren(root)) {
                if (compNumber[node] < 0) {
                    compNumber[node] = number;
                    assigned++;
                    if (grouping.IsGroupNode(node)) {
                        assigned += AssignComponent(grouping, node, compNumber, number);
                    }
                }
            }
            return assigned;
        }
        protected override void ApplyLayoutImpl([zaldaNia.Annotations.NotNull] zaldaNia.Layout.Graph.LayoutGraph graph) {
            if (graph.IsEmpty) {
                return;
            }
            zaldaNia.Layout.Graph.LayoutGraphGrouping grouping = zaldaNia.Layout.Graph.LayoutGraphGrouping.CreateReadOnlyView(graph);
            zaldaNia.Layout.Partial.GroupBoundaryEdges groupingEdges = new zaldaNia.Layout.Partial.GroupBoundaryEdges(grouping);
            groupBoundsCalculator.ConsiderNodeLabels = ConsiderNodeLabels();
            groupBoundsCalculator.ConsiderEdgeLabels = ConsiderEdgeLabels();
            IMapper<zaldaNia.Layout.Graph.Node, int> compNumber = graph.CreateNodeDataMap<int>();
            int componentCount = AssignComponentNumbers(graph, grouping, groupingEdges, compNumber);
            zaldaNia.Layout.ComponentLayout.SubgraphComponent[] components = new zaldaNia.Layout.ComponentLayout.SubgraphComponent[componentCount];
            for (int i = 0; i < componentCount; i++) {
                components[i] = new zaldaNia.Layout.ComponentLayout.SubgraphComponent();
            }
            zaldaNia.Layout.Graph.Node[] parents = new zaldaNia.Layout.Graph.Node[componentCount];
            // Edges are filed under the component of their source node. Removing edges before
            // nodes detaches the whole graph while leaving each component ready to be reinserted.
            foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges) {
                components[compNumber[edge.Source]].edges.Add(edge);
                graph.Remove(edge);
            }
            foreach (zaldaNia.Layout.Graph.Node node2 in graph.Nodes) {
                components[compNumber[node2]].nodes.Add(node2);
                graph.Remove(node2);
            }
            for (int j = 0; j < componentCount; j++) {
                foreach (zaldaNia.Layout.Graph.Node node3 in components[j].nodes) {
                    graph.Reinsert(node3);
                }
                foreach (zaldaNia.Layout.Graph.Edge edge2 in components[j].edges) {
                    graph.Reinsert(edge2);
                }
                // At this point only component j is in the graph, so the base layout sees that
                // component alone.
                base.ApplyLayoutImpl(graph);
                // The first node whose parent has a higher component number identifies the
                // enclosing group. That group is laid out later as a placeholder.
                foreach (zaldaNia.Layout.Graph.Node node4 in graph.Nodes) {
                    zaldaNia.Layout.Graph.Node parent = grouping.GetParent(node4);
                    if (parent != null && compNumber[parent] > j) {
                        parents[j] = parent;
                        break;
                    }
                }
                if (parents[j] != null) {
                    RectD graphBounds = LayoutGeometry.GetGraphBounds(graph, false, false, false);
                    RectD groupBounds = groupBoundsCalculator.CalculateBounds(graph, parents[j], grouping.GetChildren(parents[j]));
                    // Each delta moves the group's centre onto the grid. For example, centre 13
                    // with grid 10 gives delta -3. Then x0 drops by 6 and width grows by 6, so the
                    // new centre is 13 - 3 = 10.
                    double deltaX = SnapToGrid(RectangleOps.CenterX(groupBounds)) - RectangleOps.CenterX(groupBounds);
                    double deltaY = SnapToGrid(RectangleOps.CenterY(groupBounds)) - RectangleOps.CenterY(groupBounds);
                    double x0 = groupBounds.X;
                    double y0 = groupBounds.Y;
                    double width = groupBounds.Width;
                    double height = groupBounds.Height;
                    if (deltaX < 0.0) {
                        x0 += 2.0 * deltaX;
                        width -= 2.0 * deltaX;
                    } else if (deltaX > 0.0) {
                        width += 2.0 * deltaX;
                    }
                    if (deltaY < 0.0) {
                        y0 += 2.0 * deltaY;
                        height -= 2.0 * deltaY;
                    } else if (deltaY > 0.0) {
                        height += 2.0 * deltaY;
                    }
                    // The stored origin comes from the group bounds but the size comes from the
                    // laid-out contents. This origin is the reference point for the offset
                    // computed when the component is placed later.
                    components[j].initialBounds = new RectD(x0, y0, graphBounds.Width, graphBounds.Height);
                    parents[j].Layout.SetSize(width, height);
                }
                foreach (zaldaNia.Layout.Graph.Edge edge3 in components[j].edges) {
                    graph.Remove(edge3);
                }
                foreach (zaldaNia.Layout.Graph.Node node5 in components[j].nodes) {
                    graph.Remove(node5);
                }
            }
            // All nodes are reinserted before any edge, so every edge's endpoints exist again when
            // it returns.
            for (int k = 0; k < componentCount; k++) {
                foreach (zaldaNia.Layout.Graph.Node node6 in components[k].nodes) {
                    graph.Reinsert(node6);
                }
            }
            for (int l = 0; l < componentCount; l++) {
                foreach (zaldaNia.Layout.Graph.Edge edge4 in components[l].edges) {
                    graph.Reinsert(edge4);
                }
            }
            if (GridSpacing <= 0.0) {
                // The last component, the root level, stays where it was laid out. The others run
                // from high to low number, so each enclosing group node is already placed before
                // its contents move into it.
                for (int m = componentCount - 2; m >= 0; m--) {
                    zaldaNia.Layout.Graph.Node node7 = parents[m];
                    SetComponentLocation(graph, components[m], node7.Layout.TopLeft);
                }
            } else {
                for (int n = componentCount - 2; n >= 0; n--) {
                    zaldaNia.Layout.Graph.Node node8 = parents[n];
                    RectD componentBounds = components[n].initialBounds;
                    // The gap between the group's final corner and the recorded origin is rounded
                    // to the grid. For example, 37 - 12 = 25 with grid 10 becomes 20, because
                    // Math.Round rounds a 2.5 midpoint to the even value 2.
                    double offsetX = SnapToGrid(node8.Layout.X - componentBounds.X);
                    double offsetY = SnapToGrid(node8.Layout.Y - componentBounds.Y);
                    double x = componentBounds.X + offsetX;
                    double y = componentBounds.Y + offsetY;
                    SetComponentLocation(graph, components[n], new PointD(x, y));
                }
            }
            graph.DisposeDataMap<int>(compNumber);
        }
        private double SnapToGrid(double value) {
            double gridSpacing = GridSpacing;
            // A spacing of exactly zero returns the value unchanged. Otherwise the value is
            // rounded to the nearest multiple, so 13 with spacing 10 becomes 10.
            if (gridSpacing == 0.0) {
                return value;
            }
            return Math.Round(value / gridSpacing) * gridSpacing;
        }
    }
}
