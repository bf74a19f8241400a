/*
 * Runs a core layout while the contents of selected group nodes stay fixed, then puts those
 * contents back inside their moved groups. HideGroupContents walks the group tree and treats each
 * affected group as closed. For a closed group it reroutes edges that cross its border onto the
 * group itself, records where its contents sit relative to it, and hides its descendants.
 * ApplyLayoutImpl runs the core layout between this hiding step and RestoreGroupContents.
 * RestoreGroupContents shifts each closed group's contents by the group's movement, reconnects the
 * rerouted edges to their original ends and then treats those edges according to the edge routing
 * mode. The two halves share the hider, the edge maps, the offsets and the restore token, so they
 * must run as a pair in that order.
 */
namespace W3
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using zaldaNia.Annotations;
    using zaldaNia.Geometry;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Grouping;
    using zaldaNia.Layout.Router;
    using zaldaNia.Utils;

    internal class FixGroupContentStage : LayoutStageBase
    {
        /// <summary>
        /// Nodes mapped to false are left open, and the search continues inside them. If no data is
        /// registered under this key, every group counts as affected.
        /// </summary>
        [NotNull]
        public static readonly NodeDataKey<bool> AffectedNodesDataKey = bXdP.aXWO;
        private LayoutGraphHider hider;
        /// <summary>
        /// Holds rerouted edges and their original source nodes, so RestoreGroupContents can
        /// reattach them. originalTargets does the same for target ends.
        /// </summary>
        private IDictionary<Edge, Node> originalSources;
        private IDictionary<Edge, Node> originalTargets;
        /// <summary>
        /// Maps each closed group to the offset of its contents' bounding box from the group's
        /// top-left corner.
        /// </summary>
        private IDictionary<object, object> contentOffsets;
        private RestoreToken restoreToken;
        private EdgeRoutingMode edgeRoutingMode;
        private ILayoutAlgorithm edgeRoutingAlgorithm;
        
        public FixGroupContentStage([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
        {
        }

        [SpecialName]
        public EdgeRoutingMode GetEdgeRoutingMode() => 
            this.edgeRoutingMode;

        [NotNull]
        public ILayoutAlgorithm EdgeRoutingAlgorithm
        {
            // Created lazily on first read. A value set before that read replaces the default
            // completely.
            get => 
                this.edgeRoutingAlgorithm ?? (this.edgeRoutingAlgorithm = CreateDefaultEdgeRoutingAlgorithm());
            set => 
                this.edgeRoutingAlgorithm = value;
        }

        [SpecialName]
        public void SetEdgeRoutingMode(EdgeRoutingMode mode)
        {
            this.edgeRoutingMode = mode;
        }
        
        private static ILayoutAlgorithm CreateDefaultEdgeRoutingAlgorithm()
        {
            // The default routes edges at least 4 apart with no extra distance to nodes. It sits
            // behind a GroupHidingStage that does not hide empty groups.
            zaldaNia.Layout.Router.EdgeRouter coreLayout = new zaldaNia.Layout.Router.EdgeRouter(null) {
                DefaultEdgeDescriptor = { MinimumEdgeDistance = 4.0 },
                MinimumNodeToEdgeDistance = 0.0
            };
            return new GroupHidingStage(null) { CoreLayout = coreLayout, HidingEmptyGroupNodes = false };
        }

        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // Without a core layout the graph is left untouched, so no hiding state is created.
            if (CoreLayout != null)
            {
                this.HideGroupContents(graph);
                try
                {
                    ApplyCoreLayout(graph);
                }
                finally
                {
                    // The restore token and the layer pushed in HideGroupContents are undone even
                    // if the core layout throws. RestoreGroupContents runs only after success.
                    restoreToken?.Restore();
                    graph.Context.PopLayer();
                }
                this.RestoreGroupContents(graph);
            }
        }

        internal void HideGroupContents(LayoutGraph graph)
        {
            FixGroupContentStage.GroupFilter filter = new FixGroupContentStage.GroupFilter();
            filter.Graph = graph;
            this.hider = new LayoutGraphHider(filter.Graph);
            this.originalSources = new Myk<Edge, Node>();
            this.originalTargets = new Myk<Edge, Node>();
            this.contentOffsets = new Myk<object, object>();
            LayoutGraphGrouping model = LayoutGraphGrouping.CreateReadOnlyView(filter.Graph);
            oXNU groupEdges = new oXNU(model);
            // Reads the affected-node data once and shares it with the visitor and with the
            // grouping replacement below.
            filter.Affected = filter.Graph.Context.GetItemData<bool>(FixGroupContentStage.AffectedNodesDataKey);
            filter.Affected = filter.Affected ?? Mappers.FromConstant<Node,bool>(true);
            // A one-element array serves as a flag the visitor can clear by reference. It stays
            // true only if every group the visitor checks is affected.
            bool[] allClosed = new bool[] { true };
            YList<Node> closedGroups = new YList<Node>();
            this.VisitGroups(model, new FixGroupContentStage.HidingVisitor(this, filter.Affected, closedGroups, allClosed, model, groupEdges, filter.Graph));
            YList<Node> descendants = new YList<Node>();
            // Hides only descendants of closed groups. The closed group nodes stay in the layout
            // as single placeholders.
            foreach (Node node in closedGroups)
            {
                descendants.AddAll(model.GetDescendants(node));
            }

            foreach (Node node2 in descendants)
            {
                this.hider.Hide(node2);
            }

            // This layer is popped in ApplyLayoutImpl's finally block.
            filter.Graph.Context.PushLayer(null);
            // If every visited group is closed, no open groups remain, so all grouping is hidden
            // from the core layout.
            if (allClosed[0])
            {
                this.restoreToken = LayoutGraphGrouping.HideGrouping(filter.Graph);
            }
            else if (GraphPathHelpers.HasLayoutGrid(filter.Graph))
            {
                // With a layout grid present, only unaffected groups are kept as groups in the
                // replacement grouping, with parents taken from the graph.
                LayoutGraphGrouping grouping2 = LayoutGraphGrouping.ReplaceGrouping(filter.Graph, new Func<Node,bool>(filter.IsUnaffectedGroup), new Func<Node,Node>(filter.Graph.GetParent));
                this.restoreToken = zaldaNia.Layout.Graph.RestoreToken.Create(new Action(grouping2.Restore));
            }
        }

        internal void RestoreGroupContents(LayoutGraph graph)
        {
            // Descendants must be visible again before the restoring visitor measures and moves
            // them.
            this.hider.UnhideAll();
            LayoutGraphGrouping model = LayoutGraphGrouping.CreateReadOnlyView(graph);
            this.VisitGroups(model, new FixGroupContentStage.RestoringVisitor(this, graph, model));
            // Marks exactly the edges reattached below. Those marked edges are the ones the
            // routing modes reset, reroute or adjust.
            IMapper<Edge, bool> mapper = graph.CreateEdgeDataMap<bool>();
            foreach (Edge edge in this.originalSources.Keys)
            {
                PointD p0 = edge.SourcePortLocation;
                // Changes only the source end back, then puts the saved source port location back.
                // The same is done for targets in the next loop.
                graph.ChangeEdge(edge, this.originalSources[edge], edge.Target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                edge.SourcePortLocation = p0;
                mapper[edge] = true;
            }

            foreach (Edge edge2 in this.originalTargets.Keys)
            {
                PointD p1 = edge2.TargetPortLocation;
                graph.ChangeEdge(edge2, edge2.Source, this.originalTargets[edge2], null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
                edge2.TargetPortLocation = p1;
                mapper[edge2] = true;
            }

            // Under w76j, marked edges have their paths reset. Under W76D, only marked edges are
            // rerouted. Under U76R, port offsets go to the origin unless a concrete candidate
            // exists.
            if (this.GetEdgeRoutingMode() == EdgeRoutingMode.w76j)
            {
                foreach (Edge edge3 in graph.Edges)
                {
                    if (mapper[edge3])
                    {
                        edge3.ResetPath(true);
                    }
                }
            }
            else if (this.GetEdgeRoutingMode() == EdgeRoutingMode.W76D)
            {
                // The mapping scopes the routing to the marked edges and ends when the using block
                // exits.
                using (graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, mapper))
                {
                    this.EdgeRoutingAlgorithm.ApplyLayout(graph);
                }
            }
            else if (this.GetEdgeRoutingMode() == EdgeRoutingMode.U76R)
            {
                PortCandidateSupport portCandidates = new PortCandidateSupport(graph);
                foreach (Edge edge4 in this.originalSources.Keys)
                {
                    LayoutPortCandidate candidate = portCandidates.IUZ(edge4, true);
                    // A concrete port candidate keeps its offset. A missing or nonconcrete one has
                    // its offset reset to the node center.
                    if ((candidate == null) || !candidate.IsConcrete)
                    {
                        edge4.SourcePortOffset = PointD.Origin;
                    }
                }

                foreach (Edge edge5 in this.originalTargets.Keys)
                {
                    LayoutPortCandidate candidate2 = portCandidates.IUZ(edge5, false);
                    if ((candidate2 == null) || !candidate2.IsConcrete)
                    {
                        edge5.TargetPortOffset = PointD.Origin;
                    }
                }
            }
            graph.DisposeDataMap<bool>(mapper);
            // Clearing these fields drops the per-run state, so the next run starts with fresh
            // maps.
            this.hider = null;
            this.originalSources = null;
            this.originalTargets = null;
            this.contentOffsets = null;
        }

        private void VisitGroups(LayoutGraphGrouping grouping, IGroupVisitor visitor)
        {
            // Depth-first walk that starts at the top-level groups. A group that is processed is
            // not descended into. Otherwise its child groups are pushed so nested groups get their
            // own check, and non-group children are skipped.
            YList<Node> stack = new YList<Node>();
            foreach (Node node in grouping.GetChildren(grouping.Root))
            {
                if (grouping.IsGroupNode(node))
                {
                    stack.Add(node);
                }
            }

            while (stack.tRP != 0)
            {
                Node node2 = stack.Pop();
                if (visitor.ShouldProcess(node2))
                {
                    visitor.Process(node2);
                }
                else
                {
                    // Children are copied to a list and walked from last to first before being
                    // pushed.
                    ICursor<Node> cursor = LinkedItemEnumerableExtensions.ToYList<Node>(grouping.GetChildren(node2)).GetCursor();
                    cursor.ToLast();
                    while (cursor.Ok)
                    {
                        Node current = cursor.Current;
                        if (grouping.IsGroupNode(current))
                        {
                            stack.Push(current);
                        }

                        cursor.Previous();
                    }
                }
            }
        }


        private interface IGroupVisitor
        {
            Boolean ShouldProcess(Node group);

            void Process([NotNull] Node group);
        }

        private sealed class HidingVisitor : IGroupVisitor
        {
	        private readonly IMapper<Node, bool> affected;
	        private readonly YList<Node> closedGroups;
	        private readonly bool[] allClosed;
	        private readonly LayoutGraphGrouping grouping;
	        private readonly oXNU groupEdges;
	        private readonly LayoutGraph graph;
	        private readonly FixGroupContentStage stage;

	        public HidingVisitor(FixGroupContentStage stage, IMapper<Node, bool> affected, YList<Node> closedGroups, bool[] allClosed, LayoutGraphGrouping grouping, oXNU groupEdges, LayoutGraph graph)
	        {
		        this.stage = stage;
		        this.affected = affected;
		        this.closedGroups = closedGroups;
		        this.allClosed = allClosed;
		        this.grouping = grouping;
		        this.groupEdges = groupEdges;
		        this.graph = graph;
	        }

	        public bool ShouldProcess(Node group)
	        {
	            // An affected group is recorded as closed, so its descendants are hidden later.
	            if (this.affected[group])
	            {
	                closedGroups.Add(group);
	                return true;
	            }
		        // Any unaffected group, nested or not, clears the shared all-closed flag.
		        allClosed[0] = false;
	            return false;
	        }

	        public void Process(Node group)
	        {
	            // Edges from groupEdges whose target lies inside the group are attached to the
	            // group itself. The saved target port location is put back after the change.
	            foreach (Edge edge in groupEdges.GetIncomingEdges(group))
	            {
	                if (edge.Target != group)
	                {
		                stage.originalTargets[edge] = edge.Target;
	                    PointD targetPortLocation = edge.TargetPortLocation;
	                    graph.ChangeEdge(edge, edge.Source, group, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
	                    edge.TargetPortLocation = targetPortLocation;
	                }
	            }

	            foreach (Edge edge2 in groupEdges.GetOutgoingEdges(group))
	            {
	                if (edge2.Source != group)
	                {
		                stage.originalSources[edge2] = edge2.Source;
	                    PointD sourcePortLocation = edge2.SourcePortLocation;
	                    graph.ChangeEdge(edge2, group, edge2.Target, null, zaldaNia.Layout.RelativePosition.After, null, zaldaNia.Layout.RelativePosition.After);
	                    edge2.SourcePortLocation = sourcePortLocation;
	                }
	            }

	            // Example: a group at (100,50) whose descendants' bounds start at (110,80) stores
	            // the offset (10,30).
	            RectD rect = LayoutGeometry.GetNodeBounds(grouping.GetDescendants(group).ToArray<Node>());
	            PointD point = new PointD(rect.X - group.Layout.X, rect.Y - group.Layout.Y);
		        stage.contentOffsets[group] = point;
	        }
        }


        private sealed class RestoringVisitor : IGroupVisitor
        {
	        private readonly IMapper<Node, bool> affected;
	        private readonly LayoutGraph graph;
	        private readonly LayoutGraphGrouping grouping;
	        private readonly FixGroupContentStage stage;

	        public RestoringVisitor(FixGroupContentStage stage, LayoutGraph graph, LayoutGraphGrouping grouping)
	        {
		        this.stage = stage;
		        this.graph = graph;
		        this.grouping = grouping;
		        IMapper<Node, bool> dataMap = graph.Context.GetItemData<bool>(FixGroupContentStage.AffectedNodesDataKey);
		        // Uses the same default as hiding. A group must get the same answer here as during
		        // hiding, or it will have no recorded offset.
		        affected = dataMap ?? Mappers.FromConstant<Node, bool>(true);
	        }

	        public bool ShouldProcess(Node group)
	        {
	            return this.affected[group];
	        }

	        public void Process(Node group)
	        {
	            ILinkedItemEnumerable<Node> descendants = grouping.GetDescendants(group);
	            // Reads the offset recorded by HidingVisitor for this group.
	            PointD referencePos = (PointD) stage.contentOffsets[group];
	            RectD rect = LayoutGeometry.GetNodeBounds(descendants.ToArray<Node>());
	            // Example: the group moved to (300,200), the stored offset is (10,30) and the
	            // contents still start at (110,80). The shift is then (200,150), which restores
	            // the group-relative placement.
	            LayoutGeometry.MoveNodes(graph, descendants, (group.Layout.X + referencePos.X) - rect.X, (group.Layout.Y + referencePos.Y) - rect.Y);
	        }
        }

        private sealed class GroupFilter
        {
	        public LayoutGraph Graph;
	        public IMapper<Node, bool> Affected;

		    internal Boolean IsUnaffectedGroup(Node node)
		    {
		        // A node counts only if it is a group node that the affected map marks false. This
		        // is the group predicate passed to ReplaceGrouping.
		        return Graph.IsGroupNode(node) && !Affected[node];
		    }
        }
    }
}
