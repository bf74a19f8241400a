using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Routes edges that cross group boundaries (or touch group and folder nodes) by replacing each
    /// one with temporary bend nodes and helper edges, then restores the original edge with the
    /// collected path in G7H9. The call order is A7H3 (classify), q7HA (insert bends), the layer
    /// and crossing hooks, then G7H9 (rebuild and clean up).
    /// </summary>
    internal sealed class RecursiveEdgeSupport
    {
        /// <summary>
        /// The instance is stored in the graph context under this key so other phases can reach it
        /// through GetInstance; A7H3 adds it and G7H9 removes it.
        /// </summary>
        private static readonly ValueDataKey<RecursiveEdgeSupport> InstanceDataKey = bXdP.BX2O;

        /// <summary>
        /// Layer ranges of the groups, shared with the caller. HasGroups gates the range updates in
        /// SetGroup and the work in O7HG and F7HZ. HideGroups and UnhideGroups bracket the
        /// classification in A7H3 and the routing in q7HA.
        /// </summary>
        private readonly GroupingSupport groupLayers;

        /// <summary>
        /// Label arrays per edge, possibly null, in which case DistributeLabels returns at once.
        /// DistributeLabels reads the original's array and writes the split arrays for the helper
        /// edges back into this same mapper.
        /// </summary>
        private readonly IMapper<Edge, EQJ[]> edgeLabels;

        /// <summary>
        /// Created in q7HA. The routing methods hide an original edge once its helper chain exists,
        /// and G7H9 unhides it again before writing the collected path onto it.
        /// </summary>
        private LayoutGraphHider hider;

        /// <summary>
        /// Bend nodes made by CreateBendNode and CreateGroupBendNode, in creation order. It is null
        /// until q7HA runs with recursive edges. G7H9, G7Hk, F7HZ and o7HB return early on null,
        /// and GetMinEdgeLayer and GetMaxEdgeLayer iterate it to find an edge's layer span.
        /// </summary>
        private YList<Node> bendNodes;

        /// <summary>
        /// Holds the recursive edges plus every helper edge created for them. It is null when the
        /// graph has none, and q7HA uses that null as its signal to do nothing.
        /// </summary>
        private FYu<Edge> recursiveEdgeSet;

        /// <summary>
        /// Original edges picked by A7H3, in the order graph.Edges yields them. Helper edges go
        /// into recursiveEdgeSet but not into this list, so q7HA and G7HC iterate originals only.
        /// N7Hf returns early while it is null or empty.
        /// </summary>
        private YList<Edge> recursiveEdges;

        /// <summary>
        /// Edges that q7HA reversed before routing. G7H9 reverses back those whose edge context
        /// still reports Reversed, and then drops the list.
        /// </summary>
        private YList<Edge> reversedEdges;

        /// <summary>
        /// Routing type per edge, stored as the int value of EdgeCategory. Helper edges inherit their
        /// original's value in CreateHelperEdge, so S7Hq also works on helpers.
        /// </summary>
        private IMapper<Edge, int>
            routingTypes;

        /// <summary>
        /// q7HA and G7H9 use this same instance, so the reversals are undone through the reverser
        /// that made them.
        /// </summary>
        private LayerEdgeReverser edgeReverser;

        /// <summary>
        /// Maps a bend node to the group it should be placed after within its layer. Only sideways
        /// detours into an enclosing group fill it. N7Hf reads it through c7HF.
        /// </summary>
        private IMapper<Node, Node>
            rightGroups;

        /// <summary>
        /// Maps a bend node to the group it should be placed before within its layer.
        /// RouteAcrossGroups fills it together with rightGroups. c7HF passes it as the before map
        /// of N7Hf and rightGroups as the after map.
        /// </summary>
        private IMapper<Node, Node>
            leftGroups;

        /// <summary>
        /// Per edge, 1 means the detour runs over the top and 2 means under the bottom. The mapper
        /// default 0 means no forced direction. AddDetours and W7K7 read it to choose which detour
        /// segment to keep.
        /// </summary>
        private IMapper<Edge, int>
            detourDirections;

        /// <summary>
        /// Split cells per edge. AddDetours writes them during G7HC, W7K7 reads them, and c7H4
        /// resets the mapper to null.
        /// </summary>
        private IMapper<Edge, DetourCells>
            detourCells;

        /// <summary>
        /// Whether an edge's final path detours. G7HC writes it and v7Hz reads it; v7Hz returns
        /// false once c7H4 has reset this mapper to null.
        /// </summary>
        private IMapper<Edge, bool>
            hasDetour;

        /// <summary>
        /// Only the two collaborators are stored here. The routing state is created by A7H3 and
        /// q7HA.
        /// </summary>
        internal RecursiveEdgeSupport(GroupingSupport groupLayers, IMapper<Edge, EQJ[]> edgeLabels)
        {
            this.groupLayers = groupLayers;
            this.edgeLabels = edgeLabels;
        }

        /// <summary>
        /// Inserts the bend nodes and helper edges for every edge that A7H3 classified. The group
        /// layer ranges are unlocked with HideGroups for the duration and locked again with UnhideGroups at the
        /// end, because SetGroup registers new bend nodes in them.
        /// </summary>
        public void q7HA(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            // recursiveEdgeSet is set only when A7H3 found at least one edge. Otherwise none of
            // the per-run structures below are created and the method does nothing.
            if (recursiveEdgeSet != null)
            {
                if (groupLayers.HasGroups)
                    groupLayers.HideGroups();
                // A read-only view is enough because the hierarchy is only queried here. Bend
                // nodes join groups through their node context and the group ranges, not through
                // this view.
                LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
                // This may be null when no folder data is registered; IsFolder then reports false
                // for every node.
                IMapper<Node, bool> folderNodes = graph.Context.GetItemData<bool>(HierarchicalLayout.FolderNodesDataKey);
                // Only whether column data is registered matters here. When it is,
                // RouteAcrossGroups asks FindBendColumn for a shared column for its middle bends;
                // otherwise they get no column.
                bool useColumns = graph.Context.GetItemData<LayoutGrid.Column>(HierarchicalLayoutCore.ColumnDataKey) != null;
                // These structures are recreated on each call that has recursive edges, so maps
                // from an earlier run are dropped. detourDirections starts empty, so an edge reads
                // 0 there until RouteAcrossGroups records 1 or 2.
                edgeReverser = new LayerEdgeReverser();
                hider = new LayoutGraphHider(graph);
                bendNodes = new YList<Node>();
                reversedEdges = new YList<Edge>();
                leftGroups = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
                rightGroups = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
                detourDirections = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
                // The candidate data may be absent; it is handed to the assigner as it is.
                IMapper<Node, NodePortCandidates> portCandidates =
                    graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
                PortCandidateAssigner portAssigner = new PortCandidateAssigner(context, portCandidates);
                // Ports are assigned before the routing branch because every branch reads the
                // selected port candidates that AssignPortCandidatesForEdge fixes.
                foreach (Edge edge in recursiveEdges)
                {
                    // A7H3 stored the category as an int and S7Hq casts it back. An edge whose
                    // category matches none of the branches below still gets its port candidates
                    // assigned, but no bend nodes.
                    EdgeCategory type = S7Hq(edge);
                    portAssigner.AssignPortCandidatesForEdge(edge, context);
                    // x7Kr and Y7Ko share RouteWithPortBends, and Z7Ku and P7K8 share
                    // RouteAcrossGroups. In each pair, the second category reverses the edge
                    // first.
                    if (type == EdgeCategory.x7Kr)
                        RouteWithPortBends(context, grouping, edge);
                    else if (type == EdgeCategory.Y7Ko)
                    {
                        // Upward variants are reversed first, so they can be routed like the
                        // downward variants. The edge is remembered so G7H9 can reverse it back.
                        edgeReverser.ReverseEdge(graph, context, edge);
                        // G7H9 reverses this edge back only if its edge context still reports
                        // Reversed at that time.
                        reversedEdges.Add(edge);
                        RouteWithPortBends(context, grouping, edge);
                    }
                    else if (type == EdgeCategory.Z7Ku)
                        RouteAcrossGroups(edge, context, grouping, folderNodes, useColumns);
                    else if (type == EdgeCategory.P7K8)
                    {
                        // Same pattern as the Y7Ko branch, but the reversed edge is routed across
                        // groups.
                        edgeReverser.ReverseEdge(graph, context, edge);
                        reversedEdges.Add(edge);
                        RouteAcrossGroups(edge, context, grouping, folderNodes, useColumns);
                    }
                    else if (type == EdgeCategory.s7KO)
                        RouteOnOneSide(edge, context, grouping, false);
                    else if (type == EdgeCategory.C7KP)
                        RouteOnOneSide(edge, context, grouping, true);
                    else if (type == EdgeCategory.Y7KG)
                        RouteSelfLoop(edge, context);
                }

                // Relocks the ranges that were unlocked at the start, after the last SetGroup call
                // of this run.
                if (groupLayers.HasGroups)
                    groupLayers.UnhideGroups();
            }
        }

        /// <summary>
        /// For a self loop between two group proxies, the side the route wraps around is chosen
        /// from the port candidates, and the target's candidate is checked first. Otherwise, any
        /// end without a fixed side gets a free port, bottom at the source and top at the target,
        /// which keeps the loop flowing downward.
        /// </summary>
        private void RouteSelfLoop(Edge edge, HierarchicalLayoutContext context)
        {
            // The candidates are read before any factory call, so the checks below see the state
            // that AssignPortCandidatesForEdge left in q7HA.
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate;
            LayoutPortCandidate targetCandidate = edgeContext.SelectedTargetPortCandidate;
            ItemFactory factory = context.ItemFactory;
            // Both ends are ProxyForEdgeAtGroup nodes, so the loop becomes a same-layer edge. true
            // selects the top side and false the bottom side, as in RouteOnOneSide.
            if (context.GetNodeContext(edge.Source).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup &&
                context.GetNodeContext(edge.Target).Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
            {
                // Traces: a missing target candidate gives top. A bottom target with no source
                // candidate gives bottom. A left target with a top source passes all three checks
                // and ends in the final top branch.
                if (targetCandidate == null || targetCandidate.IsOnTopSide)
                    factory.SetSameLayerEdgeContext(edge, edgeContext, true);
                else if (sourceCandidate == null || sourceCandidate.IsOnBottomSide)
                    factory.SetSameLayerEdgeContext(edge, edgeContext, false);
                else if (targetCandidate.IsOnBottomSide)
                    factory.SetSameLayerEdgeContext(edge, edgeContext, false);
                else
                    factory.SetSameLayerEdgeContext(edge, edgeContext, true);
            }
            else
            {
                // A candidate that fixes a side is kept, and only a missing candidate or one open
                // to all sides is replaced. A loop with both ends free therefore leaves at the
                // bottom and enters at the top.
                if (sourceCandidate == null || sourceCandidate.IsOnAllSides)
                    factory.SetSelectedPortCandidate(edge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom));
                if (targetCandidate == null || targetCandidate.IsOnAllSides)
                    factory.SetSelectedPortCandidate(edge, false, LayoutPortCandidate.CreateFree(PortSides.Top));
            }
        }

        /// <summary>
        /// Classifies which edges need recursive routing and records a routing type for each. Type
        /// values: 6 self loop; 4 source fully above target; 0 route over the top; 1 and 2 one or
        /// both ends turn upward; 3 both ends go downward; 5 route around the bottom. Every other
        /// edge is left to the normal layering.
        /// </summary>
        public void A7H3(LayoutGraph graph, HierarchicalLayoutContext context, BusBundleHandler excludedEdges)
        {
            // The instance is registered before classification, so GetInstance finds it even when
            // no edge qualifies. G7H9 removes the key.
            graph.Context.AddData(InstanceDataKey, this);
            // The same HideGroups and UnhideGroups bracket as in q7HA surrounds the
            // classification, which reads group ranges through GetGroupData.
            if (groupLayers.HasGroups)
                groupLayers.HideGroups();
            LayoutGraphGrouping grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
            IMapper<Node, bool> folderNodes = graph.Context.GetItemData<bool>(HierarchicalLayout.FolderNodesDataKey);
            // Both are rebuilt on each call, and they are set back to null at the end if no edge
            // qualifies.
            recursiveEdges = new YList<Edge>();
            routingTypes = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
            // Edges are tested in graph order. recursiveEdges keeps that order, and it later
            // drives the routing order in q7HA.
            foreach (Edge edge in graph.Edges)
                if (IsRecursiveEdge(edge, grouping, context, folderNodes, excludedEdges))
                {
                    recursiveEdges.Add(edge);
                    Node source = edge.Source;
                    Node target = edge.Target;
                    HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
                    HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
                    // Self loops are classified before the span analysis, which compares two
                    // different ends.
                    if (edge.SelfLoop)
                        routingTypes[edge] = 6;
                    else
                    {
                        // For a group end, the group is the node itself; otherwise it is the group
                        // recorded in the node's context.
                        bool sourceIsGroup = grouping.IsGroupNode(source);
                        bool targetIsGroup = grouping.IsGroupNode(target);
                        Node sourceGroup = sourceIsGroup ? source : sourceContext.GroupNode;
                        Node targetGroup = targetIsGroup ? target : targetContext.GroupNode;
                        // Ranges are fetched for group ends only. The Undirected branch below
                        // reads them only when the matching IsGroup flag is set.
                        GroupTreeNode sourceGroupLayers = sourceIsGroup ? groupLayers.GetGroupData(sourceGroup) : null;
                        GroupTreeNode targetGroupLayers = targetIsGroup ? groupLayers.GetGroupData(targetGroup) : null;
                        Node ancestor = grouping.GetNearestCommonAncestor(source, target);
                        // The layer spans are measured on the ancestors that are direct children
                        // of the nearest common ancestor, so nested groups count as one block. For
                        // example, a source child group covering layers 2–5 and a target at layer
                        // 7 give sourceAbove = true.
                        int sourceMin = GetTopLayerBelowAncestor(grouping, source, ancestor, context);
                        int sourceMax = GetBottomLayerBelowAncestor(grouping, source, ancestor, context);
                        int targetMin = GetTopLayerBelowAncestor(grouping, target, ancestor, context);
                        int targetMax = GetBottomLayerBelowAncestor(grouping, target, ancestor, context);
                        // Example: a source span of 2–5 and a target span of 4–8 overlap, so both
                        // flags are false and the policy branches further down decide.
                        bool sourceAbove = sourceMax < targetMin;
                        bool targetAbove = targetMax < sourceMin;
                        RecursiveEdgePolicy policy = context.GetEdgeContext(edge).EdgeDescriptor.RecursiveEdgePolicy;
                        // A source fully above its target gets 4, whatever its policy is.
                        if (sourceAbove)
                            routingTypes[edge] = 4;
                        else if (targetAbove)
                        {
                            // This branch is reached when the target lies fully above the source.
                            if (policy == RecursiveEdgePolicy.Directed)
                            {
                                // With Directed policy, siblings under the same parent route
                                // around the bottom (type 5) unless a group or folder end can take
                                // the edge on its natural side. Edges between ends with different
                                // parents always go over the top (type 0).
                                if (Equals(grouping.GetParent(source), grouping.GetParent(target)))
                                {
                                    // HasFixedSideOtherThan is false for no candidate, a candidate
                                    // open to all sides, or one already on the requested side.
                                    // Such a group or folder source still gets type 0.
                                    if ((sourceIsGroup || IsFolder(source, folderNodes)) &&
                                        !HasFixedSideOtherThan(context.GetEdgeContext(edge), true, PortSides.Bottom))
                                        routingTypes[edge] = 0;
                                    else if ((targetIsGroup || IsFolder(target, folderNodes)) &&
                                             !HasFixedSideOtherThan(context.GetEdgeContext(edge), false, PortSides.Top))
                                        routingTypes[edge] = 0;
                                    else
                                        routingTypes[edge] = 5;
                                }
                                else
                                    routingTypes[edge] = 0;
                            }
                            else if (policy == RecursiveEdgePolicy.Undirected)
                                routingTypes[edge] = 5;
                            else
                            {
                                // Policy Off is filtered out in IsRecursiveEdge, so reaching this
                                // branch means the descriptor changed between those two calls.
                                throw new InvalidOperationException(string.Format(
                                    "Edge policy {0} is not meant to route recursively", RecursiveEdgePolicy.Off));
                            }
                        }
                        else if (policy == RecursiveEdgePolicy.Undirected)
                        {
                            // The center of each span decides which way each end leaves. For
                            // example, a span of layers 2–6 has center 4.0, and a group end whose
                            // bottom layer is 3 (below the center) leaves upward.
                            double sourceCenter = (sourceMin + sourceMax) * 0.5;
                            // Both centers are halves of integer sums, so they can end in .5; for
                            // example, the span 3–6 gives 4.5.
                            double targetCenter = (targetMin + targetMax) * 0.5;
                            // For a plain node, top and bottom are both its own layer. For a group
                            // end, they come from its own range rather than from the span measured
                            // at the ancestor level.
                            int sourceTop = sourceIsGroup ? sourceGroupLayers.fromLayer.Index : sourceContext.Layer;
                            int sourceBottom = sourceIsGroup ? sourceGroupLayers.toLayer.Index : sourceContext.Layer;
                            int targetTop = targetIsGroup ? targetGroupLayers.fromLayer.Index : targetContext.Layer;
                            int targetBottom = targetIsGroup ? targetGroupLayers.toLayer.Index : targetContext.Layer;
                            bool sourceUpward;
                            // Example with span 2–6 and center 4.0: a plain source at layer 5 has
                            // top 5 > 4.0, so sourceUpward is false. At layer 4, neither test
                            // holds and the target's bottom-versus-center test decides.
                            if (sourceBottom < sourceCenter)
                                sourceUpward = true;
                            else
                                sourceUpward = sourceTop > sourceCenter ? false : targetBottom < targetCenter;
                            // Mirror of the source test. An end whose layers sit on its own center
                            // takes the other end's upward test as tie breaker.
                            bool targetUpward;
                            if (targetBottom < targetCenter)
                                targetUpward = true;
                            else
                                targetUpward = targetTop > targetCenter ? false : sourceBottom < sourceCenter;
                            // Both ends upward gives 2, only the source gives 1, only the target
                            // gives 0, and neither gives 3.
                            if (sourceUpward && targetUpward)
                                routingTypes[edge] = 2;
                            else if (sourceUpward)
                                routingTypes[edge] = 1;
                            else if (targetUpward)
                                routingTypes[edge] = 0;
                            else
                                routingTypes[edge] = 3;
                        }
                        else if (policy == RecursiveEdgePolicy.Directed)
                            routingTypes[edge] = 0;
                        else
                            throw new InvalidOperationException("Unknown recursive edge policy");
                    }
                }

            // When no edge qualifies, the state is reset to null so that q7HA, j7Hc and N7Hf all
            // skip their work.
            if (recursiveEdges.Count != 0) recursiveEdgeSet = new FYu<Edge>(recursiveEdges);
            else
            {
                // recursiveEdgeSet being null is also what makes j7Hc and E7Ht report false.
                recursiveEdgeSet = null;
                recursiveEdges = null;
                routingTypes = null;
            }

            // Relocks after the last range lookup of the classification.
            if (groupLayers.HasGroups)
                groupLayers.UnhideGroups();
        }

        /// <summary>
        /// Walks up from the node to its ancestor that is a direct child of the given ancestor, and
        /// returns that node's top layer. For a group, this is the first layer of its range. Throws
        /// if the ancestor is never reached.
        /// </summary>
        private int GetTopLayerBelowAncestor(LayoutGraphGrouping grouping, Node node, Node ancestor,
            HierarchicalLayoutContext context)
        {
            // Walks up parent by parent. Example: a node in group g2 inside g1, where g1's parent
            // is the ancestor, returns g1's first layer. A null ancestor matches a top-level node,
            // because the static Equals treats two nulls as equal.
            Node parent;
            for (Node current = node;
                !Equals(current, ancestor);
                current = parent)
            {
                parent = grouping.GetParent(current);
                if (Equals(parent, ancestor))
                    return grouping.IsGroupNode(current)
                        ? groupLayers.GetGroupData(current).fromLayer.Index
                        : context.GetNodeContext(current).Layer;
            }

            // Also reached when the node equals the ancestor, because the loop body then never
            // runs.
            throw new InvalidOperationException("node is no descendant of commonAncestor");
        }

        /// <summary>
        /// Same walk as GetTopLayerBelowAncestor, but a group returns its last layer. For a plain
        /// node, both methods return its own layer.
        /// </summary>
        private int GetBottomLayerBelowAncestor(LayoutGraphGrouping grouping, Node node, Node ancestor,
            HierarchicalLayoutContext context)
        {
            Node parent;
            for (Node current = node;
                !Equals(current, ancestor);
                current = parent)
            {
                parent = grouping.GetParent(current);
                if (Equals(parent, ancestor))
                    return grouping.IsGroupNode(current)
                        ? groupLayers.GetGroupData(current).toLayer.Index
                        : context.GetNodeContext(current).Layer;
            }

            throw new InvalidOperationException("node is no descendant of commonAncestor");
        }

        /// <summary>
        /// Used for the plain downward types. A bend node is added at the source only when its port
        /// points upward (Sjk), and at the target only when its port points downward (njF). Without
        /// those bends, the edge would have to leave against the layer flow. The original edge is
        /// hidden only when at least one bend was created.
        /// </summary>
        private void RouteWithPortBends(HierarchicalLayoutContext context, LayoutGraphGrouping grouping, Edge edge)
        {
            // Collects this edge's helpers only, for DistributeLabels at the end.
            YList<Edge> helperEdges = new YList<Edge>();
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            Node source = edge.Source;
            Node target = edge.Target;
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
            int sourceLayerIndex = sourceContext.Layer;
            int targetLayerIndex = targetContext.Layer;
            // For a proxy end, this is the group that contains the proxy's group, so a bend beside
            // a group border is registered one level up.
            Node sourceGroup = GetEnclosingGroup(sourceContext, grouping);
            Node targetGroup = GetEnclosingGroup(targetContext, grouping);
            LayoutPortCandidate sourceCandidate =
                edgeContext.SelectedSourcePortCandidate;
            LayoutPortCandidate targetCandidate =
                edgeContext.SelectedTargetPortCandidate;
            // Each bend goes into the same layer as its end, so the helper between end and bend
            // stays within one layer.
            HierarchicalLayoutLayer sourceLayer = context.Layers[sourceLayerIndex];
            HierarchicalLayoutLayer targetLayer = context.Layers[targetLayerIndex];
            LayoutGrid.Column sourceColumn = sourceContext.Column;
            LayoutGrid.Column targetColumn = targetContext.Column;
            // sourceBend stays null unless the source port is on the top side.
            Node sourceBend;
            if (sourceCandidate != null && sourceCandidate.IsOnTopSide)
            {
                sourceBend = CreateBendNode(edge, context, sourceLayer, sourceGroup, BendType.Source, sourceColumn);
                CreateHelperEdge(edge, context, source, sourceBend, true, false, helperEdges);
            }
            else
            {
                sourceBend = null;
            }

            Node targetBend;
            // Mirror for the target: a bend is made only for a port on the bottom side.
            if (targetCandidate != null && targetCandidate.IsOnBottomSide)
            {
                targetBend = CreateBendNode(edge, context, targetLayer, targetGroup, BendType.Target, targetColumn);
                CreateHelperEdge(edge, context, targetBend, target, false, true, helperEdges);
            }
            else
            {
                targetBend = null;
            }

            // With both bends, the chain is source, sourceBend, targetBend, target; one bend gives
            // a two-helper chain. With neither bend, no helper exists, the edge stays visible, and
            // DistributeLabels returns early because the list is empty.
            if (sourceBend != null && targetBend != null)
            {
                CreateHelperEdge(edge, context, sourceBend, targetBend, false, false, helperEdges);
                hider.Hide(edge);
            }
            else if (targetBend != null)
            {
                // The target bend is already linked to the target, so the remaining helper starts
                // at the source itself and takes the source port (atSource true).
                CreateHelperEdge(edge, context, source, targetBend, true, false, helperEdges);
                hider.Hide(edge);
            }
            else if (sourceBend != null)
            {
                // Mirror: the remaining helper ends at the target itself and takes the target
                // port.
                CreateHelperEdge(edge, context, sourceBend, target, false, true, helperEdges);
                hider.Hide(edge);
            }

            DistributeLabels(edge, helperEdges, context);
        }

        /// <summary>
        /// Routes both ends to a single turn layer, either above (top) or below everything in the
        /// shared group, and joins them there. Each end whose layer already is the turn layer, with
        /// a port not on the opposite side, connects directly without a turn node.
        /// </summary>
        private void RouteOnOneSide(Edge edge, HierarchicalLayoutContext context, LayoutGraphGrouping grouping, bool top)
        {
            // layers is indexed by layer number, as are the node contexts' Layer values.
            var layers = context.Layers;
            ItemFactory factory = context.ItemFactory;
            Node source = edge.Source;
            Node target = edge.Target;
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            YList<Edge> helperEdges = new YList<Edge>();
            int sourceLayerIndex = sourceContext.Layer;
            int targetLayerIndex = targetContext.Layer;
            HierarchicalLayoutLayer sourceLayer = layers[sourceLayerIndex];
            HierarchicalLayoutLayer targetLayer = layers[targetLayerIndex];
            // Maps each end, with a proxy replaced by its group, to its child of the common
            // ancestor. GetTurnLayer reads that child's range from this map.
            IMapper<Node, Node> topLevelChildren = MapToTopLevelChildren(edge, context, grouping);
            // Example without child groups: ends on layers 3 and 6 give turn layer 3 for top and 6
            // for bottom, before any widening by straddling groups.
            int turnLayerIndex = GetTurnLayer(edge, context, topLevelChildren, grouping, top);
            HierarchicalLayoutLayer turnLayer = layers[turnLayerIndex];
            // The turn side. IsOnOppositeSide compares each end's port against the opposite of
            // this side.
            PortSides side = !top ? PortSides.Bottom : PortSides.Top;
            LayoutPortCandidate sourceCandidate =
                edgeContext.SelectedSourcePortCandidate;
            LayoutPortCandidate targetCandidate =
                edgeContext.SelectedTargetPortCandidate;
            // A fixed port candidate is turned to face the turn side. The factory is updated here,
            // which is why edgeContext is fetched again below.
            if (sourceCandidate != null && sourceCandidate.IsOnAllSides)
            {
                // The local variable is replaced as well, so bendAtSource below tests the
                // candidate with its new side.
                sourceCandidate = sourceCandidate.WithSide(top ? PortSides.Top : PortSides.Bottom);
                factory.SetSelectedPortCandidate(edge, true, sourceCandidate);
            }

            if (targetCandidate != null && targetCandidate.IsOnAllSides)
            {
                targetCandidate = targetCandidate.WithSide(top ? PortSides.Top : PortSides.Bottom);
                factory.SetSelectedPortCandidate(edge, false, targetCandidate);
            }

            edgeContext = context.GetEdgeContext(edge);
            // An extra bend is needed when the port faces away from the turn side, for example a
            // bottom port on a top route. Then the edge first runs one layer away before it can
            // turn.
            bool bendAtSource = sourceCandidate != null &&
                                (!top && sourceCandidate.IsOnTopSide || top && sourceCandidate.IsOnBottomSide) &&
                                sourceContext.Layer != turnLayerIndex;
            // Mirror of bendAtSource. An end already on the turn layer gets no extra bend, even
            // when its port faces away.
            bool bendAtTarget = targetCandidate != null &&
                                (top && targetCandidate.IsOnBottomSide || !top && targetCandidate.IsOnTopSide) &&
                                targetContext.Layer != turnLayerIndex;
            // Each end takes one of three shapes: the end itself acts as its turn node; a bend in
            // its own layer plus a turn node; or a turn node only.
            Node sourceTurn, sourceBend;
            // Example for a top route: a source on the turn layer with a top port or no candidate
            // connects directly. One with a bottom port fails this check and, sharing the turn
            // layer, gets a turn node only.
            if (sourceContext.Layer == turnLayerIndex && !IsOnOppositeSide(edgeContext, true, side))
            {
                sourceTurn = source;
                sourceBend = null;
            }
            else if (bendAtSource)
            {
                // The extra bend stays in the end's own layer inside its enclosing group. The turn
                // node goes to the turn layer, where AssignGroup picks its group.
                sourceBend = CreateBendNode(edge, context, sourceLayer, GetEnclosingGroup(sourceContext, grouping),
                    BendType.Source, sourceContext.Column);
                sourceTurn = CreateGroupBendNode(edge, context, grouping, turnLayerIndex, turnLayer, top, true,
                    BendType.Source, sourceContext.Column);
            }
            else
            {
                sourceTurn = CreateGroupBendNode(edge, context, grouping, turnLayerIndex, turnLayer, top, true,
                    BendType.Source, sourceContext.Column);
                sourceBend = null;
            }

            // Same three shapes for the target end.
            Node targetTurn, targetBend;
            if (targetContext.Layer == turnLayerIndex && !IsOnOppositeSide(edgeContext, false, side))
            {
                targetTurn = target;
                targetBend = null;
            }
            else if (bendAtTarget)
            {
                targetBend = CreateBendNode(edge, context, targetLayer, GetEnclosingGroup(targetContext, grouping),
                    BendType.Target, targetContext.Column);
                targetTurn = CreateGroupBendNode(edge, context, grouping, turnLayerIndex, turnLayer, top, false,
                    BendType.Target, targetContext.Column);
            }
            else
            {
                targetTurn = CreateGroupBendNode(edge, context, grouping, turnLayerIndex, turnLayer, top, false,
                    BendType.Target, targetContext.Column);
                targetBend = null;
            }

            // Four cases follow: both ends need turn nodes, only the source does, only the target
            // does, or neither does. In the last case, the original edge stays visible and only
            // its port sides are set.
            if (!Equals(sourceTurn, source) && !Equals(targetTurn, target))
            {
                Edge sourceEdge;
                if (bendAtSource)
                {
                    // Kept as sourceEdge because it is the helper that touches the source and may
                    // get a free port below.
                    sourceEdge = CreateHelperEdge(edge, context, source, sourceBend, true, false, helperEdges);
                    CreateHelperEdge(edge, context, sourceBend, sourceTurn, false, false, helperEdges);
                }
                else
                {
                    sourceEdge = CreateHelperEdge(edge, context, source, sourceTurn, true, false, helperEdges);
                }

                // Free ports are set only on ends without a candidate, so a user-fixed side is
                // never overwritten.
                if (sourceCandidate == null)
                    factory.SetSelectedPortCandidate(sourceEdge, true,
                        top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
                // The target half is built the same way as the source half.
                Edge targetEdge;
                if (bendAtTarget)
                {
                    targetEdge = CreateHelperEdge(edge, context, targetBend, target, false, true, helperEdges);
                    // The connector runs from targetTurn to targetBend, so the chain keeps the
                    // direction from source to target.
                    CreateHelperEdge(edge, context, targetTurn, targetBend, false, false, helperEdges);
                }
                else
                {
                    targetEdge = CreateHelperEdge(edge, context, targetTurn, target, false, true, helperEdges);
                }

                if (targetCandidate == null)
                    factory.SetSelectedPortCandidate(targetEdge, false,
                        top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
                // Both turn nodes lie on turnLayer, so this helper is a same-layer edge whose side
                // is fixed by top.
                CreateRoutedEdge(edge, context, sourceTurn, targetTurn, false, false, top, helperEdges);
                hider.Hide(edge);
            }
            else if (!Equals(sourceTurn, source))
            {
                // Only the source needs a turn node; the target lies on the turn layer and serves
                // as its own turn node.
                Edge sourceEdge;
                if (bendAtSource)
                {
                    sourceEdge = CreateHelperEdge(edge, context, source, sourceBend, true, false, helperEdges);
                    CreateHelperEdge(edge, context, sourceBend, sourceTurn, false, false, helperEdges);
                }
                else
                {
                    sourceEdge = CreateHelperEdge(edge, context, source, sourceTurn, true, false, helperEdges);
                }

                if (sourceCandidate == null)
                    factory.SetSelectedPortCandidate(sourceEdge, true,
                        top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
                // The last helper enters the target itself (atTarget true). Its free port is set
                // at its source end, the turn node.
                Edge turnEdge = CreateHelperEdge(edge, context, sourceTurn, targetTurn, false, true, helperEdges);
                factory.SetSelectedPortCandidate(turnEdge, true,
                    top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
                hider.Hide(edge);
            }
            else if (!Equals(targetTurn, target))
            {
                // Only the target needs a turn node; the source serves as its own turn node.
                Edge targetEdge;
                if (bendAtTarget)
                {
                    targetEdge = CreateHelperEdge(edge, context, targetBend, target, false, true, helperEdges);
                    CreateHelperEdge(edge, context, targetTurn, targetBend, false, false, helperEdges);
                }
                else
                {
                    targetEdge = CreateHelperEdge(edge, context, targetTurn, target, false, true, helperEdges);
                }

                if (targetCandidate == null)
                    factory.SetSelectedPortCandidate(targetEdge, false,
                        top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
                // The first helper leaves the source itself (atSource true), and its free port is
                // set at its target end, the turn node.
                Edge turnEdge = CreateHelperEdge(edge, context, sourceTurn, targetTurn, true, false, helperEdges);
                factory.SetSelectedPortCandidate(turnEdge, false,
                    top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
                hider.Hide(edge);
            }
            else if (sourceCandidate == null || targetCandidate == null)
            {
                // Neither end needs a turn node, so no helper is made and the edge is not hidden.
                // Only missing candidates get a free port on the turn side.
                if (sourceCandidate == null)
                    factory.SetSelectedPortCandidate(edge, true,
                        top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
                if (targetCandidate == null)
                    factory.SetSelectedPortCandidate(edge, false,
                        top ? LayoutPortCandidate.CreateFree(PortSides.Top) : LayoutPortCandidate.CreateFree(PortSides.Bottom));
            }
            else
            {
                // Both ends carry candidates, so the edge itself becomes a same-layer edge on the
                // turn side, using the edge context read again after the side updates.
                factory.SetSameLayerEdgeContext(edge, edgeContext, top);
            }

            DistributeLabels(edge, helperEdges, context);
        }

        /// <summary>
        /// Returns true when the selected port at the given end lies on the side opposite to the
        /// given side. A side outside the four basic ones is compared to itself.
        /// </summary>
        private bool IsOnOppositeSide(HierarchicalLayoutEdgeContext edgeContext, bool atSource, PortSides side)
        {
            // Example: for side Top the opposite is Bottom, and the result is true only when the
            // candidate's Side equals Bottom under ==.
            PortSides opposite;
            switch (side)
            {
                case PortSides.Top:
                    opposite = PortSides.Bottom;
                    break;
                case PortSides.Bottom:
                    opposite = PortSides.Top;
                    break;
                case PortSides.Right:
                    opposite = PortSides.Left;
                    break;
                case PortSides.Left:
                    opposite = PortSides.Right;
                    break;
                default:
                    opposite = side;
                    break;
            }

            // A missing candidate counts as not being on the opposite side.
            return atSource
                ? edgeContext.SelectedSourcePortCandidate != null && edgeContext.SelectedSourcePortCandidate.Side == opposite
                : edgeContext.SelectedTargetPortCandidate != null && edgeContext.SelectedTargetPortCandidate.Side == opposite;
        }

        /// <summary>
        /// Routes an edge between different branches of the group tree through the common ancestor.
        /// It uses the outermost top and bottom layers of the two child subtrees as turn layers,
        /// and a shared column when the grid is used. The branches below cover the four
        /// combinations of source side and target side, and only two of them create a straight
        /// vertical run.
        /// </summary>
        private void RouteAcrossGroups(Edge edge, HierarchicalLayoutContext context, LayoutGraphGrouping grouping,
            IMapper<Node, bool> folderNodes, bool useColumns)
        {
            ItemFactory factory = context.ItemFactory;
            YList<Edge> helperEdges = new YList<Edge>();
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            Node source = edge.Source;
            Node target = edge.Target;
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
            // Computed once and shared by both turn-layer lookups below.
            IMapper<Node, Node> topLevelChildren = MapToTopLevelChildren(edge, context, grouping);
            Node sourceGroup = GetEnclosingGroup(sourceContext, grouping);
            Node targetGroup = GetEnclosingGroup(targetContext, grouping);
            // Both turn layers cover the two ends and their child groups. When they are equal, the
            // route stays within one layer.
            int topLayerIndex = GetTurnLayer(edge, context, topLevelChildren, grouping, true);
            int bottomLayerIndex = GetTurnLayer(edge, context, topLevelChildren, grouping, false);
            int sourceLayerIndex = sourceContext.Layer;
            int targetLayerIndex = targetContext.Layer;
            var layers = context.Layers;
            HierarchicalLayoutLayer sourceLayer = layers[sourceLayerIndex];
            HierarchicalLayoutLayer targetLayer = layers[targetLayerIndex];
            // Proxies are replaced by their groups before the ancestor is taken.
            Node ancestor = GetCommonAncestor(edge, context, grouping);
            // IsGroup treats a proxy as its group.
            bool sourceIsGroup = IsGroup(source, sourceContext, grouping);
            bool sourceIsFolder = IsFolder(source, folderNodes);
            bool targetIsGroup = IsGroup(target, targetContext, grouping);
            bool targetIsFolder = IsFolder(target, folderNodes);
            // True when the source, or the group of a source proxy, is among the descendants of
            // the target's group. It is false when the target has no children.
            bool sourceInTarget = IsInsideGroup(source, targetContext, target, grouping, context);
            // Mirror: whether the target lies inside the source's group.
            bool targetInSource = IsInsideGroup(target, sourceContext, source, grouping, context);
            LayoutPortCandidate sourceCandidate =
                edgeContext.SelectedSourcePortCandidate;
            LayoutPortCandidate targetCandidate =
                edgeContext.SelectedTargetPortCandidate;
            // Without column data, the middle bends get a null column.
            LayoutGrid.Column bendColumn = useColumns ? FindBendColumn(edge, context, grouping) : null;
            LayoutGrid.Column sourceColumn = sourceContext.Column;
            LayoutGrid.Column targetColumn = targetContext.Column;
            // An end whose enclosing group is the ancestor crosses no group border on the way.
            // That disables its border bend below and selects the plain default sides.
            bool sourceAtAncestor = Equals(sourceGroup, ancestor);
            bool targetAtAncestor = Equals(targetGroup, ancestor);
            HierarchicalLayoutLayer topLayer = layers[topLayerIndex];
            HierarchicalLayoutLayer bottomLayer = layers[bottomLayerIndex];
            // start and end are the first and last nodes of the part of the route that runs at the
            // ancestor's level. They equal the ends unless a border bend is added.
            Node start;
            // The source bend is skipped when the source's enclosing group already is the
            // ancestor, because then no group border needs to be left.
            if (!sourceAtAncestor && sourceCandidate != null && sourceCandidate.IsOnTopSide)
            {
                start = CreateBendNode(edge, context, sourceLayer, sourceGroup, BendType.Source, sourceColumn);
                CreateEdgeWithPortSide(edge, context, PortSides.Top, source, start, true, false, false, helperEdges);
            }
            else
            {
                start = source;
            }

            Node end;
            // Mirror: a target below the ancestor level with a bottom port gets a border bend in
            // its own layer.
            if (!targetAtAncestor && targetCandidate != null && targetCandidate.IsOnBottomSide)
            {
                end = CreateBendNode(edge, context, targetLayer, targetGroup, BendType.Target, targetColumn);
                CreateEdgeWithPortSide(edge, context, PortSides.Bottom, end, target, false, true, true, helperEdges);
            }
            else
            {
                end = target;
            }

            PortSides sourceSide;
            // Ends nested below the ancestor, and ends that are themselves groups or folders,
            // leave on the outer sides: bottom at the source, top at the target, unless a fixed
            // candidate overrides it at the ancestor level. Plain nodes at the ancestor default to
            // the reversed sides, top and bottom.
            if (!sourceAtAncestor || sourceIsGroup || sourceIsFolder)
                sourceSide = !sourceAtAncestor || sourceCandidate == null || sourceCandidate.IsOnAllSides
                    ? PortSides.Bottom
                    : sourceCandidate.GetSideForFlow(HierarchicalLayout.DIR_DOWN);
            else
                sourceSide = sourceCandidate == null || sourceCandidate.IsOnAllSides
                    ? PortSides.Top
                    : sourceCandidate.GetSideForFlow(HierarchicalLayout.DIR_DOWN);
            // Mirror of the source rule: nested, group or folder targets enter from the top, and
            // plain targets at the ancestor default to the bottom. A fixed candidate at the
            // ancestor level is converted with GetSideForFlow.
            PortSides targetSide;
            if (!targetAtAncestor || targetIsGroup || targetIsFolder)
                targetSide = !targetAtAncestor || targetCandidate == null || targetCandidate.IsOnAllSides
                    ? PortSides.Top
                    : targetCandidate.GetSideForFlow(HierarchicalLayout.DIR_DOWN);
            else
                targetSide = targetCandidate == null || targetCandidate.IsOnAllSides
                    ? PortSides.Bottom
                    : targetCandidate.GetSideForFlow(HierarchicalLayout.DIR_DOWN);
            // When the top and bottom turn layers coincide, the whole route runs inside one layer.
            // Only opposite sides need an intermediate turn node there.
            if (topLayerIndex == bottomLayerIndex)
                if (sourceSide == PortSides.Bottom && targetSide == PortSides.Top ||
                    sourceSide == PortSides.Top && targetSide == PortSides.Bottom)
                {
                    // Opposite sides within one layer need one middle bend, in the ancestor group
                    // and the shared column, where both halves of the route meet.
                    Node turn = CreateBendNode(edge, context, bottomLayer, ancestor, BendType.Middle, bendColumn);
                    bool startsAtSource = Equals(start, source);
                    // portAtSource false puts the free port on the turn node's end of this helper.
                    // The second helper passes true, so both side ports sit on the turn node.
                    CreateEdgeWithPortSide(edge, context, sourceSide, start, turn, startsAtSource, false, false, helperEdges);
                    bool endsAtTarget = Equals(end, target);
                    CreateEdgeWithPortSide(edge, context, targetSide, turn, end, false, endsAtTarget, true, helperEdges);
                    hider.Hide(edge);
                }
                else
                {
                    // Matching sides within one layer: at most one helper joins start and end
                    // directly.
                    Edge routedEdge;
                    // A helper is needed only when a border bend replaced an end.
                    if (!Equals(source, start) || !Equals(target, end))
                    {
                        bool startsAtSource = Equals(start, source);
                        bool endsAtTarget = Equals(end, target);
                        routedEdge = CreateHelperEdge(edge, context, start, end, startsAtSource, endsAtTarget, helperEdges);
                        if (!Equals(source, start))
                            factory.SetSelectedPortCandidate(routedEdge, true, LayoutPortCandidate.CreateFree(PortSides.Bottom));
                        if (!Equals(target, end))
                            factory.SetSelectedPortCandidate(routedEdge, false, LayoutPortCandidate.CreateFree(PortSides.Top));
                        hider.Hide(edge);
                    }
                    else
                    {
                        // In this case the original edge stays visible and is not hidden.
                        routedEdge = edge;
                        // The edge is kept as it is and only its ports are redirected by SetSameLayerEdgeContext. The
                        // false and true arguments correspond to the bottom and top use in
                        // RouteOnOneSide.
                        if (!sourceAtAncestor || (sourceIsGroup || sourceIsFolder) && sourceSide == PortSides.Bottom)
                            factory.SetSameLayerEdgeContext(routedEdge, edgeContext, false);
                        // The source call runs first, and both calls can run for the same edge.
                        if (!targetAtAncestor || (targetIsGroup || targetIsFolder) && targetSide == PortSides.Top)
                            factory.SetSameLayerEdgeContext(routedEdge, edgeContext, true);
                    }
                }
            else if (sourceSide == PortSides.Bottom && targetSide == PortSides.Top)
            {
                // Down, then up: start, bottom turn, lower middle bend, upper middle bend, top
                // turn, end. Example: source on layer 4, target on 6, top turn 2 and bottom turn 7
                // give the layers 4, 7, 7, 2, 2, 6.
                Node sourceTurn;
                // A source already on the bottom turn layer serves as its own turn node.
                if (sourceLayerIndex != bottomLayerIndex)
                {
                    sourceTurn = CreateGroupBendNode(edge, context, grouping, bottomLayerIndex, bottomLayer, false, true,
                        BendType.Source, sourceColumn);
                    CreateHelperEdge(edge, context, start, sourceTurn, Equals(start, source), false, helperEdges);
                }
                else
                {
                    sourceTurn = start;
                }

                Node targetTurn;
                if (targetLayerIndex != topLayerIndex)
                {
                    targetTurn = CreateGroupBendNode(edge, context, grouping, topLayerIndex, topLayer, true, false,
                        BendType.Target, targetColumn);
                    CreateHelperEdge(edge, context, targetTurn, end, false, Equals(end, target), helperEdges);
                }
                else
                {
                    targetTurn = end;
                }

                // Middle bends belong to the ancestor and share bendColumn, so the vertical run
                // between them can keep to one column.
                Node lowerBend = CreateBendNode(edge, context, bottomLayer, ancestor, BendType.Middle, bendColumn);
                bool turnAtSource = Equals(sourceTurn, source);
                CreateEdgeWithPortSide(edge, context, sourceSide, sourceTurn, lowerBend, turnAtSource, false, false,
                    helperEdges);
                Node upperBend = CreateBendNode(edge, context, topLayer, ancestor, BendType.Middle, bendColumn);
                bool turnAtTarget = Equals(targetTurn, target);
                CreateEdgeWithPortSide(edge, context, targetSide, upperBend, targetTurn, false, turnAtTarget, true,
                    helperEdges);
                // This helper is the vertical run between the bottom turn layer and the top turn
                // layer.
                CreateHelperEdge(edge, context, lowerBend, upperBend, false, false, helperEdges);
                hider.Hide(edge);
            }
            else if (sourceSide == PortSides.Top && targetSide == PortSides.Bottom)
            {
                // Mirror: up from the source to the top turn layer, across, then down to the
                // bottom turn layer and into the target.
                Node sourceTurn;
                if (sourceLayerIndex != topLayerIndex)
                {
                    sourceTurn = CreateGroupBendNode(edge, context, grouping, topLayerIndex, topLayer, true, true,
                        BendType.Source, sourceColumn);
                    CreateHelperEdge(edge, context, start, sourceTurn, Equals(start, source), false, helperEdges);
                }
                else
                {
                    sourceTurn = start;
                }

                Node targetTurn;
                if (targetLayerIndex != bottomLayerIndex)
                {
                    targetTurn = CreateGroupBendNode(edge, context, grouping, bottomLayerIndex, bottomLayer, false, false,
                        BendType.Target, targetColumn);
                    CreateHelperEdge(edge, context, targetTurn, end, false, Equals(end, target), helperEdges);
                }
                else
                {
                    targetTurn = end;
                }

                bool turnAtSource = Equals(sourceTurn, source);
                Node upperBend = CreateBendNode(edge, context, topLayer, ancestor, BendType.Middle, bendColumn);
                CreateEdgeWithPortSide(edge, context, sourceSide, sourceTurn, upperBend, turnAtSource, false, false,
                    helperEdges);
                Node lowerBend = CreateBendNode(edge, context, bottomLayer, ancestor, BendType.Middle, bendColumn);
                bool turnAtTarget = Equals(targetTurn, target);
                CreateEdgeWithPortSide(edge, context, targetSide, lowerBend, targetTurn, false, turnAtTarget, true,
                    helperEdges);
                CreateHelperEdge(edge, context, upperBend, lowerBend, false, false, helperEdges);
                hider.Hide(edge);
            }
            else if (sourceSide != PortSides.Bottom)
            {
                // This branch is reached with a source side other than Bottom that is not paired
                // with a Bottom target. The route turns over the top: both turn nodes go on the
                // top turn layer, and direction 1 is recorded for AddDetours and W7K7.
                detourDirections[edge] = 1;
                Node sourceTurn;
                // sourceContext.Layer is the same value as sourceLayerIndex.
                if (sourceContext.Layer != topLayerIndex)
                {
                    sourceTurn = CreateGroupBendNode(edge, context, grouping, topLayerIndex, topLayer, true, true,
                        BendType.Source, sourceColumn);
                    CreateHelperEdge(edge, context, start, sourceTurn, Equals(start, source), false, helperEdges);
                }
                else
                {
                    sourceTurn = start;
                }

                Node targetTurn;
                // The target also goes to the top turn layer, so both turn nodes share one layer.
                if (targetContext.Layer != topLayerIndex)
                {
                    targetTurn = CreateGroupBendNode(edge, context, grouping, topLayerIndex, topLayer, true, false,
                        BendType.Target, targetColumn);
                    CreateHelperEdge(edge, context, targetTurn, end, false, Equals(end, target), helperEdges);
                }
                else
                {
                    targetTurn = end;
                }

                bool turnAtSource = Equals(sourceTurn, source);
                bool turnAtTarget = Equals(targetTurn, target);
                // When both ends already lie on the top turn layer, no helper is made and the edge
                // itself becomes a top same-layer edge.
                if (!turnAtSource || !turnAtTarget)
                {
                    // portAtSource is !turnAtSource: the Top port goes on the source end when that
                    // end is a turn node, and otherwise on the target end.
                    CreateEdgeWithPortSide(edge, context, PortSides.Top, sourceTurn, targetTurn, turnAtSource,
                        turnAtTarget, !turnAtSource, helperEdges);
                    hider.Hide(edge);
                    // When one end lies inside the other group and enters it from the side, its
                    // turn node is recorded. N7Hf later moves it next to that group's boundary in
                    // its layer.
                    if (sourceInTarget && !turnAtTarget)
                    {
                        if (targetSide == PortSides.Right)
                            rightGroups[targetTurn] = targetContext.GroupNode;
                        else if (targetSide == PortSides.Left) leftGroups[targetTurn] = targetContext.GroupNode;
                    }
                    else if (targetInSource && !turnAtSource)
                    {
                        if (sourceSide == PortSides.Right)
                            rightGroups[sourceTurn] = sourceContext.GroupNode;
                        else if (sourceSide == PortSides.Left) leftGroups[sourceTurn] = sourceContext.GroupNode;
                    }
                }
                else
                {
                    factory.SetSameLayerEdgeContext(edge, edgeContext, true);
                }
            }
            else if (targetSide != PortSides.Top)
            {
                // Mirror for a route under the bottom: both turn nodes go on the bottom turn
                // layer, and direction 2 is recorded.
                detourDirections[edge] = 2;
                Node targetTurn;
                if (targetContext.Layer != bottomLayerIndex)
                {
                    targetTurn = CreateGroupBendNode(edge, context, grouping, bottomLayerIndex, bottomLayer, false, false,
                        BendType.Target, targetColumn);
                    CreateHelperEdge(edge, context, targetTurn, end, false, Equals(target, end), helperEdges);
                }
                else
                {
                    targetTurn = end;
                }

                Node sourceTurn;
                if (sourceContext.Layer != bottomLayerIndex)
                {
                    sourceTurn = CreateGroupBendNode(edge, context, grouping, bottomLayerIndex, bottomLayer, false, true,
                        BendType.Source, sourceColumn);
                    CreateHelperEdge(edge, context, start, sourceTurn, Equals(source, start), false, helperEdges);
                }
                else
                {
                    sourceTurn = start;
                }

                bool turnAtSource = Equals(sourceTurn, source);
                bool turnAtTarget = Equals(targetTurn, target);
                if (!turnAtSource || !turnAtTarget)
                {
                    CreateEdgeWithPortSide(edge, context, PortSides.Bottom, sourceTurn, targetTurn, turnAtSource,
                        turnAtTarget, !turnAtSource, helperEdges);
                    hider.Hide(edge);
                    // In this branch, only the case of the source inside the target records a
                    // group.
                    if (sourceInTarget && !turnAtTarget)
                    {
                        if (targetSide == PortSides.Right)
                            rightGroups[targetTurn] = targetContext.GroupNode;
                        else if (targetSide == PortSides.Left) leftGroups[targetTurn] = targetContext.GroupNode;
                    }
                }
                else
                {
                    factory.SetSameLayerEdgeContext(edge, edgeContext, false);
                }
            }

            DistributeLabels(edge, helperEdges, context);
        }

        /// <summary>
        /// Used when both nodes lie on the same turn layer. The helper gets a same-layer context on
        /// the top or bottom side.
        /// </summary>
        private Edge CreateRoutedEdge(Edge original, HierarchicalLayoutContext context, Node from, Node to,
            bool atSource, bool atTarget, bool top, YList<Edge> helperEdges)
        {
            Edge helper = CreateHelperEdge(original, context, from, to, atSource, atTarget, helperEdges);
            context.ItemFactory.SetSameLayerEdgeContext(helper, context.GetEdgeContext(helper), top);
            return helper;
        }

        /// <summary>
        /// Used for helpers that need a fixed side at one end. The free port goes on the source end
        /// when portAtSource is true, and otherwise on the target end.
        /// </summary>
        private Edge CreateEdgeWithPortSide(Edge original, HierarchicalLayoutContext context, PortSides side, Node from,
            Node to, bool atSource, bool atTarget, bool portAtSource, YList<Edge> helperEdges)
        {
            Edge helper = CreateHelperEdge(original, context, from, to, atSource, atTarget, helperEdges);
            context.ItemFactory.SetSelectedPortCandidate(helper, portAtSource, LayoutPortCandidate.CreateFree(side));
            return helper;
        }

        /// <summary>
        /// Every helper edge is registered in recursiveEdgeSet and inherits the original's routing
        /// type. Without that, E7Ht and S7Hq would fail on helpers during later phases.
        /// </summary>
        private Edge CreateHelperEdge(Edge original, HierarchicalLayoutContext context, Node from, Node to,
            bool atSource, bool atTarget, YList<Edge> helperEdges)
        {
            // helperEdges gathers the helpers of one original for DistributeLabels, while
            // recursiveEdgeSet gathers the helpers of all originals.
            Edge helper =
                context.ItemFactory.CreateHelperEdge(from, to, original, atSource, atTarget, false, true);
            helperEdges.Add(helper);
            recursiveEdgeSet.hYP(helper);
            routingTypes[helper] = routingTypes[original];
            return helper;
        }

        /// <summary>
        /// Places a bend node in the given layer and column, tags its bend type, registers it in
        /// the given group, and appends it to bendNodes so that G7H9 can remove it again.
        /// </summary>
        private Node CreateBendNode(Edge edge, HierarchicalLayoutContext context, HierarchicalLayoutLayer layer,
            Node group, BendType bendType, LayoutGrid.Column column)
        {
            // The bend type (Source at the source, Target at the target, Middle in the middle) is stored
            // on the node context. DistributeLabels, F7HZ and W7K7 branch on it.
            Node bendNode = context.ItemFactory.CreateBendNode(edge, layer, column, true);
            ((RecursiveEdgeBendNodeContext) context.GetNodeContext(bendNode))
                .SetBendType(bendType);
            // The caller chooses the group directly, unlike CreateGroupBendNode.
            SetGroup(bendNode, group, context);
            bendNodes.Add(bendNode);
            return bendNode;
        }

        /// <summary>
        /// Like CreateBendNode, except that AssignGroup picks the group from the turn layer instead
        /// of the caller.
        /// </summary>
        private Node CreateGroupBendNode(Edge edge, HierarchicalLayoutContext context, LayoutGraphGrouping grouping,
            int layerIndex, HierarchicalLayoutLayer layer, bool top, bool atSource, BendType bendType,
            LayoutGrid.Column column)
        {
            Node bendNode = context.ItemFactory.CreateBendNode(edge, layer, column, true);
            ((RecursiveEdgeBendNodeContext) context.GetNodeContext(bendNode))
                .SetBendType(bendType);
            AssignGroup(bendNode, edge, layerIndex, context, grouping, top, atSource);
            bendNodes.Add(bendNode);
            return bendNode;
        }

        /// <summary>
        /// Chooses the grid column for the vertical middle run of a cross-group route. It picks the
        /// outermost occupied column of the source or target group on the side the ports face.
        /// Without port hints, it uses the side that is closer by column distance. A null result
        /// leaves the column free.
        /// </summary>
        private LayoutGrid.Column FindBendColumn(Edge edge, HierarchicalLayoutContext context,
            LayoutGraphGrouping grouping)
        {
            Node source = edge.Source;
            Node target = edge.Target;
            // The ranges of both ends just below their shared level, as O7HG computes them; both
            // can be the same range.
            GroupTreeNode sourceGroupLayers = O7HG(edge, true, context);
            GroupTreeNode targetGroupLayers = O7HG(edge, false, context);
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            LayoutPortCandidate sourceCandidate =
                edgeContext.SelectedSourcePortCandidate;
            LayoutPortCandidate targetCandidate =
                edgeContext.SelectedTargetPortCandidate;
            // columnNode is the node whose column the middle bends copy. It stays null when
            // nothing is chosen.
            Node columnNode = null;
            // If one side has no group range, the column of the opposite end node is used.
            if (sourceGroupLayers == null || sourceGroupLayers.graphNode == null)
                columnNode = target;
            else if (targetGroupLayers == null || targetGroupLayers.graphNode == null)
                columnNode = source;
            else
            {
                // Outermost column nodes of each range's group. FindOuterColumnNode returns the
                // group itself when it has no descendants, and null when no descendant has a
                // column.
                Node sourceLeft = FindOuterColumnNode(sourceGroupLayers.graphNode, context, grouping, true);
                Node sourceRight = FindOuterColumnNode(sourceGroupLayers.graphNode, context, grouping, false);
                Node targetLeft = FindOuterColumnNode(targetGroupLayers.graphNode, context, grouping, true);
                Node targetRight = FindOuterColumnNode(targetGroupLayers.graphNode, context, grouping, false);
                HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
                // Keeps the right-side choice for a right source port when the target sits inside
                // the source.
                bool targetInSource = IsInsideGroup(target, sourceContext, source, grouping, context);
                int sourceMinColumn, sourceMaxColumn;
                // With different ranges, each side is reduced to its minimum and maximum column
                // index.
                if (!sourceGroupLayers.Equals(targetGroupLayers))
                {
                    if (sourceLeft != null && sourceRight != null)
                    {
                        sourceMinColumn = context.GetNodeContext(sourceLeft).Column.Index;
                        sourceMaxColumn = context.GetNodeContext(sourceRight).Column.Index;
                    }
                    else if (sourceLeft != null)
                    {
                        sourceMinColumn = context.GetNodeContext(sourceLeft).Column.Index;
                        sourceMaxColumn = sourceMinColumn;
                    }
                    else if (sourceRight != null)
                    {
                        sourceMaxColumn = context.GetNodeContext(sourceRight).Column.Index;
                        sourceMinColumn = sourceMaxColumn;
                    }
                    else
                    {
                        // -1 marks a group that has no descendant with a column. Later checks test
                        // for this value before comparing indices.
                        sourceMinColumn = -1;
                        sourceMaxColumn = -1;
                    }

                    int targetMinColumn, targetMaxColumn;
                    if (targetLeft != null && targetRight != null)
                    {
                        targetMinColumn = context.GetNodeContext(targetLeft).Column.Index;
                        targetMaxColumn = context.GetNodeContext(targetRight).Column.Index;
                    }
                    else if (targetLeft != null)
                    {
                        targetMinColumn = context.GetNodeContext(targetLeft).Column.Index;
                        targetMaxColumn = targetMinColumn;
                    }
                    else if (targetRight != null)
                    {
                        targetMaxColumn = context.GetNodeContext(targetRight).Column.Index;
                        targetMinColumn = targetMaxColumn;
                    }
                    else
                    {
                        targetMinColumn = -1;
                        targetMaxColumn = -1;
                    }

                    // A sideways source port decides first, then a sideways target port, then the
                    // column distances.
                    if (sourceCandidate != null && (sourceCandidate.IsOnRightSide || sourceCandidate.IsOnLeftSide))
                    {
                        // Example: source columns 1–4, target columns 3–7, and a right source port
                        // whose target port is not on the left. 4 < 7 picks targetRight, the
                        // rightmost column 7.
                        if (sourceCandidate.IsOnRightSide)
                        {
                            // A non-short-circuit | is used, so IsOnOppositeSide is evaluated in
                            // both cases. The result is the same as with ||.
                            if (!IsOnOppositeSide(edgeContext, false, PortSides.Right) | targetInSource)
                                columnNode = sourceMaxColumn < targetMaxColumn ? targetRight : sourceRight;
                            else
                                columnNode = sourceMinColumn < targetMinColumn ? sourceLeft : targetLeft;
                        }
                        else if (sourceCandidate.IsOnLeftSide)
                        {
                            // Example: left source port, source columns 1–4 and target columns
                            // 3–7. 1 < 3 picks sourceLeft, column 1. A target port on the right
                            // flips the choice to the right side.
                            if (!IsOnOppositeSide(edgeContext, false, PortSides.Left))
                                columnNode = sourceMinColumn < targetMinColumn ? sourceLeft : targetLeft;
                            else
                                columnNode = sourceMaxColumn < targetMaxColumn ? targetRight : sourceRight;
                        }
                    }
                    else if (targetCandidate != null && (targetCandidate.IsOnRightSide || targetCandidate.IsOnLeftSide))
                    {
                        // A sideways target port, without a sideways source port, picks the
                        // outermost column on that side.
                        if (targetCandidate.IsOnRightSide)
                        {
                            columnNode = sourceMaxColumn < targetMaxColumn ? targetRight : sourceRight;
                        }
                        else if (targetCandidate.IsOnLeftSide)
                        {
                            columnNode = sourceMinColumn < targetMinColumn ? sourceLeft : targetLeft;
                        }
                    }
                    else if (sourceMinColumn == sourceMaxColumn && sourceMinColumn == -1)
                    {
                        // The source has no column, so the target's outer node is used, the left
                        // one first.
                        columnNode = targetLeft ?? targetRight;
                    }
                    else if (targetMinColumn == targetMaxColumn && targetMinColumn == -1)
                    {
                        // Mirror when the target has no column.
                        columnNode = sourceLeft ?? sourceRight;
                    }
                    else
                    {
                        // Example: source columns 2–5 and target columns 4–9 give the bounds 2 and
                        // 9.
                        int minColumn = System.Math.Min(sourceMinColumn, targetMinColumn); int maxColumn = System.Math.Max(sourceMaxColumn, targetMaxColumn);
                        // Each end's distances to those bounds; a pair of -1 marks an end without
                        // a known column.
                        int[] sourceDistances = GetColumnDistances(context, source, grouping, minColumn, maxColumn); int[] targetDistances = GetColumnDistances(context, target, grouping, minColumn, maxColumn);
                        // Each distance pair is [distance to the left border, distance to the
                        // right border]. If both ends are nearer the left border, the left column
                        // wins. For example, a source at column 3 with borders 2..9 gives [1, 6]
                        // and leans left.
                        if (sourceDistances[0] < sourceDistances[1] && targetDistances[0] < targetDistances[1])
                            columnNode = sourceMinColumn >= 0 && sourceMinColumn < targetMinColumn ? sourceLeft : targetLeft;
                        else if (sourceDistances[0] > sourceDistances[1] && targetDistances[0] > targetDistances[1])
                            columnNode = sourceMaxColumn >= 0 && sourceMaxColumn < targetMaxColumn ? targetRight : sourceRight;
                        else
                        {
                            int sourceDifference = System.Math.Abs(sourceDistances[0] - sourceDistances[1]), targetDifference = System.Math.Abs(targetDistances[0] - targetDistances[1]);
                            // Example: source distances [1, 6] differ by 5 and target [4, 3] by 1.
                            // 5 > 1 chooses the right side, where the larger maximum column wins.
                            columnNode = sourceDifference <= targetDifference
                                ? sourceMinColumn >= 0 && sourceMinColumn < targetMinColumn ? sourceLeft : targetLeft
                                : sourceMaxColumn >= 0 && sourceMaxColumn < targetMaxColumn
                                    ? targetRight
                                    : sourceRight;
                        }
                    }
                }
                else if (sourceLeft != null && sourceRight != null)
                {
                    // The same range on both sides: the choice is between the left and right
                    // borders of that one group.
                    sourceMinColumn = context.GetNodeContext(sourceLeft).Column.Index;
                    sourceMaxColumn = context.GetNodeContext(sourceRight).Column.Index;
                    if (sourceCandidate != null && (sourceCandidate.IsOnRightSide || sourceCandidate.IsOnLeftSide))
                    {
                        if (sourceCandidate.IsOnRightSide)
                        {
                            // Example: a right source port gives sourceRight unless the target
                            // port is on the left and the target is not inside the source.
                            columnNode = !IsOnOppositeSide(edgeContext, false, PortSides.Right) | targetInSource ? sourceRight : sourceLeft;
                        }
                        else if (sourceCandidate.IsOnLeftSide)
                        {
                            columnNode = !IsOnOppositeSide(edgeContext, false, PortSides.Left) | targetInSource ? sourceLeft : sourceRight;
                        }
                    }
                    else if (targetCandidate != null && (targetCandidate.IsOnRightSide || targetCandidate.IsOnLeftSide))
                    {
                        if (targetCandidate.IsOnRightSide)
                        {
                            columnNode = sourceRight;
                        }
                        else if (targetCandidate.IsOnLeftSide)
                        {
                            columnNode = sourceLeft;
                        }
                    }
                    else
                    {
                        // Distances are measured against the group's own outer columns.
                        int[] sourceDistances = GetColumnDistances(context, source, grouping, sourceMinColumn, sourceMaxColumn); int[] targetDistances = GetColumnDistances(context, target, grouping, sourceMinColumn, sourceMaxColumn);
                        // An end without a known column, or both ends leaning left or sitting at
                        // equal distance, picks the left border.
                        if (sourceDistances[0] == sourceDistances[1] && sourceDistances[0] == -1 || targetDistances[0] == targetDistances[1] && targetDistances[0] == -1 ||
                            sourceDistances[0] <= sourceDistances[1] && targetDistances[0] <= targetDistances[1])
                            columnNode = sourceLeft;
                        else if (sourceDistances[0] >= sourceDistances[1] && targetDistances[0] >= targetDistances[1])
                            columnNode = sourceRight;
                        else
                        {
                            int sourceDifference = System.Math.Abs(sourceDistances[0] - sourceDistances[1]), targetDifference = System.Math.Abs(targetDistances[0] - targetDistances[1]);
                            columnNode = sourceDifference <= targetDifference ? sourceLeft : targetRight;
                        }
                    }
                }
                else if (sourceLeft != null)
                {
                    columnNode = sourceLeft;
                }
                else if (targetLeft != null)
                {
                    columnNode = targetLeft;
                }
                else
                {
                    columnNode = null;
                }
            }

            // Stays null when no node was chosen or the chosen node has no column.
            LayoutGrid.Column result = null;
            if (columnNode != null)
            {
                LayoutGrid.Column column = context.GetNodeContext(columnNode).Column;
                // A new Column with the same index is returned, so the bend node gets its own
                // column object instead of sharing the end node's.
                if (column != null) result = new LayoutGrid.Column(column.Index);
            }

            return result;
        }

        /// <summary>
        /// Returns [toMin, toMax], the column distances from the node (or from the outermost
        /// columns of a group) to the given bounds. Either value can be -1 when no column is known,
        /// which callers treat as "no preference".
        /// </summary>
        private int[] GetColumnDistances(HierarchicalLayoutContext context, Node node, LayoutGraphGrouping grouping,
            int minColumn, int maxColumn)
        {
            // -1 is the "unknown" value and stays when no column applies.
            int toMin = -1, toMax = -1;
            // Example for a plain node: column 3 with bounds 2 and 9 gives [1, 6]. A bound of -1
            // or a missing column gives [-1, -1].
            if (!IsGroup(node, context.GetNodeContext(node), grouping))
            {
                LayoutGrid.Column column = context.GetNodeContext(node).Column;
                if (column != null && minColumn != -1 && maxColumn != -1)
                {
                    toMin = System.Math.Abs(column.Index - minColumn);
                    toMax = System.Math.Abs(column.Index - maxColumn);
                }
                else
                {
                    toMin = -1;
                    toMax = -1;
                }
            }
            else
            {
                // A group is measured by its outer descendants: the left one against minColumn and
                // the right one against maxColumn.
                Node left = FindOuterColumnNode(node, context, grouping, true);
                Node right = FindOuterColumnNode(node, context, grouping, false);
                if (left != null && right != null)
                {
                    LayoutGrid.Column leftColumn = context.GetNodeContext(left).Column;
                    LayoutGrid.Column rightColumn = context.GetNodeContext(right).Column;
                    if (leftColumn != null && rightColumn != null)
                    {
                        toMin = System.Math.Abs(leftColumn.Index - minColumn);
                        toMax = System.Math.Abs(rightColumn.Index - maxColumn);
                    }
                    else if (leftColumn != null)
                    {
                        toMin = System.Math.Abs(leftColumn.Index - minColumn);
                    }
                    else if (rightColumn != null)
                    {
                        toMax = System.Math.Abs(rightColumn.Index - maxColumn);
                    }
                    else
                    {
                        toMin = -1;
                        toMax = -1;
                    }
                }
                else if (left != null)
                {
                    LayoutGrid.Column leftColumn = context.GetNodeContext(left).Column;
                    toMin = leftColumn != null ? System.Math.Abs(leftColumn.Index - minColumn) : -1;
                }
                else if (right != null)
                {
                    LayoutGrid.Column rightColumn = context.GetNodeContext(right).Column;
                    toMax = rightColumn != null ? System.Math.Abs(rightColumn.Index - maxColumn) : -1;
                }
                else
                {
                    toMin = -1;
                    toMax = -1;
                }
            }
            return new[] { toMin, toMax };
        }

        /// <summary>
        /// Returns the group range of the first end's side just below the level both ends share, or
        /// the range the edge enters when one end is a group proxy or group border. A proxy end
        /// counts only when the other end lies inside that group. GetGroupData(null) stands for the root
        /// range.
        /// </summary>
        internal GroupTreeNode O7HG(Edge edge, bool atSource, HierarchicalLayoutContext context)
        {
            // Without groups there is no range. FindBendColumn then takes the target's column.
            if (!groupLayers.HasGroups) return null;
            // first is the end whose side range is wanted.
            Node first = atSource ? edge.Source : edge.Target;
            Node second = atSource ? edge.Target : edge.Source;
            HierarchicalLayoutNodeContext firstContext = context.GetNodeContext(first);
            // If the first end is a proxy or border node of a group that contains the second end,
            // the edge enters that group, and its range is the answer.
            if (firstContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ||
                firstContext.Type == HierarchicalLayoutNodeType.GroupBegin ||
                firstContext.Type == HierarchicalLayoutNodeType.GroupEnd)
                if (groupLayers.IsDescendant(second, firstContext.GroupNode))
                    return groupLayers.GetGroupData(firstContext.GroupNode);
            // Mirror: the second end stands for a group that contains the first end.
            HierarchicalLayoutNodeContext secondContext = context.GetNodeContext(second);
            if (secondContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ||
                secondContext.Type == HierarchicalLayoutNodeType.GroupBegin ||
                secondContext.Type == HierarchicalLayoutNodeType.GroupEnd)
                if (groupLayers.IsDescendant(first, secondContext.GroupNode))
                    return groupLayers.GetGroupData(secondContext.GroupNode);
            // Ranges of the groups recorded in the two ends' node contexts.
            GroupTreeNode firstGroup = groupLayers.GetGroupData(firstContext.GroupNode);
            GroupTreeNode secondGroup = groupLayers.GetGroupData(secondContext.GroupNode);
            // Reached only when both ranges are null. If just one is null, the Equals call or the
            // parentTreeNode walk below would throw.
            if (firstGroup == null && secondGroup == null) return groupLayers.GetGroupData(null);
            if (firstGroup.Equals(secondGroup)) return firstGroup;
            // Holds the second range and its ancestors for the upward walk from the first range.
            FYu<GroupTreeNode> secondAncestors = new FYu<GroupTreeNode>();
            // A second range without a parent contributes only itself.
            if (secondGroup.parentTreeNode == null)
            {
                secondAncestors.hYP(secondGroup);
            }
            else
            {
                // Walks up from the second range. If it meets the first range, the child directly
                // below it is returned, or the root range when the two are the same.
                for (GroupTreeNode previous = null, current = secondGroup; current != null; current = current.parentTreeNode)
                {
                    if (Equals(current, firstGroup)) return previous ?? groupLayers.GetGroupData(null);
                    secondAncestors.hYP(current);
                    previous = current;
                }
            }

            // Walks up from the first range, keeping the range just below the current one, and
            // returns that child at the first shared ancestor. Example: first g3 and second g2,
            // both under g1: the set holds g2 and g1, so g3 is skipped, g1 matches, and g3 is
            // returned.
            GroupTreeNode child = firstGroup;
            for (GroupTreeNode current = firstGroup; current != null; current = current.parentTreeNode)
            {
                if (secondAncestors.JYr(current)) return child;
                child = current;
            }
            // No shared range was found, so the root range is returned.
            return groupLayers.GetGroupData(null);
        }

        /// <summary>
        /// Splits the original edge's labels across its helper edges. Source-side labels go on the
        /// segment touching the source, target-side labels on the segment touching the target, and
        /// center labels on a segment that crosses layers. Labels whose preferred segment is
        /// missing fall back to the nearest available segment.
        /// </summary>
        private void DistributeLabels(Edge edge, YList<Edge> helperEdges, HierarchicalLayoutContext context)
        {
            bool hasLabels = false;
            EQJ[] labels = null;
            if (edgeLabels != null)
            {
                labels = edgeLabels[edge];
                hasLabels = labels != null && labels.Length != 0;
            }

            // Without labels or without helpers, the original keeps its labels unchanged.
            if (!hasLabels || helperEdges.Count == 0) return;
            // Slots for the segment at the source, the layer-crossing middle, the segment at the
            // target, and same-layer segments between two bend nodes: upper for source bends and
            // lower for target bends.
            Edge middleEdge = null, sourceEdge = null, targetEdge = null, upperEdge = null, lowerEdge = null;
            bool sourceSameLayer = false, targetSameLayer = false;
            // Iterates by cell so end segments can be removed while walking; next is saved before
            // the removal.
            ListCell<Edge> cell = helperEdges.FirstCell;
            while (cell != null)
            {
                ListCell<Edge> next = cell.Next;
                Edge helper = cell.Info;
                Node helperTarget = helper.Target, helperSource = helper.Source;
                // Segments touching either end are taken out of the list first. The remaining
                // segments are only the middle and upper or lower turn segments.
                if (helperSource == edge.Source || helperTarget == edge.Source)
                {
                    helperEdges.RemoveCell(cell);
                    sourceEdge = helper;
                    // Records whether the end segment stays within one layer. A layer-crossing end
                    // segment can take center labels later.
                    sourceSameLayer = context.GetNodeContext(helperSource).Layer == context.GetNodeContext(helperTarget).Layer;
                }
                else if (helperSource == edge.Target || helperTarget == edge.Target)
                {
                    helperEdges.RemoveCell(cell);
                    targetEdge = helper;
                    targetSameLayer = context.GetNodeContext(helperSource).Layer == context.GetNodeContext(helperTarget).Layer;
                }

                cell = next;
            }

            // Only segments between intermediate nodes remain. When several fit the same slot, the
            // last one wins.
            if (helperEdges.Count != 0)
                foreach (Edge helper in helperEdges)
                {
                    HierarchicalLayoutNodeContext helperSourceContext = context.GetNodeContext(helper.Source);
                    HierarchicalLayoutNodeContext helperTargetContext = context.GetNodeContext(helper.Target);
                    // A segment across layers is taken as the middle before bend types are
                    // checked.
                    if (helperSourceContext.Layer != helperTargetContext.Layer)
                        middleEdge = helper;
                    else if (helperSourceContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend &&
                             helperTargetContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                        if (((RecursiveEdgeBendNodeContext) helperSourceContext).GetBendType() == BendType.Source || ((RecursiveEdgeBendNodeContext) helperTargetContext).GetBendType() == BendType.Source)
                            upperEdge = helper;
                        else if (((RecursiveEdgeBendNodeContext) helperSourceContext).GetBendType() == BendType.Target || ((RecursiveEdgeBendNodeContext) helperTargetContext).GetBendType() == BendType.Target) lowerEdge = helper;
                }

            // When the original is reversed, source and target labels swap below.
            bool reversed = context.GetEdgeContext(edge).Reversed;
            YList<EQJ> sourceLabels = new YList<EQJ>();
            YList<EQJ> targetLabels = new YList<EQJ>();
            YList<EQJ>
                centerLabels = new YList<EQJ>();
            // The first allowed placement wins: source before target before center.
            for (int index = 0; index < labels.Length; index++)
            {
                EQJ label = labels[index];
                EdgeLabelPreferredPlacement placement = label.pQF;
                if (placement.AllowsSourcePort())
                {
                    // For a reversed edge, source and target placement swap, so the labels stay at
                    // the user's intended end.
                    if (!reversed)
                        sourceLabels.Add(label);
                    else
                        targetLabels.Add(label);
                }
                else if (placement.AllowsTargetPort())
                {
                    if (!reversed)
                        targetLabels.Add(label);
                    else
                        sourceLabels.Add(label);
                }
                else if (placement.AllowsCenter()) centerLabels.Add(label);
            }

            // The upper and lower lists are filled only by the fallbacks below.
            YList<EQJ> upperLabels = new YList<EQJ>();
            YList<EQJ>
                lowerLabels = new YList<EQJ>();
            // Source labels without a source segment move to the upper, middle or lower segment,
            // or to the target list, in that order.
            if (sourceLabels.Count != 0 && sourceEdge == null)
            {
                if (upperEdge != null)
                    upperLabels.Splice(sourceLabels);
                else if (middleEdge != null)
                    centerLabels.Splice(sourceLabels);
                else if (lowerEdge != null)
                    lowerLabels.Splice(sourceLabels);
                else
                    targetLabels.Splice(sourceLabels);
            }

            // Runs after the source fallback, so source labels already moved into the target list
            // move on together with the target labels here.
            if (targetLabels.Count != 0 && targetEdge == null)
            {
                if (lowerEdge != null)
                    lowerLabels.Splice(targetLabels);
                else if (middleEdge != null)
                    centerLabels.Splice(targetLabels);
                else if (upperEdge != null)
                    upperLabels.Splice(targetLabels);
                else
                    sourceLabels.Splice(targetLabels);
            }

            // Center labels without a middle segment prefer a layer-crossing end segment, the
            // source one first.
            if (centerLabels.Count != 0 && middleEdge == null)
                if ((!sourceSameLayer && sourceEdge != null) || (!targetSameLayer && targetEdge != null))
                {
                    if (!sourceSameLayer && sourceEdge != null)
                        sourceLabels.Splice(centerLabels);
                    else
                        targetLabels.Splice(centerLabels);
                }
                else if (upperEdge != null && lowerEdge != null)
                {
                    // Ties go to the upper segment. Otherwise the center labels join the side
                    // holding fewer labels.
                    if (upperLabels.Count <= lowerLabels.Count)
                        upperLabels.Splice(centerLabels);
                    else
                        lowerLabels.Splice(centerLabels);
                }
                else if (upperEdge != null)
                {
                    upperLabels.Splice(centerLabels);
                }
                else if (lowerEdge != null)
                {
                    lowerLabels.Splice(centerLabels);
                }
                else if (sourceEdge != null && targetEdge != null)
                {
                    // Ties go to the source segment.
                    if (sourceLabels.Count <= targetLabels.Count)
                        sourceLabels.Splice(centerLabels);
                    else
                        targetLabels.Splice(centerLabels);
                }
                else if (sourceEdge != null)
                {
                    sourceLabels.Splice(centerLabels);
                }
                else
                {
                    targetLabels.Splice(centerLabels);
                }

            // Only segments that receive at least one label are written, so helpers without labels
            // keep their previous entry.
            if (sourceEdge != null && sourceLabels.Count != 0) edgeLabels[sourceEdge] = sourceLabels.ToArray();
            // Each list is written only when the slot holding its segment is filled.
            if (middleEdge != null && centerLabels.Count != 0) edgeLabels[middleEdge] = centerLabels.ToArray();
            if (targetEdge != null && targetLabels.Count != 0) edgeLabels[targetEdge] = targetLabels.ToArray();
            if (upperEdge != null && upperLabels.Count != 0) edgeLabels[upperEdge] = upperLabels.ToArray();
            if (lowerEdge != null && lowerLabels.Count != 0) edgeLabels[lowerEdge] = lowerLabels.ToArray();
        }

        private static bool IsFolder(Node node, IMapper<Node, bool> folderNodes)
        {
            // A missing folder mapper means no node is a folder.
            return folderNodes != null && folderNodes[node];
        }

        private bool HasFixedSideOtherThan(HierarchicalLayoutEdgeContext edgeContext, bool atSource, PortSides side)
        {
            LayoutPortCandidate candidate = atSource
                ? edgeContext.SelectedSourcePortCandidate
                : edgeContext.SelectedTargetPortCandidate;
            // Example: a candidate fixed to Top, checked against side Bottom, gives true; a
            // candidate on Bottom or open to all sides gives false.
            return candidate != null && !candidate.IsOnAllSides && !(candidate.Side == side);
        }

        private bool IsInsideGroup(Node node, HierarchicalLayoutNodeContext groupContext, Node group,
            LayoutGraphGrouping grouping, HierarchicalLayoutContext context)
        {
            YList<Node> descendants = GetDescendantList(group, groupContext, grouping);
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            // For a proxy, the test uses the proxy's group instead of the proxy node.
            return nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                ? descendants.Count != 0 && descendants.Contains(nodeContext.GroupNode)
                : descendants.Count != 0 && descendants.Contains(node);
        }

        private YList<Node> GetDescendantList(Node node, HierarchicalLayoutNodeContext nodeContext,
            LayoutGraphGrouping grouping)
        {
            // Without children the result is empty, so IsInsideGroup returns false when its group
            // argument has no children.
            return !HasChildNodes(node, nodeContext, grouping)
                ? new YList<Node>()
                : nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                    ? grouping.GetDescendants(nodeContext.GroupNode).ToYList()
                    : grouping.GetDescendants(node).ToYList();
        }

        private bool HasChildNodes(Node node, HierarchicalLayoutNodeContext nodeContext, LayoutGraphGrouping grouping)
        {
            // A proxy is tested through its group node.
            return nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                ? grouping.HasChildren(nodeContext.GroupNode)
                : grouping.HasChildren(node);
        }

        private static bool IsGroup(Node node, HierarchicalLayoutNodeContext nodeContext, LayoutGraphGrouping grouping)
        {
            // A proxy counts as a group when its group node is one.
            return nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                ? grouping.IsGroupNode(nodeContext.GroupNode)
                : grouping.IsGroupNode(node);
        }

        private static Node GetEnclosingGroup(HierarchicalLayoutNodeContext nodeContext, LayoutGraphGrouping grouping)
        {
            // For a proxy, the enclosing group is the parent of the proxy's group, one level
            // above.
            return nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup
                ? grouping.GetParent(nodeContext.GroupNode)
                : nodeContext.GroupNode;
        }

        private static Node GetCommonAncestor(Edge edge, HierarchicalLayoutContext context, LayoutGraphGrouping grouping)
        {
            Node source = edge.Source;
            Node target = edge.Target;
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
            // Proxies are replaced by their groups, so the result lies above both groups.
            Node sourceNode = sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ? sourceContext.GroupNode : source;
            Node targetNode = targetContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ? targetContext.GroupNode : target;
            return grouping.GetNearestCommonAncestor(sourceNode, targetNode);
        }

        private int GetLayerIndex(HierarchicalLayoutNodeContext nodeContext, bool top)
        {
            // Nodes other than proxies return their own layer whatever top is.
            if (nodeContext.Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
                return nodeContext.Layer;
            GroupTreeNode groupLayerRange = groupLayers.GetGroupData(nodeContext.GroupNode);
            // A proxy stands for its whole group: top gives the group's first layer and bottom its
            // last.
            return !top ? groupLayerRange.toLayer.Index : groupLayerRange.fromLayer.Index;
        }

        private void AssignGroup(Node bendNode, Edge edge, int layerIndex, HierarchicalLayoutContext context,
            LayoutGraphGrouping grouping, bool top, bool atSource)
        {
            Node source = edge.Source, target = edge.Target;
            Node ancestor = GetCommonAncestor(edge, context, grouping);
            // Walks from the end's enclosing group up to the ancestor, without including it.
            // Example: a top turn on layer 2, with the source in g2 covering 4–6 inside g1
            // covering 2–8: g2 does not start at 2 but g1 does, so the bend joins g1.
            for (Node group = atSource ? GetEnclosingGroup(context.GetNodeContext(source), grouping) : GetEnclosingGroup(context.GetNodeContext(target), grouping); !Equals(group, ancestor); group = grouping.GetParent(group))
            {
                GroupTreeNode groupLayerRange = groupLayers.GetGroupData(group);
                // Assigns the bend node to the innermost enclosing group whose top or bottom
                // border is the turn layer. If none matches, the node belongs to the common
                // ancestor.
                if (top && groupLayerRange.fromLayer.Index == layerIndex || !top && groupLayerRange.toLayer.Index == layerIndex)
                {
                    SetGroup(bendNode, group, context);
                    return;
                }
            }

            // No enclosing group borders the turn layer, so the bend node belongs to the common
            // ancestor.
            SetGroup(bendNode, ancestor, context);
        }

        /// <summary>
        /// Changing GroupNode alone is not enough: when the group ranges are in use, the node must
        /// also be added to that group's range so it is laid out inside the group.
        /// </summary>
        private void SetGroup(Node node, Node group, HierarchicalLayoutContext context)
        {
            context.GetNodeContext(node).GroupNode = group;
            // The range update is skipped without groups; then only the node context changes.
            if (groupLayers.HasGroups) groupLayers.GetGroupData(group).AddMember(node);
        }

        /// <summary>
        /// Returns the outermost layer (minimum for top, maximum for bottom) spanned by the two
        /// ends or by their child groups under the common ancestor. The result is then widened past
        /// any descendant group that straddles it. For example, result 4 with a group covering
        /// layers 3–6 becomes 3 for top and 6 for bottom.
        /// </summary>
        private int GetTurnLayer(Edge edge, HierarchicalLayoutContext context, IMapper<Node, Node> topLevelChildren,
            LayoutGraphGrouping grouping, bool top)
        {
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(edge.Source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(edge.Target);
            // Proxies are looked up as their groups, matching the keys MapToTopLevelChildren
            // wrote.
            Node sourceNode = sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ? sourceContext.GroupNode : edge.Source;
            Node targetNode = targetContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ? targetContext.GroupNode : edge.Target;
            // The ranges of the ends' child groups under the common ancestor.
            GroupTreeNode sourceChildGroup = groupLayers.GetGroupData(topLevelChildren[sourceNode]), targetChildGroup = groupLayers.GetGroupData(topLevelChildren[targetNode]);
            int sourceLayer = GetLayerIndex(context.GetNodeContext(edge.Source), top);
            int targetLayer = GetLayerIndex(context.GetNodeContext(edge.Target), top);
            int result;
            // Top takes the minimum of the first layers and bottom the maximum of the last layers.
            // An end without a child range contributes its own layer through GetLayerIndex.
            if (top)
            {
                if (sourceChildGroup != null && targetChildGroup != null) result = System.Math.Min(sourceChildGroup.fromLayer.Index, targetChildGroup.fromLayer.Index);
                else if (sourceChildGroup != null) result = System.Math.Min(sourceChildGroup.fromLayer.Index, targetLayer);
                else if (targetChildGroup != null)
                    result = System.Math.Min(sourceLayer, targetChildGroup.fromLayer.Index);
                else
                    result = System.Math.Min(sourceLayer, targetLayer);
            }
            else
            {
                if (sourceChildGroup != null && targetChildGroup != null) result = System.Math.Max(sourceChildGroup.toLayer.Index, targetChildGroup.toLayer.Index);
                else if (sourceChildGroup != null) result = System.Math.Max(sourceChildGroup.toLayer.Index, targetLayer);
                else if (targetChildGroup != null)
                    result = System.Math.Max(sourceLayer, targetChildGroup.toLayer.Index);
                else
                    result = System.Math.Max(sourceLayer, targetLayer);
            }

            // One pass over the ancestor's descendants in the order GetDescendants returns them;
            // only nodes with children are tested.
            foreach (Node descendant in grouping.GetDescendants(GetCommonAncestor(edge, context, grouping)))
                if (grouping.HasChildren(descendant))
                {
                    GroupTreeNode groupLayerRange = groupLayers.GetGroupData(descendant);
                    // The comparisons are strict, so a group whose first or last layer equals the
                    // result does not widen it.
                    if (groupLayerRange.fromLayer.Index < result && groupLayerRange.toLayer.Index > result)
                        if (top)
                            result = System.Math.Min(result, groupLayerRange.fromLayer.Index);
                        else
                            result = System.Math.Max(result, groupLayerRange.toLayer.Index);
                }

            return result;
        }

        /// <summary>
        /// Maps each end (a proxy is replaced by its group) to its ancestor that is a direct child
        /// of the common ancestor. GetTurnLayer reads the child group range from this map.
        /// </summary>
        private IMapper<Node, Node> MapToTopLevelChildren(Edge edge, HierarchicalLayoutContext context,
            LayoutGraphGrouping grouping)
        {
            Node ancestor = GetCommonAncestor(edge, context, grouping);
            var children = grouping.GetChildren(ancestor);
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(edge.Source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(edge.Target);
            Node sourceNode = sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ? sourceContext.GroupNode : edge.Source;
            Node targetNode = targetContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ? targetContext.GroupNode : edge.Target;
            // An end not found under any child is left without an entry.
            IMapper<Node, Node> result = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            foreach (Node child in children)
            {
                var descendants = grouping.HasChildren(child) ? grouping.GetDescendants(child) : null;
                // A child matches an end when it is that end or has it among its descendants.
                if (child.Equals(sourceNode) || (descendants != null && descendants.Contains(sourceNode))) result[sourceNode] = child;
                if (child.Equals(targetNode) || (descendants != null && descendants.Contains(targetNode))) result[targetNode] = child;
            }

            return result;
        }

        /// <summary>
        /// An edge needs recursive routing when its policy is not Off, it is neither excluded nor
        /// already handled by GroupingSupport, and either end is a group or folder, or the two ends have
        /// different parents.
        /// </summary>
        private bool IsRecursiveEdge(Edge edge, LayoutGraphGrouping grouping, HierarchicalLayoutContext context,
            IMapper<Node, bool> folderNodes, BusBundleHandler excludedEdges)
        {
            // Bus edges are excluded before any other test.
            if (excludedEdges.isBusEdge(edge)) return false;
            // Edges with policy Off, and edges that GroupingSupport treats as direct content
            // edges, are not routed here.
            if (context.GetEdgeContext(edge).EdgeDescriptor.RecursiveEdgePolicy == RecursiveEdgePolicy.Off ||
                GroupingSupport.IsDirectContentEdge(edge, groupLayers, context))
                return false;
            Node source = edge.Source;
            Node target = edge.Target;
            HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(source);
            HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(target);
            // A group or folder at either end qualifies on its own.
            if (IsGroup(source, sourceContext, grouping) || IsFolder(source, folderNodes) ||
                IsGroup(target, targetContext, grouping) || IsFolder(target, folderNodes)) return true;
            Node sourceParent = grouping.GetParent(source);
            Node targetParent = grouping.GetParent(target);
            // Two top-level ends both have a null parent and do not qualify; ends with different
            // parents do.
            if ((sourceParent != null || targetParent != null) && !Equals(sourceParent, targetParent)) return true;
            return false;
        }

        /// <summary>
        /// Rebuilds each hidden original edge from its chain of bend nodes and helper edges. It
        /// collects bend centers plus all helper bends, from the source port to the target port.
        /// Afterwards it removes the temporary nodes and undoes the reversals.
        /// </summary>
        public void G7H9(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            // Removed first, so other phases stop finding the instance even when there is nothing
            // to rebuild.
            graph.Context.Remove(InstanceDataKey);
            // Without bend nodes there is no chain to rebuild.
            if (bendNodes == null) return;
            // Originals already rebuilt from an earlier bend node of the same chain.
            FYu<Edge> handled = new FYu<Edge>();
            foreach (Node bendNode in bendNodes)
            {
                // The node context links each bend node to the original edge its chain replaces.
                Edge original = context.GetNodeContext(bendNode).AssociatedEdge;
                // Several bend nodes belong to the same original edge. The whole path is built
                // from the first one seen, so later ones are skipped.
                if (handled.JYr(original)) continue;
                handled.hYP(original);
                YList<PointD> points = new YList<PointD>();
                // The path grows outward from this bend node in both directions.
                points.Add(bendNode.Layout.Center);
                // Walks backward along the single in-edges to the source. Bends are prepended in
                // reverse order so they keep their direction, and the walk stops at the first node
                // that is not a recursive-edge bend.
                for (Node current = bendNode, predecessor = bendNode.FirstInEdge.Source; predecessor != null; current = predecessor, predecessor = predecessor.FirstInEdge.Source)
                {
                    // The single incoming helper of the current node.
                    Edge inEdge = current.FirstInEdge;
                    // The helper's bends are reversed and prepended one by one, which leaves them
                    // in their original order at the front of the path.
                    foreach (Bend bend in inEdge.Bends.Reverse())
                        points.AddFirst(bend.Location);
                    // Another bend node: its center is added and the walk goes on backward.
                    if (context.GetNodeContext(predecessor).Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                    {
                        points.AddFirst(predecessor.Layout.Center);
                        continue;
                    }

                    // The first node that is not a recursive-edge bend ends the walk with the
                    // helper's source port location.
                    points.AddFirst(inEdge.SourcePortLocation);
                    break;
                }

                // The forward walk mirrors the backward one, appending bends in order and ending
                // at a target port location.
                for (Node current = bendNode, successor = bendNode.FirstOutEdge.Target; successor != null; current = successor, successor = successor.FirstOutEdge.Target)
                {
                    Edge outEdge = current.FirstOutEdge;
                    foreach (Bend bend in outEdge.Bends)
                        points.AddLast(bend.Location);
                    if (context.GetNodeContext(successor).Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                    {
                        points.AddLast(successor.Layout.Center);
                        continue;
                    }

                    points.AddLast(outEdge.TargetPortLocation);
                    break;
                }

                // The original edge has to be unhidden before its path is set, because the path is
                // written onto the edge itself.
                hider.Unhide(original);
                // The collected points, from source port to target port, become the original
                // edge's path.
                GraphPathHelpers.SetPath(original, points);
            }

            // The temporary nodes are removed after every path is read, since the walks above step
            // through them.
            foreach (Node bendNode in bendNodes) graph.Remove(bendNode);
            // Only edges that still report Reversed are reversed back.
            if (reversedEdges != null)
                foreach (Edge reversedEdge in reversedEdges)
                    if (context.GetEdgeContext(reversedEdge).Reversed)
                        edgeReverser.ReverseEdge(graph, context, reversedEdge);
            reversedEdges = null;
            recursiveEdgeSet = null;
            recursiveEdges = null;
            routingTypes = null;
            rightGroups = null;
            leftGroups = null;
            graph.Context.Remove(InstanceDataKey);
        }

        /// <summary>
        /// Reports whether recursiveEdgeSet is set and IYi returns a positive value. A7H3 sets the
        /// set only when an edge qualifies, and G7H9 clears it.
        /// </summary>
        internal bool j7Hc()
        {
            return recursiveEdgeSet != null && recursiveEdgeSet.IYi() > 0;
        }

        internal bool E7Ht(Edge edge)
        {
            // Membership covers originals and helper edges, because CreateHelperEdge adds each
            // helper to the same set.
            return recursiveEdgeSet != null && recursiveEdgeSet.IYi() != 0 && recursiveEdgeSet.JYr(edge);
        }

        internal EdgeCategory S7Hq(Edge edge)
        {
            // Helpers resolve to their original's category through the copy made in
            // CreateHelperEdge.
            return (EdgeCategory) routingTypes[edge];
        }

        /// <summary>
        /// Counts crossing cost among same-layer edges that touch recursive bends, per layer. It
        /// keeps separate open lists for upper and lower arcs. An arc is added when the scan
        /// reaches its first end. At its second end, it crosses every still-open arc that started
        /// after its opposite end. Each crossing adds the product of the two edges' crossing costs.
        /// </summary>
        internal double G7Hk(YList<Node>[] layers, int[] positions, HierarchicalLayoutContext context)
        {
            // No bend nodes means no cost.
            if (bendNodes == null || bendNodes.Count == 0) return 0;
            double crossings = 0;
            // Layers are scanned independently, so arcs never carry over from one layer to the
            // next.
            for (int layerIndex = 0; layerIndex < layers.Length; layerIndex++)
            {
                YList<Node> layerNodes = layers[layerIndex];
                YList<Edge> upperEdges = new YList<Edge>(), lowerEdges = new YList<Edge>();
                // A non-null entry is the list cell of an arc that is still open.
                IMapper<Edge, ListCell<Edge>> openCells = zaldaNia.Utils.Mappers.CreateMapper<Edge, ListCell<Edge>>();
                for (ListCell<Node> nodeCell = layerNodes.FirstCell; nodeCell != null; nodeCell = nodeCell.Next)
                {
                    Node node = nodeCell.Info;
                    HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                    for (ListCell<Edge> edgeCell = nodeContext.FirstSameLayerEdgeCell; edgeCell != null; edgeCell = edgeCell.Next)
                    {
                        Edge sameLayerEdge = edgeCell.Info;
                        // The other end of the same-layer edge.
                        Node opposite = Equals(node, sameLayerEdge.Source) ? sameLayerEdge.Target : sameLayerEdge.Source;
                        HierarchicalLayoutNodeContext oppositeContext = context.GetNodeContext(opposite);
                        int oppositePosition = positions[opposite.Index];
                        // Only same-layer edges with a recursive bend at either end count. Upper
                        // and lower arcs are kept in separate lists and are never counted against
                        // each other.
                        if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend ||
                            oppositeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                            if (context.GetEdgeContext(sameLayerEdge).UpperSameLayerEdge)
                            {
                                // The second visit to an edge closes its arc.
                                if (openCells[sameLayerEdge] != null)
                                {
                                    upperEdges.RemoveCell(openCells[sameLayerEdge]);
                                    openCells[sameLayerEdge] = null;
                                    // Example: arc A spans positions 1–5 and arc B spans 3–8. At
                                    // 1, A opens; at 3, B opens; at 5, A closes, and B's left end
                                    // 3 > 1, so one crossing adds cost(A)·cost(B).
                                    foreach (Edge other in upperEdges)
                                        if (System.Math.Min(positions[other.Source.Index], positions[other.Target.Index]) > oppositePosition)
                                            crossings += GetCrossingCost(sameLayerEdge, other, context);
                                }
                                else
                                {
                                    // The first visit opens the arc.
                                    ListCell<Edge> cell = upperEdges.AddLast(sameLayerEdge);
                                    openCells[sameLayerEdge] = cell;
                                }
                            }
                            else if (openCells[sameLayerEdge] != null)
                            {
                                lowerEdges.RemoveCell(openCells[sameLayerEdge]);
                                openCells[sameLayerEdge] = null;
                                // Same closing rule for lower arcs.
                                int position = positions[opposite.Index];
                                foreach (Edge other in lowerEdges)
                                    if (System.Math.Min(positions[other.Source.Index], positions[other.Target.Index]) > position)
                                        crossings += GetCrossingCost(sameLayerEdge, other, context);
                            }
                            else
                            {
                                ListCell<Edge> cell = lowerEdges.AddLast(sameLayerEdge);
                                openCells[sameLayerEdge] = cell;
                            }
                    }
                }
            }

            return crossings;
        }

        private static double GetCrossingCost(Edge first, Edge second, HierarchicalLayoutContext context)
        {
            // Example: costs 1.0 and 2.5 add 2.5.
            return context.GetEdgeContext(first).CrossingCost * context.GetEdgeContext(second).CrossingCost;
        }

        private Node FindOuterColumnNode(Node node, HierarchicalLayoutContext context, LayoutGraphGrouping grouping,
            bool leftmost)
        {
            // A node that is not a group is its own outer node.
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            if (IsGroup(node, nodeContext, grouping))
            {
                YList<Node> descendants = GetDescendantList(node, nodeContext, grouping);
                // A group without descendants is its own outer node.
                if (descendants.Count == 0)
                    return node;
                // Depth-first traversal over nested groups that tracks the smallest or largest
                // column index. Returns null when no descendant has a column.
                YList<object> stack = new YList<object>(descendants);
                // Starts beyond every real index, so the first column found wins.
                int bestIndex = leftmost ? int.MaxValue : int.MinValue;
                Node best = null;
                while (stack.Count != 0)
                {
                    // Nodes are taken from the stack until it is empty.
                    Node current = (Node) stack.Pop();
                    HierarchicalLayoutNodeContext currentContext = context.GetNodeContext(current);
                    // A nested group is not a candidate itself. Its descendants are pushed and
                    // their columns are checked as they are pushed, while plain nodes are checked
                    // when popped.
                    if (IsGroup(current, currentContext, grouping))
                    {
                        foreach (Node descendant in GetDescendantList(current, currentContext, grouping))
                        {
                            stack.Push(descendant);
                            LayoutGrid.Column column = context.GetNodeContext(descendant).Column;
                            if (column != null && (leftmost && bestIndex > column.Index || !leftmost && bestIndex < column.Index))
                            {
                                bestIndex = column.Index;
                                best = descendant;
                            }
                        }

                        continue;
                    }

                    LayoutGrid.Column currentColumn = currentContext.Column;
                    if (currentColumn != null && (leftmost && bestIndex > currentColumn.Index || !leftmost && bestIndex < currentColumn.Index))
                    {
                        bestIndex = currentColumn.Index;
                        best = current;
                    }
                }

                // Null when no visited node has a column.
                return best;
            }

            return node;
        }

        internal static RecursiveEdgeSupport GetInstance(LayoutGraph graph)
        {
            // Returns what A7H3 stored under InstanceDataKey.
            return graph.Context.GetData(InstanceDataKey);
        }

        internal void c7HF(YList<Node> layer, int[] positions, HierarchicalLayoutContext context)
        {
            // Uses the side moves recorded by RouteAcrossGroups. direct false means that plain
            // bend nodes follow the recursive bend node at an end of their edge.
            N7Hf(layer, positions, context, leftGroups, rightGroups, false);
        }

        /// <summary>
        /// Moves recursive bend nodes in one layer to sit right before a group's begin node or
        /// right after its end node, according to the before and after maps. Positions are
        /// renumbered afterwards. The forward pass handles "before" and the backward pass handles
        /// "after", so a moved cell is skipped in the pass that moved it.
        /// </summary>
        internal void N7Hf(YList<Node> layer, int[] positions, HierarchicalLayoutContext context,
            IMapper<Node, Node> beforeGroups, IMapper<Node, Node> afterGroups, bool direct)
        {
            // Nothing to do without recursive edges, which includes the time after G7H9.
            if (recursiveEdges == null || recursiveEdges.Count == 0) return;
            // In the forward pass, only begin cells already passed are known, so a node can only
            // move before a group whose begin lies to its left.
            DefaultingHashMap<Node, ListCell<Node>> groupBegins = new DefaultingHashMap<Node, ListCell<Node>>();
            for (ListCell<Node> cell = layer.FirstCell; cell != null; cell = cell.Next)
            {
                Node node = cell.Info;
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                if (nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin)
                {
                    groupBegins[nodeContext.GroupNode] = cell;
                }
                else if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                {
                    Node group = GetGroupFor(node, true, beforeGroups, afterGroups);
                    if (groupBegins[group] != null)
                    {
                        ListCell<Node> previous = cell.Previous;
                        layer.RemoveCell(cell);
                        // Example: order A, begin(G), X, B, with B mapped to G. B moves to give A,
                        // B, begin(G), X, and the cursor goes back to X, so the scan resumes after
                        // X without skipping a node.
                        layer.InsertCellBefore(cell, groupBegins[group]);
                        // The cursor steps back to the previous cell so that iteration goes on
                        // from the correct place after the move.
                        cell = previous;
                    }
                }
                else if (nodeContext.Type == HierarchicalLayoutNodeType.Bend)
                {
                    Node group;
                    // With direct true, F7HZ mapped the dummy nodes themselves, so their own
                    // entries are used.
                    if (direct)
                    {
                        group = GetGroupFor(node, true, beforeGroups, afterGroups);
                    }
                    else
                    {
                        // Otherwise a plain bend node follows the recursive bend node at its
                        // edge's source, or failing that at its target.
                        Edge associatedEdge = nodeContext.AssociatedEdge;
                        HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(associatedEdge.Source);
                        HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(associatedEdge.Target);
                        if (sourceContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                            group = GetGroupFor(associatedEdge.Source, true, beforeGroups, afterGroups);
                        else if (targetContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                            group = GetGroupFor(associatedEdge.Target, true, beforeGroups, afterGroups);
                        else
                            group = null;
                    }

                    if (group != null && groupBegins[group] != null)
                    {
                        ListCell<Node> previous = cell.Previous;
                        layer.RemoveCell(cell);
                        layer.InsertCellBefore(cell, groupBegins[group]);
                        cell = previous;
                    }
                }
            }

            // The backward pass mirrors the forward one, with the end cells already passed, that
            // is, lying to the right.
            DefaultingHashMap<Node, ListCell<Node>> groupEnds = new DefaultingHashMap<Node, ListCell<Node>>();
            for (ListCell<Node> cell = layer.LastCell; cell != null; cell = cell.Previous)
            {
                Node node = cell.Info;
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                if (nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
                {
                    groupEnds[nodeContext.GroupNode] = cell;
                }
                else if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                {
                    Node group = GetGroupFor(node, false, beforeGroups, afterGroups);
                    if (groupEnds[group] != null)
                    {
                        ListCell<Node> next = cell.Next;
                        layer.RemoveCell(cell);
                        // After the move, the cursor is set to the old next cell, so the backward
                        // step resumes from there.
                        layer.InsertCellAfter(cell, groupEnds[group]);
                        cell = next;
                    }
                }
                else if (nodeContext.Type == HierarchicalLayoutNodeType.Bend)
                {
                    Node group;
                    if (direct)
                    {
                        group = GetGroupFor(node, false, beforeGroups, afterGroups);
                    }
                    else
                    {
                        Edge associatedEdge = nodeContext.AssociatedEdge;
                        HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(associatedEdge.Source);
                        HierarchicalLayoutNodeContext targetContext = context.GetNodeContext(associatedEdge.Target);
                        if (sourceContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                            group = GetGroupFor(associatedEdge.Source, false, beforeGroups, afterGroups);
                        else if (targetContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                            group = GetGroupFor(associatedEdge.Target, false, beforeGroups, afterGroups);
                        else
                            group = null;
                    }

                    if (group != null && groupEnds[group] != null)
                    {
                        ListCell<Node> next = cell.Next;
                        layer.RemoveCell(cell);
                        layer.InsertCellAfter(cell, groupEnds[group]);
                        cell = next;
                    }
                }
            }

            // Positions become 0, 1, 2 and so on in the new list order, for the nodes of this
            // layer only.
            UpdatePositions(layer, positions);
        }

        private static Node GetGroupFor(Node node, bool before, IMapper<Node, Node> beforeGroups,
            IMapper<Node, Node> afterGroups)
        {
            return before ? beforeGroups[node] : afterGroups[node];
        }

        private void UpdatePositions(YList<Node> layer, int[] positions)
        {
            int position = 0;
            for (ListCell<Node> cell = layer.FirstCell; cell != null; cell = cell.Next)
            {
                Node node = cell.Info;
                positions[node.Index] = position;
                position++;
            }
        }

        /// <summary>
        /// After ordering, this decides for each recursive bend chain whether its nodes belong
        /// before, inside or after the source and target groups in each layer. It records
        /// corrections in the before and after maps and reorders all layers once if anything
        /// changed. varNodesDp, when given, limits the work to movable bends.
        /// </summary>
        internal void F7HZ(HierarchicalLayoutContext context, int[] positions, YList<Node>[] layers, IMapper<Node, bool> varNodesDp)
        {
            // Without bend nodes or groups there is no border to respect.
            if (bendNodes == null || bendNodes.Count == 0 || !groupLayers.HasGroups) return;
            YList<Node> nodes;
            // When varNodesDp is given, only the bend nodes it marks are processed.
            if (varNodesDp != null)
            {
                nodes = new YList<Node>();
                foreach (Node bendNode in bendNodes)
                    if (varNodesDp[bendNode])
                        nodes.Add(bendNode);
            }
            else
            {
                nodes = bendNodes;
            }

            if (nodes.Count == 0) return;
            // changed decides whether the final reorder runs.
            bool changed = false;
            // New maps on each call. They are passed to N7Hf at the end and are not stored in
            // leftGroups or rightGroups.
            IMapper<Node, Node> beforeGroups = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>(), afterGroups = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
            // Guards so that the last branch handles each original's source side and target side
            // once.
            FYu<Edge> sourceHandled = new FYu<Edge>(), targetHandled = new FYu<Edge>();
            foreach (Node bendNode in nodes)
            {
                HierarchicalLayoutNodeContext bendContext = context.GetNodeContext(bendNode);
                BendType bendType = ((RecursiveEdgeBendNodeContext) bendContext).GetBendType();
                // A chain start is a bend node whose in-edge comes from a node without a context,
                // meaning a node outside the current layering.
                bool isChainStart = context.GetNodeContext(bendNode.FirstInEdge.Source) == null;
                Edge original = bendContext.AssociatedEdge;
                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(original);
                HierarchicalLayoutNodeContext sourceContext = context.GetNodeContext(original.Source), targetContext = context.GetNodeContext(original.Target);
                bool sourceIsProxy = sourceContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup,
                    targetIsProxy = targetContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup;
                // The group shared by both ends of the original.
                GroupTreeNode commonGroup = groupLayers.GetCommonGroup(original.Source, original.Target);
                // An end counts as being in the common group only if it is a regular node directly
                // inside that group.
                bool sourceInCommon = sourceContext.Type == HierarchicalLayoutNodeType.Regular && Equals(sourceContext.GroupNode, commonGroup.graphNode),
                    targetInCommon = targetContext.Type == HierarchicalLayoutNodeType.Regular && Equals(targetContext.GroupNode, commonGroup.graphNode);
                // Both ends are plain members of the common group, so the chain crosses no border.
                if (sourceInCommon && targetInCommon)
                {
                    continue;
                }

                LayoutPortCandidate sourceCandidate = edgeContext.SelectedSourcePortCandidate, targetCandidate = edgeContext.SelectedTargetPortCandidate;
                // Sideways means a proxy end with a left or right port.
                bool sourceSideways = sourceIsProxy && sourceCandidate != null && (sourceCandidate.IsOnRightSide || sourceCandidate.IsOnLeftSide),
                    targetSideways = targetIsProxy && targetCandidate != null && (targetCandidate.IsOnRightSide || targetCandidate.IsOnLeftSide);
                // A sideways port on a group proxy puts the whole chain on that side of the group:
                // left ports go before it, right ports after it.
                if (bendType == BendType.Source && sourceSideways)
                {
                    bool left = sourceCandidate.IsOnLeftSide;
                    GroupTreeNode group = groupLayers.GetGroupData(sourceContext.GroupNode);
                    // A left port maps into beforeGroups and a right one into afterGroups. A chain
                    // start walks forward, other bend nodes walk backward.
                    changed |= AssignToGroup(context, bendNode, group, positions, left ? beforeGroups : afterGroups, left, isChainStart);
                }
                else if (bendType == BendType.Target && targetSideways)
                {
                    bool left = targetCandidate.IsOnLeftSide;
                    GroupTreeNode group = groupLayers.GetGroupData(targetContext.GroupNode);
                    changed |= AssignToGroup(context, bendNode, group, positions, left ? beforeGroups : afterGroups, left, isChainStart);
                }
                else if (!((bendType == BendType.Middle && (sourceInCommon || targetInCommon)) && isChainStart))
                {
                    bool crossesGroups;
                    // Middle bends and edges between two proxies cross groups. End bends cross
                    // groups when their end is a proxy whose group differs from the other end's
                    // group.
                    if (sourceIsProxy && targetIsProxy || bendType == BendType.Middle) crossesGroups = true;
                    else if (bendType == BendType.Target && targetIsProxy && !Equals(sourceContext.GroupNode, targetContext.GroupNode)) crossesGroups = true;
                    else if (bendType == BendType.Source && sourceIsProxy && !Equals(sourceContext.GroupNode, targetContext.GroupNode))
                        crossesGroups = true;
                    else
                        crossesGroups = false;
                    // Only the chain start examines the whole chain, so each chain is classified
                    // once.
                    if (crossesGroups && isChainStart)
                    {
                        YList<Node> beforeNodes = new YList<Node>(), insideNodes = new YList<Node>(), afterNodes = new YList<Node>();
                        // Ranges on both ends' sides just below their shared level.
                        GroupTreeNode sourceGroup = O7HG(original, true, context), targetGroup = O7HG(original, false, context);
                        IMapper<Node, bool> inSourceGroup = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>(), inTargetGroup = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
                        // Set at the first layer where both ranges are present.
                        bool sourceFirst = false;
                        YList<Node> chain = new YList<Node>();
                        Node current = bendNode;
                        bool resolved = false;
                        for (; current != null; current = current.OutDegree > 0 ? current.FirstOutEdge.Target : null)
                        {
                            HierarchicalLayoutNodeContext currentContext = context.GetNodeContext(current);
                            // A node without a context ends the chain.
                            if (currentContext == null)
                                break;
                            int layer = currentContext.Layer;
                            bool inSource = layer >= sourceGroup.fromLayer.Index && layer <= sourceGroup.toLayer.Index,
                                inTarget = layer >= targetGroup.fromLayer.Index && layer <= targetGroup.toLayer.Index;
                            // Nodes outside both ranges are skipped, but the walk goes on.
                            if (!inSource && !inTarget) continue;
                            inSourceGroup[current] = inSource;
                            inTargetGroup[current] = inTarget;
                            chain.Add(current);
                            // The borders are compared only once, at the first layer inside both
                            // ranges.
                            if (resolved || !inSource || !inTarget) continue;
                            int sourceStart = GetGroupBorder(sourceGroup, layer, positions, true),
                                sourceEnd = GetGroupBorder(sourceGroup, layer, positions, false),
                                targetStart = GetGroupBorder(targetGroup, layer, positions, true),
                                targetEnd = GetGroupBorder(targetGroup, layer, positions, false);
                            // The relative order of the two groups is fixed at the first layer
                            // where both are present. A group that fully contains the other
                            // replaces it, so both sides use the outer group.
                            sourceFirst = sourceEnd < targetStart;
                            // Example: source border positions 2–9 and target 4–6: the source
                            // contains the target, so both sides use the source range from here
                            // on.
                            if (sourceStart <= targetStart && sourceEnd >= targetEnd)
                                targetGroup = sourceGroup;
                            else if (targetStart <= sourceStart && targetEnd >= sourceEnd) sourceGroup = targetGroup;
                            resolved = true;
                        }

                        // Second pass: each chain node is put into before, inside or after,
                        // relative to the ranges that cover its layer.
                        foreach (Node chainNode in chain)
                        {
                            int layer = context.GetNodeContext(chainNode).Layer;
                            bool inSource = inSourceGroup[chainNode], inTarget = inTargetGroup[chainNode];
                            int position = positions[chainNode.Index];
                            // Example: with the source at positions 4–6 and the target at 8–10,
                            // position 2 is before, 12 is after, and 7 is inside.
                            if (inSource && inTarget)
                            {
                                int sourceStart = GetGroupBorder(sourceGroup, layer, positions, true),
                                    sourceEnd = GetGroupBorder(sourceGroup, layer, positions, false),
                                    targetStart = GetGroupBorder(targetGroup, layer, positions, true),
                                    targetEnd = GetGroupBorder(targetGroup, layer, positions, false);
                                if (position < sourceStart && position < targetStart)
                                    beforeNodes.Add(chainNode);
                                else if (position > sourceEnd && position > targetEnd)
                                    afterNodes.Add(chainNode);
                                else
                                    insideNodes.Add(chainNode);
                            }
                            else if (inSource)
                            {
                                // Only one range covers the layer, so the side is judged against
                                // the group order found above.
                                int sourceStart = GetGroupBorder(sourceGroup, layer, positions, true), sourceEnd = GetGroupBorder(sourceGroup, layer, positions, false);
                                if (sourceFirst)
                                {
                                    if (sourceStart > position) beforeNodes.Add(chainNode);
                                    else
                                    {
                                        // A node at or past the start of the first group is
                                        // counted in both inside and after, unless both sides use
                                        // the same range.
                                        if (!Equals(sourceGroup, targetGroup)) insideNodes.Add(chainNode);
                                        afterNodes.Add(chainNode);
                                    }
                                }
                                else if (sourceEnd < position)
                                {
                                    afterNodes.Add(chainNode);
                                }
                                else
                                {
                                    if (!Equals(sourceGroup, targetGroup)) insideNodes.Add(chainNode);
                                    beforeNodes.Add(chainNode);
                                }
                            }
                            else if (inTarget)
                            {
                                // Mirror for a layer covered by the target range only.
                                int targetStart = GetGroupBorder(targetGroup, layer, positions, true), targetEnd = GetGroupBorder(targetGroup, layer, positions, false);
                                if (sourceFirst)
                                {
                                    if (targetEnd < position) afterNodes.Add(chainNode);
                                    else
                                    {
                                        if (!Equals(sourceGroup, targetGroup)) insideNodes.Add(chainNode);
                                        beforeNodes.Add(chainNode);
                                    }
                                }
                                else if (targetStart > position)
                                {
                                    beforeNodes.Add(chainNode);
                                }
                                else
                                {
                                    if (!Equals(sourceGroup, targetGroup)) insideNodes.Add(chainNode);
                                    afterNodes.Add(chainNode);
                                }
                            }
                        }

                        // The majority bucket wins, so only the minority of chain nodes is moved.
                        // Ties favor inside, then after, over before, because the checks run in
                        // that order with a strict greater-than.
                        YList<Node> largest = insideNodes;
                        // Example: a chain of 5 with before 1, inside 3 and after 1: inside wins,
                        // and the other two nodes get entries.
                        if (afterNodes.Count > largest.Count) largest = afterNodes;
                        if (beforeNodes.Count > largest.Count) largest = beforeNodes;
                        // A chain already in a single bucket changes nothing.
                        if (largest.Count != chain.Count)
                        {
                            changed = true;
                            if (Equals(largest, beforeNodes))
                            {
                                // When before wins, stray nodes go before the source group if the
                                // source comes first and the node is in its range, and otherwise
                                // before the target group.
                                foreach (Node node in afterNodes) beforeGroups[node] = sourceFirst && inSourceGroup[node] ? sourceGroup.graphNode : targetGroup.graphNode;
                                foreach (Node node in insideNodes) beforeGroups[node] = sourceFirst && inSourceGroup[node] ? sourceGroup.graphNode : targetGroup.graphNode;
                            }
                            else if (Equals(largest, afterNodes))
                            {
                                // When after wins, this mirrors the before case, using the target
                                // group when the source comes first.
                                foreach (Node node in beforeNodes) afterGroups[node] = sourceFirst && inTargetGroup[node] ? targetGroup.graphNode : sourceGroup.graphNode;
                                foreach (Node node in insideNodes) afterGroups[node] = sourceFirst && inTargetGroup[node] ? targetGroup.graphNode : sourceGroup.graphNode;
                            }
                            else if (Equals(largest, insideNodes))
                            {
                                // When inside wins, each stray node moves to the side of its own
                                // group that faces the other group.
                                foreach (Node node in afterNodes)
                                {
                                    bool inSource = inSourceGroup[node];
                                    if (sourceFirst)
                                    {
                                        if (inSource)
                                            afterGroups[node] = sourceGroup.graphNode;
                                        else
                                            beforeGroups[node] = targetGroup.graphNode;
                                    }
                                    else
                                    {
                                        if (inSource)
                                            beforeGroups[node] = sourceGroup.graphNode;
                                        else
                                            afterGroups[node] = targetGroup.graphNode;
                                    }
                                }

                                foreach (Node node in beforeNodes)
                                {
                                    bool inSource = inSourceGroup[node];
                                    if (sourceFirst)
                                    {
                                        if (inSource)
                                            afterGroups[node] = sourceGroup.graphNode;
                                        else
                                            beforeGroups[node] = targetGroup.graphNode;
                                    }
                                    else
                                    {
                                        if (inSource)
                                            beforeGroups[node] = sourceGroup.graphNode;
                                        else
                                            afterGroups[node] = targetGroup.graphNode;
                                    }
                                }
                            }
                        }
                    }
                    else if (bendType == BendType.Source || bendType == BendType.Target)
                    {
                        // End bends that do not cross groups are handled once per original and
                        // side.
                        if (bendType == BendType.Source)
                        {
                            if (sourceHandled.JYr(original)) continue;
                            sourceHandled.hYP(original);
                        }

                        if (bendType == BendType.Target)
                        {
                            if (targetHandled.JYr(original)) continue;
                            targetHandled.hYP(original);
                        }
                        // The end that this bend node belongs to.
                        Node endNode = bendType == BendType.Source ? original.Source : original.Target;
                        // The end must still be in the graph and be owned directly by the common
                        // group.
                        if (endNode.Graph != null && Equals(groupLayers.GetOwnerGroupNode(endNode), commonGroup.graphNode))
                        {
                            int endLayer = (bendType == BendType.Source ? sourceContext : targetContext).Layer;
                            // The second argument is true for a target bend, so O7HG returns the
                            // range on the source's side for a target bend and on the target's
                            // side for a source bend.
                            GroupTreeNode endGroup = O7HG(original, bendType == BendType.Target, context);
                            if (endGroup.graphNode != null && endLayer >= endGroup.fromLayer.Index && endLayer <= endGroup.toLayer.Index)
                            {
                                // Whether the end node lies left of that group's first node in the
                                // end's layer decides which side the chain joins.
                                bool before = positions[endNode.Index] < GetGroupBorder(endGroup, endLayer, positions, true);
                                changed |= AssignToGroup(context, bendNode, endGroup, positions, before ? beforeGroups : afterGroups, before, isChainStart);
                            }
                        }
                    }
                }
            }

            // One reorder of every layer applies the collected maps, with direct true so dummy
            // nodes use their own entries.
            if (changed)
                for (int index = 0; index < layers.Length; index++)
                {
                    YList<Node> layerNodes = layers[index];
                    N7Hf(layerNodes, positions, context, beforeGroups, afterGroups, true);
                }
        }

        /// <summary>
        /// Walks the chain of dummy nodes from start, forward or backward, until it reaches a real
        /// or group-border node. Every node inside the group's layer span that lies on the wrong
        /// side of the group's first node is mapped to the group. Returns true if any node was
        /// mapped.
        /// </summary>
        private static bool AssignToGroup(HierarchicalLayoutContext context, Node start, GroupTreeNode group, int[] positions,
            IMapper<Node, Node> groupMap, bool before, bool forward)
        {
            bool changed = false;
            for (Node current = start;
                current != null;
                current = forward ? current.OutDegree > 0 ? current.FirstOutEdge.Target : null : current.InDegree > 0 ? current.FirstInEdge.Source : null)
            {
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(current);
                // The walk stops at the first real or group-border node, or at a node without a
                // context.
                if (nodeContext == null || nodeContext.Type == HierarchicalLayoutNodeType.Regular ||
                    nodeContext.Type == HierarchicalLayoutNodeType.GroupBegin ||
                    nodeContext.Type == HierarchicalLayoutNodeType.GroupEnd)
                    break;
                // This parses as (position < border) != before. Example: before true, node at 7
                // and group start 4: 7 < 4 is false, which differs from true, so the node is
                // mapped.
                if (nodeContext.Layer >= group.fromLayer.Index && nodeContext.Layer <= group.toLayer.Index &&
                    positions[current.Index] < GetGroupBorder(group, nodeContext.Layer, positions, true) != before)
                {
                    changed = true;
                    groupMap[current] = group.graphNode;
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns the position of the group's first or last node in the given layer. It assumes
        /// the group has at least one node in that layer.
        /// </summary>
        private static int GetGroupBorder(GroupTreeNode group, int layer, int[] positions, bool first)
        {
            // The first or last entry that i71j returns for the layer gives the border position.
            return first ? positions[((Node) group.i71j(layer).First).Index] : positions[((Node) group.i71j(layer).Last).Index];
        }

        /// <summary>
        /// Marks the bend and dummy nodes of edges that have an alternative path, and optionally
        /// records their bend type. Each chain is walked in one direction until the next recursive
        /// bend or real node.
        /// </summary>
        internal void o7HB(LayoutGraph graph, HierarchicalLayoutContext context, YList<Node> nodes,
            IMapper<Node, bool> marked, IMapper<Node, int> bendTypes)
        {
            IMapper<Node, IRectangle> alternativeBounds =
                graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
            IMapper<Edge, IEnumerable<PointD>>
                alternativePaths = graph.Context.GetItemData<IEnumerable<PointD>>(HierarchicalLayout.AlternativeEdgePathDataKey);
            // Without alternative paths, alternative bounds or bend nodes, nothing is marked.
            if (alternativePaths == null || alternativeBounds == null || bendNodes == null) return;
            // Only nodes in the given list can be marked, and visited nodes do not start a walk
            // again.
            FYu<Node> candidates = new FYu<Node>(nodes);
            FYu<Node> visited = new FYu<Node>();
            foreach (Node bendNode in bendNodes)
                if (!visited.JYr(bendNode))
                {
                    // A bend node without an out-edge is walked backward instead.
                    bool forward = bendNode.FirstOutEdge != null;
                    BendType bendType = ((RecursiveEdgeBendNodeContext) context.GetNodeContext(bendNode)).GetBendType();
                    Edge original = context.GetNodeContext(bendNode).AssociatedEdge;
                    // Only chains of originals that have an alternative path are walked.
                    if (alternativePaths[original] != null)
                        for (Node current = bendNode; current != null;)
                        {
                            HierarchicalLayoutNodeContext currentContext = context.GetNodeContext(current);
                            if (currentContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend ||
                                currentContext.Type == HierarchicalLayoutNodeType.Bend)
                            {
                                visited.hYP(current);
                                if (candidates.JYr(current))
                                {
                                    // Marked nodes also record the bend type of the bend node
                                    // where the walk started.
                                    marked[current] = true;
                                    if (bendTypes != null) bendTypes[current] = (int) bendType;
                                }
                            }

                            // The start node never stops the walk; the next recursive bend node or
                            // regular node does.
                            if (!Equals(bendNode, current) && (currentContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend ||
                                                  currentContext.Type == HierarchicalLayoutNodeType.Regular))
                                break;
                            if (forward)
                                current = current.FirstOutEdge != null ? current.FirstOutEdge.Target : null;
                            else
                                current = current.FirstInEdge != null ? current.FirstInEdge.Source : null;
                        }
                }
        }

        /// <summary>
        /// Post-processes routed paths: it clips ends that lead into groups with alternative
        /// bounds, inserts detour points above or below the edge's layer span, and records whether
        /// each edge actually detoured. Type x7Kr and Y7Ko edges are skipped because they never
        /// turn around a group.
        /// </summary>
        internal void G7HC(LayoutGraph graph, HierarchicalLayoutContext context, IMapper<Edge, YList<PointD>> paths,
            double[] layerTops, double[] layerBottoms, bool useAlternativePaths)
        {
            var layers = context.Layers;
            IMapper<Node, IRectangle> alternativeBounds =
                graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
            IMapper<Edge, IEnumerable<PointD>>
                alternativePaths = graph.Context.GetItemData<IEnumerable<PointD>>(HierarchicalLayout.AlternativeEdgePathDataKey);
            // Without paths nothing happens, and detourCells and hasDetour keep what they held.
            if (paths != null)
            {
                // Edges or nodes present in the current layers; a bend node contributes its
                // original edge.
                FYu<LayoutGraphItem> itemsInLayers = new FYu<LayoutGraphItem>();
                for (int layerIndex = 0; layerIndex < layers.Count; layerIndex++)
                    for (ListCell<Node> cell = layers[layerIndex].Nodes.FirstCell; cell != null; cell = cell.Next)
                    {
                        Node node = cell.Info;
                        HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
                        if (nodeContext.Type == HierarchicalLayoutNodeType.RecursiveEdgeBend)
                            itemsInLayers.hYP(nodeContext.AssociatedEdge);
                        else
                            itemsInLayers.hYP(node);
                    }

                // Recreated on each call that has paths.
                detourCells = zaldaNia.Utils.Mappers.CreateMapper<Edge, DetourCells>();
                hasDetour = zaldaNia.Utils.Mappers.CreateMapper<Edge, bool>();
                // recursiveEdges holds originals only, so helpers get no detour entries.
                foreach (Edge edge in recursiveEdges)
                {
                    if (S7Hq(edge) == EdgeCategory.Y7Ko || S7Hq(edge) == EdgeCategory.x7Kr)
                        continue;
                    // Edges whose items all lie outside the current layers are skipped.
                    if (!itemsInLayers.JYr(edge) && !itemsInLayers.JYr(edge.Source) &&
                        !itemsInLayers.JYr(edge.Target))
                        continue;
                    // Paths are fetched lazily from the edge and stored back into the mapper.
                    YList<PointD> path = paths[edge];
                    if (path == null)
                    {
                        path = GraphPathHelpers.GetPathList(edge);
                        paths[edge] = path;
                    }

                    Node source = edge.Source, target = edge.Target;
                    // Only one end is clipped: the source if it has alternative bounds, otherwise
                    // the target.
                    if (alternativeBounds != null)
                    {
                        if (alternativeBounds[source] != null)
                            ClipToGroupBounds(alternativeBounds[source], path, true);
                        else if (alternativeBounds[target] != null)
                            ClipToGroupBounds(alternativeBounds[target], path, false);
                    }

                    AddDetours(path, layerTops, layerBottoms, edge, context);
                    // An alternative edge with a usable alternative path counts as detoured
                    // without checking the cells.
                    if (groupLayers.IsAlternativeEdge(edge) && useAlternativePaths && alternativePaths != null && alternativePaths[edge] != null)
                    {
                        hasDetour[edge] = true;
                    }
                    else
                    {
                        bool detoured = true;
                        DetourCells cells = detourCells[edge];
                        // A two-point path, or one with neither a top nor a bottom cell, counts as
                        // not detoured.
                        if (path.Count == 2 || cells.TopCell == null && cells.BottomCell == null) detoured = false;
                        hasDetour[edge] = detoured;
                    }
                }
            }
        }

        /// <summary>
        /// Clears both per-edge maps that G7HC fills; v7Hz then reports false.
        /// </summary>
        internal void c7H4()
        {
            hasDetour = null;
            detourCells = null;
        }

        internal bool v7Hz(Edge edge)
        {
            return hasDetour != null && hasDetour[edge];
        }

        /// <summary>
        /// Moves the end point so it meets the group's top edge on the line between the far end and
        /// the group's center. For example, bounds (0,100,40,60), a first point (10,50) and center
        /// line y=130 give x = 10 + 10·(80/110) ≈ 17.3. Only the cell at the clipped end is
        /// replaced.
        /// </summary>
        private static void ClipToGroupBounds(IRectangle bounds, YList<PointD> path, bool atSource)
        {
            if (atSource)
            {
                PointD first = path.First;
                // Only a source that lies above the group's top is clipped.
                if (first.Y >= bounds.Y) return;
                PointD groupBottom = new PointD(bounds.X + bounds.Width * 0.5, bounds.Y + bounds.Height);
                double centerY = bounds.Y + bounds.Height * 0.5;
                double x = first.X + (groupBottom.X - first.X) * ((centerY - first.Y) / (groupBottom.Y - first.Y));
                path.FirstCell.Info = new PointD(x, bounds.Y);
            }
            else
            {
                PointD last = path.Last;
                // Only a target that lies below the group's bottom is clipped.
                if (last.Y <= bounds.Y + bounds.Height) return;
                PointD groupTop = new PointD(bounds.X + bounds.Width * 0.5, bounds.Y);
                double centerY = bounds.Y + bounds.Height * 0.5;
                // Example: bounds (0,100,40,60) and a last point (30,200) give centerY 130 and x =
                // 20 + 10·(30/100) = 23, so the end moves to (23,100).
                double x = groupTop.X + (last.X - groupTop.X) * ((centerY - groupTop.Y) / (last.Y - groupTop.Y));
                path.LastCell.Info = new PointD(x, bounds.Y);
            }
        }

        private int GetMinEdgeLayer(Edge edge, HierarchicalLayoutContext context)
        {
            // Stays int.MaxValue when no bend node or end is in the graph.
            int minLayer = int.MaxValue;
            foreach (Node bendNode in bendNodes)
            {
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(bendNode);
                if (bendNode.Graph != null && Equals(nodeContext.AssociatedEdge, edge)) minLayer = System.Math.Min(minLayer, nodeContext.Layer);
            }

            // The ends count toward the span only while they are still in the graph.
            if (edge.Source.Graph != null) minLayer = System.Math.Min(minLayer, context.GetNodeContext(edge.Source).Layer);
            if (edge.Target.Graph != null) minLayer = System.Math.Min(minLayer, context.GetNodeContext(edge.Target).Layer);
            return minLayer;
        }

        private int GetMaxEdgeLayer(Edge edge, HierarchicalLayoutContext context)
        {
            // Mirror of GetMinEdgeLayer with the maximum.
            int maxLayer = int.MinValue;
            foreach (Node bendNode in bendNodes)
            {
                HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(bendNode);
                if (bendNode.Graph != null && Equals(nodeContext.AssociatedEdge, edge)) maxLayer = System.Math.Max(maxLayer, nodeContext.Layer);
            }

            if (edge.Source.Graph != null) maxLayer = System.Math.Max(maxLayer, context.GetNodeContext(edge.Source).Layer);
            if (edge.Target.Graph != null) maxLayer = System.Math.Max(maxLayer, context.GetNodeContext(edge.Target).Layer);
            return maxLayer;
        }

        /// <summary>
        /// Looks for a horizontal run that forms a valley (top segment) or a hill (bottom segment),
        /// or failing that a single peak point. When a detour is needed, it pushes the run 1 unit
        /// beyond the outermost layer edge of the edge's whole layer span. For example, layer tops
        /// 40, 20 and 35 put the top detour at y = 19.
        /// </summary>
        private void AddDetours(YList<PointD> path, double[] layerTops, double[] layerBottoms, Edge edge,
            HierarchicalLayoutContext context)
        {
            // A path with fewer than 3 points has no bend to detour.
            if (path.Count < 3) return;
            // The layer span covers the edge's live bend nodes and ends.
            int minLayer = GetMinEdgeLayer(edge, context), maxLayer = GetMaxEdgeLayer(edge, context);
            double top = layerTops[minLayer], bottom = layerBottoms[minLayer];
            for (int layer = minLayer + 1; layer <= maxLayer; layer++)
            {
                top = System.Math.Min(top, layerTops[layer]);
                bottom = System.Math.Max(bottom, layerBottoms[layer]);
            }

            // Candidate level runs and single peaks for both sides, found in one scan.
            ListCell<PointD> topSegment = null, bottomSegment = null, topPeak = null, bottomPeak = null;
            int topSegmentIndex = -1, bottomSegmentIndex = -1;
            bool topInserted = false, bottomInserted = false;
            // Each step looks at the previous point, the current point, the next one, and the one
            // after that.
            PointD previous = path.FirstCell.Info;
            int index = 1;
            for (ListCell<PointD> cell = path.FirstCell.Next; cell != null; cell = cell.Next)
            {
                PointD point = cell.Info;
                if (cell.Next != null)
                {
                    PointD next = cell.Next.Info;
                    // A 0.1 tolerance treats nearly equal y values as the same level, so rounding
                    // noise does not create false peaks.
                    if (previous.Y - 0.1 > point.Y && next.Y - 0.1 > point.Y)
                        topPeak = cell;
                    else if (bottomPeak == null && previous.Y + 0.1 < point.Y && next.Y + 0.1 < point.Y) bottomPeak = cell;
                    // A level run needs a point on both sides of it.
                    if (cell.Next.Next != null)
                    {
                        PointD afterNext = cell.Next.Next.Info;
                        double minY = System.Math.Min(point.Y, next.Y);
                        double maxY = System.Math.Max(point.Y, next.Y);
                        // A level run whose neighbors both have greater y lies above them. A later
                        // match replaces an earlier one, so the last such run is kept.
                        if (System.Math.Abs(point.Y - next.Y) < 0.1 && previous.Y > maxY && afterNext.Y > maxY)
                        {
                            topSegment = cell;
                            topSegmentIndex = index;
                        }

                        // The first run whose neighbors both have smaller y is kept. It is stored
                        // by its second point, with index + 1.
                        if (bottomSegment == null && System.Math.Abs(point.Y - next.Y) < 0.1 && previous.Y < minY && afterNext.Y < minY)
                        {
                            bottomSegment = cell.Next;
                            bottomSegmentIndex = index + 1;
                        }
                    }
                }

                previous = cell.Info;
                index++;
            }

            // 0 when RouteAcrossGroups recorded no direction.
            int direction = detourDirections[edge];
            // If both segments are found, only the one matching the recorded detour direction
            // survives. Without a direction, a segment that lies on the wrong side of the other is
            // dropped.
            if (topSegment != null && topSegmentIndex <= bottomSegmentIndex && direction != 1) topSegment = null;
            // Traces: a top run at index 2 and a bottom run at 5 with direction 0 drop both;
            // direction 1 keeps only the top, direction 2 only the bottom. With only a top run,
            // bottomSegmentIndex is -1 and the top survives. With only a bottom run, 5 >= -1 drops
            // it unless the direction is 2.
            if (bottomSegment != null && bottomSegmentIndex >= topSegmentIndex && direction != 2) bottomSegment = null;
            if (topSegment != null)
            {
                PointD first = topSegment.Info, second = topSegment.Next.Info;
                // The run is lifted only when both of its points lie below the span's top.
                if (first.Y > top && second.Y > top)
                {
                    topInserted = true;
                    // Example: the run (10,50)–(40,50) with top 20 becomes (10,50), (10,19),
                    // (40,19), (40,50).
                    ListCell<PointD> inserted = path.InsertAfter(new PointD(first.X, top - 1), topSegment);
                    path.InsertAfter(new PointD(second.X, top - 1), inserted);
                }
            }

            if (bottomSegment != null)
            {
                // bottomSegment is the run's second point, so Previous is its first.
                PointD first = bottomSegment.Previous.Info, second = bottomSegment.Info;
                if (first.Y < bottom && second.Y < bottom)
                {
                    bottomInserted = true;
                    // Example: the run (10,80)–(40,80) with bottom 120 becomes (10,80), (10,121),
                    // (40,121), (40,80).
                    ListCell<PointD> inserted = path.InsertAfter(new PointD(first.X, bottom + 1), bottomSegment.Previous);
                    path.InsertAfter(new PointD(second.X, bottom + 1), inserted);
                }
            }

            // When points were inserted, the stored cell is moved onto the inserted run, so W7K7
            // splits the path at the detour itself.
            DetourCells cells = new DetourCells(topInserted ? topSegment.Next : topSegment, topPeak, bottomInserted ? bottomSegment.Previous : bottomSegment, bottomPeak);
            detourCells[edge] = cells;
        }

        /// <summary>
        /// Returns the part of a detoured path that belongs to one bend type. Source takes the path
        /// up to the detour, Target takes the part after it, and Middle takes the piece between the
        /// bottom and top cells. A middle request with only one cell falls back to the side that
        /// exists.
        /// </summary>
        internal YList<PointD> W7K7(Edge edge, BendType bendType, YList<PointD> path)
        {
            // cells can be null for an edge that AddDetours did not process. hasAny is then false,
            // and the full path is returned.
            DetourCells cells = detourCells[edge];
            ListCell<PointD> bottomCell = cells?.BottomCell, topCell = cells?.TopCell;
            bool hasAny = bottomCell != null || topCell != null;
            bool hasBoth = bottomCell != null && topCell != null;
            BendType effectiveType;
            int direction = detourDirections[edge];
            // At the end the detour starts from, and with both cells present, the end piece is
            // treated as a middle piece.
            if (direction == 1 && bendType == BendType.Source && hasBoth) effectiveType = BendType.Middle;
            else if (direction == 2 && bendType == BendType.Target && hasBoth) effectiveType = BendType.Middle;
            else effectiveType = bendType;
            YList<PointD> result;
            if (effectiveType == BendType.Source && hasAny)
            {
                result = new YList<PointD>();
                ListCell<PointD> end;
                if (bottomCell != null)
                {
                    // The end cell is excluded. A segment split stops before the bottom cell,
                    // while a peak split keeps the peak by stopping at its next cell.
                    end = cells.BottomFromPeak ? bottomCell.Next : bottomCell;
                }
                else
                {
                    // With only a top cell, the source piece runs through that cell.
                    end = topCell.Next;
                }

                for (ListCell<PointD> cell = path.FirstCell; cell != null && !Equals(cell, end); cell = cell.Next)
                    result.Add(cell.Info);
            }
            else if (effectiveType == BendType.Target && hasAny)
            {
                result = new YList<PointD>();
                ListCell<PointD> start;
                if (topCell != null)
                {
                    // For a segment, the target piece starts after the top cell; for a peak, it
                    // starts at the peak.
                    start = cells.TopFromPeak ? topCell : topCell.Next;
                }
                else
                {
                    start = bottomCell;
                }

                for (ListCell<PointD> cell = start; cell != null; cell = cell.Next)
                    result.Add(cell.Info);
            }
            else if (effectiveType == BendType.Middle)
            {
                if (hasBoth)
                {
                    // The middle piece runs from the bottom cell through the top cell, both
                    // included.
                    result = new YList<PointD>();
                    for (ListCell<PointD> cell = bottomCell; cell != null && !Equals(cell, topCell.Next); cell = cell.Next)
                        result.Add(cell.Info);
                }
                else
                {
                    // hasBoth is false here, so the recursive call returns a Source or Target
                    // piece without recursing again.
                    if (topCell != null) return W7K7(edge, BendType.Source, path);
                    return W7K7(edge, BendType.Target, path);
                }
            }
            else
            {
                // The same list object as the input, not a copy.
                result = path;
            }

            return result;
        }

        /// <summary>
        /// Holds the split points for W7K7. A segment cell wins over a peak cell, and the FromPeak
        /// flags record which one was used, because the split offset differs by one cell.
        /// </summary>
        private sealed class DetourCells
        {
            /// <summary>
            /// The split point on the top side, taken from a level run or a peak.
            /// </summary>
            internal readonly ListCell<PointD> TopCell;

            internal readonly ListCell<PointD> BottomCell;

            /// <summary>
            /// true when TopCell came from a peak instead of a level run; BottomFromPeak means the
            /// same for BottomCell.
            /// </summary>
            internal readonly bool TopFromPeak;

            internal readonly bool BottomFromPeak;

            /// <summary>
            /// When neither a run nor a peak exists on a side, that cell stays null and its flag
            /// stays false.
            /// </summary>
            public DetourCells(ListCell<PointD> topSegment, ListCell<PointD> topPeak, ListCell<PointD> bottomSegment, ListCell<PointD> bottomPeak)
            {
                if (topSegment != null)
                {
                    TopCell = topSegment;
                    TopFromPeak = false;
                }
                else if (topPeak != null)
                {
                    TopCell = topPeak;
                    TopFromPeak = true;
                }

                if (bottomSegment != null)
                {
                    BottomCell = bottomSegment;
                    BottomFromPeak = false;
                }
                else if (bottomPeak != null)
                {
                    BottomCell = bottomPeak;
                    BottomFromPeak = true;
                }
            }
        }
    }
}
