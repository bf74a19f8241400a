/*
 * Computes the minimum horizontal gap that a hierarchical layout must keep between two
 * neighbouring nodes of one layer. Those nodes may be real nodes or helper nodes such as bends,
 * side proxies and group border markers. Initialize fetches two per-graph helpers,
 * GetMinimumDistance is then asked about neighbour pairs (null meaning no node on that side), and
 * Dispose does nothing. GetMinimumDistance tries the edge-pair rule, then the same-port-group
 * shortcut, and otherwise maps each node's type to a small kind code. It then picks a rule from
 * the two codes, combining the three configurable spacings with insets, group paddings, descriptor
 * minimums, segment lengths and compaction offsets.
 */
using System;

namespace W3;
internal sealed class HierarchicDrawingDistanceCalculator : zaldaNia.Layout.Hierarchical.IDrawingDistanceCalculator {
    /// <summary>
    /// Base gap between two regular nodes, and the fallback for group borders and empty groups when
    /// no padding data exists.
    /// </summary>
    private double nodeToNodeDistance;
    /// <summary>
    /// Base gap whenever a node faces an edge-like helper node, and the edge-pair base unless both
    /// nodes are bends.
    /// </summary>
    private double nodeToEdgeDistance;
    /// <summary>
    /// Base gap between two edge-like helper nodes (kind 1), and between group edge proxies that
    /// face no regular node.
    /// </summary>
    private double edgeToEdgeDistance;
    /// <summary>
    /// Kept only through its getter and setter; GetMinimumDistance reads segment lengths from edge
    /// descriptors instead.
    /// </summary>
    private double minimumFirstSegmentLength;
    /// <summary>
    /// Set by Initialize from the graph and passed to PortPositionHelpers.q7DW together with
    /// edgePairHandling.
    /// </summary>
    private HierarchicalEdgeLabelHandler edgePairInfo;
    /// <summary>
    /// Set by Initialize; while it is null no pair counts as sharing a tabular group, so tabular
    /// child distances are never used.
    /// </summary>
    private i7fV tabularGroupInfo;
    /// <summary>
    /// Defaults to false and is only passed on to PortPositionHelpers.q7DW, which decides whether
    /// the edge-pair rule applies.
    /// </summary>
    private bool edgePairHandling;
    /// <summary>
    /// Defaults are 30 between nodes, 15 between node and edge, 10 between edges and 15 for the
    /// first segment; the setters below keep them non-negative.
    /// </summary>
    public HierarchicDrawingDistanceCalculator() : base() {
        this.nodeToNodeDistance = 3e+001;
        this.nodeToEdgeDistance = 15;
        this.edgeToEdgeDistance = 1e+001;
        this.minimumFirstSegmentLength = 15;
    }
    /// <summary>
    /// Spacing for a pair that q7DW selects: the base is edgeToEdgeDistance for two bends and
    /// nodeToEdgeDistance otherwise, plus the larger of two inset-minus-half-width terms shifted by
    /// port offsets. Example with two bends, left right-inset 4, right left-inset 6, widths 2 and 2
    /// and zero offsets: 10 + max(4 - 1 - 0, 6 - 1 + 0) = 15.
    /// </summary>
    private double GetEdgePairDistance(zaldaNia.Layout.Graph.Node left, zaldaNia.Layout.Graph.Node right, zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
        // Equal Y counts as not above, so both flag values below follow from this one comparison.
        var leftIsAbove = left.Layout.Y < right.Layout.Y;
        var first = left;
        var flag = !leftIsAbove;
        // The two Y7Dd calls get opposite flags and a different last argument; rightOffset is
        // subtracted and leftOffset added in the final term.
        var leftOffset = PortPositionHelpers.Y7Dd(first, graph, flag, context, false);
        var second = right;
        flag = leftIsAbove;
        var rightOffset = PortPositionHelpers.Y7Dd(second, graph, flag, context, true);
        var leftContext = context.GetNodeContext(left); 
        var rightContext = context.GetNodeContext(right); 
        var leftBox = leftContext.PortConstraint;
        var rightBox = rightContext.PortConstraint;
        // The left box's Right and the right box's Left both come from PortConstraint.Value, so
        // both nodes need a port constraint with a value here.
        return (leftContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Bend && rightContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Bend ? this.edgeToEdgeDistance : this.nodeToEdgeDistance) + Math.Max(leftBox.Value.Right - (right.Layout.Width / 2) - rightOffset, rightBox.Value.Left - (left.Layout.Width / 2) + leftOffset);
    }
    /// <summary>
    /// With one side null, only the other node's own inset towards that side is returned, e.g. a
    /// right node with left inset 7 and no left neighbour gives 7. With both nodes present, the
    /// result depends on the node types as the branches below trace.
    /// </summary>
    public double GetMinimumDistance(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer layer, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context, zaldaNia.Layout.Graph.Node left, zaldaNia.Layout.Graph.Node right) {
        // An empty pair needs no space at all.
        if (left == null && right == null) {
            return 0;
        }
        else {
            if (left == null) {
                var rightBoxOnly = context.GetNodeContext(right).PortConstraint;
                var rightInsetsOnly = rightBoxOnly.Value;
                return rightInsetsOnly.Left;
            }
            else {
                if (right == null) {
                    var leftBoxOnly = context.GetNodeContext(left).PortConstraint;
                    var leftInsetsOnly = leftBoxOnly.Value;
                    return leftInsetsOnly.Right;
                }
                else {
                    // The edge-pair rule takes precedence over every type-based rule below,
                    // including the port-group shortcut.
                    if (PortPositionHelpers.q7DW(graph, context, left, right, this.IsEdgePairHandling(), this.edgePairInfo)) {
                        return this.GetEdgePairDistance(left, right, graph, context);
                    }
                    var leftContext = context.GetNodeContext(left);
                    var rightContext = context.GetNodeContext(right);
                    // Two side proxies of one node that share a port group need no gap between
                    // them.
                    if (AreSideProxiesOfSamePortGroup(left, leftContext, right, rightContext, context)) {
                        return 0;
                    }
                    else {
                        var leftType = leftContext.Type;
                        var rightType = rightContext.Type;
                        // Insets are set only for regular nodes and group border markers, and
                        // extras only for edge-like nodes and group edge proxies; every other case
                        // adds 0 from these.
                        var leftInset = 0.0;
                        var rightInset = 0.0;
                        var leftExtra = 0.0;
                        var rightExtra = 0.0;
                        // Set only when a side proxy's associated node is the other node of this
                        // pair, so that the gap can honour that edge's first or last segment
                        // length.
                        var segmentLength = 0.0;
                        zaldaNia.Layout.Graph.Edge adjacentEdgeOfLeftNode = null;
                        // Kind codes used below: 0 regular or unlisted type, 1 edge-like helper, 3
                        // distance node, 4 group marker facing into its group, 5 group marker
                        // facing outward with its inset taken from the group node, 6 and 7 the two
                        // group edge proxy types.
                        sbyte leftKind = default;
                        switch (leftType) {
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Regular:
                            default:
                                var leftBox = leftContext.PortConstraint;
                                var leftInsets = leftBox.Value;
                                leftInset = leftInsets.Right;
                                leftKind = 0;
                                break;
                            // A GroupBegin on the left faces into its group, so it takes no inset;
                            // the facing right node supplies the spacing.
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GroupBegin:
                                leftKind = 4;
                                break;
                            // A GroupEnd on the left faces outward, so the group node's right
                            // inset is used rather than the marker's own.
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GroupEnd:
                                var leftGroupBox = context.GetNodeContext(leftContext.GroupNode).PortConstraint;
                                var leftGroupInsets = leftGroupBox.Value;
                                leftInset = leftGroupInsets.Right;
                                leftKind = 5;
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.ProxyForEdgeAtGroup:
                                leftKind = 6;
                                leftExtra = GetAdditionalSpace(left, leftContext, context);
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup:
                                leftKind = 7;
                                leftExtra = GetAdditionalSpace(left, leftContext, context);
                                break;
                            // A side proxy next to its own associated node picks up the associated
                            // edge's minimum segment length.
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SideProxy:
                                adjacentEdgeOfLeftNode = leftContext.AssociatedEdge;
                                if (leftContext.AssociatedNode == right) {
                                    var leftSideDescriptor = context.GetEdgeContext(adjacentEdgeOfLeftNode).EdgeDescriptor;
                                    if (leftSideDescriptor != null) {
                                        // Example: a side proxy with in-degree 0 on an edge that
                                        // is not reversed gives true XOR false, so
                                        // MinimumFirstSegmentLength applies; if the edge is
                                        // reversed, MinimumLastSegmentLength applies.
                                        if ((left.InDegree == 0) ^ context.GetEdgeContext(adjacentEdgeOfLeftNode).Reversed) {
                                            segmentLength = leftSideDescriptor.MinimumFirstSegmentLength;
                                        }
                                        else {
                                            segmentLength = leftSideDescriptor.MinimumLastSegmentLength;
                                        }
                                    }
                                }
                                leftKind = 1;
                                leftExtra = GetAdditionalSpace(left, leftContext, context);
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SameLayerSideProxy:
                                adjacentEdgeOfLeftNode = leftContext.AssociatedEdge;
                                var leftSameLayerDescriptor = context.GetEdgeContext(adjacentEdgeOfLeftNode).EdgeDescriptor;
                                if (leftSameLayerDescriptor != null && leftContext.AssociatedNode == right) {
                                    // A same-layer side proxy chooses by whether the edge starts
                                    // at the other node, flipped by the Reversed flag, e.g. source
                                    // equals right and not reversed selects the first segment
                                    // length.
                                    if ((adjacentEdgeOfLeftNode.Source == right) ^ context.GetEdgeContext(adjacentEdgeOfLeftNode).Reversed) {
                                        segmentLength = leftSameLayerDescriptor.MinimumFirstSegmentLength;
                                    }
                                    else {
                                        segmentLength = leftSameLayerDescriptor.MinimumLastSegmentLength;
                                    }
                                }
                                adjacentEdgeOfLeftNode = leftContext.AssociatedEdge;
                                leftKind = 1;
                                leftExtra = GetAdditionalSpace(left, leftContext, context);
                                break;
                            // Distance nodes get kind 3, which lowers the mixed-pair base to 0
                            // below.
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.DistanceNode:
                                leftKind = 3;
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SourceGroupNode:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.TargetGroupNode:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GridComponentBusNode:
                                leftKind = 1;
                                leftExtra = GetAdditionalSpace(left, leftContext, context);
                                break;
                            // These helper nodes keep their associated edge so that its
                            // descriptor's MinimumDistance can raise the edge spacing later.
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Bend:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SourceBackLoopProxy:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.TargetBackLoopProxy:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SameLayerCenterNode:
                                adjacentEdgeOfLeftNode = leftContext.AssociatedEdge;
                                leftKind = 1;
                                leftExtra = GetAdditionalSpace(left, leftContext, context);
                                break;
                        }
                        zaldaNia.Layout.Graph.Edge adjacentEdgeOfRightNode = null;
                        sbyte rightKind = default;
                        // Mirrors the left-side mapping with Left and Right swapped: a GroupBegin
                        // on the right faces outward (kind 5) and a GroupEnd on the right faces
                        // inward (kind 4).
                        switch (rightType) {
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Regular:
                            default:
                                var rightBox = rightContext.PortConstraint;
                                var rightInsets = rightBox.Value;
                                rightInset = rightInsets.Left;
                                rightKind = 0;
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GroupBegin:
                                var rightGroupBox = context.GetNodeContext(rightContext.GroupNode).PortConstraint;
                                var rightGroupInsets = rightGroupBox.Value;
                                rightInset = rightGroupInsets.Left;
                                rightKind = 5;
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GroupEnd:
                                rightKind = 4;
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.ProxyForEdgeAtGroup:
                                rightKind = 6;
                                rightExtra = GetAdditionalSpace(right, rightContext, context);
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup:
                                rightKind = 7;
                                rightExtra = GetAdditionalSpace(right, rightContext, context);
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SideProxy:
                                adjacentEdgeOfRightNode = rightContext.AssociatedEdge;
                                // If both nodes are side proxies of each other, this assignment
                                // overwrites any segmentLength set by the left switch.
                                if (rightContext.AssociatedNode == left) {
                                    var rightSideDescriptor = context.GetEdgeContext(adjacentEdgeOfRightNode).EdgeDescriptor;
                                    if (rightSideDescriptor != null) {
                                        if ((right.InDegree == 0) ^ context.GetEdgeContext(adjacentEdgeOfRightNode).Reversed) {
                                            segmentLength = rightSideDescriptor.MinimumFirstSegmentLength;
                                        }
                                        else {
                                            segmentLength = rightSideDescriptor.MinimumLastSegmentLength;
                                        }
                                    }
                                }
                                rightKind = 1;
                                rightExtra = GetAdditionalSpace(right, rightContext, context);
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SameLayerSideProxy:
                                adjacentEdgeOfRightNode = rightContext.AssociatedEdge;
                                var rightSameLayerDescriptor = context.GetEdgeContext(adjacentEdgeOfRightNode).EdgeDescriptor;
                                if (rightSameLayerDescriptor != null && rightContext.AssociatedNode == left) {
                                    if ((adjacentEdgeOfRightNode.Source == left) ^ context.GetEdgeContext(adjacentEdgeOfRightNode).Reversed) {
                                        segmentLength = rightSameLayerDescriptor.MinimumFirstSegmentLength;
                                    }
                                    else {
                                        segmentLength = rightSameLayerDescriptor.MinimumLastSegmentLength;
                                    }
                                }
                                adjacentEdgeOfRightNode = rightContext.AssociatedEdge;
                                rightKind = 1;
                                rightExtra = GetAdditionalSpace(right, rightContext, context);
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.DistanceNode:
                                rightKind = 3;
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SourceGroupNode:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.TargetGroupNode:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GridComponentBusNode:
                                rightKind = 1;
                                rightExtra = GetAdditionalSpace(right, rightContext, context);
                                break;
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Bend:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SourceBackLoopProxy:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.TargetBackLoopProxy:
                            case zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SameLayerCenterNode:
                                adjacentEdgeOfRightNode = rightContext.AssociatedEdge;
                                rightKind = 1;
                                rightExtra = GetAdditionalSpace(right, rightContext, context);
                                break;
                        }
                        // A tabular parent is looked up for each node separately; both lookups are
                        // skipped when Initialize found no tabular data.
                        zaldaNia.Layout.Graph.Node leftTabularParent;
                        if (tabularGroupInfo == null) {
                            leftTabularParent = null;
                        }
                        else {
                            leftTabularParent = tabularGroupInfo.GetContextTabularGroup(left, leftContext);
                        }
                        zaldaNia.Layout.Graph.Node rightTabularParent;
                        if (tabularGroupInfo == null) {
                            rightTabularParent = null;
                        }
                        else {
                            rightTabularParent = tabularGroupInfo.GetContextTabularGroup(right, rightContext);
                        }
                        // True only when both parents exist and are the same node; two null
                        // parents do not count.
                        var sameTabularGroup = false;
                        if (leftTabularParent != null && leftTabularParent == rightTabularParent) {
                            sameTabularGroup = true;
                        }
                        // Both kinds 4 means a group's begin marker sits directly left of its end
                        // marker, so only the empty group's width is enforced. A missing size map
                        // gives minimum width 0, and a missing padding map falls back to
                        // nodeToNodeDistance.
                        if (leftKind == 4 && rightKind == 4) {
                            var minSizes = graph.Context.GetItemData<zaldaNia.Geometry.SizeD?>(zaldaNia.Layout.LayoutKeys.MinimumGroupNodeSizeDataKey);
                            var paddings = graph.Context.GetItemData<zaldaNia.Geometry.InsetsD?>(zaldaNia.Layout.LayoutKeys.GroupNodePaddingDataKey);
                            zaldaNia.Geometry.SizeD? minSize = null;
                            if (minSizes != null) {
                                minSize = minSizes[leftContext.GroupNode];
                            }
                            zaldaNia.Geometry.InsetsD? padding = null;
                            if (paddings != null) {
                                padding = paddings[leftContext.GroupNode];
                            }
                            var minWidth = minSize == null ? 0 : minSize.Value.Width;
                            var paddingWidth = padding == null ? nodeToNodeDistance : padding.Value.Left + padding.Value.Right;
                            // Half the width sum is subtracted because spacing is measured
                            // centre to centre. Example: minimum width 80, padding 10+10, left
                            // width 20, right width 4 gives 80 - 0.5*(20+4) = 68.
                            var emptyGroupDistance = Math.Max (minWidth, paddingWidth) - (0.5*(left.Layout.Width + right.Layout.Width));
                            // A negative result, from nodes wider than the group's minimum, is
                            // clamped to 0.
                            if (emptyGroupDistance > 0) {
                                return emptyGroupDistance;
                            }
                            else {
                                return 0;
                            }
                        }
                        else {
                            // Exactly one side faces into a group; this rule applies only when the
                            // padding map exists, otherwise the pair falls through to the later
                            // rules.
                            if (leftKind == 4 || rightKind == 4) {
                                var groupPaddings = graph.Context.GetItemData<zaldaNia.Geometry.InsetsD?>(zaldaNia.Layout.LayoutKeys.GroupNodePaddingDataKey);
                                if (groupPaddings != null) {
                                    if (leftKind == 4) {
                                        var leftPadding = groupPaddings[leftContext.GroupNode];
                                        // Example: right node with left inset 6, group left
                                        // padding 10 and left marker width 2 gives max(0, 6 + 10 -
                                        // 2) = 14; a missing padding entry counts as 0.
                                        return Math.Max(0, rightInset + (leftPadding == null ? 0 : leftPadding.Value.Left) - left.Layout.Width);
                                    }
                                    else {
                                        if (rightKind == 4) {
                                            var rightPadding = groupPaddings[rightContext.GroupNode];
                                            return Math.Max(0, leftInset + (rightPadding == null ? 0 : rightPadding.Value.Right) - right.Layout.Width);
                                        }
                                    }
                                }
                            }
                            // One side is a group border facing outward, and the group
                            // descriptor's MinimumDistance can raise the base spacing. If both
                            // sides are kind 5 the left group's context is read, but no branch
                            // here matches and the pair ends in the equal-kind rule below.
                            if (leftKind == 5 || rightKind == 5) {
                                var groupContext = leftKind == 5 ? context.GetNodeContext(leftContext.GroupNode) : context.GetNodeContext(rightContext.GroupNode);
                                var groupDescriptor = groupContext.NodeDescriptor;
                                var groupMinimumDistance = groupDescriptor == null ? 0 : groupDescriptor.MinimumDistance;
                                if (rightKind == 1 || leftKind == 1) {
                                    // Example: group right inset 5, nodeToEdgeDistance 15, group
                                    // MinimumDistance 20, edge extra 3 and segmentLength 0 give 5
                                    // + 0 + max(20 + 3, 0) = 28.
                                    return leftInset + rightInset + Math.Max(Math.Max(this.nodeToEdgeDistance, groupMinimumDistance) + leftExtra + rightExtra, segmentLength);
                                }
                                else {
                                    if (rightKind == 2 || leftKind == 2) {
                                        return leftInset + rightInset + Math.Max(this.nodeToNodeDistance, groupMinimumDistance);
                                    }
                                    else {
                                        if (rightKind == 0 || leftKind == 0) {
                                            // Inside a shared tabular group, the spacing comes
                                            // from the tabular child distances of the group and of
                                            // the node that is not the border, instead of the
                                            // usual base.
                                            var groupDistance = sameTabularGroup ? this.GetTabularChildDistance(groupContext, leftKind == 5 ? rightContext : leftContext, context) : Math.Max(this.nodeToNodeDistance, groupMinimumDistance);
                                            return leftInset + rightInset + groupDistance;
                                        }
                                    }
                                }
                            }
                            // Kind 6 pairs add no insets and ignore segmentLength:
                            // nodeToEdgeDistance plus extras beside a regular node,
                            // edgeToEdgeDistance plus extras otherwise.
                            if (leftKind == 6 || rightKind == 6) {
                                if (leftKind == 0 || rightKind == 0) {
                                    return this.nodeToEdgeDistance + leftExtra + rightExtra;
                                }
                                else {
                                    return this.edgeToEdgeDistance + leftExtra + rightExtra;
                                }
                            }
                            else {
                                if (leftKind == 7 || rightKind == 7) {
                                    // Example: left regular with right inset 5 and right kind 7
                                    // with extra 2 gives 15 + 5 + 0 + 0 + 2 = 22; beside any other
                                    // kind the insets are dropped and edgeToEdgeDistance is the
                                    // base.
                                    if (leftKind == 0 || rightKind == 0 || leftKind == 5 || rightKind == 5) {
                                        return this.nodeToEdgeDistance + leftInset + rightInset + leftExtra + rightExtra;
                                    }
                                    else {
                                        return this.edgeToEdgeDistance + leftExtra + rightExtra;
                                    }
                                }
                                else {
                                    // Same kinds on both sides; the default label also catches two
                                    // kind-5 borders and two kind-4 markers that missed the
                                    // padding rule.
                                    if (leftKind == rightKind) {
                                        switch (leftKind) {
                                            case 0:
                                            default:
                                                double nodeDistance;
                                                // Tabular children use the larger of their
                                                // descriptors' TabularGroupChildDistance values in
                                                // place of nodeToNodeDistance, e.g. 0 and 5 give 5
                                                // plus the two insets.
                                                if (sameTabularGroup) {
                                                    nodeDistance = this.GetTabularChildDistance(leftContext, rightContext, context);
                                                }
                                                else {
                                                    nodeDistance = this.nodeToNodeDistance;
                                                }
                                                return leftInset + rightInset + nodeDistance;
                                            case 1:
                                                // Each helper's associated edge descriptor can only
                                                // raise the base. Example: base 10, descriptor
                                                // minimums 12 and 8, segmentLength 0 and extras 2
                                                // and 3 give max(0, 12) + 2 + 3 = 17.
                                                var edgeDistance = this.edgeToEdgeDistance;
                                                if (adjacentEdgeOfLeftNode != null) {
                                                    var leftEdgeContext = context.GetEdgeContext(adjacentEdgeOfLeftNode);
                                                    if (leftEdgeContext != null) {
                                                        var leftEdgeDescriptor = leftEdgeContext.EdgeDescriptor;
                                                        if (leftEdgeDescriptor != null) {
                                                            edgeDistance = Math.Max(edgeDistance, leftEdgeDescriptor.MinimumDistance);
                                                        }
                                                    }
                                                }
                                                if (adjacentEdgeOfRightNode != null) {
                                                    var rightEdgeContext = context.GetEdgeContext(adjacentEdgeOfRightNode);
                                                    if (rightEdgeContext != null) {
                                                        var rightEdgeDescriptor = rightEdgeContext.EdgeDescriptor;
                                                        if (rightEdgeDescriptor != null) {
                                                            edgeDistance = Math.Max(edgeDistance, rightEdgeDescriptor.MinimumDistance);
                                                        }
                                                    }
                                                }
                                                return Math.Max(segmentLength, edgeDistance) + leftExtra + rightExtra;
                                            case 2:
                                            case 3:
                                                return 0;
                                        }
                                    }
                                    else {
                                        if (rightKind == 2 || leftKind == 2) {
                                            return 0;
                                        }
                                        else {
                                            // Mixed kinds start from nodeToEdgeDistance, or from 0
                                            // when a distance node is involved, and edge
                                            // descriptors can raise that value.
                                            var mixedDistance = rightKind == 3 || leftKind == 3 ? 0 : this.nodeToEdgeDistance;
                                            if (adjacentEdgeOfLeftNode != null) {
                                                var leftMixedContext = context.GetEdgeContext(adjacentEdgeOfLeftNode);
                                                if (leftMixedContext != null) {
                                                    var leftMixedDescriptor = leftMixedContext.EdgeDescriptor;
                                                    if (leftMixedDescriptor != null) {
                                                        mixedDistance = Math.Max(mixedDistance, leftMixedDescriptor.MinimumDistance);
                                                    }
                                                }
                                            }
                                            if (adjacentEdgeOfRightNode != null) {
                                                var rightMixedContext = context.GetEdgeContext(adjacentEdgeOfRightNode);
                                                if (rightMixedContext != null) {
                                                    var rightMixedDescriptor = rightMixedContext.EdgeDescriptor;
                                                    if (rightMixedDescriptor != null) {
                                                        mixedDistance = Math.Max(mixedDistance, rightMixedDescriptor.MinimumDistance);
                                                    }
                                                }
                                            }
                                            // Example: left regular with right inset 5 and right
                                            // bend with extra 2 and no descriptor give 5 + 0 +
                                            // max(0, 15) + 0 + 2 = 22.
                                            return leftInset + rightInset + Math.Max(segmentLength, mixedDistance) + leftExtra + rightExtra;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// The larger of the two values wins, so the child asking for more room sets the gap.
    /// </summary>
    private double GetTabularChildDistance(zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext first, zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext second, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
        return Math.Max(this.GetTabularGroupChildDistance(first, context), this.GetTabularGroupChildDistance(second, context));
    }
    /// <summary>
    /// Group markers and group edge proxies carry no descriptor of their own for this purpose, so
    /// the value is read from their group node's context; a missing descriptor counts as 0.
    /// </summary>
    private double GetTabularGroupChildDistance(zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext nodeContext, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
        var descriptor = nodeContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.ProxyForEdgeAtGroup || nodeContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.ProxyForContentEdgeAtGroup || nodeContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GroupBegin || nodeContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.GroupEnd ? context.GetNodeContext(nodeContext.GroupNode).NodeDescriptor : nodeContext.NodeDescriptor;
        if (descriptor != null) {
            return descriptor.TabularGroupChildDistance;
        }
        else {
            return 0;
        }
    }
    /// <summary>
    /// Both nodes must be side proxies of either kind and belong to the same node. A null port
    /// group on the left never matches, so edges without a port group keep their normal spacing.
    /// </summary>
    private static bool AreSideProxiesOfSamePortGroup(zaldaNia.Layout.Graph.Node left, zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext leftContext, zaldaNia.Layout.Graph.Node right, zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext rightContext, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
        if (leftContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SideProxy || leftContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SameLayerSideProxy) {
            if (rightContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SideProxy || rightContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.SameLayerSideProxy) {
                if (leftContext.AssociatedNode == rightContext.AssociatedNode) {
                    // The port group is read only after the type and owner checks, so GetPortGroup
                    // is reached only for side proxies.
                    var portGroup = GetPortGroup(left, leftContext, context);
                    if (portGroup != null) {
                        return portGroup.Equals(GetPortGroup(right, rightContext, context));
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// A proxy with out-degree 0 reports its original edge's target port group, and one with
    /// in-degree 0 its source port group. Out-degree is tested first, so a proxy with neither edge
    /// reports the target group.
    /// </summary>
    private static object GetPortGroup(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext nodeContext, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
        if (node.OutDegree == 0) {
            return context.GetEdgeContext(zaldaNia.Layout.Hierarchical.HierarchicalLayout.GetOriginalEdge(nodeContext.AssociatedEdge, context)).TargetPortGroup;
        }
        else {
            if (node.InDegree == 0) {
                return context.GetEdgeContext(zaldaNia.Layout.Hierarchical.HierarchicalLayout.GetOriginalEdge(nodeContext.AssociatedEdge, context)).SourcePortGroup;
            }
            else {
                // Reached only for a node with both incoming and outgoing edges, which the side
                // proxy case here does not expect.
                throw new System.InvalidOperationException("Side proxy with indegree and outdegree > 0");
            }
        }
    }
    /// <summary>
    /// Delegates to HierarchicalLayoutCore.GetCompactionOffset; the result is added as leftExtra or
    /// rightExtra for every edge-like node and both group edge proxy types.
    /// </summary>
    internal static double GetAdditionalSpace(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext nodeContext, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
        return zaldaNia.Layout.Hierarchical.HierarchicalLayoutCore.GetCompactionOffset(node, nodeContext, context);
    }
    public bool IsEdgePairHandling() {
        return this.edgePairHandling;
    }
    public void SetEdgePairHandling(bool value) {
        this.edgePairHandling = value;
    }
    public double GetNodeToNodeDistance() {
        return this.nodeToNodeDistance;
    }
    /// <summary>
    /// The three distance setters reject negative values with ArgumentException and leave the old
    /// value in place.
    /// </summary>
    public void SetNodeToNodeDistance(double value) {
        if (value < 0) {
            throw new System.ArgumentException("Minimum distance should be non-negative: " + value);
        }
        else {
            this.nodeToNodeDistance = value;
        }
    }
    public double GetNodeToEdgeDistance() {
        return this.nodeToEdgeDistance;
    }
    public void SetNodeToEdgeDistance(double value) {
        if (value < 0) {
            throw new System.ArgumentException("Minimum distance should be non-negative: " + value);
        }
        else {
            this.nodeToEdgeDistance = value;
        }
    }
    public double GetEdgeToEdgeDistance() {
        return this.edgeToEdgeDistance;
    }
    public void SetEdgeToEdgeDistance(double value) {
        if (value < 0) {
            throw new System.ArgumentException("Minimum distance should be non-negative: " + value);
        }
        else {
            this.edgeToEdgeDistance = value;
        }
    }
    public void Dispose(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
    }
    /// <summary>
    /// Must run before GetMinimumDistance for a graph, because the edge-pair test and the tabular
    /// group lookups read the two helpers stored here.
    /// </summary>
    public void Initialize(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context) {
        this.edgePairInfo = HierarchicalEdgeLabelHandler.GetHandler(graph);
        this.tabularGroupInfo = i7fV.Get(graph);
    }
    public double GetMinimumFirstSegmentLength() {
        return this.minimumFirstSegmentLength;
    }
    /// <summary>
    /// Same non-negative rule as the distance setters; the assignment is skipped only when the
    /// exception is thrown.
    /// </summary>
    public void SetMinimumFirstSegmentLength(double value) {
        if (value < 0) {
            throw new System.ArgumentException("Minimum first segment length must be non-negative: " + value);
        }
        this.minimumFirstSegmentLength = value;
    }
}
