using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
using Point = zaldaNia.Geometry.Point;

namespace W3
{
    /// <summary>
    /// Every hook first calls the base behaviour and then adds nothing unless Initialize turned
    /// grouping on.
    /// </summary>
    internal sealed class EdgeGroupingPathSearchExtension : PathSearchExtension
    {
        // maps an entrance with an adjusted enter interval to the original entrance
        private readonly Myk<CellEntrance, CellEntrance> originalEntrances;
        // the adjusted entrances that were used in each path search result
        private readonly Myk<PathSearchResult, IList<CellEntrance>> adjustedEntrances;

        /// <summary>
        /// Groups compare by value (source node, group id, target flag), so a newly built group can
        /// serve as a lookup key that finds the stored instance holding the real edge list.
        /// </summary>
        internal sealed class EdgeGroup
        {
            private readonly Node sourceNode; // optional source node of the edges
            private readonly object groupId; // optional group identifier
            /// <summary>
            /// The only call site, in InitializeGroups, passes false.
            /// </summary>
            private readonly bool isTargetGroup;

            // maintain the original edge order of the edges in this list
            internal readonly List<Edge> Edges;
            // the union of the entrances of all edges in this group
            internal readonly HashSet<CellEntrance> EntranceSet;
            // the same set of group entrances, in insertion order
            internal readonly IList<CellEntrance> Entrances;
            // indicates whether the entrances of the group have been initialized
            internal bool Initialized;

            // the largest minimum first segment length of all edges in this group
            internal double MinimumFirstSegmentLength;

            /// <summary>
            /// Edges starts with room for five edges, and Entrances is filled only alongside
            /// EntranceSet.
            /// </summary>
            internal EdgeGroup(Node sourceNode, object groupId, bool isTargetGroup)
            {
                this.sourceNode = sourceNode;
                this.groupId = groupId;
                this.isTargetGroup = isTargetGroup;
                Edges = new List<Edge>(5);
                EntranceSet = new HashSet<CellEntrance>();
                Entrances = new YList<CellEntrance>();
            }

            /// <summary>
            /// Rejects an entrance whose EnterInterval is null and ignores one already present, so
            /// the set and the ordered list always hold the same elements. For example, adding A,
            /// B, A leaves Entrances as [A, B], and the second call returns false.
            /// </summary>
            public bool AddEntrance(CellEntrance entrance)
            {
                if (entrance.EnterInterval == null)
                {
                    return false;
                }
                bool added = EntranceSet.Add(entrance);
                if (added)
                {
                    Entrances.Add(entrance);
                }
                return added;
            }

            /// <summary>
            /// Removes the entrance from both collections together, keeping them in step; removing
            /// from the list is a linear search.
            /// </summary>
            public bool RemoveEntrance(CellEntrance entrance)
            {
                bool removed = EntranceSet.Remove(entrance);
                if (removed)
                {
                    Entrances.Remove(entrance);
                }
                return removed;
            }

            public List<Edge> GetEdges()
            {
                return Edges;
            }

            /// <summary>
            /// The edge list and the entrances are ignored, so two groups with different edges are
            /// equal when source node, group id and target flag match; null fields count as equal
            /// only to null.
            /// </summary>
            public override bool Equals(object obj)
            {
                if ((object)this == obj)
                {
                    return true;
                }
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }
                EdgeGroup other = (EdgeGroup)obj;
                if (isTargetGroup != other.isTargetGroup)
                {
                    return false;
                }
                if ((groupId != null) ? !groupId.Equals(other.groupId) : (other.groupId != null))
                {
                    return false;
                }
                if ((sourceNode != null) ? !sourceNode.Equals(other.sourceNode) : (other.sourceNode != null))
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Combines the same three fields that Equals compares, so equal groups hash alike and
            /// dictionary lookups in InitializeGroups find the stored instance.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCode.Combine(sourceNode, groupId, isTargetGroup);
            }


        }

        // the mapping from edge to group
        private IMapper<Edge, EdgeGroupingPathSearchExtension.EdgeGroup> edgeToGroup;

        // flag whether we do edge grouping
        private bool edgeGroupingEnabled;

        // the group of the current edge and of the previous edge
        private EdgeGroupingPathSearchExtension.EdgeGroup currentGroup;
        /// <summary>
        /// Holds the group of the last edge started, so InitializeCurrentEdge can tell whether the
        /// group changed between consecutive edges.
        /// </summary>
        private EdgeGroupingPathSearchExtension.EdgeGroup previousGroup;

