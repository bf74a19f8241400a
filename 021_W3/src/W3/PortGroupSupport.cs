/*
 * Groups edge ends that share a node and a port group id so the hierarchical layout gives them one
 * common port candidate. The port group id mappers present at construction are kept;
 * ApplyEdgeGroupIds may replace them with mappers that fall back to edge group ids, and
 * RestorePortGroupData puts the kept ones back. CreatePortGroups builds PortGroups for regular
 * nodes, picks a leader per group and registers leader mappers; AssignPortCandidates then derives
 * a candidate from each leader, gives it to every edge of the group and removes those mappers.
 * Group nodes are handled by AssignGroupNodePortCandidates, which also sets and clears the
 * direct-routing flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using LayoutKeys = zaldaNia.Layout.LayoutKeys;
using LayoutPortCandidate = zaldaNia.Layout.LayoutPortCandidate;
using NodePortCandidates = zaldaNia.Layout.NodePortCandidates;
using PortSides = zaldaNia.Layout.PortSides;

namespace W3
{
    /// <summary>
    /// Holds per-node port groups between CreatePortGroups and AssignPortCandidates, so one
    /// instance must serve both calls; otherwise AssignPortCandidates finds no groups.
    /// </summary>
    sealed class PortGroupSupport
    {
	    private readonly LayoutGraph graph;
	    /// <summary>
	    /// Source port group id mapper registered when this instance was created, or null; it
	    /// overrides per edge in ApplyEdgeGroupIds and is what RestorePortGroupData registers
	    /// again.
	    /// </summary>
	    private readonly IMapper<Edge, object> originalSourcePortGroupIds;
	    private readonly IMapper<Edge, object> originalTargetPortGroupIds;
	    /// <summary>
	    /// Filled only by CreatePortGroups and only for nodes of type Regular; other nodes map to
	    /// null and are skipped by AssignPortCandidates.
	    /// </summary>
	    private readonly IMapper<Node, List<PortGroup>> nodePortGroups;

	    public PortGroupSupport(LayoutGraph layoutGraph)
	    {
		    this.graph = layoutGraph;
            // Read before any other method can replace the registered data, so later calls can
            // tell the caller's mapper from a substituted one.
            originalSourcePortGroupIds = layoutGraph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
		    originalTargetPortGroupIds = layoutGraph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
		    nodePortGroups = zaldaNia.Utils.Mappers.CreateMapper<Node, List<PortGroup>>();
	    }

	    /// <summary>
	    /// Undoes ApplyEdgeGroupIds for each end separately. Nothing changes when no mapper is
	    /// registered or the registered one is still the original; otherwise the original is
	    /// registered again, or the key is removed when there was no original.
	    /// </summary>
	    public void RestorePortGroupData() {
		    var sourceData = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
		    // Reference comparison: a mapper substituted by ApplyEdgeGroupIds is a different
		    // instance even when it yields the same ids.
		    if (sourceData != null && sourceData != originalSourcePortGroupIds) {
			    if (originalSourcePortGroupIds == null) {
				    graph.Context.Remove<object>(LayoutKeys.SourcePortGroupIdDataKey);
			    }
			    else {
				    graph.Context.AddItemData(LayoutKeys.SourcePortGroupIdDataKey, originalSourcePortGroupIds);
			    }
		    }
		    var targetData = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
		    if (targetData != null && targetData != originalTargetPortGroupIds) {
			    if (originalTargetPortGroupIds == null) {
				    graph.Context.Remove<object>(LayoutKeys.TargetPortGroupIdDataKey);
			    }
			    else {
				    graph.Context.AddItemData(LayoutKeys.TargetPortGroupIdDataKey, originalTargetPortGroupIds);
			    }
		    }
	    }

        /// <summary>
        /// Makes edge group ids act as port group ids. For each end with an edge group id mapper,
        /// registers either that mapper itself, when no original port group ids exist, or a
        /// delegate that prefers the original id per edge. Example: an edge with original source
        /// port group "A" and source edge group "B" gets "A"; one with no original source id gets
        /// "B".
        /// </summary>
        public void ApplyEdgeGroupIds()
        {
	        var sourceEdgeGroupIdMapper = graph.Context.GetItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey);
            if (sourceEdgeGroupIdMapper != null) {
                var sourceMapper = originalSourcePortGroupIds == null ? sourceEdgeGroupIdMapper : 
                    Mappers.FromDelegate<Edge, object>(edge => originalSourcePortGroupIds[edge] ?? sourceEdgeGroupIdMapper[edge], null);
                graph.Context.AddItemData(LayoutKeys.SourcePortGroupIdDataKey, sourceMapper);
            }
	        var targetEdgeGroupIdMapper = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
	        if (targetEdgeGroupIdMapper != null) {
		        var targetMapper = originalTargetPortGroupIds == null ? targetEdgeGroupIdMapper : 
			        Mappers.FromDelegate<Edge, object>(edge => originalTargetPortGroupIds[edge] ?? targetEdgeGroupIdMapper[edge], null);
		        graph.Context.AddItemData(LayoutKeys.TargetPortGroupIdDataKey, targetMapper);
	        }
        }

        /// <summary>
        /// Gives every edge of each multi-edge port group the candidate computed for the group
        /// leader at that node. Relies on nodePortGroups filled by CreatePortGroups and returns
        /// early when neither end has port group ids. Afterwards the leader mappers registered by
        /// CreatePortGroups are removed, so they exist only between the two calls.
        /// </summary>
        public void AssignPortCandidates(HierarchicalLayoutContext context)
        {
            IMapper<Edge, object> sourcePortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
            IMapper<Edge, object> targetPortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
            ItemFactory itemFactory = context.ItemFactory;
            i7fV partitionData = i7fV.Get(graph);
            if (sourcePortGroupIds == null && targetPortGroupIds == null) {
                return;
            }
            foreach (Node node in graph.Nodes) {
                List<PortGroup> groups = nodePortGroups[node];
                if (groups != null) {
                    foreach (PortGroup group in groups) {
                        // A single-edge group keeps its own candidate untouched.
                        if (group.Count > 1) {
                            Edge leader = group.Leader;
                            LayoutPortCandidate candidate = GetPortCandidate(leader, node, context, partitionData);
                            foreach (Edge groupEdge in group.GetEdges()) {
                                bool atSource = groupEdge.Source == node;
                                // With a concrete candidate each follower takes the leader's port
                                // offset at this node, so all edges of the group meet at one
                                // point; the leader keeps its own offset.
                                if (groupEdge != leader && candidate.IsConcrete) {
                                    // The offset comes from whichever end of the leader lies at
                                    // this node, which can differ from the follower's end: a
                                    // leader leaving the node can hand its source offset to a
                                    // follower entering it.
                                    PointD portOffset = leader.Source == node ? leader.SourcePortOffset : leader.TargetPortOffset;
                                    if (atSource) {
                                        groupEdge.SourcePortOffset = portOffset;
                                    }
                                    else {
                                        groupEdge.TargetPortOffset = portOffset;
                                    }
                                }
                                // Applied to the leader too, so it also receives a candidate built
                                // here when it had none or an all-sides one.
                                itemFactory.SetSelectedPortCandidate(groupEdge, atSource, candidate);
                            }
                        }
                    }
                }
            }
            graph.Context.Remove<Edge>(SourceLeaderDataKey);
            graph.Context.Remove<Edge>(TargetLeaderDataKey);
        }

        /// <summary>
        /// Returns the selected candidate at node when it is limited to fewer than all sides.
        /// Otherwise builds a free candidate whose side follows the opposite node: Bottom for a
        /// later layer, Top for an earlier one. Example: node in layer 2, opposite in layer 5 gives
        /// difference 3 and so Bottom. Same-layer edges get Top or Bottom by UpperSameLayerEdge
        /// when node has a tabular group in partitionData, else Right or Left by center x.
        /// </summary>
        private static LayoutPortCandidate GetPortCandidate(Edge edge, Node node, HierarchicalLayoutContext context, i7fV partitionData)
        {
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            bool atSource = edge.Source == node;
            LayoutPortCandidate layoutPortCandidate = atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;
            if (layoutPortCandidate != null && !layoutPortCandidate.IsOnAllSides)
            {
                return layoutPortCandidate;
            }
            // True only for an existing concrete all-sides candidate; it is passed to CreateFree
            // so the new candidate carries it over.
            bool direction = layoutPortCandidate != null && layoutPortCandidate.IsOnAllSides && layoutPortCandidate.IsConcrete;
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            Node opposite = edge.Opposite(node);
            int layerDifference = context.GetNodeContext(opposite).Layer - nodeContext.Layer;
            if (layerDifference > 0)
            {
                return LayoutPortCandidate.CreateFree(PortSides.Bottom, direction, edge, atSource);
            }
            if (layerDifference < 0)
            {
                return LayoutPortCandidate.CreateFree(PortSides.Top, direction, edge, atSource);
            }
            // The expression picks the end at node, so this tests node itself.
            if (partitionData != null && partitionData.GetTabularGroup(atSource ? edge.Source : edge.Target) != null)
            {
                return LayoutPortCandidate.CreateFree((edgeContext.UpperSameLayerEdge ? PortSides.Top : PortSides.Bottom), direction, edge, atSource);
            }
            // Equal centers fall through to Left.
            if (node.Layout.CenterX < opposite.Layout.CenterX)
            {
                return LayoutPortCandidate.CreateFree(PortSides.Right, direction, edge, atSource);
            }
            return LayoutPortCandidate.CreateFree(PortSides.Left, direction, edge, atSource);
        }

        /// <summary>
        /// Key for bucketing an edge end at node by its port group; null for self loops and for
        /// ends without a port group, so such ends join no group. The id comes from the source end
        /// when node is the source, else from the target end.
        /// </summary>
        internal static GroupKey CreateGroupKey(Node node, Edge e, HierarchicalLayoutContext context)
        {
            if (e.SelfLoop)
            {
                return null;
            }
            object groupId = e.Source == node ? context.GetEdgeContext(e).SourcePortGroup : context.GetEdgeContext(e).TargetPortGroup;
            if (groupId != null)
            {
                return new GroupKey(node, groupId);
            }
            return null;
        }

        /// <summary>
        /// Does nothing unless U7Rm holds. After HideGroups, UnhideGroups is called on both later exits.
        /// </summary>
        public void AssignGroupNodePortCandidates(HierarchicalLayoutContext context, GroupingSupport groupInfo, IMapper<Edge, bool> directSourceEdges, IMapper<Edge, bool> directTargetEdges)
        {
            // Returning before HideGroups means every HideGroups call below is matched by an
            // UnhideGroups.
            if (!groupInfo.HasGroups)
            {
                return;
            }
            ItemFactory itemFactory = context.ItemFactory;
            groupInfo.HideGroups();
            RecursiveEdgeSupport edgeInfo = RecursiveEdgeSupport.GetInstance(graph);
            // First pass marks edges running directly between a group node and its own content;
            // these flags are set even when no port group ids exist, and true values already
            // present are never reset here.
            foreach (Edge edge in graph.Edges)
            {
                bool directGroupContentEdgeRouting = context.GetEdgeContext(edge).EdgeDescriptor.DirectGroupContentEdgeRouting;
                bool excluded = edgeInfo != null && edgeInfo.E7Ht(edge);
                Node target = edge.Target;
                Node source = edge.Source;
                // An edge gets a direct flag at an end only if that end is a group node that, by
                // IsDescendant, holds the other end, and only if the edge is not excluded by edgeInfo.
                if (directGroupContentEdgeRouting && !excluded)
                {
                    if (groupInfo.IsGroupNode(source) && groupInfo.IsDescendant(target, source))
                    {
                        directSourceEdges[edge] = true;
                    }
                    if (groupInfo.IsGroupNode(target) && groupInfo.IsDescendant(source, target))
                    {
                        directTargetEdges[edge] = true;
                    }
                }
            }
            IMapper<Edge, object> sourcePortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
            IMapper<Edge, object> targetPortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
            // Port group handling needs ids at one end at least; the direct flags set above are
            // kept either way.
            if (sourcePortGroupIds == null && targetPortGroupIds == null)
            {
                groupInfo.UnhideGroups();
                return;
            }
            IMapper<Node, NodePortCandidates> nodePortCandidates = graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
            PortCandidateAssigner candidateProvider = new PortCandidateAssigner(context, nodePortCandidates);
            // Keys include the node, so sharing this dictionary across all group nodes cannot mix
            // edges of different nodes.
            Myk<GroupKey, YList<Edge>> edgesByKey = new Myk<GroupKey, YList<Edge>>();
            IMapper<Edge, double?> directedness = graph.Context.GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);
            foreach (Node node in graph.Nodes)
            {
                if (!groupInfo.IsGroupNode(node))
                {
                    continue;
                }
                // Holds each new list once, in the order its key was first met at this node.
                List<YList<Edge>> edgeLists = new List<YList<Edge>>();
                foreach (Edge nodeEdge in node.Edges)
                {
                    GroupKey key = CreateGroupKey(node, nodeEdge, context);
                    if (key != null)
                    {
                        YList<Edge> groupEdges = edgesByKey[key];
                        if (groupEdges == null)
                        {
                            groupEdges = new YList<Edge>();
                            edgesByKey[key] = groupEdges;
                            edgeLists.Add(groupEdges);
                        }
                        groupEdges.Add(nodeEdge);
                    }
                }
                GroupTreeNode layers = groupInfo.GetGroupData(node);
                foreach (YList<Edge> item in edgeLists)
                {
                    // A single edge in a port group needs no shared candidate.
                    if (item.Count <= 1)
                    {
                        continue;
                    }
                    PortSides portSides = DetermineGroupSide(item, node, context, groupInfo, directedness);
                    int averageLayer = CalculateAverageLayer(node, item, context, groupInfo);
                    Edge first = item.First;
                    // The first edge of the list drives the shared candidate; the computed side
                    // and average layer matter only when that edge has no candidate limited to
                    // fewer sides.
                    LayoutPortCandidate layoutPortCandidate = CreateGroupPortCandidate(layers, first, context, candidateProvider, averageLayer, portSides);
                    // Collects the SourceGroup or TargetGroup values of non-direct members; a
                    // direct member sharing one of these loses its direct flag, so members of one
                    // port group are not split between direct and regular routing.
                    HashSet<object> regularGroups = new HashSet<object>();
                    YList<Edge> directEdges = new YList<Edge>();
                    foreach (Edge groupEdge in item)
                    {
                        bool atSource = groupEdge.Source == node;
                        itemFactory.SetSelectedPortCandidate(groupEdge, atSource, layoutPortCandidate);
                        HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(groupEdge);
                        object group = (atSource ? edgeContext.SourceGroup : edgeContext.TargetGroup);
                        bool direct = (atSource ? directSourceEdges[groupEdge] : directTargetEdges[groupEdge]);
                        if (group != null)
                        {
                            if (direct)
                            {
                                directEdges.Add(groupEdge);
                            }
                            else
                            {
                                regularGroups.Add(group);
                            }
                        }
                    }
                    // With no regular member there is nothing to conflict with, so the direct
                    // flags stay.
                    if (W3.CollectionUtil.IsNullOrEmpty<object>(regularGroups))
                    {
                        continue;
                    }
                    // Example: members e1 (direct, group G) and e2 (not direct, group G) give
                    // regularGroups {G}, so e1 loses its direct flag at this end; a direct member
                    // with group H stays direct.
                    foreach (Edge directEdge in directEdges)
                    {
                        bool atSource = directEdge.Source == node;
                        object group = (atSource ? context.GetEdgeContext(directEdge).SourceGroup : context.GetEdgeContext(directEdge).TargetGroup);
                        if (!regularGroups.Contains(group))
                        {
                            continue;
                        }
                        if (atSource)
                        {
                            directSourceEdges[directEdge] = false;
                        }
                        else
                        {
                            directTargetEdges[directEdge] = false;
                        }
                    }
                }
            }
            groupInfo.UnhideGroups();
        }

        /// <summary>
        /// Chooses Top or Bottom for a port group at a group node. The first member whose selected
        /// candidate lies on the top or bottom side decides at once. Otherwise each member votes by
        /// where its opposite end lies relative to the group's layer span, except members with
        /// directedness 0. The majority wins; a tie, including no votes, gives Any.
        /// </summary>
        private static PortSides DetermineGroupSide(YList<Edge> edges, Node node, HierarchicalLayoutContext context, GroupingSupport groupInfo, IMapper<Edge, double?> directednessMapper)
        {
            GroupTreeNode layers = groupInfo.GetGroupData(node);
            int topLayer = layers.fromLayer.Index;
            int bottomLayer = layers.toLayer.Index;
            int topCount = 0;
            int bottomCount = 0;
            foreach (Edge edge in edges)
            {
                HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
                bool atSource = edge.Source == node;
                LayoutPortCandidate layoutPortCandidate = (atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate);
                if (layoutPortCandidate != null && (layoutPortCandidate.IsOnTopSide || layoutPortCandidate.IsOnBottomSide))
                {
                    return layoutPortCandidate.Side;
                }
                double? directedness = directednessMapper == null ? null : directednessMapper[edge];
                // A missing mapper or missing value counts as 1.0, so only an explicit 0.0
                // excludes the edge.
                if ((directedness ?? 1.0) != 0.0)
                {
                    bool reversed = edgeContext.Reversed;
                    int[] range = GetLayerRange(atSource ? edge.Target : edge.Source, context, groupInfo);
                    // An opposite range wholly before the group's first layer votes Top; wholly
                    // after its last layer votes Bottom.
                    if (range[1] < topLayer)
                    {
                        topCount++;
                    }
                    else if (range[0] > bottomLayer)
                    {
                        bottomCount++;
                    }
                    else if (edgeContext.EdgeDescriptor.DirectGroupContentEdgeRouting && ((atSource && groupInfo.IsDescendant(edge.Target, node)) || (!atSource && groupInfo.IsDescendant(edge.Source, node))))
                    {
                        // atSource == !reversed holds for the source end of a non-reversed edge or
                        // the target end of a reversed one; with direct routing into the group's
                        // own content such ends vote Top and the others Bottom.
                        if (atSource == !reversed)
                        {
                            topCount++;
                        }
                        else
                        {
                            bottomCount++;
                        }
                    }
                    else if (atSource == !reversed)
                    {
                        // Overlapping ranges outside that case vote the other way: the same ends
                        // vote Bottom.
                        bottomCount++;
                    }
                    else
                    {
                        topCount++;
                    }
                }
            }
            if (topCount > bottomCount)
            {
                return PortSides.Top;
            }
            if (topCount < bottomCount)
            {
                return PortSides.Bottom;
            }
            return PortSides.Any;
        }

        /// <summary>
        /// Builds the candidate shared by a port group at a group node. The edge's selected
        /// candidate is used, or one from candidateProvider when none is selected and modifiable
        /// ones exist; a candidate limited to fewer than all sides is returned unchanged. Otherwise
        /// the side comes from side or, for Any, from averageLayer against the group's layer span;
        /// a concrete all-sides candidate keeps its settings through WithSide, anything else
        /// becomes a free candidate.
        /// </summary>
        private LayoutPortCandidate CreateGroupPortCandidate(GroupTreeNode layers, Edge edge, HierarchicalLayoutContext context, PortCandidateAssigner candidateProvider, int averageLayer, PortSides side)
        {
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            // layers.graphNode is the group node, so this tells which end of edge sits on the
            // group.
            bool atSource = edge.Source == layers.graphNode;
            LayoutPortCandidate layoutPortCandidate = (atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate);
            if (layoutPortCandidate == null && candidateProvider.HasModifiablePortCandidates(edge, atSource))
            {
                layoutPortCandidate = candidateProvider.AssignPortCandidateForEdge(edge, atSource);
            }
            if (layoutPortCandidate != null && !layoutPortCandidate.IsOnAllSides)
            {
                return layoutPortCandidate;
            }
            bool direction = layoutPortCandidate != null && layoutPortCandidate.IsOnAllSides && layoutPortCandidate.IsConcrete;
            if (side != PortSides.Any)
            {
                if (!direction)
                {
                    return LayoutPortCandidate.CreateFree(side, 0.0, 1, null);
                }
                return layoutPortCandidate.WithSide(side);
            }
            int topLayer = layers.fromLayer.Index;
            int bottomLayer = layers.toLayer.Index;
            PortSides portSides;
            if (averageLayer < topLayer)
            {
                portSides = PortSides.Top;
            }
            else if (averageLayer > bottomLayer)
            {
                portSides = PortSides.Bottom;
            }
            else
            {
                // Inside the span the nearer boundary wins and a tie gives Bottom. Example: span 2
                // to 6 with average 3 gives distances 1 and 3, so Top; average 4 gives 2 and 2, so
                // Bottom.
                int topDistance = Math.Abs(topLayer - averageLayer);
                int bottomDistance = Math.Abs(bottomLayer - averageLayer);
                portSides = ((topDistance < bottomDistance) ? PortSides.Top : PortSides.Bottom);
            }
            if (!direction)
            {
                return LayoutPortCandidate.CreateFree(portSides, 0.0, 1, null);
            }
            return layoutPortCandidate.WithSide(portSides);
        }

        /// <summary>
        /// Averages one layer per opposite end over edges, measured against the span of the group
        /// node. Example for span 2 to 6: a plain node in layer 1 adds 1, a group spanning 7 to 9
        /// adds 7, a group spanning 0 to 4 adds 3, the midpoint of the overlap 2 to 4; 11 / 3
        /// floors to 3.
        /// </summary>
        private static int CalculateAverageLayer(Node node, YList<Edge> edges, HierarchicalLayoutContext context, GroupingSupport groupInfo)
        {
            if (edges.tRP == 0)
            {
                return 0;
            }
            GroupTreeNode layers = groupInfo.GetGroupData(node);
            int topLayer = layers.fromLayer.Index;
            int bottomLayer = layers.toLayer.Index;
            double sum = 0.0;
            foreach (Edge edge in edges)
            {
                int[] range = GetLayerRange(edge.Opposite(node), context, groupInfo);
                if (range[0] == range[1])
                {
                    sum += range[0];
                }
                else if (range[0] >= bottomLayer)
                {
                    // A range starting at or after the group's last layer adds its first layer,
                    // the one nearest the group.
                    sum += range[0];
                }
                else if (range[1] <= topLayer)
                {
                    // A range ending at or before the group's first layer adds its last layer,
                    // again the nearest one.
                    sum += range[1];
                }
                else
                {
                    int lower = Math.Max(topLayer, range[0]);
                    int upper = Math.Min(bottomLayer, range[1]);
                    sum += (upper + lower) * 0.5;
                }
            }
            // Flooring turns a fractional average into the earlier layer.
            return (int)Math.Floor(sum / edges.Count);
        }

        /// <summary>
        /// Returns first and last layer index: the group's span for a group node, or the node's own
        /// layer twice, so callers treat both kinds alike.
        /// </summary>
        private static int[] GetLayerRange(Node node, HierarchicalLayoutContext context, GroupingSupport groupInfo)
        {
            int layer;
            if (groupInfo.IsGroupNode(node))
            {
                GroupTreeNode layers = groupInfo.GetGroupData(node);
                return new int[2] { layers.fromLayer.Index, layers.toLayer.Index };
            }
            layer = context.GetNodeContext(node).Layer;
            return new int[2] { layer, layer };
        }

        /// <summary>
        /// Buckets the edges of each regular node by CreateGroupKey into PortGroups and records,
        /// for each non-leader member of a group of two or more, its leader at that end. The leader
        /// mappers are registered before the loop, so they exist, possibly empty, whenever port
        /// group ids do, until AssignPortCandidates removes them.
        /// </summary>
        public void CreatePortGroups(HierarchicalLayoutContext context)
        {
            IMapper<Edge, object> sourcePortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
            IMapper<Edge, object> targetPortGroupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
            if (sourcePortGroupIds == null && targetPortGroupIds == null) {
                return;
            }
            IMapper<Edge, Edge> sourceLeaders = zaldaNia.Utils.Mappers.CreateEdgeMapper<Edge>();
            graph.Context.AddItemData<Edge>(SourceLeaderDataKey, sourceLeaders);
            IMapper<Edge, Edge> targetLeaders = zaldaNia.Utils.Mappers.CreateEdgeMapper<Edge>();
            graph.Context.AddItemData<Edge>(TargetLeaderDataKey, targetLeaders);
            Myk<GroupKey, PortGroup> groupsByKey = new Myk<GroupKey, PortGroup>();
            foreach (Node item in graph.Nodes) {
                // Nodes of other types get no list, so AssignPortCandidates leaves their edges
                // alone.
                if (context.GetNodeContext(item).Type == HierarchicalLayoutNodeType.Regular) {
                    List<PortGroup> list = new List<PortGroup>();
                    // A fresh list replaces any earlier one, so a repeated call rebuilds the
                    // groups for this node.
                    nodePortGroups[item] = list;
                    foreach (Edge nodeEdge in item.Edges) {
                        var key = CreateGroupKey(item, nodeEdge, context);
                        if (key != null) {
                            var group = groupsByKey[key];
                            if (group == null) {
                                group = new PortGroup(item, context);
                                groupsByKey[key] = group;
                                list.Add(group);
                            }
                            group.Add(nodeEdge);
                        }
                    }
                    foreach (var portGroup in list) {
                        if (portGroup.Count > 1) {
                            var leader = portGroup.Leader;
                            foreach (Edge groupEdge in portGroup.GetEdges()) {
                                // Followers are stored per end: one leaving the node goes into
                                // sourceLeaders, one entering it into targetLeaders.
                                if (groupEdge != leader) {
                                    if (groupEdge.Source == item) {
                                        sourceLeaders[groupEdge] = leader;
                                    }
                                    else {
                                        targetLeaders[groupEdge] = leader;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Registered by CreatePortGroups and removed by AssignPortCandidates.
        /// </summary>
        internal static readonly EdgeDataKey<Edge> SourceLeaderDataKey = bXdP.CX28;

        internal static readonly EdgeDataKey<Edge> TargetLeaderDataKey = bXdP.qX2P;

        /// <summary>
        /// Edges sharing one port group at one node, plus the leader whose candidate the group will
        /// use. The node's layer is read once at construction and compared with each added edge's
        /// opposite end.
        /// </summary>
        internal sealed class PortGroup
        {
            private readonly Node node;
            private readonly int layer;
            private readonly YList<Edge> edges;
            private readonly HierarchicalLayoutContext context;
            private bool leaderFixed;
            private int lowerCount;
            private int upperCount;
            private int sameLayerCount;
            private Edge leader;

            public PortGroup(Node node, HierarchicalLayoutContext context)
            {
                this.node = node;
                this.layer = context.GetNodeContext(node).Layer;
                this.context = context;
                edges = new YList<Edge>();
            }

            /// <summary>
            /// Chooses the leader as edges arrive. The first edge whose selected candidate is
            /// limited to fewer than all sides becomes leader for good. Until then each edge counts
            /// as same-layer, lower (opposite in a later layer) or upper, and becomes leader when
            /// its count leads: same-layer must beat both others, lower wins ties with both, upper
            /// wins a tie with same-layer but must beat lower. The first edge always becomes
            /// leader.
            /// </summary>
            public void Add(Edge edge)
            {
                if (!this.leaderFixed)
                {
                    if (this.HasFlexibleCandidate(edge))
                    {
                        this.Leader = edge;
                        this.leaderFixed = true;
                    }
                    else
                    {
                        Node opposite = edge.Opposite(this.node);
                        var oppositeLayer = this.context.GetNodeContext(opposite).Layer;
                        var edgeLayer = oppositeLayer - this.layer;
                        if (edgeLayer == 0)
                        {
                            this.sameLayerCount++;
                            if (this.sameLayerCount > this.lowerCount && this.sameLayerCount > this.upperCount)
                            {
                                this.Leader = edge;
                            }
                        }
                        else if (edgeLayer > 0)
                        {
                            this.lowerCount++;
                            if (this.lowerCount >= this.sameLayerCount && this.lowerCount >= this.upperCount)
                            {
                                this.Leader = edge;
                            }
                        }
                        else
                        {
                            // Example: edges arriving lower, upper, upper: the first sets
                            // lowerCount 1 and leads; the second sets upperCount 1, not above
                            // lowerCount, so the leader stays; the third sets 2 and takes over.
                            this.upperCount++;
                            if (this.upperCount >= this.sameLayerCount && this.upperCount > this.lowerCount)
                            {
                                this.Leader = edge;
                            }
                        }
                    }
                }
                this.edges.Add(edge);
            }

            /// <summary>
            /// True when the end at this node already has a selected candidate not on all sides,
            /// the case that fixes the leader in Add.
            /// </summary>
            private bool HasFlexibleCandidate(Edge e)
            {
                bool atSource = e.Source == this.node;
                HierarchicalLayoutEdgeContext edgeContext = this.context.GetEdgeContext(e);
                LayoutPortCandidate layoutPortCandidate = (atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate);
                return layoutPortCandidate != null && !layoutPortCandidate.IsOnAllSides;
            }

            /// <summary>
            /// Returns the live list, not a copy.
            /// </summary>
            public YList<Edge> GetEdges()
            {
                return this.edges;
            }

            public int Count
            {
                get { return this.edges.Count; }
            }

            public Edge Leader
            {
                get { return this.leader; }
                private set { this.leader = value; }
            }
        }

        /// <summary>
        /// Dictionary key pairing a node with a port group id, so equal ids at different nodes form
        /// different groups.
        /// </summary>
        internal class GroupKey
        {
            internal readonly object node;

            internal readonly object groupId;

            internal GroupKey(object node, object groupId)
            {
                this.node = node;
                this.groupId = groupId;
            }

            /// <summary>
            /// Requires the exact same runtime type; node and groupId are compared with their own
            /// Equals, and CreateGroupKey never builds a key with either one null.
            /// </summary>
            public override bool Equals(object o)
            {
                if (this == o)
                {
                    return true;
                }
                if (o == null || this.GetType() != o.GetType())
                {
                    return false;
                }
                GroupKey other = (GroupKey)o;
                return this.node.Equals(other.node) && this.groupId.Equals(other.groupId);
            }

            /// <summary>
            /// Combines the same two fields Equals compares, so equal keys hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCode.Combine(this.node, this.groupId);
            }
        }
    }
}
