using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
  /// <summary>
  /// Utility class for the port candidate assignment.
  /// </summary>
  internal sealed class PortCandidateMatcher {

    /// <summary>
    /// Calculates the cost of a match for an edge, or <see langword="null"/> if the match must not be used.
    /// </summary>
    [NotNull]
    public Func<Edge, bool, CandidateMatch, double?> CostCalculator { get; set; } =
      (edge, isSource, match) => match.Cost();

    /// <summary>
    /// Mapper that marks the edges which are left out of the matching.
    /// </summary>
    [NotNull]
    public IMapper<Edge, bool> ExcludedEdges { get; set; } = Mappers.FromConstant<Edge, bool>(false);

    /// <summary>
    /// The port capacity of hubs.
    /// </summary>
    /// <remarks>
    /// Defaults to <b>10000</b>
    /// </remarks>
    public double PortCapacityOfHub { get; set; } = 10000;

    /// <summary>
    /// Computes optimal candidates for the given node using max-flow min-cost matching.
    /// </summary>
    /// <param name="node">The current node.</param>
    /// <param name="nodeCandidates">The candidates of the node.</param>
    /// <param name="sourceCandidates">Candidates of the adjacent edges, if they are a source.</param>
    /// <param name="targetCandidates">Candidates of the adjacent edges, if they are a target.</param>
    /// <param name="candidateSelectionCallback">The callback for the chosen candidates.</param>
    /// <returns><b>true</b> if all edges can select an optimal candidate, <b>false</b> otherwise.</returns>
    public bool ComputeMatching([NotNull] Node node, [CanBeNull] NodePortCandidates nodeCandidates,
                            [CanBeNull] IMapper<Edge, EdgePortCandidates> sourceCandidates, [CanBeNull] IMapper<Edge, EdgePortCandidates> targetCandidates,
                            [NotNull] Action<Edge, bool, CandidateMatch> candidateSelectionCallback) {
      // The solver's port capacity sits 1000 above PortCapacityOfHub, and match costs are clamped
      // to PortCapacityOfHub, so every real match edge costs less than the capacity while the
      // fallback edges cost at least the capacity; CommitMatch relies on this gap to tell them
      // apart.
      var context = new MatchingContext(PortCapacityOfHub + 1000);

      // In-edges meet the node at their target, so target candidates are used with isSource false.
      foreach (var edge in node.InEdges) {
        if (ExcludedEdges[edge] == false) {
          AddEdgeToStructureGraph(context, edge, false, targetCandidates?[edge], nodeCandidates);
        }
      }

      // Out-edges meet the node at their source, so source candidates are used with isSource true.
      foreach (var edge in node.OutEdges) {
        if (ExcludedEdges[edge] == false) {
          AddEdgeToStructureGraph(context, edge, true, sourceCandidates?[edge], nodeCandidates);
        }
      }

      // Receives the flow the solver puts on each edge of the structure graph.
      var port = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();

      FlowAlgorithms.MinCostSourceSinkFlow(context.GetGraph(), context.GetSource(), context.GetSink(), context.GetCapacities(), context.GetCosts(), port, null);

      var result = true;
      // Each edge leaving the source leads to exactly one helper node standing for one original
      // edge end.
      foreach (var edge in context.GetSource().OutEdges) {
        var target = edge.Target;
        var incomingEdge = context.GetEdgeOrigins()[target];

        // Every edge end is still visited after a failure, so the callback runs for all that did
        // match.
        result &= CommitMatch(incomingEdge, target, context, port, candidateSelectionCallback);
      }

      return result;
    }

    private static bool CommitMatch(Tuple<Edge, bool> startEdge, Node node1, MatchingContext context, IMapper<Edge, int> port,
                            Action<Edge, bool, CandidateMatch> candidateSelectionCallback) {
      foreach (var edge1 in node1.OutEdges) {
        // Flow is 0 or 1 per edge here; only edges that carry flow are part of the solution.
        if (port[edge1] == 0) /* unmatched */ continue;

        var node2 = edge1.Target;
        // Flow that goes straight from the edge node to the sink took the fallback, so no
        // candidate was chosen.
        if (node2 == context.GetSink()) {
          return false;
        }

        foreach (var edge2 in node2.OutEdges) {
          if (port[edge2] == 0) continue;

          // A used edge costing at least the port capacity is one of the penalty legs to the sink,
          // so the edge got no real candidate and the match fails.
          if (context.GetCosts()[edge2] >= context.GetPortCapacity()) {
            return false;
          }

          // Found a matching candidate
          var candidate = context.GetMatches()[edge2];
          candidateSelectionCallback(startEdge.Item1, startEdge.Item2, candidate);
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Creates a structure graph to solve the port allocation with max-flow min-cost matching.
    /// </summary>
    /// <param name="context">The matching context.</param>
    /// <param name="edge">The current edge.</param>
    /// <param name="isSource">true for source candidates and false for target candidates.</param>
    /// <param name="edgeCandidates">The edge candidates.</param>
    /// <param name="nodeCandidates">The node candidates.</param>
    private void AddEdgeToStructureGraph(MatchingContext context, [NotNull] Edge edge, bool isSource, [CanBeNull] EdgePortCandidates edgeCandidates, [CanBeNull] NodePortCandidates nodeCandidates) {
      // One helper node per edge end; the edge from the source with capacity 1 lets it take at
      // most one candidate.
      var node = context.GetGraph().CreateNode();
      context.GetEdgeOrigins()[node] = new Tuple<Edge, bool>(edge, isSource);

      {
        var edge1 = context.GetGraph().CreateEdge(context.GetSource(), node, null, RelativePosition.After, null, RelativePosition.After);
        context.GetCapacities()[edge1] = 1;
        context.GetCosts()[edge1] = 0;

        var edge2 = context.GetGraph().CreateEdge(node, context.GetSink(), null, RelativePosition.After, null, RelativePosition.After);
        context.GetCapacities()[edge2] = 1;
        // Direct fallback to the sink at twice the port capacity, the most expensive route, so
        // flow takes it only when no candidate path is available; it keeps every edge node able to
        // carry its one unit of flow.
        context.GetCosts()[edge2] = (int)(2 * context.GetPortCapacity());
      }

      var cachedNodeCandidates = new Dictionary<LayoutPortCandidate, Node>();

      foreach (var bestMatchEntry in SelectBestMatchingCandidates(edge, isSource, nodeCandidates?.HTB, edgeCandidates?.portCandidates, match => CostCalculator(edge, isSource, match))) {
        // Clamped to [0, PortCapacityOfHub] so a negative cost cannot favor an edge and no cost
        // reaches the capacity threshold CommitMatch uses to reject fallbacks.
        var cost = Math.Max(0, Math.Min(bestMatchEntry.Cost(), PortCapacityOfHub));
        var fixedEdgeCandidate = bestMatchEntry.EdgeCandidate;
        if (fixedEdgeCandidate != null) {
          // One helper node per fixed edge candidate, shared by every node candidate it pairs
          // with, so its sink leg with capacity 1 is added only once.
          if (!cachedNodeCandidates.TryGetValue(fixedEdgeCandidate, out var edgeMatchNode)) {
            edgeMatchNode = context.GetGraph().CreateNode();
            cachedNodeCandidates[fixedEdgeCandidate] = edgeMatchNode;

            var edge1 = context.GetGraph().CreateEdge(node, edgeMatchNode, null, RelativePosition.After, null, RelativePosition.After);
            context.GetCapacities()[edge1] = 1;
            context.GetCosts()[edge1] = 0;

            var edge2 = context.GetGraph().CreateEdge(edgeMatchNode, context.GetSink(), null, RelativePosition.After, null, RelativePosition.After);
            context.GetCapacities()[edge2] = 1;
            // This leg to the sink costs cost plus the port capacity, for example 5 + 11000 =
            // 11005 with default settings, so it is dearer than the node-candidate route (5) but
            // cheaper than the direct fallback (22000).
            context.GetCosts()[edge2] = (int)(cost + context.GetPortCapacity());
            // Recorded with no node candidate so that, when flow leaves the node candidate out,
            // the fixed edge candidate alone is still reported.
            context.GetMatches()[edge2] = new CandidateMatch(null, fixedEdgeCandidate, cost);
          }

          // A match with no node candidate routes straight to the sink at its own cost.
          var n = bestMatchEntry.NodeCandidate != null ? context.GetCandidateNode(bestMatchEntry.NodeCandidate) : context.GetSink();
          var e = context.GetGraph().CreateEdge(edgeMatchNode, n, null, RelativePosition.After, null, RelativePosition.After);
          context.GetCapacities()[e] = 1;
          context.GetCosts()[e] = (int)cost;

          context.GetMatches()[e] = bestMatchEntry.WithCost(cost);
        } else {
          // A free edge candidate is not shared, so each match gets its own helper node with the
          // same pattern: a penalty leg to the sink and a cheap leg to the node candidate.
          var node3 = context.GetGraph().CreateNode();
          var edge1 = context.GetGraph().CreateEdge(node, node3, null, RelativePosition.After, null, RelativePosition.After);
          context.GetCapacities()[edge1] = 1;
          context.GetCosts()[edge1] = 0;

          var edge2 = context.GetGraph().CreateEdge(node3, context.GetSink(), null, RelativePosition.After, null, RelativePosition.After);
          context.GetCapacities()[edge2] = 1;
          context.GetCosts()[edge2] = (int)(cost + context.GetPortCapacity());

          var candidate = context.GetCandidateNode(bestMatchEntry.NodeCandidate);
          var edge3 = context.GetGraph().CreateEdge(node3, candidate, null, RelativePosition.After, null, RelativePosition.After);
          context.GetCapacities()[edge3] = 1;
          context.GetCosts()[edge3] = (int)cost;

          context.GetMatches()[edge3] = bestMatchEntry.WithCost(cost);
        }
      }
    }

    /// <summary>
    /// Selects the edge's best matching candidates in combination with the candidates of the current node.
    /// </summary>
    /// <param name="edge">The edge</param>
    /// <param name="isSource">flag whether the edge is a source or a target</param>
    /// <param name="nodeCandidates">the node candidates</param>
    /// <param name="edgeCandidates">the edge candidates</param>
    /// <param name="costCalculator">the cost calculator</param>
    /// <param name="exhaustiveSearch">whether the best match is searched for each side</param>
    /// <returns>collection of best matching candidates</returns>
    internal static List<CandidateMatch> SelectBestMatchingCandidates([CanBeNull] Edge edge, bool isSource,
                                                            [CanBeNull] IList<LayoutPortCandidate> nodeCandidates,
                                                            [CanBeNull] IList<LayoutPortCandidate> edgeCandidates,
                                                            [NotNull] Func<CandidateMatch, double?> costCalculator, bool exhaustiveSearch = false) {
      if (nodeCandidates == null || !nodeCandidates.Any()) {
        if (edgeCandidates == null || !edgeCandidates.Any()) {
          // both sets of candidates are missing
          return new List<CandidateMatch>();
        }

        // nodeCandidates are missing but edgeCandidates are present
        return GetBestEdgeMatchingCandidates(edgeCandidates, costCalculator);
      }

      if (edgeCandidates == null || !edgeCandidates.Any()) {
        // edgeCandidates are missing but nodeCandidates are present
        return GetBestNodeMatchingCandidates(nodeCandidates, costCalculator);
      }

      // both are available => find all pairs that actually match
      var bestMatches = exhaustiveSearch
                          ? FindGlobalMatchingCandidates(edge, isSource, nodeCandidates, edgeCandidates, costCalculator)
                          : FindBestMatchingCandidates(edge, isSource, nodeCandidates, edgeCandidates, costCalculator);
      
      // When no pair is compatible, the edge candidates are used on their own and the node
      // candidates are ignored.
      if (bestMatches.Count <= 0) {
        // if no pair can be found, the edge candidates are not constrained by the node candidates
        return GetBestEdgeMatchingCandidates(edgeCandidates, costCalculator);
      }

      return bestMatches;
    }

    private static List<CandidateMatch> GetBestEdgeMatchingCandidates(IList<LayoutPortCandidate> edgeCandidates,
                                                            Func<CandidateMatch, double?> costCalculator) {
      var result = new List<CandidateMatch>();
      foreach (var candidate in edgeCandidates) {
        var match = new CandidateMatch(null, candidate);
        var cost = costCalculator(match);
        if (cost != null) {
          result.Add(match.WithCost(cost.Value));
        }
      }

      return result;
    }

    private static List<CandidateMatch> GetBestNodeMatchingCandidates(IList<LayoutPortCandidate> nodeCandidates,
                                                            Func<CandidateMatch, double?> costCalculator) {
      var result = new List<CandidateMatch>();
      foreach (var candidate in nodeCandidates) {
        var match = new CandidateMatch(candidate, null);
        var cost = costCalculator(match);
        if (cost != null) {
          result.Add(match.WithCost(cost.Value));
        }
      }

      return result;
    }

    private static List<CandidateMatch> FindBestMatchingCandidates([CanBeNull] Edge edge, bool isSource,
                                                         [NotNull] IList<LayoutPortCandidate> nodeCandidates,
                                                         [NotNull] IList<LayoutPortCandidate> edgeCandidates,
                                                         [NotNull] Func<CandidateMatch, double?> costCalculator) {
      var bestMatches = new List<CandidateMatch>();
      foreach (var nodeCandidate in nodeCandidates) {
        CandidateMatch bestCandidateMatch = null;
        foreach (var edgeCandidate in edgeCandidates) {
          if (AreCompatibleCandidates(edge, isSource, nodeCandidate, edgeCandidate)) {
            var match = new CandidateMatch(nodeCandidate, edgeCandidate);
            var cost = costCalculator(match);
            if (cost != null) {
              // For each node candidate only the cheapest compatible edge candidate is kept; on
              // equal cost the one seen first wins.
              if (bestCandidateMatch == null || cost.Value < bestCandidateMatch.Cost()) {
                bestCandidateMatch = match.WithCost(cost.Value);
              }
            }
          }
        }

        if (bestCandidateMatch != null) {
          bestMatches.Add(bestCandidateMatch);
        }
      }

      return bestMatches;
    }

    private static List<CandidateMatch> FindGlobalMatchingCandidates([CanBeNull] Edge edge, bool isSource,
                                                           [NotNull] IList<LayoutPortCandidate> nodeCandidates,
                                                           [NotNull] IList<LayoutPortCandidate> edgeCandidates,
                                                           [NotNull] Func<CandidateMatch, double?> costCalculator) {
      var bestMatches = new List<CandidateMatch>();
      foreach (var nodeCandidate in nodeCandidates) {
        // Index 0 to 3 holds the cheapest match per side, Top, Right, Bottom, Left, kept apart for
        // fixed and free matches.
        var bestCandidateMatch = new CandidateMatch[4];
        var bestCandidateMatch2 = new CandidateMatch[4];
        foreach (var edgeCandidate in edgeCandidates) {
          if (AreCompatibleCandidates(edge, isSource, nodeCandidate, edgeCandidate)) {
            var match = new CandidateMatch(nodeCandidate, edgeCandidate);
            var cost = costCalculator(match);
            if (cost != null) {
              var where = match.IsFixed() ? bestCandidateMatch2 : bestCandidateMatch;

              // fill matches for each side group
              // note: each side is mapped onto an index [0..3]
              foreach (var pair in LayoutPortCandidate.Sides(match.Sides(), Direction.Down)) {
                var siteGroupIdx = SideGroupIndex(pair);
                if (where[siteGroupIdx] == null || cost.Value < where[siteGroupIdx].Cost()) {
                  where[siteGroupIdx] = match.WithCost(cost.Value);
                }
              }
            }
          }
        }

        for (var i = 0; i < bestCandidateMatch2.Length; i++) {
          var pureFlowMatch = bestCandidateMatch2[i];
          var nonFlowMatch = bestCandidateMatch[i];
          if (pureFlowMatch != null && nonFlowMatch != null) {
            // A fixed match is kept only when it is strictly cheaper than the free match on the
            // same side, because a fixed match is the more restrictive of the two.
            if (pureFlowMatch.Cost() >= nonFlowMatch.Cost()) {
              bestCandidateMatch2[i] = null;
            }
          }
        }

        // A match covering several sides fills several slots, so duplicates are removed before
        // adding.
        AddDistinctMatches(bestCandidateMatch, bestMatches);
        AddDistinctMatches(bestCandidateMatch2, bestMatches);
      }

      return bestMatches;
    }

    private static void AddDistinctMatches(CandidateMatch[] bestMatches, List<CandidateMatch> matches) {
      // Remove duplicates
      for (var i = 0; i < bestMatches.Length; i++) {
        var bestMatch = bestMatches[i];
        if (bestMatch != null) {
          var duplicate = false;
          // Only earlier slots of the same array are checked; the same match may still be added
          // from the other array or another node candidate.
          for (var j = 0; j < i; j++) {
            if (bestMatch.Equals(bestMatches[j])) {
              duplicate = true;
              break;
            }
          }

          if (!duplicate) {
            matches.Add(bestMatch);
          }
        }
      }
    }

    /// <returns>0, 1, 2, or 3 for Top, Right, Bottom, and Left, respectively.</returns>
    private static int SideGroupIndex(PortSides side) {
      switch (side) {
        case PortSides.Left:
          return 3;
        case PortSides.Bottom:
          return 2;
        case PortSides.Right:
          return 1;
        case PortSides.Top:
          return 0;
        case PortSides.EndInFlow:
        case PortSides.StartInFlow:
        case PortSides.LeftInFlow:
        case PortSides.RightInFlow:
        case PortSides.Any:
        default:
          // Only the four single sides have an index; combined or in-flow sides throw.
          throw new ArgumentOutOfRangeException(nameof(side), side, null);
      }
    }

    /// <summary>
    /// Calculates the candidate matches for an edge's source with the source node's candidates.
    /// </summary>
    /// <param name="actualSourcePort">The source edge's actual current port</param>
    /// <param name="nodeCandidateEntries">The source node candidates</param>
    /// <param name="edgeCandidates">The source edge candidates</param>
    /// <returns>list of source candidate matches</returns>
    internal static List<CandidateMatch> PairCandidates(PointD? actualSourcePort, [CanBeNull] IList<LayoutPortCandidate> nodeCandidateEntries,
                                 [CanBeNull] IList<LayoutPortCandidate> edgeCandidates) {
      if (nodeCandidateEntries == null || !nodeCandidateEntries.Any()) {
        if (edgeCandidates != null && edgeCandidates.Any()) {
          return edgeCandidates.Select(c => new CandidateMatch(null, c)).ToList();
        }

        return new List<CandidateMatch>();
      }

      if (edgeCandidates == null || !edgeCandidates.Any()) {
        // Only node candidates are given, so only those are considered.
        return nodeCandidateEntries.Select(c => new CandidateMatch(c, null)).ToList();
      }

      var pairedCandidates = new List<CandidateMatch>();
      foreach (var sourceCandidate in edgeCandidates) {
        foreach (var targetCandidate in nodeCandidateEntries) {
          // take ONLY matching candidates
          if (AreCompatible(actualSourcePort, targetCandidate, sourceCandidate)) {
            pairedCandidates.Add(new CandidateMatch(targetCandidate, sourceCandidate));
          }
        }
      }

      // As in SelectBestMatchingCandidates, the edge candidates are returned unpaired when none is
      // compatible.
      if (pairedCandidates.Count <= 0) {
        // no matching pair has been found, the edge candidates are not constrained by the node candidates
        return edgeCandidates.Select(c => new CandidateMatch(null, c)).ToList();
      }

      return pairedCandidates;
    }

    /// <summary>
    /// Determines if an edge candidate and a node candidate are a compatible match.
    /// </summary>
    /// <param name="nodeCandidate">The node candidate.</param>
    /// <param name="edgeCandidate">The edge candidate.</param>
    /// <returns>true if the given candidates can be combined into a match, false otherwise</returns>
    internal static bool MatchCandidateCompatible([NotNull] LayoutPortCandidate nodeCandidate,
                                                  [NotNull] LayoutPortCandidate edgeCandidate) {
      // Sketch-fixed candidates need the edge's current port, which this overload cannot supply
      // because it passes no edge.
      if (nodeCandidate.Type == PortCandidateType.FixedFromSketch) {
        throw new ArgumentException("candidate must not be a fixed-from-sketch candidate", nameof(nodeCandidate));
      }

      if (edgeCandidate.Type == PortCandidateType.FixedFromSketch) {
        throw new ArgumentException("candidate must not be a fixed-from-sketch candidate", nameof(edgeCandidate));
      }

      return AreCompatibleCandidates(null, true, nodeCandidate, edgeCandidate);
    }


    /// <summary>
    /// Determines if an edge candidate and a node candidate are a compatible match for a given node's perspective on the given edge.
    /// </summary>
    /// <param name="edge">The current edge.</param>
    /// <param name="isSource">flag whether the edge is a source or a target</param>
    /// <param name="nodeCandidate">The node candidate.</param>
    /// <param name="edgeCandidate">The edge candidate.</param>
    /// <returns>true if the given candidates can be combined into a match relative to the given edge, false otherwise</returns>
    public static bool AreCompatibleCandidates([CanBeNull] Edge edge, bool isSource, [NotNull] LayoutPortCandidate nodeCandidate,
                                                 [NotNull] LayoutPortCandidate edgeCandidate) {
      // Retrieve the current port of the edge once.
      var port = isSource ? edge?.SourcePortOffset : edge?.TargetPortOffset;

      if (nodeCandidate.Type == PortCandidateType.FixedFromSketch) {
        throw new ArgumentException($"{nameof(nodeCandidate)} must not be a fixed-from-sketch candidate", nameof(nodeCandidate));
      }

      // A sketch-fixed edge candidate takes its offset from the edge's current port, so the edge
      // is required.
      if (edgeCandidate.Type == PortCandidateType.FixedFromSketch && edge == null) {
        throw new ArgumentException($"{nameof(edge)} must not be null if {nameof(edgeCandidate)} is a fixed-from-sketch candidate");
      }

      return AreCompatible(port, nodeCandidate, edgeCandidate, 0);
    }

    internal static bool AreCompatible([CanBeNull] PointD? actualEdgePort, [NotNull] LayoutPortCandidate nodeCandidate, [NotNull] LayoutPortCandidate edgeCandidate, double tolerance = 0) {
      // A missing MatchingId on either side matches any id.
      if (nodeCandidate.MatchingId != null && edgeCandidate.MatchingId != null && !nodeCandidate.MatchingId.Equals(edgeCandidate.MatchingId)) {
        return false;
      }

      if (!nodeCandidate.IsOnSide(edgeCandidate.Side)) {
        return false;
      }

      if (!nodeCandidate.IsConcrete || !edgeCandidate.IsConcrete) {
        // at least one candidate is free
        return true;
      }

      // Both are fixed, so their offsets are compared.
      var nodeOffset = nodeCandidate.Offset;

      // A fixed edge candidate that is not FixedOffset uses the actual port, so actualEdgePort
      // must have a value here.
      var edgeOffset = edgeCandidate.Type == PortCandidateType.FixedOffset
                         ? edgeCandidate.Offset
                         : actualEdgePort.Value;

      if (tolerance != 0) {
        return nodeOffset.DistanceTo(edgeOffset) <= tolerance;
      }

      // With zero tolerance offsets must be exactly equal.
      return nodeOffset == edgeOffset;
    }

    /// <summary>
    ///  Create a compatible candidate using the intersection of the sides, where fixed overrides free.
    /// </summary>
    internal static LayoutPortCandidate CreateCompatibleCandidate(LayoutPortCandidate a, LayoutPortCandidate restriction) {
      if (restriction == null) {
        return a.WithCost(0.0d);
      }

      // Both side sets are flags, so & keeps only the sides both allow.
      var layoutPortSites = a.Side & restriction.Side;

      var obj = a.MatchingId ?? restriction.MatchingId;
      // A fixed offset of a wins over one of restriction.
      if (a.Type == PortCandidateType.FixedOffset) {
        return LayoutPortCandidate.CreateFixed(layoutPortSites, a.Offset, 0.0, 1, obj);
      }

      if (restriction.Type == PortCandidateType.FixedOffset) {
        return LayoutPortCandidate.CreateFixed(layoutPortSites, restriction.Offset, 0.0, 1, obj);
      }

      return LayoutPortCandidate.CreateFree(layoutPortSites, 0.0d, 1, obj);
    }

    #region Inner clases

    /// <summary>
    /// A data structure that solely consists of the maximum-flow min-cost port allocation and the necessary data structures to solve it.
    /// </summary>
    private sealed class MatchingContext {
      /// <summary>
      /// The internal max-flow matching solver graph.
      /// </summary>
      private readonly LayoutGraph graph;
      /// <summary>
      /// The source node of the solver graph.
      /// </summary>
      private readonly Node source;
      /// <summary>
      /// The sink node of the solver graph.
      /// </summary>
      private readonly Node sink;
      /// <summary>
      /// Edge costs.
      /// </summary>
      private readonly IMapper<Edge, int> costs;
      /// <summary>
      /// Edge capacities.
      /// </summary>
      private readonly IMapper<Edge, int> capacities;
      /// <summary>
      /// The port capacity of one port site.
      /// </summary>
      private readonly double portCapacity;
      /// <summary>
      /// Helper nodes for node candidates.
      /// </summary>
      private readonly Dictionary<LayoutPortCandidate, Node> candidateNodes = new Dictionary<LayoutPortCandidate, Node>();
      /// <summary>
      /// Cached candidates that are part of a match
      /// </summary>
      private readonly Dictionary<Edge, CandidateMatch> matches = new Dictionary<Edge, CandidateMatch>();
      /// <summary>
      /// The original edge and its end that each helper node stands for.
      /// </summary>
      private readonly Dictionary<Node, Tuple<Edge, bool>> edgeOrigins = new Dictionary<Node, Tuple<Edge, bool>>();

      public MatchingContext(double capacity) {
        graph = LayoutGraph.CreateStructureGraph();
        source = GetGraph().CreateNode();
        sink = GetGraph().CreateNode();
        capacities = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
        costs = zaldaNia.Utils.Mappers.CreateEdgeMapper<int>();
        portCapacity = capacity;
      }

      #region Getter & Setter

      public LayoutGraph GetGraph() {
        return graph;
      }

      public Node GetSource() {
        return source;
      }

      public Node GetSink() {
        return sink;
      }

      public IMapper<Edge, int> GetCosts() {
        return costs;
      }

      public IMapper<Edge, int> GetCapacities() {
        return capacities;
      }

      public Dictionary<Edge, CandidateMatch> GetMatches() {
        return matches;
      }

      public Dictionary<Node, Tuple<Edge, bool>> GetEdgeOrigins() {
        return edgeOrigins;
      }

      /// <summary>
      /// The port capacity of one port site.
      /// </summary>
      public double GetPortCapacity() {
        return portCapacity;
      }

      /// <summary>
      /// Lazily creates helper nodes in lower level part of the graph for node candidates.
      /// </summary>
      public Node GetCandidateNode(LayoutPortCandidate candidate) {
        if (candidateNodes.TryGetValue(candidate, out var x)) {
          return x;
        }

        var tempNode = GetGraph().CreateNode();
        candidateNodes.Add(candidate, tempNode);

        var tempEdge = GetGraph().CreateEdge(tempNode, GetSink(), null, RelativePosition.After, null, RelativePosition.After);
        // The node candidate's capacity limits how many edges can share it.
        GetCapacities()[tempEdge] = candidate.Capacity;
        GetCosts()[tempEdge] = 0;
        
        return tempNode;
      }

      #endregion
    }

    /// <summary>
    /// A combination of a port candidate for a node and a port candidate for an edge that form a match.
    /// Either candidate may be missing.
    /// </summary>
    public class CandidateMatch {
      /// <summary>
      /// The node candidate. May be free or fixed.
      /// </summary>
      private readonly LayoutPortCandidate nodeCandidate;
      /// <summary>
      /// The edge candidate. May be free or fixed.
      /// </summary>
      private readonly LayoutPortCandidate edgeCandidate;
      /// <summary>
      /// The cost of this match.
      /// </summary>
      private readonly double cost;

      /// <summary>
      /// Creates a match whose cost is the sum of the costs of both candidates.
      /// </summary>
      /// <param name="nodeCandidate">the node's candidate</param>
      /// <param name="edgeCandidate">the edge's candidate</param>
      internal CandidateMatch([CanBeNull] LayoutPortCandidate nodeCandidate, [CanBeNull] LayoutPortCandidate edgeCandidate) {
        this.nodeCandidate = nodeCandidate;
        this.edgeCandidate = edgeCandidate;

        // base cost for a match is the total cost of both candidates
        cost = (edgeCandidate?.Cost ?? 0) + (nodeCandidate?.Cost ?? 0);
      }

      internal CandidateMatch([CanBeNull] LayoutPortCandidate nodeCandidate, [CanBeNull] LayoutPortCandidate edgeCandidate, double cost) {
        this.nodeCandidate = nodeCandidate;
        this.edgeCandidate = edgeCandidate;
        this.cost = cost;
      }

      [NotNull]
      internal CandidateMatch WithCost(double cost) {
        // Returns the same instance when the cost does not change, so equal matches keep their
        // reference.
        return cost == Cost() ? this : new CandidateMatch(NodeCandidate, EdgeCandidate, cost);
      }

      /// <summary>
      /// Safe access to the node candidate.
      /// </summary>
      [CanBeNull]
      public LayoutPortCandidate NodeCandidate => nodeCandidate;

      /// <summary>
      /// Safe access to edge candidate
      /// </summary>
      [CanBeNull]
      public LayoutPortCandidate EdgeCandidate => edgeCandidate;

      /// <summary>
      /// Gets the cost that have explicitly been assigned to this match.
      /// </summary>
      public double Cost() {
        return cost;
      }

      /// <summary>
      /// Determines whether the node candidate or the edge candidate have a fixed port.
      /// </summary>
      public bool IsFixed() {
        return (NodeCandidate?.IsConcrete ?? false) || (EdgeCandidate?.IsConcrete ?? false);
      }

      /// <summary>
      /// The <see cref="PortSides"/> that both candidates of this match allow.
      /// </summary>
      public PortSides Sides() {
        // A missing candidate restricts nothing, so it counts as Any.
        return (NodeCandidate?.Side ?? PortSides.Any) & (EdgeCandidate?.Side ?? PortSides.Any);
      }

      /// <summary>
      /// Creates the port candidate <see langword="this" /> match represents.
      /// If <see cref="NodeCandidate" /> or <see cref="EdgeCandidate" /> is <see cref="PortCandidateType.FixedOffset" />,
      /// its offset is used; otherwise the resulting candidate is free.
      /// </summary>
      public LayoutPortCandidate CreateCandidate() {
        if ( NodeCandidate == null ) {
          return EdgeCandidate.WithCost(Cost());
        }
        
        if ( EdgeCandidate == null ) {
          return NodeCandidate.WithCost(Cost());
        }

        var layoutPortSites = NodeCandidate.Side & EdgeCandidate.Side;
        var obj = NodeCandidate.MatchingId ?? EdgeCandidate.MatchingId;
        switch (NodeCandidate.Type) {
          case PortCandidateType.FixedOffset: {
            return LayoutPortCandidate.CreateFixed(layoutPortSites, NodeCandidate.Offset, Cost(), NodeCandidate.Capacity, obj);
          }

          default: {
            switch (EdgeCandidate.Type) {
              case PortCandidateType.FixedOffset:
                // The capacity always comes from the node candidate, including when the offset
                // comes from the edge candidate.
                return LayoutPortCandidate.CreateFixed(layoutPortSites, EdgeCandidate.Offset, Cost(), NodeCandidate.Capacity, obj);
              case PortCandidateType.FixedFromSketch: {
                // A sketch-fixed edge candidate has no stored offset, so the result is fixed with
                // no offset.
                return LayoutPortCandidate.CreateFixed(layoutPortSites, null, Cost(), NodeCandidate.Capacity, obj);
              }

              default: {
                return LayoutPortCandidate.CreateFree(layoutPortSites, Cost(), NodeCandidate.Capacity, obj);
              }
            }
          }
        }
      }

      protected bool EqualsMatch([NotNull] CandidateMatch other) {
        // The cost is not part of equality, so matches with the same candidates but different
        // costs are equal and hash alike.
        return Equals(NodeCandidate, other.NodeCandidate) && Equals(EdgeCandidate, other.EdgeCandidate);
      }

      public override bool Equals([CanBeNull] object obj) {
        if (obj == null) {
          return false;
        }

        if ((object) this == obj) {
          return true;
        }

        if (obj.GetType() != GetType()) {
          return false;
        }

        return EqualsMatch((CandidateMatch) obj);
      }

      public override int GetHashCode() {
        return HashCode.Combine(NodeCandidate, EdgeCandidate);
      }
    }

    #endregion
  }
}