        /// <summary>
        /// Both maps are created once here; later stages clear them but never replace them.
        /// </summary>
        public EdgeGroupingPathSearchExtension()
        {
            originalEntrances = new Myk<CellEntrance, CellEntrance>();
            adjustedEntrances = new Myk<PathSearchResult, IList<CellEntrance>>();
        }

        /// <summary>
        /// Grouping is turned on only when the layout data provider reports bordered networks;
        /// otherwise edgeToGroup stays null and the other hooks return early.
        /// </summary>
        protected internal override void Initialize(PathSearchConfiguration configuration)
        {
            base.Initialize(configuration);
            edgeGroupingEnabled = configuration.GetLayoutDataProvider().HasBorderedNetworks();
            if (edgeGroupingEnabled)
            {
                // init lookups
                edgeToGroup = zaldaNia.Utils.Mappers.CreateMapper<Edge, EdgeGroupingPathSearchExtension.EdgeGroup>();
                // Must run after edgeToGroup is created, because InitializeGroups writes every
                // grouped edge into it.
                InitializeGroups();
            }
        }

        /// <summary>
        /// Drops the entrance mappings, the group lookup and the per-edge group state when grouping
        /// was on, so the next run starts empty; the base clean-up runs last.
        /// </summary>
        protected internal override void CleanUp()
        {
            if (edgeGroupingEnabled)
            {
                ClearEntranceMappings();
                edgeToGroup = null;
                previousGroup = null;
                currentGroup = null;
            }
            base.CleanUp();
        }

        /// <summary>
        /// Runs in two passes. The first pass groups edges whose bordered-network descriptor exists
        /// and has no group node, keyed by source node and subgraph. For example, edges a→x and a→y
        /// with subgraph S share one group [a→x, a→y], while b→x with S gets its own group. Edges
        /// with no descriptor, or whose descriptor has a group node, get no group.
        /// </summary>
        private void InitializeGroups()
        {
            LayoutGraph graph = Configuration.Graph;
            Myk<EdgeGroup, EdgeGroup> groups = new Myk<EdgeGroup, EdgeGroup>();
            zaldaNia.Layout.Internal.EdgeRoutingData routingData = Configuration.GetLayoutDataProvider();
            foreach (Edge edge in graph.Edges)
            {
                SWMa groupingEdgeDescriptor = routingData.GetBorderedNetwork(edge);
                if (groupingEdgeDescriptor != null && !groupingEdgeDescriptor.HasGroupNode())
                {
                    EdgeGroup group = new EdgeGroup(edge.Source, groupingEdgeDescriptor.GetSubgraph(), false);
                    // The lookup succeeds through value equality, and the stored instance replaces
                    // the temporary one, so all edges of a group add themselves to the same Edges
                    // list.
                    if (groups.ContainsKey(group))
                    {
                        group = groups[group];
                    }
                    else
                    {
                        groups[group] = group;
                    }
                    // Edges are appended in graph.Edges order, which the group's list keeps.
                    group.Edges.Add(edge);
                    edgeToGroup[edge] = group;
                }
            }
            // This pass runs after grouping, so each grouped edge already has its group when
            // GroupEdgeDescriptor reads edgeToGroup in its constructor.
            foreach (Edge edge in graph.Edges)
            {
                EdgeRouterEdgeDescriptor edgeDescriptor = Configuration.EdgeRouter.GetEdgeDescriptor(edge);
                if (edgeToGroup[edge] != null)
                {
                    // The wrapper routes MinimumFirstSegmentLength to the group and every other
                    // setting to the edge's own descriptor. InitializeEdges later casts the
                    // descriptor back to GroupEdgeDescriptor, which depends on this mapping.
                    routingData.MapEdgeDescriptor(edge, new GroupEdgeDescriptor(this, edgeDescriptor, edge));
                }
            }
        }

