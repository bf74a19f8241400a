using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Layout.Router
{
	/// <summary>
	/// A router that creates straight line edges.
	/// The edges are routed after the core layout has run. Their source and target port offsets
	/// are determined from the port candidates of the edges.
	/// </summary>
	public class StraightLineEdgeRouter : LayoutStageBase
	{
/*@
  @field
  <summary>
  The port placement stage that is run around the routing.
  </summary>
 */
        private readonly PortPlacementStage porterStage = new PortPlacementStage(null)
		{
			RouteCorrectionPolicy = RouteCorrectionPolicy.MovePorts
		};

        /// <summary>
        /// Toggles on each entry so that the outer call wraps this router in the port placement
        /// stage and the re-entrant call does the routing. It is reset before routing, so the next
        /// layout run wraps again.
        /// </summary>
        private bool insideCanConvertCore;

        /// <summary>
        /// Initializes an instance of the <see cref="StraightLineEdgeRouter"/> class.
        /// </summary>
        /// <param name="coreLayout">The core layout to use. May be <see langword="null" />.</param>
        public StraightLineEdgeRouter([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
		{
		}

        /// <summary>
        /// Gets the <see cref="PortPlacementStage"/> which is run around the routing to determine
        /// the source and target ports of the edges.
        /// </summary>
        [NotNull]
        public PortPlacementStage PortPlacementStage => porterStage;

        /// <summary>
        /// Performs the edge routing.
        /// </summary>
        /// <param name="graph">The graph to process.</param>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
		{
            // First entry: the flag is set before the pipeline runs because the pipeline calls
            // ApplyLayoutImpl back as its core layout.
            if(!insideCanConvertCore)
            {
                insideCanConvertCore = true;

		        // Run this router again, wrapped by the port placement stage.
                var pipeline = LayoutStageStack.LinkCoreLayouts(new[] { PortPlacementStage }, ApplyLayoutImpl);
                pipeline.ApplyLayout(graph);
            }
            else
            {
                // Reset before any early return, so a later layout run again starts with the
                // wrapping pass.
                insideCanConvertCore = false;
                // The core layout runs first so node sizes and positions are final before port
                // offsets are derived from them.
                ApplyCoreLayout(graph);

                if (graph.Edges.Count > 0)
                {
                    Predicate<Edge> affectedEdges = GetAffectedEdges(graph);
                    // GetAffectedEdges always returns a predicate in the shown code, so this
                    // return is not reached here.
                    if(affectedEdges == null)
                    {
                        return;
                    }

                    var porter = new PortCandidateProvider(graph);
                    PointD noOffset = PointD.Origin;
                    foreach (var edge in graph.Edges)
                    {
                        if(affectedEdges(edge))
                        {
                            // Bends are removed so each affected edge becomes a single straight
                            // segment between its two ports.
                            edge.ClearBends();

                            // Determine source and target offsets according to port candidates:
                            LayoutPortCandidate sourceCandidate = porter.GetPortCandidate(edge, true);
                            // Without any candidate the port sits at the node centre. A dynamic
                            // candidate leaves the offset untouched, so the port placement stage
                            // decides it.
                            if (sourceCandidate == null) // no port candidates for this edge
                            {
                                edge.SourcePortOffset = noOffset;
                            }
                            else if (sourceCandidate.IsConcrete)
                            {
                                // static candidate
                                edge.SourcePortOffset = GetPortOffset(sourceCandidate, edge.Source.Layout);
                            }

                            // The target side follows the same rules as the source side: no
                            // candidate gives the centre, and a dynamic one is left unchanged.
                            LayoutPortCandidate targetCandidate = porter.GetPortCandidate(edge, false);
                            if (targetCandidate == null) // no port candidates for this edge
                            {
                                edge.TargetPortOffset = noOffset;
                            }
                            else if (targetCandidate.IsConcrete)
                            {
                                // static candidate
                                edge.TargetPortOffset = GetPortOffset(targetCandidate, edge.Target.Layout);
                            }
                        }
                    }
                }
            }
		}

        [CanBeNull]
        private Predicate<Edge> GetAffectedEdges(LayoutGraph graph)
        {
            // the setting via RouteEdgesDataKey takes precedence
            var fromContext = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
            // An edge missing from this map counts as not routed, not as routed.
            if (fromContext != null)
            {
                return edge => fromContext[edge];
            }

            // all edges are affected
            return edge => true;
        }

        /// <summary>
        /// Returns the offset from the node centre. A candidate allowing any side gives the centre.
        /// Otherwise sides are checked in the order top, bottom, right, and anything else is
        /// treated as left.
        /// </summary>
        private static PointD GetPortOffset(LayoutPortCandidate candidate, NodeLayout nodeLayout)
        {
            if(candidate.IsOnAnySide())
            {
                return PointD.Origin;
            }
            // Half sizes give side midpoints. For example, a 40 by 20 node gives top (0, -10) and
            // right (20, 0).
            var w = nodeLayout.Width * 0.5;
            var h = nodeLayout.Height * 0.5;
            if (candidate.IsOnSide(PortSides.Top))
            {
                return new PointD(0, -h);
            }
            if (candidate.IsOnSide(PortSides.Bottom))
            {
                return new PointD(0, h);
            }
            if (candidate.IsOnSide(PortSides.Right))
            {
                return new PointD(w, 0);
            }
            return new PointD(-w, 0);
        }

        /// <summary>
        /// Gives each edge end the cheapest of the port candidates registered for it in the graph's
        /// context, or null if it has none.
        /// </summary>
        private sealed class PortCandidateProvider
        {
            private readonly zaldaNia.Utils.IMapper<Edge, EdgePortCandidates> sourceCandidates;
            private readonly zaldaNia.Utils.IMapper<Edge, EdgePortCandidates> targetCandidates;

            internal PortCandidateProvider(LayoutGraph graph)
            {
                sourceCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
                targetCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
            }

            [CanBeNull]
            internal LayoutPortCandidate GetPortCandidate(Edge edge, bool source)
            {
                var candidates = (source ? sourceCandidates : targetCandidates)?[edge];
                LayoutPortCandidate best = null;
                if (candidates != null)
                {
                    foreach (var candidate in candidates.Candidates)
                    {
                        if (best == null || candidate.Cost < best.Cost)
                        {
                            best = candidate;
                        }
                    }
                }
                return best;
            }
        }
    }
}
