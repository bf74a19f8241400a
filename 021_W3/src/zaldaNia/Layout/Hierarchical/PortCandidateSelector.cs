/*
 * Chooses port candidates for the edge ends of a hierarchical layout in two passes. After
 * layering, SelectAfterLayering runs a candidate matcher at each node, stores a per-node list of
 * chosen candidates, pins the side of edge ends whose choice is already forced, and decides
 * whether the back-loop selector takes part. After sequencing, SelectAfterSequencing temporarily
 * replaces same-layer edges by helper nodes and turns order comparers into per-node edge ranks. It
 * then handles each regular node in one of two ways: it applies candidates directly, or it solves
 * a small assignment problem by simulated annealing and pairwise swapping, scoring match costs,
 * crossings at the node and capacity overuse. The usesBackLoops flag, the portAssignments map and
 * the timing fields carry state from the first pass to the second and from node to node, so both
 * passes must run in that order on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
    /// <summary>
    /// Standard implementation for hierarchical layout to insert ports into a <see cref="LayoutGraph"/> using <see cref="HierarchicalLayoutContext"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="InsertSameLayerStructures(LayoutGraph, HierarchicalLayoutContext)"/> and <see cref="RemoveSameLayerStructures(PortCandidateSelector.SameLayerData, LayoutGraph, HierarchicalLayoutContext)"/> can be used to temporarily insert special nodes for
    /// same layer edges, with the goal to better port selection for these.
    /// </remarks>
    public class PortCandidateSelector : IPortCandidateSelector
    {
        /// <summary>
        /// Clock reading taken at the start of each SelectAfterSequencing run; CanContinue measures
        /// MaxDuration against it.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Set to true at the start of SelectAfterSequencing and cleared by CanContinue once the
        /// time budget is spent. It then stays false for the rest of that run, so every later node
        /// whose local problem has ten or more links gets only the single short annealing round.
        /// </summary>
        private bool checkTime;
        private readonly W3.BackLoopSelector backLoopSelector;
        /// <summary>
        /// Decided in SelectAfterLayering and read by every later phase. When it is false, none of
        /// the backLoopSelector hooks run during sequencing or same-layer handling.
        /// </summary>
        private bool usesBackLoops;
        /// <summary>
        /// Taken from the graph context on each OptimizeAssignment call and checked first in
        /// CanContinue, before any time check.
        /// </summary>
        private LayoutAbortController externalAbortController;

        /// <summary>
        /// Added by ComputeCost once for each crossing counted between two edges at a node.
        /// </summary>
        private double crossingCost = 10.0;
        /// <summary>
        /// Multiplied by 6 in GetDefaultCost and added to every back-loop candidate.
        /// </summary>
        private double backLoopCost = 1.0;
        /// <summary>
        /// Charged by ComputeCost once for each use beyond a candidate's capacity. At the defaults
        /// one overuse outweighs ten crossings, so the annealer prefers crossings to overfilled
        /// candidates.
        /// </summary>
        private double overUsageCost = 100.0;

        /// <summary>
        /// Number of cooling rounds Anneal runs when time allows.
        /// </summary>
        private int maxStructureIterations = 20;
        /// <summary>
        /// Multiplier for the moves per cooling round. Anneal multiplies it by the number of links
        /// beyond one per edge.
        /// </summary>
        private int maxEdgeOrderIterations = 5;

        /// <summary>
        /// Time budget in milliseconds for one SelectAfterSequencing run, compared against the time
        /// elapsed since startTime. long.MaxValue turns the check off.
        /// </summary>
        private long maxDuration = long.MaxValue;

        /// <summary>
        /// Result of SelectAfterLayering for each node: the list of candidates the matcher chose,
        /// or null when that list did not cover every edge left in for matching.
        /// AssignStoredCandidates reads it during sequencing.
        /// </summary>
        private IMapper<Node, List<LayoutPortCandidate>> portAssignments = zaldaNia.Utils.Mappers.CreateMapper<Node, List<LayoutPortCandidate>>();

        /// <summary>
        /// Chooses between a fixed seed and an unseeded random source in Anneal.
        /// </summary>
        private bool deterministic = true;

        public PortCandidateSelector()
        {
            // The back-loop selector is created once and reused by every run of this instance. Its
            // cost is exposed through BackLoopSelectorCost.
            backLoopSelector = new W3.BackLoopSelector();
        }

        /// <summary>
        /// There is no range check. A value of zero or less makes Anneal skip its round loop, so
        /// the start selection is kept as it is.
        /// </summary>
        internal int MaxStructureIterations
        {
            get
            {
                return maxStructureIterations;
            }
            set
            {
                maxStructureIterations = value;
            }
        }

        /// <summary>
        /// There is no range check. Anneal's round length is this value times the number of extra
        /// links, so zero gives rounds with no moves while the temperature still drops.
        /// </summary>
        internal int MaxEdgeOrderIterations
        {
            get
            {
                return maxEdgeOrderIterations;
            }
            set
            {
                maxEdgeOrderIterations = value;
            }
        }

        /// <summary>
        /// Only matters in CanContinue when the local assignment graph has at least ten links.
        /// </summary>
        internal long MaxDuration
        {
            get
            {
                return maxDuration;
            }
            set
            {
                maxDuration = value;
            }
        }

        /// <summary>
        /// Passes the value straight to the back-loop selector, without the non-negative check that
        /// the other cost setters apply.
        /// </summary>
        internal double BackLoopSelectorCost
        {
            get
            {
                return backLoopSelector.l7nM();
            }
            set
            {
                backLoopSelector.T7nx(value);
            }
        }

        /// <summary>
        /// Controls whether computations will be performed in a deterministic fashion.
        /// </summary>
        public bool Deterministic
        {
            get
            {
                return deterministic;
            }
            set
            {
                deterministic = value;
            }
        }

        /// <summary>
        /// Gets or sets the cost for an edge containing a back loop.
        /// </summary>
        /// <value>The cost. Must be a non-negative value.</value>
        public double BackLoopCost
        {
            get
            {
                return backLoopCost;
            }
            set
            {
                // Negative values are rejected. The cost enters GetDefaultCost multiplied by 6, so
                // the default of 1.0 adds 6 to every back-loop candidate.
                if (value < 0)
                {
                    throw new System.ArgumentException("Cost must be non-negative: " + value);
                }
                backLoopCost = value;
            }
        }

        /// <summary>
        /// Gets or sets the cost for a crossing of edges at a node.
        /// </summary>
        /// <value>The cost. Must be a non-negative value.</value>
        public double CrossingCost
        {
            get
            {
                return crossingCost;
            }
            set
            {
                // A non-negative crossing cost keeps ComputeCost at or above the problem's
                // MinimumCost, the sum of the cheapest link per edge, which Anneal uses as its
                // early stop.
                if (value < 0)
                {
                    throw new System.ArgumentException("Cost must be non-negative: " + value);
                }
                crossingCost = value;
            }
        }

        /// <summary>
        /// Gets or sets the cost for using port candidates which are not free or fixed multiple times.
        /// </summary>
        /// <value>The cost. Must be a non-negative value.</value>
        public double OverUsageCost
        {
            get
            {
                return overUsageCost;
            }
            set
            {
                // Same non-negative rule as the crossing cost. Overuse is charged per unit beyond
                // capacity: three uses of a capacity-one candidate add 2 × 100 at the default.
                if (value < 0)
                {
                    throw new System.ArgumentException("Cost must be non-negative: " + value);
                }
                this.overUsageCost = value;
            }
        }

        /// <summary>
        /// Checks whether both end nodes of the edge lie in the same layer.
        /// </summary>
        private static bool IsSameLayerEdge(Edge edge, HierarchicalLayoutContext context)
        {
            // GetLayer returns -1 for any node without a node context, so an edge between two such
            // nodes is also treated as same-layer here.
            return GetLayer(edge.Source, context) == GetLayer(edge.Target, context);
        }

        private static int GetLayer(Node node, HierarchicalLayoutContext context)
        {
            HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
            // The -1 fallback avoids a null dereference for nodes that have no node context.
            return nodeContext != null ? nodeContext.Layer : -1;
        }

        private static bool IsOnTopOrBottom(LayoutPortCandidate candidate)
        {
            // True only for a candidate that is not IsOnAnySide and lies on top or bottom in the
            // downward flow. AssignPortCandidates uses it to pin same-layer edges that land on a
            // vertical side.
            return !candidate.IsOnAnySide(HierarchicalLayout.DIR_DOWN) && candidate.IsOnSide(PortSides.Top | PortSides.Bottom, HierarchicalLayout.DIR_DOWN);
        }

        private static bool IsBackLoop(bool atSource, LayoutPortCandidate candidate)
        {
            // A candidate counts as a back loop when IsOnSide reports none of the sides listed for
            // that end. At the source the list leaves out the top-facing sides; at the target it
            // leaves out the bottom-facing ones.
            return !candidate.IsOnSide(atSource
                ? PortSides.Bottom | PortSides.Right | PortSides.Left | PortSides.EndInFlow | PortSides.LeftInFlow | PortSides.RightInFlow
                : PortSides.Top | PortSides.Right | PortSides.Left | PortSides.StartInFlow | PortSides.LeftInFlow | PortSides.RightInFlow);
        }

        private static bool IsOnFlowSide(bool atSource, LayoutPortCandidate candidate)
        {
            // The flow side is bottom at the source and top at the target under the downward
            // layout direction.
            return candidate.IsOnSide(atSource ? PortSides.Bottom : PortSides.Top, HierarchicalLayout.DIR_DOWN);
        }

        private static bool HasSingleSide(EdgePortCandidates epc)
        {
            // An edge with no candidates at all counts as single-sided, so AssignPortCandidates
            // pins such an edge.
            if (epc == null || epc.CandidateCount() == 0)
            {
                return true;
            }

            // The first candidate's side must have exactly one of the four main side bits, and
            // every other candidate must have exactly the same side value. Top, Top passes; Top,
            // Top|StartInFlow fails.
            PortSides singleResult = W3.SequenceEnds.FirstOrDefault<LayoutPortCandidate>(epc.portCandidates).Side;

            if (!IsSingleSide(singleResult))
            {
                return false;
            }
            foreach (LayoutPortCandidate element in epc.portCandidates)
            {
                if (singleResult != element.Side)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool HasAtMostOneOnSides(PortSides necessarySides, EdgePortCandidates epc)
        {
            // Counts candidates whose side overlaps necessarySides and returns false at the second
            // one. A null list or one with at most one candidate returns true without checking.
            if (epc == null || epc.CandidateCount() <= 1)
            {
                return true;
            }
            int count = 0;
            foreach (LayoutPortCandidate candidate in epc.portCandidates)
            {
                if ((necessarySides & candidate.Side) != 0)
                {
                    count++;
                }
                if (count >= 2)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsSingleSide(PortSides side2)
        {
            // Only the four main side bits are counted and the in-flow bits are ignored.
            // Top|StartInFlow counts 1 and is single; Top|Bottom counts 2 and is not.
            bool first = (side2 & PortSides.Top) != 0;
            int second = (side2 & PortSides.Right) != 0 ? 1 : 0;
            int third = (side2 & PortSides.Bottom) != 0 ? 1 : 0;
            int fourth = (side2 & PortSides.Left) != 0 ? 1 : 0;
            return (first ? 1 : 0) + second + third + fourth == 1;
        }

        private static bool IsSingleSideCandidate(LayoutPortCandidate candidate)
        {
            PortSides side = candidate.Side;
            // Unlike IsSingleSide, this needs an exact value. Top|StartInFlow or any other
            // combined value falls to default and returns false.
            switch (side)
            {
                case PortSides.Right:
                case PortSides.Left:
                case PortSides.Top:
                case PortSides.Bottom:
                    return true;
                default:
                    return false;
            }
        }

        private static bool HasNoNodeContext(Node node, HierarchicalLayoutContext context)
        {
            return context.GetNodeContext(node) == null;
        }

        /// <summary>
        /// Base cost of a candidate from its side alone. A concrete candidate adds 0.5. A back loop
        /// adds 3 on a reversed edge or 5 otherwise, plus six times BackLoopCost. A flow-side
        /// candidate adds nothing, and any other side adds 1. For example, a concrete back-loop
        /// candidate on a non-reversed edge with BackLoopCost 1 costs 0.5 + 5 + 6 = 11.5, while a
        /// free bottom candidate at a source costs 0.
        /// </summary>
        private double GetDefaultCost(LayoutPortCandidate candidate, Edge edge, HierarchicalLayoutContext context, bool atSource)
        {
            double costs = candidate.IsConcrete ? 0.5 : 0.0;
            if (IsBackLoop(atSource, candidate))
            {
                bool backLoop = context.GetEdgeContext(edge).Reversed;
                return costs + (backLoop ? 3 : 5) + 6 * BackLoopCost;
            }

            if (IsOnFlowSide(atSource, candidate))
            {
                return costs;
            }
            return costs + 1;
        }

        /// <summary>
        /// Match cost for the links of the assignment problem. Same-layer helper edges use their
        /// own small scale of 0, 0.5 and 1; every other edge falls back to GetDefaultCost.
        /// </summary>
        private double GetMatchCost(W3.PortCandidateMatcher.CandidateMatch match, Edge edge, bool atSource, HierarchicalLayoutContext context)
        {
            LayoutPortCandidate candidate = match.CreateCandidate();
            if (IsSameLayerHelperEdge(edge, context))
            {
                // The associated edge is the same-layer edge this helper edge stands for. Position
                // is a node's place within its layer, so a difference of 1 means the two ends are
                // neighbours.
                Edge orgEdge = context.GetEdgeContext(edge).AssociatedEdge;

                int layerOfSource = context.GetNodeContext(orgEdge.Source).Position;
                int layerOfTarget = context.GetNodeContext(orgEdge.Target).Position;
                if (Math.Abs(layerOfSource - layerOfTarget) == 1)
                {
                    // For neighbouring ends, a candidate on either flow side costs 0.5, no matter
                    // which end of the helper edge is being priced.
                    if (IsOnFlowSide(true, candidate) || IsOnFlowSide(false, candidate))
                    {
                        return 0.5;
                    }
                }

                // If the helper edge's source has no node context, its target is taken as the real
                // end; otherwise its source is. sameTail says whether that end is the original
                // edge's source.
                Node otherNode = HasNoNodeContext(edge.Source, context) ? edge.Target : edge.Source;
                bool sameTail = orgEdge.Source == otherNode;
                // For example, original source at position 2, target at 5, and otherNode the
                // original source: sameTail is true and GetFlowSide returns Left. A Left candidate
                // then costs 1.0 and any other 0.0.
                PortSides neededSides = GetFlowSide(layerOfSource, layerOfTarget, sameTail);
                if (!candidate.IsOnSide(neededSides, HierarchicalLayout.DIR_DOWN))
                {
                    return 0.0;
                }
                return 1.0;
            }
            return GetDefaultCost(candidate, edge, context, atSource);
        }

        /// <summary>
        /// Decision table: a source positioned before the target gives Right, or Left when sameTail
        /// is set. A source at or after the target gives Left, or Right when sameTail is set. Equal
        /// positions fall into the second case.
        /// </summary>
        private static PortSides GetFlowSide(int layerOfSource, int layerOfTarget, bool sameTail)
        {
            if (layerOfSource < layerOfTarget)
            {
                if (!sameTail)
                {
                    return PortSides.Right;
                }
                return PortSides.Left;
            }
            if (!sameTail)
            {
                return PortSides.Left;
            }
            return PortSides.Right;
        }

        /// <summary>
        /// An edge counts as a same-layer helper when it stands for another edge whose ends are
        /// both regular nodes of one layer, and at least one of its own ends has no node context.
        /// </summary>
        private static bool IsSameLayerHelperEdge(Edge edge, HierarchicalLayoutContext context)
        {
            Edge orgEdge = context.GetEdgeContext(edge).AssociatedEdge;
            if (orgEdge != null && IsRegular(orgEdge.Source, context) && IsRegular(orgEdge.Target, context))
            {
                if (HasNoNodeContext(edge.Source, context) || HasNoNodeContext(edge.Target, context))
                {
                    return GetLayer(orgEdge.Source, context) == GetLayer(orgEdge.Target, context);
                }
            }
            return false;
        }

        private static bool IsRegular(Node node, HierarchicalLayoutContext context)
        {
            return context.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Regular;
        }

        /// <summary>
        /// Cost used by the matcher in AssignPortCandidates. For a same-layer edge, the flow side
        /// opposite to the edge's upper or lower role costs 2 and the other flow side costs 4.
        /// Failing both, GetFlowSide picks a side that costs 1. A concrete candidate adds 0.5 in
        /// every case. For an upper same-layer edge, a Top candidate costs 2 and a Bottom one costs
        /// 4.
        /// </summary>
        private double GetPortCost(LayoutPortCandidate candidate, Edge edge, HierarchicalLayoutContext context, bool atSource)
        {
            double costs = candidate.IsConcrete ? 0.5 : 0.0;

            if (IsSameLayerEdge(edge, context))
            {
                bool upperSameLayerEdge = context.GetEdgeContext(edge).UpperSameLayerEdge;
                if (IsOnFlowSide(!upperSameLayerEdge, candidate))
                {
                    return costs + 2;
                }

                if (IsOnFlowSide(upperSameLayerEdge, candidate))
                {
                    return costs + 4;
                }

                int sourceLayer = context.GetNodeContext(edge.Source).Position;
                int targetLayer = context.GetNodeContext(edge.Target).Position;

                // Here sameTail is atSource. With the source at position 1 and the target at 3,
                // the source end wants Left and the target end wants Right; each costs 1 on that
                // side and 0 elsewhere.
                PortSides neededFlow = GetFlowSide(sourceLayer, targetLayer, atSource);
                return costs + (candidate.IsOnSide(neededFlow, HierarchicalLayout.DIR_DOWN) ? 1 : 0);
            }
            return GetDefaultCost(candidate, edge, context, atSource);
        }

        private static NodePortCandidates GetNodePortCandidates(Node node, LayoutGraph graph)
        {
            // Returns null when the graph has no node candidate data or none for this node.
            return graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey)?[node];
        }

        private static Edge GetMasterEdge(Edge edge, IMapper<Edge, Edge> portGroupMasterEdgeDP)
        {
            // Without port group data no edge has a master, so nothing gets marked.
            if (portGroupMasterEdgeDP == null)
            {
                return null;
            }

            return portGroupMasterEdgeDP[edge];
        }

        /// <summary>
        /// Assigns a list of port candidates valid for all edges to given node.
        /// </summary>
        private void AssignPortCandidates(Node node, LayoutGraph graph, HierarchicalLayoutContext layoutContext,
            W3.RecursiveEdgeSupport edgeInfo)
        {
            // edgeMissing marks the edges the matcher must skip. moveSourceEdgeDP marks the
            // port-group master edges, whose end is pinned whenever the matcher reports a match
            // for it.
            Tuple<IMapper<Edge, bool>, IMapper<Edge, bool>> restrictedParts =
                GetRestrictedEdges(node, graph, layoutContext, edgeInfo);

            IMapper<Edge, bool> edgeMissing = restrictedParts.Item1;
            IMapper<Edge, bool> moveSourceEdgeDP = restrictedParts.Item2;

            Dictionary<Edge, EdgePortCandidates> edgeEpc = new Dictionary<Edge, EdgePortCandidates>();

            // Scores one match for the matcher. It returns null to reject a match that is
            // incompatible with the candidate already selected at that edge end. Otherwise it
            // records the candidate in edgeEpc and scores it as 6 × match cost + GetPortCost.
            // Recording happens while scoring, so edgeEpc ends up holding every compatible
            // candidate the matcher looked at for the edge, not only the one finally chosen.
            Func<Edge, bool, W3.PortCandidateMatcher.CandidateMatch, double?> costFunction = (edge, atSource, match) =>
            {
                HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);
                LayoutPortCandidate selectedCandidate =
                    atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;

                LayoutPortCandidate candidate = match.CreateCandidate();
                if (selectedCandidate != null && !W3.PortCandidateMatcher.MatchCandidateCompatible(selectedCandidate, candidate))
                {
                    return null;
                }

                EdgePortCandidates epc;
                if (edgeEpc.TryGetValue(edge, out epc))
                {
                    epc.AddCandidate(match.CreateCandidate());
                }
                else
                {
                    edgeEpc[edge] = new EdgePortCandidates(match.CreateCandidate());
                }

                // For example, a match of cost 1 for a free bottom candidate at a source scores 6
                // × 1 + 0 = 6.
                return 6 * match.Cost()
                       + this.GetPortCost(candidate, edge, layoutContext, atSource);
            };

            W3.PortCandidateMatcher matcher = new W3.PortCandidateMatcher();
            matcher.CostCalculator = costFunction;
            matcher.ExcludedEdges = edgeMissing;

            NodePortCandidates pcs = GetNodePortCandidates(node, graph);

            // Delegate views on the edge contexts, so the matcher reads each edge's current source
            // and target candidate lists.
            IMapper<Edge, EdgePortCandidates> sourcePCs = Mappers.FromDelegate<Edge, EdgePortCandidates>(
                edge => layoutContext.GetEdgeContext(edge).SourcePortCandidates);
            IMapper<Edge, EdgePortCandidates> targetPCs = Mappers.FromDelegate<Edge, EdgePortCandidates>(
                edge => layoutContext.GetEdgeContext(edge).TargetPortCandidates);

            List<LayoutPortCandidate> assignments = new List<LayoutPortCandidate>();

            // Called for each edge end the matcher assigns. Every chosen candidate, merged with
            // the end's selected candidate, is added to assignments. The end is pinned right away
            // only when its choice is forced: it is a port-group master, it is a back loop, its
            // considered candidates share one side, or it is a same-layer edge landing on a
            // vertical fixed side.
            Action<Edge, bool, W3.PortCandidateMatcher.CandidateMatch> action = (edge, atSource, match) =>
            {
                LayoutPortCandidate selectedCandidate =
                    atSource
                        ? layoutContext.GetEdgeContext(edge).SelectedSourcePortCandidate
                        : layoutContext.GetEdgeContext(edge).SelectedTargetPortCandidate;
                LayoutPortCandidate commonCandidate =
                    W3.PortCandidateMatcher.CreateCompatibleCandidate(match.CreateCandidate(),
                        selectedCandidate);
                assignments.Add(commonCandidate);

                bool edgeCompleteMissing = moveSourceEdgeDP[edge];
                EdgePortCandidates epc;
                // For an edge the cost function never recorded, the edge's own source or target
                // candidates are used instead.
                if (!edgeEpc.TryGetValue(edge, out epc))
                {
                    epc = atSource ? sourcePCs[edge] : targetPCs[edge];
                }

                if (edgeCompleteMissing || IsBackLoop(atSource, commonCandidate) || HasSingleSide(epc) || (IsSameLayerEdge(edge, layoutContext) && IsOnTopOrBottom(commonCandidate)))
                {
                    PortSides side = GetPortSide(commonCandidate, atSource);
                    LayoutPortCandidate portCand;
                    // A concrete candidate keeps its exact offset only when the end is a master or
                    // no other considered candidate shares its side. Otherwise only the side is
                    // fixed and the position along it stays free.
                    if (commonCandidate.IsConcrete && (edgeCompleteMissing || HasAtMostOneOnSides(side, epc)))
                    {
                        PointD point = commonCandidate.Offset;
                        if (atSource)
                        {
                            edge.SourcePortOffset = point;
                        }
                        else
                        {
                            edge.TargetPortOffset = point;
                        }
                        portCand = CreateFixedCandidate(side, point);

                    }
                    else
                    {
                        portCand = CreateFreeCandidate(side);
                    }
                    layoutContext.ItemFactory.SetSelectedPortCandidate(edge, atSource, portCand);
                }
            };

            // ComputeMatching calls costFunction to score matches and action for the chosen ones.
            // Edges marked in edgeMissing are left out.
            matcher.ComputeMatching(node, pcs, sourcePCs, targetPCs, action);

            // The list is stored only when it has one entry per edge not marked in edgeMissing.
            // For a node with five edges, one of them marked, exactly four assignments are needed;
            // any other count stores null, and the sequencing pass then cannot reuse the list.
            if (assignments.Count == CountAssignableEdges(node, edgeMissing))
            {
                portAssignments[node] = assignments;
            }
            else
            {
                portAssignments[node] = null;
            }
        }

        /// <summary>
        /// Builds both marker maps. The marks from the recursive edge data are added only when
        /// edgeInfo exists and its j7Hc returns true.
        /// </summary>
        private static Tuple<IMapper<Edge, bool>, IMapper<Edge, bool>> GetRestrictedEdges(Node node,
            LayoutGraph graph, HierarchicalLayoutContext context, W3.RecursiveEdgeSupport edgeInfo)
        {
            IMapper<Edge, bool> edgeMissing = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            IMapper<Edge, bool> moveSourceEdge = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();

            MarkPortGroupEdges(node, graph, edgeMissing,
                moveSourceEdge);
            if (edgeInfo != null && edgeInfo.j7Hc())
            {
                MarkSpecialEdges(node, context, edgeInfo, edgeMissing);
            }

            return new Tuple<IMapper<Edge, bool>, IMapper<Edge, bool>>(edgeMissing, moveSourceEdge);
        }

        private static void MarkPortGroupEdges(Node node, LayoutGraph graph, IMapper<Edge, bool> edgeMissing,
            IMapper<Edge, bool> moveSourceEdge)
        {
            // Every out-edge that has a source leader in the port group data is excluded from
            // matching, and its leader is marked; in-edges with target leaders get the same
            // treatment below. An edge that maps to itself receives both marks.
            IMapper<Edge, Edge> portGroupMasterEdgeDP = graph.Context.GetItemData<Edge>(W3.PortGroupSupport.SourceLeaderDataKey);
            foreach (Edge edge in node.OutEdges)
            {
                Edge masterEdge = GetMasterEdge(edge, portGroupMasterEdgeDP);
                if (masterEdge != null)
                {
                    moveSourceEdge[masterEdge] = true;
                    edgeMissing[edge] = true;
                }
            }

            IMapper<Edge, Edge> portGroupMasterEdgeDP2 = graph.Context.GetItemData<Edge>(W3.PortGroupSupport.TargetLeaderDataKey);
            foreach (Edge edge in node.InEdges)
            {
                Edge masterEdge = GetMasterEdge(edge, portGroupMasterEdgeDP2);
                if (masterEdge != null)
                {
                    moveSourceEdge[masterEdge] = true;
                    edgeMissing[edge] = true;
                }
            }
        }

        private static void MarkSpecialEdges(Node node, HierarchicalLayoutContext context, W3.RecursiveEdgeSupport edgeInfo,
            IMapper<Edge, bool> edgeMissing)
        {
            foreach (Edge edge in node.Edges)
            {
                // An edge that stands for another edge is tested through that edge; any other edge
                // is tested itself.
                Edge orgEdge = context.GetEdgeContext(edge).AssociatedEdge ?? edge;
                if (edgeInfo.E7Ht(orgEdge))
                {
                    edgeMissing[edge] = true;
                }
            }
        }

        /// <summary>
        /// Counts the node's edges not marked in edgeMissing. AssignPortCandidates compares this
        /// count with the number of assignments it collected.
        /// </summary>
        private static int CountAssignableEdges(Node node, IMapper<Edge, bool> edgeMissing)
        {
            int count = 0;
            foreach (Edge edge in node.Edges)
            {
                if (!edgeMissing[edge])
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Inserts necessary ports for an existing hierarchical layouting.
        /// </summary>
        /// <param name="graph">the graph to insert ports to.</param>
        /// <param name="layoutContext">the context containing current assignments, may be modified.</param>
        public virtual void SelectAfterLayering([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            // A new map on each call drops the results of an earlier graph. AssignStoredCandidates
            // reads this map in the sequencing pass.
            portAssignments = zaldaNia.Utils.Mappers.CreateMapper<Node, List<LayoutPortCandidate>>();
            W3.RecursiveEdgeSupport edgeInfo = W3.RecursiveEdgeSupport.GetInstance(graph);
            // We compute for each node the valid port candidates
            foreach (Node node in graph.Nodes)
            {
                AssignPortCandidates(node, graph, layoutContext, edgeInfo);
            }

            // Back loops are used only when DetectBackLoops finds some and the selector's L7n8
            // also returns true.
            usesBackLoops = DetectBackLoops(graph, layoutContext);
            if (usesBackLoops)
            {
                usesBackLoops = backLoopSelector.L7n8(graph, layoutContext);
            }
        }

        private static bool DetectBackLoops(LayoutGraph graph, HierarchicalLayoutContext context)
        {
            ItemFactory itemFactory = context.ItemFactory;
            // The H7nP check runs between I7aj and P7aS on the router supplied by the item
            // factory; keep the two hider calls paired around it.
            W3.HierarchicalSelfLoopRouter hider =
                itemFactory.C7Oh();
            hider.I7aj(graph);
            bool usesBackLoops = W3.BackLoopSelector.H7nP(graph);
            hider.P7aS(graph);
            return usesBackLoops;
        }

        /// <summary>
        /// Helper method that turns same-layer edges into auxiliary structures during the layering phase.
        /// </summary>
        /// <remarks>
        /// As the port selector implementation deals with such structures better, this method
        /// should get called before port selection during layout and reverted afterwards via
        /// <see cref="RemoveSameLayerStructures(PortCandidateSelector.SameLayerData, LayoutGraph, HierarchicalLayoutContext)"/>.
        /// </remarks>
        /// <seealso cref="RemoveSameLayerStructures(PortCandidateSelector.SameLayerData, LayoutGraph, HierarchicalLayoutContext)"/>
        /// <seealso cref="SelectAfterLayering(LayoutGraph, HierarchicalLayoutContext)"/>
        [NotNull]
        protected virtual SameLayerData InsertSameLayerStructures([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            // The helper structures are built first so that h7nK receives them when back loops are
            // in use.
            SameLayerData sameLayerData = CreateSameLayerStructures(graph, layoutContext);
            if (usesBackLoops)
            {
                backLoopSelector.h7nK(layoutContext, sameLayerData);
            }
            return sameLayerData;
        }

        /// <summary>
        /// Reverts the temporary instrumentation of <paramref name="graph"/> by <see cref="InsertSameLayerStructures(LayoutGraph, HierarchicalLayoutContext)"/>.
        /// </summary>
        /// <remarks>
        /// This method should get called after the selection phase in hierarchical layout together with the above mentioned methods from the selection and
        /// layering phase.
        /// </remarks>
        /// <seealso cref="InsertSameLayerStructures(LayoutGraph, HierarchicalLayoutContext)"/>
        /// <seealso cref="SelectAfterSequencing(LayoutGraph, HierarchicalLayoutContext)"/>
        protected virtual void RemoveSameLayerStructures([NotNull] SameLayerData sameLayerData, [NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            // For each helper node, the original same-layer edge is reinserted only long enough to
            // copy the selected candidates and port offsets from its two helper edges, and is then
            // removed again.
            ItemFactory itemFactory = layoutContext.ItemFactory;
            foreach (Node helperNode in sameLayerData.HelperNodes)
            {
                Edge orgEdge = sameLayerData.GetOriginalEdge(helperNode);
                graph.Reinsert(orgEdge);
                HierarchicalLayoutEdgeContext orgEdgeContext = layoutContext.GetEdgeContext(orgEdge);

                // A helper node with out-edges comes from an upper same-layer edge, where both
                // helper edges leave the helper. A lower one has both helper edges entering it. In
                // both cases the first and last helper edges are told apart by which one touches
                // the original source, not by their order.
                if (helperNode.OutDegree > 0)
                {
                    Edge sameLayerDownEdge = helperNode.FirstOutEdge;
                    Edge sameLayerUpEdge = helperNode.LastOutEdge;
                    HierarchicalLayoutEdgeContext sameLayerDownEdgeContext
                        = layoutContext
                            .GetEdgeContext(sameLayerDownEdge);
                    HierarchicalLayoutEdgeContext sameLayerUpEdgeContext = layoutContext.GetEdgeContext(sameLayerUpEdge);
                    // Here both helper edges end at the real nodes, so their target-side
                    // candidates and target offsets are copied.
                    if (sameLayerDownEdge.Target == orgEdge.Source)
                    {
                        // A candidate is set only when it is a different reference from the one
                        // already on the original edge.
                        if (sameLayerDownEdgeContext.SelectedTargetPortCandidate != orgEdgeContext.SelectedSourcePortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, true, sameLayerDownEdgeContext.SelectedTargetPortCandidate);

                        }
                        if (sameLayerUpEdgeContext.SelectedTargetPortCandidate != orgEdgeContext.SelectedTargetPortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, false, sameLayerUpEdgeContext.SelectedTargetPortCandidate);

                        }
                        orgEdge.SourcePortOffset = sameLayerDownEdge.TargetPortOffset;
                        orgEdge.TargetPortOffset = sameLayerUpEdge.TargetPortOffset;
                    }
                    else
                    {
                        if (sameLayerUpEdgeContext.SelectedTargetPortCandidate != orgEdgeContext.SelectedSourcePortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, true, sameLayerUpEdgeContext.SelectedTargetPortCandidate);

                        }
                        if (sameLayerDownEdgeContext.SelectedTargetPortCandidate != orgEdgeContext.SelectedTargetPortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, false, sameLayerDownEdgeContext.SelectedTargetPortCandidate);

                        }
                        orgEdge.SourcePortOffset = sameLayerUpEdge.TargetPortOffset;
                        orgEdge.TargetPortOffset = sameLayerDownEdge.TargetPortOffset;
                    }
                }
                else
                {
                    Edge sameLayerDownEdge = helperNode.FirstInEdge;
                    Edge sameLayerUpEdge = helperNode.LastInEdge;
                    HierarchicalLayoutEdgeContext sameLayerDownEdgeContext
                        = layoutContext
                            .GetEdgeContext(sameLayerDownEdge);
                    HierarchicalLayoutEdgeContext sameLayerUpEdgeContext = layoutContext.GetEdgeContext(sameLayerUpEdge);
                    // Here both helper edges start at the real nodes, so their source-side
                    // candidates and source offsets are copied.
                    if (sameLayerDownEdge.Source == orgEdge.Source)
                    {
                        if (sameLayerDownEdgeContext.SelectedSourcePortCandidate != orgEdgeContext.SelectedSourcePortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, true, sameLayerDownEdgeContext.SelectedSourcePortCandidate);
                        }
                        if (sameLayerUpEdgeContext.SelectedSourcePortCandidate != orgEdgeContext.SelectedTargetPortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, false, sameLayerUpEdgeContext.SelectedSourcePortCandidate);
                        }
                        orgEdge.SourcePortOffset = sameLayerDownEdge.SourcePortOffset;
                        orgEdge.TargetPortOffset = sameLayerUpEdge.SourcePortOffset;
                    }
                    else
                    {
                        if (sameLayerUpEdgeContext.SelectedSourcePortCandidate != orgEdgeContext.SelectedSourcePortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, true, sameLayerUpEdgeContext.SelectedSourcePortCandidate);
                        }
                        if (sameLayerDownEdgeContext.SelectedSourcePortCandidate != orgEdgeContext.SelectedTargetPortCandidate)
                        {
                            itemFactory.SetSelectedPortCandidate(orgEdge, false, sameLayerDownEdgeContext.SelectedSourcePortCandidate);

                        }
                        orgEdge.SourcePortOffset = sameLayerUpEdge.SourcePortOffset;
                        orgEdge.TargetPortOffset = sameLayerDownEdge.SourcePortOffset;
                    }
                }

                graph.Remove(orgEdge);
            }

            // Helper nodes are removed in a second pass, only after every original edge has taken
            // its values from the helper edges.
            foreach (Node helperNode in sameLayerData.HelperNodes)
            {
                graph.Remove(helperNode);
            }
        }

        /// <summary>
        /// Visits every layer in order, and handles each same-layer edge only at its source node,
        /// creating one helper node for it. An upper same-layer edge gets two helper edges leaving
        /// the helper, one to the source and one to the target. A lower one gets two helper edges
        /// into the helper, one from the source and one from the target. RemoveSameLayerStructures
        /// depends on this shape.
        /// </summary>
        private SameLayerData CreateSameLayerStructures(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            SameLayerData sameLayerData = new SameLayerData();
            IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;

            ItemFactory itemFactory = layoutContext.ItemFactory;
            for (int i = 0; i < layers.Count; i++)
            {
                for (ListCell<Node> cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    HierarchicalLayoutNodeContext nodeContext = layoutContext
                        .GetNodeContext(node);
                    if (nodeContext.SameLayerEdgeCount > 0)
                    {
                        for (ListCell<Edge> sameLayerEdgeCell = nodeContext.FirstSameLayerEdgeCell;
                            sameLayerEdgeCell != null;
                            sameLayerEdgeCell = sameLayerEdgeCell.Next)
                        {
                            Edge sameLayerEdge = sameLayerEdgeCell.Info;
                            if (sameLayerEdge.Source.Equals(node))
                            {
                                Node helperNode = graph.CreateNode();

                                sameLayerData.AddHelperNode(helperNode, sameLayerEdge);
                                if (layoutContext.GetEdgeContext(sameLayerEdge)
                                    .UpperSameLayerEdge)
                                {
                                    itemFactory.CreateHelperEdge(helperNode, node, sameLayerEdge,
                                        false, true, true, false);
                                    itemFactory.CreateHelperEdge(helperNode, sameLayerEdge.Target,
                                        sameLayerEdge, false, true, false, false);
                                }
                                else
                                {
                                    itemFactory.CreateHelperEdge(node, helperNode, sameLayerEdge,
                                        true, false, false, false);
                                    itemFactory.CreateHelperEdge(sameLayerEdge.Target, helperNode,
                                        sameLayerEdge, true, false, true, false);
                                }
                            }
                        }
                    }
                }
            }

            return sameLayerData;
        }

        /// <summary>
        /// Builds the in-edge and out-edge comparers, in that order, from the current layering. The
        /// helper nodes' entries in the layer array are set to -1 after the tool is built from that
        /// array. When a comparer is of the source or target order type, its opposite-adjustment
        /// comparer is wrapped so that its ties are broken by the average X offset of the target or
        /// source port candidates.
        /// </summary>
        private static IComparer<Edge>[] GetEdgeOrderComparers(SameLayerData sameLayerData, LayoutGraph graph, HierarchicalLayoutContext context)
        {
            int[] layer = new int[graph.Nodes.Count];

            W3.EdgeOrderComparers tool = W3.EdgeOrderComparers.CreateFromLayers(graph, context, layer, new int[graph.Nodes.Count],
                new sbyte[graph.Edges.Count], new int[graph.Edges.Count],
                edge => context.GetEdgeContext(edge)?.LastSourcePortPosition ?? 0, new sbyte[graph.Edges.Count], new int[graph.Edges.Count],
                edge => context.GetEdgeContext(edge)?.LastTargetPortPosition ?? 0, W3.EdgeStraighteningPolicy.bg4A, W3.SelfLoopPlacement.t7Zr, W3.EdgeGroupingStrategy.dgC4);

            foreach (Node helperNode
                in sameLayerData.HelperNodes)
            {
                int pos = helperNode.Index;
                layer[pos] = -1;
            }

            IComparer<Edge> inEdgeComparer =
                tool.CreateOrderComparer(true);

            if (inEdgeComparer is W3.EdgeOrderComparers.SourceOrderComparer)
            {
                W3.EdgeOrderComparers.SourceOrderComparer pyQo = (W3.EdgeOrderComparers.SourceOrderComparer)inEdgeComparer;
                pyQo.SetOppositeAdjustmentComparer(new EdgePortCandidateComparer(
                    graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates
                        .TargetPortCandidatesDataKey), pyQo.GetOppositeAdjustmentComparer()));
            }

            IComparer<Edge> outEdgeComparer =
                tool.CreateOrderComparer(false);
            if (outEdgeComparer is W3.EdgeOrderComparers.TargetOrderComparer)
            {
                W3.EdgeOrderComparers.TargetOrderComparer eyQ = (W3.EdgeOrderComparers.TargetOrderComparer)outEdgeComparer;
                eyQ.SetOppositeAdjustmentComparer(new EdgePortCandidateComparer(
                    graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates
                        .SourcePortCandidatesDataKey), eyQ.GetOppositeAdjustmentComparer()));
            }

            return new IComparer<Edge>[]
            {
                inEdgeComparer, outEdgeComparer
            };
        }

        /// <summary>
        /// Null counts as not fixed; any candidate that is not IsOnAnySide counts as fixed.
        /// </summary>
        private static bool IsOnFixedSide(LayoutPortCandidate candidate)
        {
            return candidate != null && !candidate.IsOnAnySide(HierarchicalLayout.DIR_DOWN);
        }

        [CanBeNull]
        private static IMapper<Node, NodePortCandidates> GetNodePortCandidatesMap([NotNull] LayoutGraph graph)
        {
            return graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);
        }

        /// <summary>
        /// Given a hierarchically laid out graph, optimizes the edge input and output port candidates for all nodes.
        /// </summary>
        /// <param name="graph">the hierarchically laid out graph to work on.</param>
        /// <param name="layoutContext">the hierarchical layout context containing also edge segment orders.</param>
        public virtual void SelectAfterSequencing([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            // The order of steps is fixed: back-loop preparation, clock start, helper insertion,
            // comparers built over the graph with helpers, per-node selection while the rank maps
            // exist, helper removal, then back-loop finishing. RemoveSameLayerStructures copies
            // the candidates chosen for helper edges, so it has to follow the selection.
            if (usesBackLoops)
            {
                backLoopSelector.M7nQ(graph, layoutContext);
            }
            // Resetting startTime and checkTime gives each run its own time budget.
            startTime = W3.TimeLimitClock.Start();
            checkTime = true;
            SameLayerData sameLayerData
                = InsertSameLayerStructures(graph, layoutContext);
            IComparer<Edge>[] inoutEdgeOrder
                = GetEdgeOrderComparers(sameLayerData, graph, layoutContext);
            Comparison<Edge>[] comparers;
            // The using block disposes the rank maps right after selection, before the helper
            // structures are removed.
            using (CreateEdgeOrder(graph, inoutEdgeOrder, out comparers))
            {
                SelectAfterSequencing(comparers[0], comparers[1], graph, layoutContext);
            }

            RemoveSameLayerStructures(sameLayerData, graph, layoutContext);
            if (usesBackLoops)
            {
                backLoopSelector.a7ni(graph, layoutContext);
            }
        }

        /// <summary>
        /// Turns the comparers into ranks: at each node, its in-edges and out-edges are sorted and
        /// each edge stores its position. An edge's in-rank comes from its target node and its
        /// out-rank from its source node, so the returned comparisons only make sense between edges
        /// of the same node. The returned token disposes both maps, so the comparisons must not be
        /// used after it is disposed.
        /// </summary>
        private RestoreToken CreateEdgeOrder(LayoutGraph graph, IComparer<Edge>[] inoutEdgeOrder, out Comparison<Edge>[] comparers)
        {
            IMapper<Edge, int> inEdgeMap = graph.CreateEdgeDataMap<int>();
            IMapper<Edge, int> outEdgeMap = graph.CreateEdgeDataMap<int>();

            foreach (Node node in graph.Nodes)
            {
                StoreOrder(inEdgeMap, node.InEdges.ToList(), inoutEdgeOrder[0]);
                StoreOrder(outEdgeMap, node.OutEdges.ToList(), inoutEdgeOrder[1]);
            }

            comparers = new Comparison<Edge>[]
            {
                (e1, e2) => W3.IEnumerableExtensions.Compare(inEdgeMap[e1], inEdgeMap[e2]),
                (e1, e2) => W3.IEnumerableExtensions.Compare(outEdgeMap[e1], outEdgeMap[e2])
            };
            return RestoreToken.Create(() =>
            {
                graph.DisposeDataMap(inEdgeMap);
                graph.DisposeDataMap(outEdgeMap);
            });
        }

        /// <summary>
        /// Sorts the given list in place and writes 0, 1, 2 and so on as ranks. Three edges that
        /// sort as b, a, c get b = 0, a = 1, c = 2.
        /// </summary>
        private void StoreOrder(IMapper<Edge, int> dp, List<Edge> edgeList, IComparer<Edge> comparer)
        {
            edgeList.Sort(comparer);
            for (int i = 0; i < edgeList.Count; i++)
            {
                dp[edgeList[i]] = i;
            }
        }

        /// <summary>
        /// Given a hierarchically laid out graph, optimizes the edge input and output port assignments for all nodes.
        /// </summary>
        /// <param name="inEdgeOrder">the comparer for input edges that reflects their geometric ordering with respect to the port orientations.</param>
        /// <param name="outEdgeOrder">the comparer for output edges.</param>
        /// <param name="graph">the hierarchically laid out graph to work on.</param>
        /// <param name="layoutContext">the hierarchical layout context containing also edge segment orders.</param>
        /// <remarks>
        /// This method can be overridden as needed, e.g., to first run some pre-processing, such as experimental grouping/disjunction of ports.
        /// </remarks>
        /// <see cref="SelectAfterSequencingAtNode(Node, Comparison{Edge}, Comparison{Edge}, LayoutGraph, HierarchicalLayoutContext)"/>
        protected virtual void SelectAfterSequencing([NotNull] Comparison<Edge> inEdgeOrder, [NotNull] Comparison<Edge> outEdgeOrder, [NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            // Layers are visited in order, and nodes in their order within each layer. Because
            // CanContinue's time budget is shared, the nodes handled last are the ones that fall
            // back to the short pass once time runs out.
            IReadOnlyList<HierarchicalLayoutLayer> layers = layoutContext.Layers;
            for (int i = 0; i < layers.Count; i++)
            {
                for (ListCell<Node> cell = layers[i].Nodes.FirstCell; cell != null; cell = cell.Next)
                {
                    Node node = cell.Info;
                    if (layoutContext.GetNodeContext(node).Type == HierarchicalLayoutNodeType.Regular)
                    {
                        // only regular nodes get port candidate assignments
                        SelectAfterSequencingAtNode(node, inEdgeOrder, outEdgeOrder, graph, layoutContext);
                    }
                }
            }
        }

        /// <summary>
        /// Assignes port candidates for given node.
        /// </summary>
        /// <param name="node">the node of the hierarchically laid out graph which should receive updated ports.</param>
        /// <param name="inEdgeOrder">the comparer for input edges that reflects their geometric ordering with respect to the port orientations.</param>
        /// <param name="outEdgeOrder">the comparer for output edges.</param>
        /// <param name="graph">the hierarchically laid out graph to work on.</param>
        /// <param name="layoutContext">the hierarchical layout context containing also edge segment orders.</param>
        /// <remarks>
        /// This method can be overridden as needed.
        /// </remarks>
        /// <see cref="SelectAfterSequencing(Comparison{Edge}, Comparison{Edge}, LayoutGraph, HierarchicalLayoutContext)"/>
        protected virtual void SelectAfterSequencingAtNode([NotNull] Node node, [NotNull] Comparison<Edge> inEdgeOrder, [NotNull] Comparison<Edge> outEdgeOrder, [NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
        {
            // The hider is created for each node, and both back-loop hooks receive the same
            // instance for that node.
            LayoutGraphHider selfLoopHider = new LayoutGraphHider(graph);
            if (usesBackLoops)
            {
                backLoopSelector.u7nJ(node, selfLoopHider);
            }

            AssignPorts(node, inEdgeOrder, outEdgeOrder, graph, layoutContext);

            if (usesBackLoops)
            {
                backLoopSelector.K7nv(node, inEdgeOrder, outEdgeOrder, graph, layoutContext, selfLoopHider);
            }
        }

        /// <summary>
        /// Counts matches per edge to pick a strategy. If every edge has exactly one match,
        /// AssignFirstMatches applies them. If some edge has several, or the total differs from the
        /// degree, the assignment problem is solved. For degree 3, matches of 1, 1, 1 go direct,
        /// while 1, 2, 1 (loss 1) gets optimized. The branch that reuses stored candidates also
        /// requires a total of zero and a stored list.
        /// </summary>
        private void AssignPorts(Node node, Comparison<Edge> inEdgeOrder, Comparison<Edge> outEdgeOrder, LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            if (node.Degree == 0)
            {
                return;
            }

            int candidatesCount = 0;
            int candidatesLossCount = 0;
            foreach (Edge edge in node.Edges)
            {
                List<W3.PortCandidateMatcher.CandidateMatch> cands = GetMatches(node, layoutContext, edge);
                candidatesCount += cands.Count;
                // The loss counts the extra matches beyond one per edge; any loss above zero means
                // some edge has a real choice.
                candidatesLossCount += Math.Max(0, cands.Count - 1);
            }

            // In-edges are stable-sorted by rank. Out-edges are sorted and then reversed, so they
            // run from the highest rank to the lowest.
            Edge[] inEdges = LinkedItemEnumerableExtensions.ToArray<Edge>(node.InEdges);
            W3.ArrayOps.StableSort<Edge>(inEdges, inEdgeOrder);
            YList<Edge> sortedOutEdges = new YList<Edge>(node.OutEdges);
            sortedOutEdges.Sort(outEdgeOrder);
            sortedOutEdges.Reverse();
            Edge[] outEdges = sortedOutEdges.ToArray();

            // use fast assignment if all edges have free candidates and
            // there are enough candidates for all edges
            if (candidatesCount == 0 && portAssignments?[node] != null)
            {
                AssignStoredCandidates(node, layoutContext, inEdges, outEdges);
            }
            else if (candidatesLossCount > 0 || candidatesCount != node.Degree)
            {
                OptimizeAssignment(node, inEdges, outEdges, graph, layoutContext);
            }
            else if (candidatesCount > 0)
            {
                AssignFirstMatches(layoutContext, inEdges, outEdges);
            }
        }

        /// <summary>
        /// Distributes the stored candidates over the node's edges by side. Single-side candidates
        /// are bucketed by GetSideIndex, here 0 Top, 1 Right, 2 Bottom and 3 Left; all others go to
        /// an extra stack. In-edges take, in order, the tail of the left bucket, the whole top
        /// bucket and the head of the right bucket. Out-edges take the rest of the right bucket,
        /// the bottom bucket and then the left bucket from its start.
        /// </summary>
        private void AssignStoredCandidates(Node node, HierarchicalLayoutContext layoutContext, Edge[] inEdges, Edge[] outEdges)
        {
            List<LayoutPortCandidate> assignments = portAssignments[node];

            // The list is used only when it has one entry per edge of the node; otherwise nothing
            // is assigned here.
            if (assignments.Count != node.Degree)
            {
                return;
            }

            List<LayoutPortCandidate>[] assignmentLists = new List<LayoutPortCandidate>[4];
            for (int i = 0; i < 4; i++)
            {
                assignmentLists[i] = new List<LayoutPortCandidate>();
            }

            YList<LayoutPortCandidate> additionalFixedCandidates = new YList<LayoutPortCandidate>();
            foreach (LayoutPortCandidate candidate in assignments)
            {
                if (IsSingleSideCandidate(candidate))
                {
                    int compareResult
                        = GetSideIndex(PortSides.Top, PortSides.Bottom, PortSides.Top,
                            PortSides.Left, PortSides.Right, PortSides.Bottom, candidate);

                    assignmentLists[compareResult].Add(candidate);
                }
                else
                {
                    additionalFixedCandidates.Add(candidate);
                }
            }

            // topIndex starts at the size of the left bucket and leftIndex at the size of the
            // right bucket. For each in-edge beyond the top bucket that no extra candidate covers,
            // the loop lowers topIndex while it exceeds leftIndex, and leftIndex otherwise.
            // topIndex then marks where in-edges start in the left bucket. Example: 3 in-edges,
            // buckets top 1, right 2, bottom 1, left 1, no extras. Two passes lower leftIndex to 0
            // and topIndex stays 1, so the in-edges get the top candidate and both right ones, and
            // the out-edges get the bottom one and the left one.
            int topIndex = assignmentLists[3].Count;
            int leftIndex = assignmentLists[1].Count;

            for (int i = inEdges.Length - assignmentLists[0].Count; i > 0; i--)
            {
                if (additionalFixedCandidates.tRP != 0)
                {
                    assignmentLists[0].Add(additionalFixedCandidates.Pop());
                }
                else if (topIndex > leftIndex)
                {
                    topIndex--;
                }
                else
                {
                    leftIndex--;
                }
            }

            // Extra candidates not taken by in-edges join the bottom bucket before sorting.
            if (additionalFixedCandidates.tRP != 0)
            {
                W3.CollectionOps.AddAll<LayoutPortCandidate>(assignmentLists[2], additionalFixedCandidates);
            }

            // Each bucket is sorted with the comparer for its own side index, which puts concrete
            // candidates first.
            for (int i = 0; i < assignmentLists.Length; i++)
            {
                W3.ListHelpers.StableSort<LayoutPortCandidate>(assignmentLists[i], new CandidatePositionComparer(i));
            }

            int inIndex = 0;
            for (int i = topIndex; i < assignmentLists[3].Count; i++)
            {
                ApplyCandidate(inEdges[inIndex++], assignmentLists[3][i], false, layoutContext);
            }

            foreach (LayoutPortCandidate candidate in assignmentLists[0])
            {
                ApplyCandidate(inEdges[inIndex++], candidate, false, layoutContext);
            }

            int o1Index = 0;
            // After the left tail and the top bucket, any in-edges still left take the right
            // bucket from its start; o1Index records how many were used.
            while (inIndex < inEdges.Length)
            {
                ApplyCandidate(inEdges[inIndex++], assignmentLists[1][o1Index++], false, layoutContext);

            }

            int outIndex = 0;
            for (int i = o1Index; i < assignmentLists[1].Count; i++)
            {
                ApplyCandidate(outEdges[outIndex++], assignmentLists[1][i], true, layoutContext);
            }

            foreach (LayoutPortCandidate candidate in assignmentLists[2])
            {
                ApplyCandidate(outEdges[outIndex++], candidate, true, layoutContext);
            }

            // The left bucket is used again from its start for the remaining out-edges, stopping
            // when either the bucket or the edges run out.
            W3.IForwardIterator<LayoutPortCandidate> rightEnumerator = W3.CollectionOps.ForwardIterator<LayoutPortCandidate>(assignmentLists[3]);
            while (rightEnumerator.HasNext && outIndex < outEdges.Length)
            {
                ApplyCandidate(outEdges[outIndex++], rightEnumerator.Next(), true, layoutContext);
            }
        }

        /// <summary>
        /// Applies the first match of each edge, merged with the candidate already selected at that
        /// end. An edge without matches has its selected candidate applied again through
        /// ApplyCandidate, and an edge with neither is left unchanged.
        /// </summary>
        private static void AssignFirstMatches(HierarchicalLayoutContext context, Edge[] inEdges, Edge[] outEdges)
        {
            foreach (Edge edge in inEdges)
            {
                List<W3.PortCandidateMatcher.CandidateMatch> matches = GetMatches(edge.Target, context, edge);
                LayoutPortCandidate selectedCandidate = context.GetEdgeContext(edge).SelectedTargetPortCandidate;

                if (matches != null && matches.Count > 0)
                {
                    LayoutPortCandidate portCandidate =
                        W3.PortCandidateMatcher.CreateCompatibleCandidate(W3.CollectionUtil.CreateIterator<W3.PortCandidateMatcher.CandidateMatch>(matches).Next().CreateCandidate(),
                            selectedCandidate);

                    ApplyCandidate(edge, portCandidate, false, context);
                }
                else if (selectedCandidate != null)
                {
                    ApplyCandidate(edge, selectedCandidate, false, context);
                }
            }

            foreach (Edge edge in outEdges)
            {
                List<W3.PortCandidateMatcher.CandidateMatch> matches = GetMatches(edge.Source, context, edge);
                LayoutPortCandidate selectedCandidate = context.GetEdgeContext(edge).SelectedSourcePortCandidate;

                if (matches != null && matches.Count > 0)
                {
                    LayoutPortCandidate portCandidate =
                        W3.PortCandidateMatcher.CreateCompatibleCandidate(W3.CollectionUtil.CreateIterator<W3.PortCandidateMatcher.CandidateMatch>(matches).Next().CreateCandidate(),
                            selectedCandidate);

                    ApplyCandidate(edge, portCandidate, true, context);
                }
                else if (selectedCandidate != null)
                {
                    ApplyCandidate(edge, selectedCandidate, true, context);
                }
            }
        }

        /// <summary>
        /// Builds the assignment problem and improves it by annealing, then by pairwise swapping if
        /// time still allows. When CanContinue refuses before starting, only one short round runs.
        /// In every case the resulting selection is written back to the real edges.
        /// </summary>
        private void OptimizeAssignment(Node node, Edge[] inEdges, Edge[] outEdges, LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            // Refreshed on every call, so CanContinue checks the controller of the graph currently
            // being laid out.
            this.externalAbortController = graph.Context.LayoutAbortController;
            AssignmentProblem problem = CreateAssignmentProblem(node, inEdges, outEdges, graph, layoutContext);

            if (CanContinue(problem.Graph))
            {
                Anneal(node, problem, MaxStructureIterations, MaxEdgeOrderIterations);
                if (CanContinue(problem.Graph))
                {
                    ImproveBySwapping(node, problem);
                }

            }
            else
            {
                // for the greedy approach we need at least one iteration
                Anneal(node, problem, 1, 1);

            }

            ApplySelection(node, problem.Edges, problem.Selection, problem.Candidates, layoutContext);
        }

        /// <summary>
        /// Models the node's choices as a bipartite local graph. There is one node per distinct
        /// port candidate and one node per real edge. Each allowed match becomes a link from
        /// candidate node to edge node, weighted 5 × match cost + GetMatchCost. Each real edge
        /// starts on its cheapest link, uses counts how many real edges sit on each candidate node,
        /// and the sum of those minimum costs becomes MinimumCost.
        /// </summary>
        private AssignmentProblem CreateAssignmentProblem(Node node, Edge[] inEdges, Edge[] outEdges, LayoutGraph graph, HierarchicalLayoutContext layoutContext)
        {
            LayoutGraph localGraph = LayoutGraph.CreateStructureGraph();

            // Real edges are placed in-edges first, then out-edges, and every per-edge array below
            // uses this index.
            Edge[] allEdges = new Edge[inEdges.Length + outEdges.Length];
            Array.Copy(inEdges, 0, allEdges, 0, inEdges.Length);
            Array.Copy(outEdges, 0, allEdges, inEdges.Length, outEdges.Length);
            IMapper<Edge, double> costModel = localGraph.CreateEdgeDataMap<double>();
            IMapper<Edge, W3.PortCandidateMatcher.CandidateMatch> matchDP = localGraph.CreateEdgeDataMap<W3.PortCandidateMatcher.CandidateMatch>();

            Edge[] portCandidatesEdges = new Edge[allEdges.Length];
            IMapper<Node, LayoutPortCandidate> candidateDP = localGraph.CreateNodeDataMap<LayoutPortCandidate>();
            W3.Myk<LayoutPortCandidate, Node> toNodes = new W3.Myk<LayoutPortCandidate, Node>();

            List<Node> portCandidateNodes = new List<Node>();

            NodePortCandidates pcs = GetNodePortCandidatesMap(graph)?[node];
            // Each node candidate gets one shared node, so several edges that pick the same
            // candidate are counted against its capacity.
            if (pcs != null)
            {
                foreach (LayoutPortCandidate candidate in pcs.HTB)
                {
                    if (toNodes[candidate] == null)
                    {
                        Node candidateNode = localGraph.CreateNode();
                        toNodes[candidate] = candidateNode;
                        candidateDP[candidateNode] = candidate;
                        portCandidateNodes.Add(candidateNode);
                    }
                }
            }

            Edge[][] edgePortCandidateNodes = new Edge[allEdges.Length][];
            Node[] edgeNodes = new Node[allEdges.Length];
            List<W3.PortCandidateMatcher.CandidateMatch>[] filteredMatches = new List<W3.PortCandidateMatcher.CandidateMatch>[allEdges.Length];
            Node[][] candidateNodes = new Node[allEdges.Length][];
            for (int j = 0; j < allEdges.Length; j++)
            {
                Edge edge = allEdges[j];
                // Here atSource is true for any edge that does not end at the node.
                bool atSource = !edge.Target.Equals(node);
                HierarchicalLayoutEdgeContext edgeContext = layoutContext.GetEdgeContext(edge);

                PortSides otherSideThanNodeTakes = GetAllowedSides(atSource, edgeContext);

                filteredMatches[j]
                    = FilterMatches(edge, atSource, edgeContext, pcs, otherSideThanNodeTakes);
                candidateNodes[j] = new Node[filteredMatches[j].Count];

                int i = 0;
                foreach (W3.PortCandidateMatcher.CandidateMatch match in filteredMatches[j])
                {
                    // yet unknown candidate, needs new node
                    if (match.NodeCandidate == null)
                    {
                        Node candidateNode = localGraph.CreateNode();
                        candidateDP[candidateNode] = match.EdgeCandidate;
                        candidateNodes[j][i++] = candidateNode;
                        portCandidateNodes.Add(candidateNode);
                    }
                    // known candidate, can reuse node
                    else
                    {
                        Node candidateNode = toNodes[match.NodeCandidate];
                        candidateNodes[j][i++] = candidateNode;
                    }

                }
            }

            // now we put them all into a deterministic order
            W3.ListHelpers.StableSort<Node>(portCandidateNodes, new CandidateNodeComparer(candidateDP));


            Node[] candidateArray = portCandidateNodes.ToArray();

            // Indexed by local node Index; counts how many real edges currently sit on each
            // candidate node.
            int[] uses = new int[localGraph.Nodes.Count];

            double bestCost = 0;

            for (int i = 0; i < allEdges.Length; i++)
            {
                Edge edge = allEdges[i];
                bool atSource = edge.Source == node;

                List<W3.PortCandidateMatcher.CandidateMatch> matches = filteredMatches[i];
                Node origin = localGraph.CreateNode();
                origin.Tag = edge;
                edgeNodes[i] = origin;

                double minCost = double.MaxValue;


                for (int j = 0; j < matches.Count; j++)
                {
                    W3.PortCandidateMatcher.CandidateMatch match = matches[j];

                    Node candidate = candidateNodes[i][j];

                    Edge candEdge = localGraph.CreateEdge(candidate, origin);
                    // For example, a match of cost 1 that GetMatchCost prices at 0.5 gives a link
                    // cost of 5.5.
                    double cost = match.Cost() * 5 + GetMatchCost(match, edge, atSource, layoutContext);
                    costModel[candEdge] = cost;
                    matchDP[candEdge] = match;
                    candEdge.Tag = match;

                    // Ties keep the earliest match, since only a strictly lower cost replaces the
                    // start link. uses is shifted from the old candidate node to the new one at
                    // the same time.
                    if (cost < minCost)
                    {
                        if (portCandidatesEdges[i] != null)
                        {
                            Node pcNode = portCandidatesEdges[i].Source;
                            uses[pcNode.Index]--;
                        }

                        portCandidatesEdges[i] = candEdge;
                        minCost = cost;
                        uses[candidate.Index]++;
                    }


                }

                // An edge node's in-edges are exactly its alternative links, one per match.
                edgePortCandidateNodes[i] = GetInEdges(origin);
                // As long as crossing and overuse costs are non-negative, this sum is a lower
                // bound for ComputeCost, so reaching it ends annealing early.
                bestCost += minCost;
            }

            int[] capacities = new int[localGraph.Nodes.Count];
            int[] candidateOrder = new int[localGraph.Nodes.Count];

            // initialize capacity mapping and nodes order
            for (int i = 0; i < candidateArray.Length; i++)
            {
                Node candidateNode = candidateArray[i];
                LayoutPortCandidate candidate = candidateDP[candidateNode];
                // Each candidate node's capacity comes from its port candidate; ComputeCost
                // charges every use beyond it.
                capacities[candidateNode.Index] = candidate.Capacity;
                // The position in the sorted candidateArray becomes each candidate node's order,
                // which ComputeCost compares when counting crossings.
                candidateOrder[candidateArray[i].Index] = i;
            }

            // copy cost model from the map into an array
            double[] costModelA = new double[localGraph.Edges.Count];
            // Costs are copied into an array by rawIndex so that ComputeCost can read them after
            // the map is disposed below.
            foreach (Edge e in localGraph.Edges)
            {
                costModelA[e.rawIndex] = costModel[e];
            }

            // get selected candidates of input graph
            LayoutPortCandidate[] cA = new LayoutPortCandidate[localGraph.Edges.Count];
            // Each link's candidate is its match merged with the edge end's currently selected
            // candidate, stored by link Index. ApplySelection later writes these candidates back
            // to the edges.
            for (int i = 0; i < allEdges.Length; i++)
            {
                Edge edge = allEdges[i];
                LayoutPortCandidate candidate = edge.Source == node
                    ? layoutContext.GetEdgeContext(edge).SelectedSourcePortCandidate
                    : layoutContext.GetEdgeContext(edge).SelectedTargetPortCandidate;
                foreach (Edge outEdge in edgeNodes[i].InEdges)
                {
                    LayoutPortCandidate portCandidate =
                        W3.PortCandidateMatcher.CreateCompatibleCandidate(matchDP[outEdge].CreateCandidate(), candidate);
                    cA[outEdge.Index] = portCandidate;
                }
            }
            localGraph.DisposeDataMap(matchDP);
            localGraph.DisposeDataMap(costModel);
            return new AssignmentProblem(localGraph, allEdges, portCandidatesEdges, candidateArray,
                edgeNodes, uses, bestCost, edgePortCandidateNodes, capacities, candidateOrder,
                costModelA, cA);
        }

        /// <summary>
        /// Collects the first InDegree entries of the linked in-edge list into an array, in list
        /// order.
        /// </summary>
        private static Edge[] GetInEdges(Node origin)
        {
            Edge[] inEdges = new Edge[origin.InDegree];
            Edge inEdge = origin.FirstInEdge;
            int index = 0;
            while (index < inEdges.Length)
            {
                inEdges[index] = inEdge;
                index++;
                inEdge = inEdge.NextLinked;
            }

            return inEdges;
        }

        /// <summary>
        /// If the end's selected candidate is fixed, its side is the only allowed one. Otherwise
        /// the target end allows Top, Right, Left and the start, left and right in-flow sides. The
        /// source end allows Right, Left, Bottom and the end, left and right in-flow sides.
        /// </summary>
        private static PortSides GetAllowedSides(bool atSource, HierarchicalLayoutEdgeContext edgeContext)
        {
            PortSides otherSideThanNodeTakes;
            if (!atSource && IsOnFixedSide(edgeContext.SelectedTargetPortCandidate))
            {
                otherSideThanNodeTakes = edgeContext.SelectedTargetPortCandidate.Side;
            }
            else if (atSource && IsOnFixedSide(edgeContext.SelectedSourcePortCandidate))
            {
                otherSideThanNodeTakes = edgeContext.SelectedSourcePortCandidate.Side;
            }
            else if (!atSource)
            {
                otherSideThanNodeTakes = PortSides.Top | PortSides.Right | PortSides.Left
                                         | PortSides.StartInFlow | PortSides.LeftInFlow |
                                         PortSides.RightInFlow;
            }
            else
            {
                otherSideThanNodeTakes = PortSides.Right | PortSides.Left | PortSides.Bottom
                                         | PortSides.EndInFlow | PortSides.LeftInFlow |
                                         PortSides.RightInFlow;
            }

            return otherSideThanNodeTakes;
        }

        /// <summary>
        /// Same filtering as in CreateAssignmentProblem, except that the node candidates are
        /// fetched through NodePortCandidates.DTZ.
        /// </summary>
        private static List<W3.PortCandidateMatcher.CandidateMatch> GetMatches(Node node,
            HierarchicalLayoutContext context, Edge edge)
        {
            bool atSource = edge.Source == node;
            HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext(edge);
            PortSides otherSideThanNodeTakes = GetAllowedSides(atSource, edgeContext);

            NodePortCandidates pcs = NodePortCandidates.DTZ(node);
            return FilterMatches(edge, atSource, edgeContext, pcs, otherSideThanNodeTakes);
        }

        /// <summary>
        /// Tries weaker and weaker options and returns the first one that is not empty. The order
        /// is: matcher pairs of node and edge candidates; the edge's own compatible candidates
        /// alone; the node's compatible candidates alone; the selected candidate, if it is on an
        /// allowed side; and finally one free candidate on the allowed sides. The last step means
        /// the result always holds at least one match.
        /// </summary>
        private static List<W3.PortCandidateMatcher.CandidateMatch> FilterMatches(Edge edge, bool atSource,
            HierarchicalLayoutEdgeContext edgeContext, NodePortCandidates pcs,
            PortSides otherSideThanNodeTakes)
        {
            LayoutPortCandidate selectedCandidate =
                atSource ? edgeContext.SelectedSourcePortCandidate : edgeContext.SelectedTargetPortCandidate;

            EdgePortCandidates epc =
                atSource ? edgeContext.SourcePortCandidates : edgeContext.TargetPortCandidates;

            List<W3.PortCandidateMatcher.CandidateMatch> result = W3.PortCandidateMatcher.SelectBestMatchingCandidates(
                edge, atSource, pcs != null ? pcs.HTB : null,
                epc != null
                    ? epc.portCandidates
                    : null,
                match =>
                {
                    // Incompatible pairs are rejected with null; compatible ones keep the
                    // matcher's own cost.
                    if (!IsCompatible(match.CreateCandidate(), selectedCandidate, otherSideThanNodeTakes))
                    {
                        return null;
                    }

                    return match.Cost();
                }, false);

            if (result.Count > 0)
            {
                return result;
            }

            // compute matches that require bend
            List<W3.PortCandidateMatcher.CandidateMatch> innerEdgeMatches = new List<W3.PortCandidateMatcher.CandidateMatch>();

            if (epc != null)
            {
                foreach (LayoutPortCandidate candidate in epc.portCandidates)
                {
                    if (IsCompatible(candidate, selectedCandidate,
                        otherSideThanNodeTakes))
                    {
                        innerEdgeMatches.Add(new W3.PortCandidateMatcher.CandidateMatch(null, candidate));
                    }
                }
            }

            if (innerEdgeMatches.Count > 0)
            {
                return innerEdgeMatches;
            }

            if (pcs != null)
            {
                foreach (LayoutPortCandidate candidate in pcs.HTB)
                {
                    if (IsCompatible(candidate, selectedCandidate,
                        otherSideThanNodeTakes))
                    {
                        innerEdgeMatches.Add(new W3.PortCandidateMatcher.CandidateMatch(candidate, null));
                    }
                }
            }

            if (innerEdgeMatches.Count > 0)
            {
                return innerEdgeMatches;
            }

            if (selectedCandidate != null && selectedCandidate.IsOnSide(otherSideThanNodeTakes))
            {
                innerEdgeMatches.Add(new W3.PortCandidateMatcher.CandidateMatch(null, selectedCandidate));
            }

            if (innerEdgeMatches.Count > 0)
            {
                return innerEdgeMatches;
            }

            // Last resort: a free candidate covering every allowed side, which ApplyCandidate may
            // later leave unapplied.
            LayoutPortCandidate freeCandidate = LayoutPortCandidate.CreateFree(otherSideThanNodeTakes);
            innerEdgeMatches.Add(new W3.PortCandidateMatcher.CandidateMatch(null, freeCandidate));

            return innerEdgeMatches;
        }

        /// <summary>
        /// A candidate is compatible when it lies on an allowed side and, if the end already has a
        /// selected candidate, it matches that candidate.
        /// </summary>
        private static bool IsCompatible(LayoutPortCandidate candidate,
            LayoutPortCandidate selectedCandidate, PortSides otherSideThanNodeTakes)
        {
            return candidate.IsOnSide(otherSideThanNodeTakes) && (selectedCandidate == null ||
                                                                  W3.PortCandidateMatcher.MatchCandidateCompatible(
                                                                      selectedCandidate, candidate));
        }

        /// <summary>
        /// Abort always wins. Problems with fewer than ten local links, and runs with unlimited
        /// MaxDuration, never stop on time. Otherwise, once the elapsed time reaches MaxDuration,
        /// checkTime turns false and stays false: with a 200 ms budget, every larger node after the
        /// 250 ms mark gets false at once.
        /// </summary>
        private bool CanContinue(LayoutGraph graph)
        {
            if (externalAbortController.Check())
            {
                return false;
            }
            if (graph.Edges.Count < 10 || MaxDuration == long.MaxValue)
            {
                return true;
            }

            if (!checkTime)
            {
                return false;
            }

            checkTime = MaxDuration > W3.TimeLimitClock.ElapsedMilliseconds(startTime);
            return checkTime;
        }

        /// <summary>
        /// Tries swapping the candidate nodes of every pair of edges i ≤ j. A swap is possible only
        /// when each edge has a link to the other's candidate, and it is kept only if ComputeCost
        /// drops; otherwise both selections are restored. uses needs no update, because a swap
        /// leaves each candidate's count unchanged.
        /// </summary>
        private void ImproveBySwapping([NotNull] Node node, AssignmentProblem instance)
        {
            double costs = ComputeCost(node, instance);

            for (int i = 0; i < instance.EdgeNodes.Length; i++)
            {
                Node candA = instance.EdgeNodes[i];
                Node oppA = instance.Selection[i].Opposite(candA);
                for (int j = i; j < instance.EdgeNodes.Length; j++)
                {
                    Node candB = instance.EdgeNodes[j];
                    Node oppB = instance.Selection[j].Opposite(candB);

                    // When i equals j, or the two edges already share a candidate node, there is
                    // nothing to swap.
                    if (oppA != oppB)
                    {
                        Edge newA = oppB.GetEdgeTo(candA);
                        Edge newB = oppA.GetEdgeTo(candB);
                        if (newA != null && newB != null)
                        {
                            Edge oldA = instance.Selection[i];
                            Edge oldB = instance.Selection[j];

                            instance.Selection[i] = newA;
                            instance.Selection[j] = newB;

                            double newCost = ComputeCost(node, instance);

                            if (newCost < costs)
                            {
                                costs = newCost;
                                oppA = oppB;
                            }
                            else
                            {
                                instance.Selection[i] = oldA;
                                instance.Selection[j] = oldB;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Simulated annealing over the edges that have more than one alternative. Each step moves
        /// one random edge to a random alternative, and a worse result is undone with probability 1
        /// - exp(-diff / temperature). The temperature starts at the number of links beyond one per
        /// edge and shrinks by a factor of 0.85 each round. The best state seen is restored at the
        /// end.
        /// </summary>
        private void Anneal(Node node, AssignmentProblem data, int rounds, int roundLengthFactor)
        {
            double currentCost = ComputeCost(node, data);

            double bestCost = currentCost;
            int[] bestUses = new int[data.Uses.Length];
            Array.Copy(data.Uses, 0, bestUses, 0, data.Uses.Length);
            Edge[] bestSelection = new Edge[data.Selection.Length];
            Array.Copy(data.Selection, 0, bestSelection, 0, data.Selection.Length);

            int[] savedUses = new int[data.Uses.Length];
            Edge[] savedSelection = new Edge[data.Selection.Length];

            // collect the edges that have more than one alternative
            int[] meaningfulFreedomEdges = new int[data.Alternatives.Length];
            int meaningfulFreedomEdgesCount = 0;
            for (int i = 0; i < data.Alternatives.Length; i++)
            {
                if (data.Alternatives[i].Length > 1)
                {
                    meaningfulFreedomEdges[meaningfulFreedomEdgesCount++] = i;
                }
            }

            // When no edge has a choice, there is nothing to move.
            if (meaningfulFreedomEdgesCount == 0)
            {
                return;
            }

            int[] reallyMeaningfulFreedomEdges = new int[meaningfulFreedomEdgesCount];
            for (int i = 0; i < reallyMeaningfulFreedomEdges.Length; i++)
            {
                reallyMeaningfulFreedomEdges[i] = meaningfulFreedomEdges[i];
            }

            // A fixed seed makes the sequence of moves repeatable for the same input.
            W3.RandomSource lcg = Deterministic
                ? new W3.RandomSource(4242L)
                : new W3.RandomSource();

            // For example, four edges with 3, 2, 1 and 1 alternatives make 7 links, giving a
            // starting temperature of 3 and, with a factor of 5, 15 moves per round.
            double currTemperature = data.Graph.Edges.Count - data.EdgeNodes.Length;
            int roundLength = roundLengthFactor * (data.Graph.Edges.Count - data.EdgeNodes.Length);
            // Rounds, and the moves within them, also stop once the current cost reaches
            // MinimumCost, which no selection can beat.
            for (int i = 0; i < rounds && currentCost > data.MinimumCost; i++)
            {
                bool first = true;
                for (int j = roundLength; j > 0 && currentCost > data.MinimumCost; j--)
                {
                    double c = currentCost;
                    // State is saved only after the previous move changed something. A move that
                    // changes nothing leaves the data equal to the saved copy, so no new save is
                    // needed.
                    if (first)
                    {
                        Array.Copy(data.Uses, 0, savedUses, 0, data.Uses.Length);
                        Array.Copy(data.Selection, 0, savedSelection, 0, data.Selection.Length);
                    }

                    first = RandomMove(reallyMeaningfulFreedomEdges, data.Selection, data.Alternatives,
                        data.Uses, lcg);

                    if (first)
                    {
                        currentCost = ComputeCost(node, data);

                        double diff = currentCost - c;
                        // worsened
                        if (diff > 0)
                        {
                            // For example, a move that adds one crossing at the default cost (diff
                            // 10) at temperature 3 is undone with probability 1 - exp(-3.33),
                            // about 0.96.
                            double prob = 1.0 - Math.Exp(-diff / currTemperature);
                            double check = lcg.NextDouble();
                            if (check < prob)
                            {
                                Array.Copy(savedUses, 0, data.Uses, 0,
                                    data.Uses.Length);
                                Array.Copy(savedSelection, 0, data.Selection, 0,
                                    data.Selection.Length);
                                currentCost = c;
                            }
                        }

                        // The best cost and state are tracked after every effective move,
                        // including moves that are later undone by a rise in cost elsewhere.
                        if (currentCost < bestCost)
                        {

                            bestCost = currentCost;
                            Array.Copy(data.Uses, 0, bestUses, 0, data.Uses.Length);
                            Array.Copy(data.Selection, 0, bestSelection, 0, data.Selection.Length);
                        }
                    }
                }

                currTemperature *= 0.85;

                // Time and abort are checked once per round, not once per move.
                if (!CanContinue(data.Graph))
                {
                    break;
                }
            }

            // The final state may be worse than the best one seen, so the best uses and selection
            // are copied back.
            if (currentCost > bestCost)
            {
                currentCost = bestCost;
                Array.Copy(bestUses, 0, data.Uses, 0, data.Uses.Length);
                Array.Copy(bestSelection, 0, data.Selection, 0, data.Selection.Length);
            }
        }

        /// <summary>
        /// Gives each real edge the candidate of its selected link; atSource is true when the edge
        /// leaves the node.
        /// </summary>
        private static void ApplySelection(Node node, Edge[] allEdges, Edge[] selection, LayoutPortCandidate[] candidates, HierarchicalLayoutContext context)
        {
            for (int i = 0; i < allEdges.Length; i++)
            {
                Edge edge = allEdges[i];
                Edge selectedEdge = selection[i];
                LayoutPortCandidate candidate = candidates[selectedEdge.Index];
                ApplyCandidate(edge, candidate, edge.Source.Equals(node), context);

            }
        }

        /// <summary>
        /// Leaves the edge end unchanged when the candidate is free with exactly the default
        /// allowed sides for that end, or is free and IsOnAnySide. Otherwise it fixes the side
        /// given by GetPortSide, and for a concrete candidate also writes the offset to the edge
        /// and sets a fixed candidate at that point.
        /// </summary>
        private static void ApplyCandidate(Edge edge, LayoutPortCandidate portCandidate, bool atSource,
            HierarchicalLayoutContext layoutContext)
        {
            if (IsFreeWithSide(portCandidate,
                atSource
                    ? PortSides.Bottom | PortSides.Right | PortSides.Left | PortSides.EndInFlow | PortSides.LeftInFlow | PortSides.RightInFlow
                    : PortSides.Top | PortSides.Right | PortSides.Left | PortSides.StartInFlow | PortSides.LeftInFlow | PortSides.RightInFlow)
                || (!portCandidate.IsConcrete && portCandidate.IsOnAnySide(HierarchicalLayout.DIR_DOWN)))

            {
                return;
            }

            PortSides side = GetPortSide(portCandidate, atSource);
            LayoutPortCandidate candToSet;
            if (portCandidate.IsConcrete)
            {
                PointD point = portCandidate.Offset;
                if (atSource)
                {
                    edge.SourcePortOffset = point;
                }
                else
                {
                    edge.TargetPortOffset = point;
                }

                candToSet = CreateFixedCandidate(side, point);
            }
            else
            {
                candToSet = CreateFreeCandidate(side);
            }

            layoutContext.ItemFactory.SetSelectedPortCandidate(edge, atSource, candToSet);
        }

        /// <summary>
        /// Returns the side relative to the downward flow. A candidate that is IsOnAnySide, or
        /// whose side is PortSides.Any, maps to Bottom at the source and Top at the target.
        /// </summary>
        private static PortSides GetPortSide(LayoutPortCandidate candidate, bool atSource)
        {
            PortSides side = candidate.GetSideForFlow(HierarchicalLayout.DIR_DOWN);
            if (candidate.IsOnAnySide(HierarchicalLayout.DIR_DOWN) || side == PortSides.Any)
            {
                return atSource
                    ? PortSides.Bottom
                    : PortSides.Top;
            }

            return side;
        }

        private static LayoutPortCandidate CreateFreeCandidate(PortSides side)
        {
            return LayoutPortCandidate.CreateFree(SelectSide(side, false));
        }

        private static LayoutPortCandidate CreateFixedCandidate(PortSides side, PointD offset)
        {
            return LayoutPortCandidate.CreateFixed(SelectSide(side, false), offset);
        }


        /// <summary>
        /// Reduces a set of sides to one side. Both callers pass false, giving the priority Top,
        /// Bottom, Right, Left, and Top when none of them is set. For example, Right|Bottom becomes
        /// Bottom.
        /// </summary>
        private static PortSides SelectSide(PortSides side, bool isInput)
        {
            if (isInput)
            {
                if ((side & PortSides.Bottom) != 0)
                {
                    return PortSides.Bottom;
                }

                if ((side & PortSides.Top) != 0)
                {
                    return PortSides.Top;
                }
            }
            else
            {
                if ((side & PortSides.Top) != 0)
                {
                    return PortSides.Top;
                }

                if ((side & PortSides.Bottom) != 0)
                {
                    return PortSides.Bottom;
                }
            }

            if ((side & PortSides.Right) != 0)
            {
                return PortSides.Right;
            }

            if ((side & PortSides.Left) != 0)
            {
                return PortSides.Left;
            }

            return isInput ? PortSides.Bottom : PortSides.Top;
        }

        /// <summary>
        /// Picks one edge that has a choice, then one of its links, each by the random source. If
        /// the link differs from the current one, uses moves from the old candidate node to the new
        /// one. Returns whether anything changed.
        /// </summary>
        private static bool RandomMove(int[] selectedEdges, Edge[] selection, Edge[][] allEdges, int[] uses, W3.RandomSource rand)
        {
            // rnd multi index, rnd next var for this node,
            int rnd = selectedEdges[rand.PNoX(selectedEdges.Length)];
            int degInNode = allEdges[rnd].Length;
            int indexInEdges = rand.PNoX(degInNode);
            Edge randEdge = allEdges[rnd][indexInEdges];
            Edge oldEdge = selection[rnd];
            // no real change has taken place
            if (oldEdge != randEdge)
            {
                uses[oldEdge.Source.Index]--;
                selection[rnd] = randEdge;
                uses[randEdge.Source.Index]++;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Total cost of the current selection: the link costs, plus crossingCost for each pair of
        /// edges whose candidate order contradicts their sides, plus overUsageCost for each use
        /// beyond capacity. In each pair the first edge comes earlier in the in-then-out edge list.
        /// </summary>
        private double ComputeCost(Node node, AssignmentProblem tuple)
        {
            double result = 0.0;
            for (int nodeCount = 0; nodeCount < tuple.EdgeNodes.Length; nodeCount++)
            {
                Edge selectedEdge = tuple.Selection[nodeCount];
                result += tuple.Costs[selectedEdge.rawIndex];

                bool atTarget = tuple.Edges[nodeCount].Target == node;
                LayoutPortCandidate candA = tuple.Candidates[selectedEdge.Index];

                // An edge on a free candidate with exactly the default target-side set is not
                // counted as the first edge of any pair.
                if (IsFreeWithSide(candA, PortSides.Top | PortSides.Right | PortSides.Left
                             | PortSides.StartInFlow | PortSides.LeftInFlow | PortSides.RightInFlow))
                {
                    continue;
                }

                int xings = 0;
                for (int i = nodeCount + 1; i < tuple.EdgeNodes.Length; i++)
                {
                    bool atTarget2 = tuple.Edges[i].Target == node;
                    LayoutPortCandidate candB = tuple.Candidates[tuple.Selection[i].Index];

                    // An edge on a free candidate with exactly the default source-side set is not
                    // counted as the second edge of any pair.
                    if (IsFreeWithSide(candB, PortSides.Right | PortSides.Left
                                                    | PortSides.Bottom | PortSides.EndInFlow |
                                                    PortSides.LeftInFlow | PortSides.RightInFlow))
                    {
                        continue;
                    }

                    int compareValue = W3.IEnumerableExtensions.Compare(tuple.Order[selectedEdge.Source.rawIndex],
                                                 tuple.Order[tuple.Selection[i].Source.rawIndex]);

                    // Both edges leave the node: a crossing when the earlier edge's candidate
                    // comes later in candidate order.
                    if (!atTarget && !atTarget2)
                    {
                        if (compareValue > 0)
                        {
                            xings++;
                        }
                    }
                    else if (atTarget && !atTarget2)
                    {
                        if (!candA.IsOnSide(PortSides.Left, HierarchicalLayout.DIR_DOWN))
                        {
                            if (compareValue > 0)
                            {
                                xings++;
                            }
                        }
                        else
                        {
                            if (compareValue < 0)
                            {
                                xings++;
                            }
                        }
                    }
                    else
                    {
                        bool aLeft = candA.IsOnSide(PortSides.Left, HierarchicalLayout.DIR_DOWN);
                        bool bLeft = candB.IsOnSide(PortSides.Left, HierarchicalLayout.DIR_DOWN);
                        if (aLeft != bLeft)
                        {
                            if (compareValue < 0)
                            {
                                xings++;
                            }
                        }
                        else
                        {
                            if (compareValue > 0)
                            {
                                xings++;
                            }
                        }
                    }
                }

                result += crossingCost * xings;
            }

            foreach (Node candidateNode in tuple.CandidateNodes)
            {
                // For example, a capacity-one candidate used by three edges adds 2 ×
                // overUsageCost.
                int over = tuple.Uses[candidateNode.Index] - tuple.Capacities[candidateNode.rawIndex];
                if (over > 0)
                {
                    result += over * overUsageCost;
                }
            }

            return result;
        }

        private static bool IsFreeWithSide(LayoutPortCandidate candidate, PortSides side)
        {
            // Requires an exact side value, so a free candidate with only some of these sides does
            // not match.
            return !candidate.IsConcrete && candidate.Side == side;
        }

        // provide preferred side order for the ports
        internal static int GetSideIndex(PortSides orderTop, PortSides orderBottom,
            PortSides orderInFlowUnspecified, PortSides orderRight, PortSides orderLeft,
            PortSides orderAny, LayoutPortCandidate pc)
        {

            // Maps the candidate's side to 0 Top, 1 Right, 2 Bottom or 3 Left, after replacing Any
            // and the in-flow sides by the given substitutes. It returns that index's distance
            // from orderTop's index, wrapped into 0 to 3. Sides without a case, such as
            // Top|Bottom, count as 0. For example, with orderTop set to Right, a Top candidate
            // gives 0 - 1 + 4 = 3.
            int start = 0;
            PortSides start1 = pc.Side;
            switch (start1)
            {
                case PortSides.Any:
                    start1 = orderAny;
                    break;
                case PortSides.StartInFlow:
                    start1 = orderInFlowUnspecified;
                    break;
                case PortSides.EndInFlow:
                    start1 = orderBottom;
                    break;
                case PortSides.RightInFlow:
                    start1 = orderRight;
                    break;
                case PortSides.LeftInFlow:
                    start1 = orderLeft;
                    break;
            }

            switch (start1)
            {
                case PortSides.Top:
                    start = 0;
                    break;
                case PortSides.Right:
                    start = 1;
                    break;
                case PortSides.Bottom:
                    start = 2;
                    break;
                case PortSides.Left:
                    start = 3;
                    break;
                case PortSides.Top | PortSides.Bottom:
                    break;
            }

            int res = 0;
            PortSides side = orderTop;
            switch (side)
            {
                case PortSides.Any:
                    side = orderAny;
                    break;
                case PortSides.StartInFlow:
                    side = orderInFlowUnspecified;
                    break;
                case PortSides.EndInFlow:
                    side = orderBottom;
                    break;
                case PortSides.RightInFlow:
                    side = orderRight;
                    break;
                case PortSides.LeftInFlow:
                    side = orderLeft;
                    break;
            }

            switch (side)
            {
                case PortSides.Top:
                    res = 0;
                    break;
                case PortSides.Right:
                    res = 1;
                    break;
                case PortSides.Bottom:
                    res = 2;
                    break;
                case PortSides.Left:
                    res = 3;
                    break;
                case PortSides.Top | PortSides.Bottom:
                    break;
            }

            if (start < res)
            {
                start += 4;
            }

            return start - res;
        }

        /// <summary>
        /// Helper class that tracks nodes and edges that are associated with same-layer edges.
        /// </summary>
        public sealed class SameLayerData
        {
            /// <summary>
            /// Maps each helper node to the same-layer edge it replaces.
            /// </summary>
            private readonly IMapper<Node, Edge> helperNodeDP;
            /// <summary>
            /// Keeps helper nodes in insertion order, which RemoveSameLayerStructures follows in
            /// both of its passes.
            /// </summary>
            private readonly List<Node> helperNodes;

            /// <summary>
            /// Default constructor.
            /// </summary>
            public SameLayerData()
            {
                helperNodes = new List<Node>();
                helperNodeDP = zaldaNia.Utils.Mappers.CreateMapper<Node, Edge>();
            }

            /// <summary>
            /// Adds a helper node for a same layer edge.
            /// </summary>
            public void AddHelperNode([NotNull] Node sameLayerHelperNode, [NotNull] Edge originalEdge)
            {
                HelperNodes.Add(sameLayerHelperNode);
                helperNodeDP[sameLayerHelperNode] = originalEdge;
            }

            /// <summary>
            /// The list of inserted auxiliary helper nodes.
            /// </summary>
            [NotNull]
            public List<Node> HelperNodes
            {
                get
                {
                    return helperNodes;
                }
            }

            /// <summary>
            /// Gets the original same layer edge from an artificial helper node.
            /// </summary>
            [NotNull]
            public Edge GetOriginalEdge([NotNull] Node sameLayerHelperNode)
            {
                return helperNodeDP[sameLayerHelperNode];
            }
        }

        /// <summary>
        /// Holds one node's assignment problem. Selection and Uses are shared arrays that Anneal,
        /// RandomMove and ImproveBySwapping change in place, and ApplySelection reads the result
        /// from them.
        /// </summary>
        private sealed class AssignmentProblem
        {
            private readonly LayoutGraph graph;
            private readonly Edge[] edges;
            /// <summary>
            /// Selection[i] is the link currently chosen for edges[i]; alternatives[i] lists every
            /// link of that edge.
            /// </summary>
            private readonly Edge[] selection;
            private readonly Node[] candidateNodes;
            private readonly Node[] edgeNodes;
            /// <summary>
            /// uses is indexed by local node Index, while capacities and order are read by rawIndex
            /// in ComputeCost.
            /// </summary>
            private readonly int[] uses;
            /// <summary>
            /// Sum of the cheapest link cost for each edge, the floor at which Anneal stops.
            /// </summary>
            private readonly double minimumCost;
            private readonly Edge[][] alternatives;
            private readonly int[] capacities;
            private readonly int[] order;
            /// <summary>
            /// costs is indexed by link rawIndex and candidates by link Index.
            /// </summary>
            private readonly double[] costs;
            private readonly LayoutPortCandidate[] candidates;

            public AssignmentProblem(LayoutGraph localGraph, Edge[] allEdges, Edge[] selection,
                Node[] candidateNodes, Node[] edgeNodes, int[] uses, double cost,
                Edge[][] edgeAlternativeChoices, int[] capacities, int[] order, double[] costModel, LayoutPortCandidate[] inputCandidates)
            {
                this.graph = localGraph;
                this.edges = allEdges;
                this.selection = selection;
                this.candidateNodes = candidateNodes;
                this.edgeNodes = edgeNodes;
                this.uses = uses;
                this.minimumCost = cost;
                this.alternatives = edgeAlternativeChoices;
                this.capacities = capacities;
                this.order = order;
                this.costs = costModel;
                this.candidates = inputCandidates;
            }

            public LayoutGraph Graph
            {
                get
                {
                    return graph;
                }
            }

            public Edge[] Edges
            {
                get
                {
                    return edges;
                }
            }

            public Edge[] Selection
            {
                get
                {
                    return selection;
                }
            }

            public Node[] CandidateNodes
            {
                get
                {
                    return candidateNodes;
                }
            }

            public Node[] EdgeNodes
            {
                get
                {
                    return edgeNodes;
                }
            }

            public int[] Uses
            {
                get
                {
                    return uses;
                }
            }

            public double MinimumCost
            {
                get
                {
                    return minimumCost;
                }
            }

            public Edge[][] Alternatives
            {
                get
                {
                    return alternatives;
                }
            }

            public int[] Capacities
            {
                get
                {
                    return capacities;
                }
            }

            public int[] Order
            {
                get
                {
                    return order;
                }
            }

            public double[] Costs
            {
                get
                {
                    return costs;
                }
            }

            public LayoutPortCandidate[] Candidates
            {
                get
                {
                    return candidates;
                }
            }
        }

        /// <summary>
        /// Orders candidates along the side given by its index: 0 by X ascending, 1 by Y ascending,
        /// 3 by Y descending, and any other index by X descending. Concrete candidates come before
        /// non-concrete ones, and two non-concrete candidates compare equal.
        /// </summary>
        internal sealed class CandidatePositionComparer : IComparer<LayoutPortCandidate>
        {
            private readonly int sideIndex;

            internal CandidatePositionComparer(int sideIndex)
            {
                this.sideIndex = sideIndex;
            }

            public int Compare(LayoutPortCandidate candidate1, LayoutPortCandidate candidate2)
            {
                return CompareCandidates(candidate1, candidate2, sideIndex);
            }

            internal int CompareCandidates(LayoutPortCandidate candidate1, LayoutPortCandidate candidate2,
                int sideIndex)
            {
                // Shortcut for the same reference; two distinct candidates with equal offsets also
                // compare as 0 below.
                if (candidate1 == candidate2)
                {
                    return 0;
                }

                if (candidate1.IsConcrete && candidate2.IsConcrete)
                {
                    switch (sideIndex)
                    {
                        case 0:
                            return W3.IEnumerableExtensions.Compare(candidate1.Offset.X, candidate2.Offset.X);
                        case 1:
                            return W3.IEnumerableExtensions.Compare(candidate1.Offset.Y, candidate2.Offset.Y);
                        case 3:
                            return W3.IEnumerableExtensions.Compare(candidate2.Offset.Y, candidate1.Offset.Y);
                        default:
                            return W3.IEnumerableExtensions.Compare(candidate2.Offset.X, candidate1.Offset.X);
                    }
                }

                if (candidate1.IsConcrete)
                {
                    return -1;
                }

                if (candidate2.IsConcrete)
                {
                    return 1;
                }

                return 0;
            }
        }

        /// <summary>
        /// Orders candidate nodes first by side index, with Top 0, Right 1, Bottom 2 and Left 3,
        /// Any treated as Bottom and the in-flow sides as their main sides. Candidates on the same
        /// side are then ordered by position along it. CreateAssignmentProblem sorts with it
        /// stably, so ties keep their discovery order.
        /// </summary>
        private sealed class CandidateNodeComparer : IComparer<Node>
        {
            private readonly IMapper<Node, LayoutPortCandidate> candidateMap;
            private readonly CandidatePositionComparer positionComparer;

            internal CandidateNodeComparer(IMapper<Node, LayoutPortCandidate> candidateDP)
            {
                positionComparer = new CandidatePositionComparer(0);
                candidateMap = candidateDP;
            }

            private LayoutPortCandidate GetCandidate(Node node)
            {
                return candidateMap[node];
            }

            public int Compare(Node node1, Node node2)
            {
                LayoutPortCandidate candidate1 = GetCandidate(node1);
                LayoutPortCandidate candidate2 = GetCandidate(node2);
                if (candidate1 == candidate2)
                {
                    return 0;
                }

                int compareResult1
                    = GetSideIndex(PortSides.Top, PortSides.Bottom,
                        PortSides.Top, PortSides.Right, PortSides.Left,
                        PortSides.Bottom, candidate1);
                int compareResult2 = GetSideIndex(PortSides.Top, PortSides.Bottom,
                    PortSides.Top, PortSides.Right, PortSides.Left,
                    PortSides.Bottom, candidate2);
                if (compareResult1 != compareResult2)
                {
                    return W3.IEnumerableExtensions.Compare(compareResult1, compareResult2);
                }

                return positionComparer.CompareCandidates(candidate1, candidate2, compareResult1);
            }
        }

        /// <summary>
        /// Tie-breaker for edge order. It defers to the base comparer when that comparer separates
        /// the edges; otherwise it puts edges without candidates first and compares the mean X
        /// offset of each edge's candidates. The difference is scaled by 100 and truncated, so
        /// means closer than 0.01 compare equal; for example, 3.5 against 2.0 gives 150.
        /// </summary>
        internal sealed class EdgePortCandidateComparer : IComparer<Edge>
        {
            private readonly IMapper<Edge, EdgePortCandidates> edgePortCandidates;
            private readonly IComparer<Edge> baseComparer;

            internal EdgePortCandidateComparer(IMapper<Edge, EdgePortCandidates> edgePortCandidates,
                IComparer<Edge> compareValue)
            {
                this.edgePortCandidates = edgePortCandidates;
                this.baseComparer = compareValue;
            }

            public int Compare(Edge edge1, Edge edge2)
            {
                if (this.baseComparer != null && this.baseComparer.Compare(edge1, edge2) != 0)
                {

                    return this.baseComparer.Compare(edge1, edge2);
                }

                // Without candidate data every remaining tie stays 0.
                if (this.edgePortCandidates == null)
                {
                    return 0;
                }

                EdgePortCandidates first = this.edgePortCandidates[edge1];
                EdgePortCandidates second = this.edgePortCandidates[edge2];
                if (first == null && second == null)
                {
                    return 0;
                }

                if (first == null)
                {
                    return -1;
                }

                if (second == null)
                {
                    return 1;
                }

                double diffX1 = 0.0;
                int consider1 = 0;
                foreach (LayoutPortCandidate element in first.portCandidates)
                {
                    LayoutPortCandidate candidate1 = element;
                    consider1++;
                    diffX1 += candidate1.Offset.X;
                }

                diffX1 /= consider1;
                double diffX2 = 0.0;
                int consider2 = 0;
                foreach (LayoutPortCandidate element in second.portCandidates)
                {
                    LayoutPortCandidate candidate2 = element;
                    consider2++;
                    diffX2 += candidate2.Offset.X;
                }

                diffX2 /= consider2;

                return (int)(100 * (diffX1 - diffX2));
            }
        }

        // The core's names for the annealing settings: cool-down rounds are Anneal's rounds,
        // the inner-rounds multiplier its round length factor.
        internal int GetCoolDownRounds() => MaxStructureIterations;

        internal void SetCoolDownRounds(int value) => MaxStructureIterations = value;

        internal int GetInnerRoundsMultiplier() => MaxEdgeOrderIterations;

        internal void SetInnerRoundsMultiplier(int value) => MaxEdgeOrderIterations = value;

        /// <summary>
        /// Same value as MaxDuration, in milliseconds.
        /// </summary>
        internal long GetMaximalDuration() => MaxDuration;

        internal void SetMaximalDuration(long value) => MaxDuration = value;

        private double borderToPortGapRatio;

        internal void SetBorderToPortGapRatio(double value) => borderToPortGapRatio = value;
    }
}