        /// <summary>
        /// Collects the distinct groups of the current edges. Each group not yet initialized gets
        /// its shared minimum first segment length and its starting entrances, taken from stored
        /// routes of affected edges. The Initialized flag makes this happen once per group object.
        /// </summary>
        protected internal override void InitializeEdges(PathSearchContext context)
        {
            base.InitializeEdges(context);
            if (!edgeGroupingEnabled)
            {
                return;
            }
            PathSearchConfiguration configuration = Configuration;
            if (edgeToGroup != null)
            {
                // The set drops repeated groups, while the list keeps them in the order their
                // first edge appears.
                HashSet<EdgeGroup> visited = new HashSet<EdgeGroup>();
                List<EdgeGroup> groups = new List<EdgeGroup>(2);
                foreach (Edge edge in Context.Edges)
                {
                    EdgeGroup group = edgeToGroup[edge];
                    if (group != null && visited.Add(group))
                    {
                        groups.Add(group);
                    }
                }
                foreach (EdgeGroup group in groups)
                {
                    if (group.Initialized)
                    {
                        continue;
                    }
                    // Takes the largest value from the original descriptors, because the wrapper
                    // would return the group's own value. For example, edges with 10, 25 and 15
                    // give 25.
                    double minimumLength = 0;
                    for (int i = 0; i < group.Edges.Count; i++)
                    {
                        Edge edge = group.Edges[i];
                        EdgeRouterEdgeDescriptor descriptor = ((GroupEdgeDescriptor)configuration.EdgeRouter.GetEdgeDescriptor(edge)).Original;
                        minimumLength = Math.Max(minimumLength, descriptor.MinimumFirstSegmentLength);
                    }
                    // Stored on the group so every wrapper of its edges reports this value from
                    // now on.
                    group.MinimumFirstSegmentLength = minimumLength;
                    for (int i = 0; i < group.Edges.Count; i++)
                    {
                        Edge edge = group.Edges[i];
                        // Edges that are not routed in this run add no entrances to the group.
                        if (!configuration.EdgeRouter.IsAffected(edge))
                        {
                            continue;
                        }
                        EdgeCellRoute edgeInfo = Context.GetPathSearchResults().GetPath(edge);
                        // Edges with no stored route, or whose route has no wW8D, add nothing to
                        // the group.
                        if (edgeInfo != null && edgeInfo.wW8D != null)
                        {
                            ArrayList<CellEntrance> entrances = edgeInfo.wW8D.GetEntrances();
                            for (int j = 0; j < entrances.Size(); j++)
                            {
                                CellEntrance entrance = entrances.Get(j);
                                // Cells that contain the edge's target node, or lie within
                                // node-to-edge distance of it, stay out of the shared entrances;
                                // AddEntrance also drops entrances with a null interval and
                                // duplicates.
                                if (!IsNodeNearCell(entrance.Cell, edge.Target))
                                {
                                    group.AddEntrance(entrance);
                                }
                            }
                        }
                    }
                    // Set even when no entrance was added; an empty Entrances list turns off the
                    // penalty in CalculateStartEntranceCost.
                    group.Initialized = true;
                }
            }
        }

        /// <summary>
        /// currentGroup is null for an edge outside any group. The mappings are cleared whenever
        /// the group differs from the previous edge's group, including changes to or from null and
        /// the first edge. Consecutive edges of one group keep their adjusted entrances.
        /// </summary>
        protected internal override void InitializeCurrentEdge()
        {
            base.InitializeCurrentEdge();
            if (!edgeGroupingEnabled)
            {
                return;
            }

            currentGroup = edgeToGroup[Context.CurrentEdge];
            if (previousGroup == null || !previousGroup.Equals(currentGroup))
            {
                ClearEntranceMappings();
            }
            previousGroup = currentGroup;
        }

        /// <summary>
        /// Both maps are cleared together, because every list in adjustedEntrances holds keys of
        /// originalEntrances.
        /// </summary>
        private void ClearEntranceMappings()
        {
            originalEntrances.Clear();
            adjustedEntrances.Clear();
        }

        /// <summary>
        /// Only an edge that belongs to a group records its route's entrances into that group.
        /// </summary>
        protected internal override void FinalizeCurrentEdge()
        {
            if (!edgeGroupingEnabled)
            {
                return;
            }
            if (currentGroup != null)
            {
                UpdateGroupEntrances();
            }
        }

        /// <summary>
        /// The order matters: originals are put back into the results before their intervals are
        /// updated, and bundling runs last, because it compares the first entrances and intervals
        /// of the restored results.
        /// </summary>
        protected internal override void FinalizeEdges()
        {
            if (!edgeGroupingEnabled)
            {
                return;
            }
            IList<EdgeGroup> groups = CollectContextGroups();
            RestoreOriginalEntrances(groups);
            TransferEnterIntervals(groups);
            DistributeSharedStartSegments(groups);
        }

