/*
 * Places a layout graph's nodes by building constraint nodes, aligning them into lanes and solving
 * a ConstraintLayouter, one group level at a time when a grouping is present. LayoutNodes recurses
 * through the group tree in postorder, so nested groups are placed before their parents, then
 * ApplyGroupOffsets pushes stored offsets down to descendants. At each level, PlaceNodes gets
 * lanes from AlignNodes and builds the constraint system in CreateGraphManager. It solves once, or
 * for SnapXY runs a Y pass and then an X pass. abortController is checked before every solve.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace W3 {
    internal class RTH : AlignmentCore {
        public RTH() {
        }

        protected override void ComputeLayoutInternal(zaldaNia.Layout.Graph.LayoutGraph graph) {
            LayoutNodes(graph, considerGrid, intraCompBAMode && groupLayoutHelper == null);
            if (grid != null) {
                ApplyGridResult();
            }
        }

        void LayoutNodes(zaldaNia.Layout.Graph.LayoutGraph graph, bool isTentative, bool onlyPorts) {
            if (groupLayoutHelper == null) {
                LayoutChildren(null, null, graph.Nodes, isTentative, onlyPorts);
                return;
            }

            LayoutChildren(groupLayoutHelper, groupLayoutHelper.Root, groupLayoutHelper.GetChildren(groupLayoutHelper.Root), isTentative, onlyPorts);
            // Offsets are pushed down only after the whole tree is laid out, starting at the
            // root's direct children.
            ApplyGroupOffsets(groupLayoutHelper.Root, groupLayoutHelper.GetChildren(groupLayoutHelper.Root));
        }

        void LayoutChildren(zaldaNia.Layout.Graph.LayoutGraphGrouping grouping, zaldaNia.Layout.Graph.Node virtualRoot, IReadOnlyList<zaldaNia.Layout.Graph.Node> children, bool isTentative, bool onlyPorts) {
            // step 0: postorder recursion into groups
            if (grouping != null) {
                foreach (zaldaNia.Layout.Graph.Node child in children) {
                    if (grouping.HasChildren(child)) {
                        // Nested groups are always laid out with isTentative false, so only the
                        // top-level call can add grid constraints.
                        LayoutChildren(grouping, child, grouping.GetChildren(child), false, onlyPorts);
                    }
                }
            }

            // This local list shadows the graph field; this.graph below is the LayoutGraph field.
            var graph = new ArrayList<IConstraintLayoutNode>();
            VirtualRootNode rootNode = null;

            if (virtualRoot != null) {
                // The group node comes first in the list, and each child is linked to it through
                // hXum.
                rootNode = new VirtualRootNode(this.graph, virtualRoot);
                graph.Append(rootNode);
            }

            ArrayList<NodeConstraint> childNodes = new ArrayList<NodeConstraint>(children.Count);
            foreach (var child in children) {
                // parentId is -1 when there is no grouping or the child has no parent.
                int parentId = grouping != null && grouping.GetParent(child) != null ? grouping.GetParent(child).Index : -1;
                var node = CreateNode(this.graph, child, parentId);
                graph.Append(node);
                childNodes.Append(node);
                if (rootNode != null) {
                    node.hXum(rootNode);
                }
            }

            // Only the child constraint nodes are aligned into lanes, while the full list,
            // including any virtual root, goes to the constraint system.
            PlaceNodes(childNodes, graph, isTentative, onlyPorts);
        }

        void PlaceNodes(ArrayList<NodeConstraint> sourceNodes, ArrayList<IConstraintLayoutNode> graph, bool isTentative, bool onlyPorts) {
            if (onlyPorts || policyPolicyPolicy != zaldaNia.Layout.AlignmentPolicy.SnapXY) {
                var portAssignment = AlignNodes(sourceNodes, policyPolicyPolicy);

                var graphManager = CreateGraphManager(graph, policyPolicyPolicy, isTentative, portAssignment.yLanes, portAssignment.xLanes, onlyPorts);

                if (abortController.Check()) {
                    return;
                }

                graphManager.Solve(null);
                // With a single pass, the same assignment is passed as both the Y and the X
                // result.
                FilterLines(portAssignment, portAssignment);
            } else {
                // SnapXY runs separate Y and X passes, each on its own copy of the graph and with
                // its own alignment, and both results go to FilterLines at the end.
                var snapYAssignment = AlignNodes(sourceNodes, zaldaNia.Layout.AlignmentPolicy.SnapY);

                // Each pass gets its own copy because CreateGraphManager appends grid constraint
                // nodes to the list it receives, and these would otherwise pile up in the shared
                // list across passes.
                ConstraintLayouter snapYManager = CreateGraphManager(
                        new ArrayList<IConstraintLayoutNode>(graph),
                        zaldaNia.Layout.AlignmentPolicy.SnapY,
                        isTentative,
                        snapYAssignment.yLanes,
                        snapYAssignment.xLanes,
                        false);

                // Stops before solving if abortController.Check() is true, which also leaves the X pass unrun.
                if (abortController.Check()) {
                    return;
                }

                snapYManager.Solve(null);

                // The X pass repeats the alignment from the same source nodes with SnapX instead
                // of reusing the Y assignment.
                var snapXAssignment = AlignNodes(sourceNodes, zaldaNia.Layout.AlignmentPolicy.SnapX);

                ConstraintLayouter snapXManager = CreateGraphManager(
                        new ArrayList<IConstraintLayoutNode>(graph),
                        zaldaNia.Layout.AlignmentPolicy.SnapX,
                        isTentative,
                        snapXAssignment.yLanes,
                        snapXAssignment.xLanes,
                        false);

                if (abortController.Check()) {
                    return;
                }

                snapXManager.Solve(null);

                FilterLines(snapYAssignment, snapXAssignment);
            }
        }

        /// <summary>
        /// Without a grouping every node is childless.
        /// </summary>
        ArrayList<LaneAssigner.Item> GetChildlessNodes(ArrayList<LaneAssigner.Item> nodeInfos) {
            // collect all nodes with no children
            ArrayList<LaneAssigner.Item> childless = new ArrayList<LaneAssigner.Item>();
            for (int i = 0; i < nodeInfos.Size(); i++) {
                LaneAssigner.Item nodeInfo = nodeInfos.Get(i);
                // The cast requires every item's owner to be a NodeConstraint; lXlZ supplies the
                // graph node that is looked up in the grouping.
                NodeConstraint node = (NodeConstraint)nodeInfo.GetOwner();
                if (groupLayoutHelper == null || !groupLayoutHelper.HasChildren(node.lXlZ())) {
                    childless.Append(nodeInfo);
                }
            }

            return childless;
        }

        LaneAssigner.Result AlignNodes(ArrayList<NodeConstraint> sourceNodeInfos, zaldaNia.Layout.AlignmentPolicy policy) {
            ArrayList<LaneAssigner.Item> nodeInfos = GenerateSourceTargetLines(sourceNodeInfos);
            // Only childless nodes are snapped; group nodes keep their coordinates, while GenerateLines
            // still receives every node.
            FreeNodeSnapper.YTU(GetChildlessNodes(nodeInfos), policy);
            return GenerateLines(policy, nodeInfos);
        }

        ConstraintLayouter CreateGraphManager(ArrayList<IConstraintLayoutNode> graph, zaldaNia.Layout.AlignmentPolicy orientation, bool isTentative, ArrayList<LaneAssigner.Lane> layers, ArrayList<LaneAssigner.Lane> otherLayers,
            bool onlyPorts) {
            // Port-direction hints and the extra constraints from CreateGridConstraints are added only for tentative
            // runs that have cell descriptors in cellInfo.
            if (isTentative && cellInfo != null) {
                // Grid constraint nodes must join the list before the ConstraintLayouter is built
                // from it; their number depends on the grid's row and column counts.
                ArrayList<GridLineConstraint> suggestedPortDir = CreateGridConstraints(grid.Rows.Count, grid.Columns.Count, orientation);
                CollectionOps.AddAll<IConstraintLayoutNode>(graph, suggestedPortDir);
            }

            var graphManager = new ConstraintLayouter(graph, abortController);
            graphManager.CXRw(true);

            if (isTentative && cellInfo != null) {
                // This call and the ones below pass otherLayers, which callers fill with xLanes,
                // ahead of layers, which callers fill with yLanes.
                CreateGridConstraints(graphManager, otherLayers, layers, orientation, onlyPorts);
            }

            ApplyEdgeDistanceConstraints(graphManager, otherLayers, layers);
            RestrictOuterLines(graphManager, otherLayers, layers);

            // CreateInterConstraints gets the orientation and runs in normal mode; FixBacklines replaces it when only ports
            // are handled.
            if (!onlyPorts) {
                CreateInterConstraints(graphManager, otherLayers, layers, orientation);
            } else {
                FixBacklines(graphManager, otherLayers, layers);
            }

            return graphManager;
        }

        protected override void CreateIntraConstraints(ConstraintLayouter graphManager, zaldaNia.Layout.ConstraintOrientation orientation, LaneAssigner.Item nodeInfo, IConstraintLayoutNode node) {
            ArrayList<IConstraintLayoutNode> sourceNodes = new ArrayList<IConstraintLayoutNode>();
            sourceNodes.Append(node);
            ArrayList<IConstraintLayoutNode> targets = new ArrayList<IConstraintLayoutNode>();
            ArrayList<LaneAssigner.Item> edgeInfos = nodeInfo.overlapping;
            for (int i = 0; i < edgeInfos.Size(); i++) {
                // Each overlapping entry is added as a target node of the constraint, with the given
                // node as the only source.
                ConstraintLayoutNodeBase edge = (ConstraintLayoutNodeBase)edgeInfos.Get(i).GetOwner();
                targets.Append(edge);
            }

            // One separation of minimumNodeDistance is requested in the given orientation; if the
            // node has no overlapping items, the target list is empty and the call is still made.
            graphManager.AddSeparationConstraint<IConstraintLayoutNode, IConstraintLayoutNode>(sourceNodes, targets, orientation, minimumNodeDistance);
        }

        /// <summary>
        /// Offsets accumulate down the tree: a non-root group moves each direct child by its own
        /// offset and adds that offset to the child's entries before recursing. Example: a group
        /// with dx 5 and a child group with dx 2 leave the child group moved by 5 with offset 7,
        /// and its children then move by 7. The root's children are not moved.
        /// </summary>
        void ApplyGroupOffsets(zaldaNia.Layout.Graph.Node virtualRoot, ILinkedItemEnumerable<zaldaNia.Layout.Graph.Node> children) {
            if (virtualRoot != groupLayoutHelper.Root) {
                double dx = xoffsets[virtualRoot.Index];
                double dy = yoffsets[virtualRoot.Index];
                foreach (var childNode in children) {
                    var center = childNode.Layout.Center;
                    childNode.Layout.SetCenter(center.X + dx, center.Y + dy);
                    xoffsets[childNode.Index] += dx;
                    yoffsets[childNode.Index] += dy;
                }
            }

            foreach (var child in children) {
                if (groupLayoutHelper.IsGroupNode(child)) {
                    ApplyGroupOffsets(child, groupLayoutHelper.GetChildren(child));
                }
            }
        }

        /// <summary>
        /// Returns the cell of the first member, in list order, with a non-dynamic descriptor;
        /// returns null for an empty lane or when no member has one.
        /// </summary>
        protected override zaldaNia.Layout.Grid.LayoutGrid.CellDescriptor GetCellLocation(LaneAssigner.Lane nodeLayer) {
            for (int i = 0; i < nodeLayer.members.Size(); i++) {
                LaneAssigner.Item nodeInfo = (LaneAssigner.Item)nodeLayer.members.Get(i);
                var n = ((NodeConstraint)nodeInfo.GetOwner()).lXlZ();
                // cellInfo may be null, and then no layer has a cell.
                var cellDesc = cellInfo?[n];
                if (cellDesc != null && !cellDesc.IsDynamic) {
                    return cellDesc;
                }
            }

            return null;
        }

        protected override bool IsHorizontalAlignmentCompGroup(LaneAssigner.Lane nodeLayer) {
            // Every lane counts as a horizontal alignment group.
            return true;
        }

        class VirtualRootNode : GraphNodeLayoutNodeBase {
            /// <summary>
            /// Copied from the group node at construction; CNwD returns this cached value until
            /// CNwj replaces it.
            /// </summary>
            RectD bounds;

            internal VirtualRootNode(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Graph.Node root) : base(graph, root, true) {
                bounds = root.Layout.Bounds;
            }

            public override RectD CNwD() {
                return bounds;
            }

            public override bool PNwR() {
                return true;
            }

            public override bool ONwe() {
                return false;
            }

            public override void CNwj(RectD a) {
                bounds = a;
                // CNwj also writes the new box back to the graph node as a size plus a center; for
                // example, a of (0, 0, 100, 40) gives size 100 by 40 and center (50, 20).
                double centerX = a.X + a.Width / 2.0;
                double centerY = a.Y + a.Height / 2.0;
                lXlZ().Layout.SetSize(a.Width, a.Height);
                lXlZ().Layout.SetCenter(centerX, centerY);
            }
        }
    }
}