        /// <summary>
        /// Returns each group of the current edges once, in order of first appearance; ungrouped
        /// edges and a null edgeToGroup add nothing.
        /// </summary>
        private IList<EdgeGroupingPathSearchExtension.EdgeGroup> CollectContextGroups()
        {
            ISet<EdgeGroupingPathSearchExtension.EdgeGroup> visited = new HashSet<EdgeGroupingPathSearchExtension.EdgeGroup>();
            List<EdgeGroupingPathSearchExtension.EdgeGroup> groups = new List<EdgeGroupingPathSearchExtension.EdgeGroup>(2);
            foreach (Edge edge in Context.Edges)
            {
                if (edgeToGroup != null && edgeToGroup[edge] != null && CollectionUtil.AddIfAbsent(visited, edgeToGroup[edge]))
                {
                    groups.Add(edgeToGroup[edge]);
                }
            }
            return groups;
        }

        /// <summary>
        /// For each result that recorded adjusted entrances, puts the original back at the same
        /// position and points the next entrance's PreviousEntrance at it, so the chain stays
        /// linked. For example, [A, B', C] with B' standing for B becomes [A, B, C] with C's
        /// predecessor B; a last entrance has no successor to relink.
        /// </summary>
        private void RestoreOriginalEntrances(IList<EdgeGroupingPathSearchExtension.EdgeGroup> groups)
        {
            foreach (EdgeGroup group in groups)
            {
                for (int i = 0; i < group.Edges.Count; i++)
                {
                    Edge edge = group.Edges[i];
                    PathSearchResult result = Context.GetPathSearch().GetResult(edge);
                    if (result == null || !adjustedEntrances.ContainsKey(result))
                        continue;
                    {
                        IList<CellEntrance> adjusted = adjustedEntrances[result];
                        foreach (CellEntrance entrance in adjusted)
                        {
                            CellEntrance original = originalEntrances[entrance];
                            // The position is looked up before SetEntrance replaces the adjusted
                            // entrance.
                            int position = result.PositionOf(entrance);
                            result.SetEntrance(position, original);
                            if (result.CellEntranceCount > position + 1)
                            {
                                result.GetEntrance(position + 1).PreviousEntrance = original;
                            }
                        }
                    }
                }
            }
        }

        private void TransferEnterIntervals(IList<EdgeGroupingPathSearchExtension.EdgeGroup> groups)
        {
            foreach (EdgeGroup group in groups) {
                IList<CellEntrance> entrances = group.Entrances;
                if (CollectionUtil.IsNullOrEmpty(entrances)) {
                    continue;
                }
                foreach (CellEntrance entrance in entrances) {
                    if (originalEntrances.ContainsKey(entrance)) {
                        originalEntrances[entrance].EnterInterval = entrance.EnterInterval;
                    }
                }
             }
        }

        /// <summary>
        /// For each group, pairs every edge with its current search result, or with the stored
        /// result from nWt1 when there is none; edges with neither are skipped. It then partitions
        /// the paths by first entrance: the first remaining path sets the reference, and others
        /// join if their first entrance is equal to it. Failing that, they join if it is in the
        /// same cell with the same enter direction, and with the same interval range when a
        /// direction is set.
        /// </summary>
        private void DistributeSharedStartSegments(IList<EdgeGroupingPathSearchExtension.EdgeGroup> groups)
        {
            RoutingGrid routerSettings = Configuration.EdgeRouter.Grid;
            foreach (EdgeGroupingPathSearchExtension.EdgeGroup group in groups) {
                List<EdgePath> remaining = new List<EdgePath>(group.Edges.Count);
                for (int i = 0; i < group.Edges.Count; i++) {
                    Edge edge = group.Edges[i];
                    PathSearchResult result = Context.GetPathSearch().GetResult(edge);
                    if (result == null) {
                        result = Context.GetPathSearchResults().nWt1(edge);
                    }
                    if (result != null) {
                        remaining.Add(new EdgePath(edge, result));
                    }
                }
                while (!CollectionOps.IsNullOrEmpty(remaining)) {
                    CellEntrance firstEntrance = null;
                    List<EdgeCellRoute> edgeInfos = new List<EdgeCellRoute>(remaining.Count);
                    List<EdgePath> handled = new List<EdgePath>(remaining.Count);
                    for (int i = 0; i < remaining.Count; i++) {
                        EdgePath path = remaining[i];
                        CellEntrance entrance = path.Result.GetEntrance(0);
                        if (firstEntrance == null) {
                            firstEntrance = entrance;
                            handled.Add(path);
                            edgeInfos.Add(Context.GetPathSearchResults().GetPath(path.Edge));
                        } else {
                            if (!firstEntrance.Equals(entrance)) {
                                if (!firstEntrance.Cell.Equals(entrance.Cell)) {
                                    continue;
                                }
                                Direction? firstDirection = firstEntrance.EnterDirection;
                                Direction? direction = entrance.EnterDirection;
                                // Nullable directions match only if both are null, or both hold
                                // the same value; a value compared with null does not match.
                                if (!((firstDirection.GetValueOrDefault() == direction.GetValueOrDefault()) & (firstDirection != null == (direction != null)))) {
                                    continue;
                                }
                                direction = firstEntrance.EnterDirection;
                                // The interval range is compared only when the direction is set;
                                // two entrances without a direction in the same cell join
                                // regardless of interval.
                                if (direction != null) {
                                    if (!firstEntrance.EnterInterval.HasSameRange(entrance.EnterInterval)) {
                                        continue;
                                    }
                                }
                            }
                            edgeInfos.Add(Context.GetPathSearchResults().GetPath(path.Edge));
                            handled.Add(path);
                        }
                    }
                    // A partition with a single route needs no bundle. Larger ones are processed
                    // breadth-first: a spine is taken from the front of pending and its sub-spines
                    // are spliced back in until tRP reaches 0.
                    if (edgeInfos.Count > 1) {
                        YList<BundleSpine> pending = new YList<BundleSpine>();
                        pending.Add(new BundleSpine(edgeInfos, 0, routerSettings));
                        while (pending.tRP != 0) {
                            YList<BundleSpine> next = pending.RemoveAt(0).CreateSubSpines();
                            if (next.Count > 0) {
                                pending.Splice(next);
                            }
                        }
                    }
                    // The reference path is always handled, so each pass shrinks remaining and the
                    // loop ends; unmatched paths go round again with the next one as the
                    // reference.
                    if (remaining.Count == handled.Count) {
                        remaining.Clear();
                        continue;
                    }
                    CollectionOps.RemoveAll(remaining, handled);
                }
            }
        }

        /// <summary>
        /// Returns the group's InvalidEdgeGroupingCost for a start entrance outside the group. This
        /// applies only when the edge has a group, the request's source is original and the group
        /// already has entrances; every other case costs 0. So an edge whose group has no entrances
        /// yet may start anywhere.
        /// </summary>
        protected internal override double CalculateStartEntranceCost(CellEntrance entrance)
        {
            if (currentGroup != null && Context.CurrentRequest.IsSourceOriginal() && !CollectionUtil.IsNullOrEmpty(currentGroup.Entrances) && !currentGroup.EntranceSet.Contains(entrance))
            {
                return Context.CurrentEdgeDescriptor.EdgeRouterCosts.InvalidEdgeGroupingCost;
            }

            return 0;
        }

        /// <summary>
        /// Offers the group's entrances as extra start candidates when the request's source data is
        /// the current edge's source node, compared by reference. Entrances in target cells are
        /// left out unless the cell is also a source cell, and the mark on each offered entrance is
        /// cleared first.
        /// </summary>
        protected internal override void AppendStartEntrances(IList<CellEntrance> entrances)
        {
            if (edgeGroupingEnabled && currentGroup != null && Context.CurrentRequest.Source.Data == (object)Context.CurrentEdge.Source)
            {
                foreach (CellEntrance entrance in currentGroup.Entrances)
                {
                    if (!Context.IsTargetCell(entrance.Cell) || Context.IsSourceCell(entrance.Cell))
                    {
                        entrance.SetMarked(false);
                        entrances.Add(entrance);
                    }
                }
            }
        }

        private void UpdateGroupEntrances()
        {
            PathSearchResult result = Context.GetPathSearch().GetResult(Context.CurrentEdge);
            if (result == null)
            {
                return;
            }

            List<CellEntrance> entrances = new List<CellEntrance>(result.CellEntranceCount);
            Myk<CellEntrance, CellEntrance> pathEntrances = new Myk<CellEntrance, CellEntrance>();
            CollectPathEntrances(entrances, pathEntrances);
            for (int i = 0; i < entrances.Count; i++)
            {
                CellEntrance entrance = entrances[i];
                CellEntrance pathEntrance = pathEntrances[entrance];
                OrthogonalInterval interval = FindEdgeCellInfo(Context.CurrentEdge, result, pathEntrance).EnterInterval;
                if (interval == null || interval.HasSameRange(pathEntrance.EnterInterval))
                {
                    currentGroup.AddEntrance(pathEntrance);
                    continue;
                }
                CellEntrance adjusted = new CellEntrance(entrance);
                adjusted.EnterInterval = interval;
                // This mapping lets RestoreOriginalEntrances and TransferEnterIntervals find the
                // original later; it lasts until the group changes.
                originalEntrances[adjusted] = entrance;
                currentGroup.RemoveEntrance(pathEntrance);
                currentGroup.AddEntrance(adjusted);
            }
        }

        /// <summary>
        /// Asks the route with PW82 for the entrance as given; if that gives null, looks through
        /// this result's adjusted entrances for one whose original equals the entrance and asks
        /// with that one. Returns null when neither is found.
        /// </summary>
        private EdgeCellInfo FindEdgeCellInfo(Edge edge, PathSearchResult result, CellEntrance entrance)
        {
            EdgeCellRoute edgeInfo = Context.GetPathSearchResults().GetPath(edge);
            EdgeCellInfo cellInfo = edgeInfo.PW82(entrance);
            if (cellInfo != null)
            {
                return cellInfo;
            }
            foreach (CellEntrance adjusted in adjustedEntrances[result])
            {
                if (originalEntrances[adjusted].Equals(entrance))
                {
                    return edgeInfo.PW82(adjusted);
                }
            }
            return null;
        }

        /// <summary>
        /// Walks the result's entrances in path order and sets each one's Costs to 0, source and
        /// target cells included, since the reset comes before the skip. An adjusted entrance is
        /// recorded under the result in adjustedEntrances. entrances receives originals, and
        /// pathEntrances maps each original to the entrance actually on the path. For example, [S,
        /// A, B*, T] gives entrances [A, B], maps A to A and B to B*, and records B* under the
        /// result.
        /// </summary>
        private void CollectPathEntrances(IList<CellEntrance> entrances, Myk<CellEntrance, CellEntrance> pathEntrances)
        {
            PathSearchResult result = Context.GetPathSearch().GetResult(Context.CurrentEdge);
            if (result == null)
            {
                return;
            }
            for (int i = 0, count = result.CellEntranceCount; i < count; i++)
            {
                CellEntrance entrance = result.GetEntrance(i);
                entrance.Costs = 0;
                PartitionCell cell = entrance.Cell;
                if (Context.IsSourceCell(cell) || Context.IsTargetCell(cell))
                {
                    continue;
                }
                CellEntrance original = (originalEntrances.ContainsKey(entrance)) ? originalEntrances[entrance] : entrance;
                if (entrance != original)
                {
                    IList<CellEntrance> adjusted = adjustedEntrances[result];
                    // The list for a result is created only when its first adjusted entrance
                    // appears.
                    if (adjusted == null)
                    {
                        adjusted = new List<CellEntrance>(3);
                        adjustedEntrances[result] = adjusted;
                    }
                    adjusted.Add(entrance);
                }
                pathEntrances[original] = entrance;
                entrances.Add(original);
            }
        }

        /// <summary>
        /// True if the node intersects the cell or lies within node-to-edge distance of it; a null
        /// list counts as containing no nodes.
        /// </summary>
        private bool IsNodeNearCell(PartitionCell cell, Node node)
        {
            IList<Node> intersectingNodes = cell.GetIntersectingNodes();
            if (intersectingNodes != null && intersectingNodes.Contains(node))
            {
                return true;
            }
            IList<Node> nearNodes = cell.GetNodesInNodeToEdgeDistance();
            return nearNodes != null && nearNodes.Contains(node);
        }

        /// <summary>
        /// The group is fixed when the wrapper is built, so setting MinimumFirstSegmentLength
        /// through any edge's wrapper changes it for every edge of that group.
        /// </summary>
        private class GroupEdgeDescriptor : EdgeRouterEdgeDescriptor
        {
            internal readonly EdgeRouterEdgeDescriptor Original;
            private readonly EdgeGroup group;

            private readonly EdgeGroupingPathSearchExtension extension;

            internal GroupEdgeDescriptor(EdgeGroupingPathSearchExtension extension, EdgeRouterEdgeDescriptor original, Edge edge)
            {
                this.extension = extension;
                Original = original;
                this.group = this.extension.edgeToGroup[edge];
            }

            /// <summary>
            /// Reads and writes the group's value, which InitializeEdges sets to the largest value
            /// among the original descriptors.
            /// </summary>
            public override double MinimumFirstSegmentLength
            {
                get
                {
                    return group.MinimumFirstSegmentLength;
                }
                set
                {
                    group.MinimumFirstSegmentLength = value;
                }
            }

            /// <summary>
            /// This and every property below pass reads and writes straight to the edge's own
            /// descriptor, so settings other than the first segment length stay per edge.
            /// </summary>
            public override double MinimumLastSegmentLength
            {
                get
                {
                    return Original.MinimumLastSegmentLength;
                }
                set
                {
                    Original.MinimumLastSegmentLength = value;
                }
            }

            public override double MinimumEdgeDistance
            {
                get
                {
                    return Original.MinimumEdgeDistance;
                }
                set
                {
                    Original.MinimumEdgeDistance = value;
                }
            }

            public override double MinimumNodeCornerDistance
            {
                get
                {
                    return Original.MinimumNodeCornerDistance;
                }
                set
                {
                    Original.MinimumNodeCornerDistance = value;
                }
            }

            public override MonotonicPathRestrictions MonotonicPathRestriction
            {
                get
                {
                    return Original.MonotonicPathRestriction;
                }
                set
                {
                    Original.MonotonicPathRestriction = value;
                }
            }

            public override RoutingStyle RoutingStyle
            {
                get
                {
                    return Original.RoutingStyle;
                }
                set
                {
                    Original.RoutingStyle = value;
                }
            }

            public override bool CreateControlPoints
            {
                get
                {
                    return Original.CreateControlPoints;
                }
                set
                {
                    Original.CreateControlPoints = value;
                }
            }

            public override bool CurveShortcuts
            {
                get
                {
                    return Original.CurveShortcuts;
                }
                set
                {
                    Original.CurveShortcuts = value;
                }
            }

            public override double CurveUTurnSymmetry
            {
                get
                {
                    return Original.CurveUTurnSymmetry;
                }
                set
                {
                    Original.CurveUTurnSymmetry = value;
                }
            }

            public override CurveConnectionStyle SourceCurveConnectionStyle
            {
                get
                {
                    return Original.SourceCurveConnectionStyle;
                }
                set
                {
                    Original.SourceCurveConnectionStyle = value;
                }
            }

            public override CurveConnectionStyle TargetCurveConnectionStyle
            {
                get
                {
                    return Original.TargetCurveConnectionStyle;
                }
                set
                {
                    Original.TargetCurveConnectionStyle = value;
                }
            }

            public override double PreferredOctilinearSegmentLength
            {
                get
                {
                    return Original.PreferredOctilinearSegmentLength;
                }
                set
                {
                    Original.PreferredOctilinearSegmentLength = value;
                }
            }

            public override double MaximumOctilinearSegmentRatio
            {
                get
                {
                    return Original.MaximumOctilinearSegmentRatio;
                }
                set
                {
                    Original.MaximumOctilinearSegmentRatio = value;
                }
            }

            /// <summary>
            /// Forwarded like the others, so each edge keeps its own costs object, including the
            /// invalid-grouping cost used for start entrances.
            /// </summary>
            public override EdgeRouterCosts EdgeRouterCosts
            {
                get
                {
                    return Original.EdgeRouterCosts;
                }
                set
                {
                    Original.EdgeRouterCosts = value;
                }
            }

            public override bool DirectGroupContentEdgeRouting
            {
                get
                {
                    return Original.DirectGroupContentEdgeRouting;
                }
                set
                {
                    Original.DirectGroupContentEdgeRouting = value;
                }
            }

            /// <summary>
            /// Forwarded in both directions like the properties above.
            /// </summary>
            public override IEnumerable<IPoint> IntermediateRoutingPoints {
                get => Original.IntermediateRoutingPoints;
                set => Original.IntermediateRoutingPoints = value;
            }
        }

        /// <summary>
        /// Pairs an edge with its search result, so DistributeSharedStartSegments can compare first
        /// entrances and still look up each edge's stored route.
        /// </summary>
        private sealed class EdgePath
        {
            internal readonly Edge Edge;
            internal readonly PathSearchResult Result;

            public EdgePath(Edge edge, PathSearchResult result)
            {
                Edge = edge;
                Result = result;
            }
        }
    }
}
