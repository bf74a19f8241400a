/*
 * Runs the core layout and then adjusts edge ports so they satisfy the edge and node port
 * candidates and the source and target port group ids registered in the graph context. When the
 * graph has no edges, or none of those data are registered, only the core layout runs. Otherwise a
 * StageContext records the pre-layout port offsets and registers its own candidate maps.
 * PreprocessNodePortCandidates then tries to give each edge end one candidate, either by keeping
 * ports that already comply or by matching with a cheapest-cost fallback. Under
 * RouteCorrectionPolicy.LocalOrthogonal, nodes get temporary group nodes and edge pieces near them
 * are rerouted and merged back; other policies only move port offsets and add border bends.
 * StageContext.Restore runs last and puts the replaced grouping and context data back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace zaldaNia.Layout
{
  /// <summary>
  /// Applies the core layout and afterwards corrects the ports of edges so that they comply with the
  /// port candidates and port groups defined for the graph.
  /// </summary>
  public class PortPlacementStage : LayoutStageBase
  {
    /// <summary>
    /// √2, used by GetNodeDistance and TryCreateGroupNode to scale node distances down into a group
    /// node margin; see the worked example at TryCreateGroupNode.
    /// </summary>
    private static readonly double SQRT_2 = Math.Sqrt(2);

    /// <summary>
    /// Router used only under RouteCorrectionPolicy.LocalOrthogonal, in RouteMarkedEdges, on the
    /// edges the stage marks for routing; it is built once per stage instance and reused for every
    /// layout run.
    /// </summary>
    private readonly ILayoutAlgorithm edgeRouter;
    /// <summary>
    /// Orientation passed to every candidate side test (IsOnSide, IsOnAnySide), so a candidate side
    /// is judged relative to it; null when none was set.
    /// </summary>
    private Direction? orientation;
    /// <summary>
    /// Chooses which correction ApplyLayoutImpl runs; MovePortsToBorder also lets SetPortCandidates
    /// move free ports onto the border or onto the adjacent bend.
    /// </summary>
    private RouteCorrectionPolicy routeCorrectionPolicy = RouteCorrectionPolicy.MovePortsToBorder;

    /// <summary>
    /// Creates a new instance with <see cref="ILayoutAlgorithm"/> instance as core layout.
    /// </summary>
    /// <param name="coreLayout">
    /// The core layout that is used for node placement.
    /// If not specified the default core layout is used.
    /// <seealso cref="LayoutStageBase.CoreLayout"/>
    /// </param>
    public PortPlacementStage([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout)
    {
      // Every edge this router handles gets a stop duration of zero, ignored edge labels,
      // low-quality routing costs and a minimum distance of 10 to other edges.
      edgeRouter = new EdgeRouter {
          StopDuration = TimeSpan.Zero,
          EdgeLabelPlacement = EdgeRouterEdgeLabelPlacement.Ignore,
          DefaultEdgeDescriptor = {
              EdgeRouterCosts = EdgeRouterCosts.LowQuality,
              MinimumEdgeDistance = 10
          }
      };
    }

    /// <summary>
    /// Determines the policy used to correct port candidates of respective edges after the core layout algorithm (<see cref="LayoutStageBase.CoreLayout"/>) is applied.
    /// </summary>
    /// <see cref="RouteCorrectionPolicy"/>
    public RouteCorrectionPolicy RouteCorrectionPolicy
    {
      // Read by ApplyLayoutImpl to choose between the LocalOrthogonal rerouting steps and the
      // port-offset correction, by GetPortSides to decide whether adjacent bends count, and by
      // SetPortCandidates to decide whether free ports may move.
      get
      {
        return routeCorrectionPolicy;
      }
      set
      {
        routeCorrectionPolicy = value;
      }
    }

    /// <summary>
    /// Read by MatchesAnyCandidate and SetPortCandidates in their candidate side tests; the stage's
    /// own code only reads it.
    /// </summary>
    [CanBeNull]
    internal Direction? LayoutOrientation
    {
      get
      {
        return orientation;
      }
      set
      {
        orientation = value;
      }
    }

    ///<inheritdoc />
    protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
    {
      // With no edges, or with none of the five candidate and port group data keys registered,
      // there is nothing to correct. In that case only the core layout runs and no StageContext is
      // created, so the graph context is not changed by this stage.
      if (graph.Edges.Count == 0
          || (graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey) == null &&
            graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey) == null &&
            graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey) == null &&
            graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey) == null &&
            graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey) == null
          )
      )
      {
        ApplyCoreLayout(graph);
        return;
      }

      // The context must exist before the core layout runs. Its constructor records each edge's
      // current port offsets as sketch offsets and registers its own copies of the edge candidate
      // data. Later steps overwrite those copies with one chosen candidate per edge end.
      var context = new StageContext(graph, this);

      ApplyCoreLayout(graph);

      // Tries to assign one LayoutPortCandidate to each end of each edge at nodes that have edges.
      // Both branches below work from these assignments, not from the original candidate lists.
      PreprocessNodePortCandidates(graph, context);

      if (RouteCorrectionPolicy == RouteCorrectionPolicy.LocalOrthogonal)
      {
        // The order of these steps matters. Sketch offsets are put back first, so that group nodes
        // and reverse edges start from the final ports. InsertGroupNodes then creates and marks
        // the edges to route, and RouteMarkedEdges routes only those. RestoreEdges merges the
        // routes into the original edges and removes every helper node. The last pass removes
        // collinear bends, including those left where routes were joined.
        RestoreSketchPortOffsets(graph, context);
        InsertGroupNodes(graph, context);
        RouteMarkedEdges(graph, context);
        RestoreEdges(graph, context);
        new RemoveCollinearBendsStage().ApplyLayout(graph);
      }
      else
      {
        // Other policies only change port offsets. Afterwards, each edge without bends is passed
        // to BorderPortCorrection, which adds a bend where a concrete candidate placed the port
        // inside a node; edges that have bends are left as they are.
        FinishPortAssignments(graph, context);
        foreach (var edge in graph.Edges)
        {
          if (edge.Bends.Count <= 0)
          {
            BorderPortCorrection.EnsurePortsOnBorder(edge, context);
          }
        }
      }

      // Always the last step: puts back the grouping, the port group ids and the original
      // candidate data that the StageContext replaced.
      context.Restore();
    }

    /// <summary>
    /// Writes the chosen candidates into port offsets. Edges in NodeInformation.Edges (ungrouped
    /// edges and group representatives) are handled first, so the second loop can copy the
    /// resulting representative offsets onto the grouped edges. Helper edges of a split self-loop
    /// resolve through GetEffectiveEdge to the self-loop itself, so the self-loop's offsets are the
    /// ones that change.
    /// </summary>
    private void FinishPortAssignments(LayoutGraph graph, StageContext context)
    {
      // apply the assigned port candidate of each representative edge
      foreach (var node in graph.Nodes)
      {
        var nodeInformation = context.NodeInformationMap[node];
        foreach (var edge in nodeInformation.Edges)
        {
          // Each edge is listed at both of its end nodes, so every visit handles only the end at
          // the current node.
          if (edge.Source == node)
          {
            var portCandidate = context.GetSourceCandidate(edge);
            var effectiveEdge = context.GetEffectiveEdge(edge);
            SetPortCandidates(effectiveEdge, effectiveEdge, portCandidate, true, context);
          }
          else
          {
            var portCandidate = context.GetTargetCandidate(edge);
            var effectiveEdge = context.GetEffectiveEdge(edge);
            SetPortCandidates(effectiveEdge, effectiveEdge, portCandidate, false, context);
          }
        }
      }

      // set explicit port offsets for the grouped edges
      foreach (var node in graph.Nodes)
      {
        var nodeInformation = context.NodeInformationMap[node];
        foreach (var edge in nodeInformation.GroupedEdges)
        {
          var representative = nodeInformation.RepresentativeMap[edge];
          var effectiveEdge = context.GetEffectiveEdge(representative);

          // The offset comes from the representative's end at this node. That end can be its
          // source even when the grouped edge meets the node at its target, as happens when an
          // outgoing and an incoming edge share a group id.
          var portOffset = representative.Source == node
            ? effectiveEdge.SourcePortOffset
            : effectiveEdge.TargetPortOffset;

          if (edge.Source == node)
          {
            edge.SourcePortOffset = portOffset;
          }
          else
          {
            edge.TargetPortOffset = portOffset;
          }
        }
      }
    }

    /// <summary>
    /// Combines the candidates of a group's edges at the node given as group. A group of one edge
    /// that is not a self-loop simply yields that edge's candidates at that end. Otherwise every
    /// edge end at the node adds its non-null candidates, and a self-loop may add both of its ends.
    /// The result is their intersection from PortCandidatesFactory, or null when nothing was
    /// collected, which GetConstraintStrength treats as unconstrained.
    /// </summary>
    private EdgePortCandidates CreatePortCandidatesForGroup(StageContext context, Node group, List<Edge> edges)
    {
      var portCandidateList = new List<EdgePortCandidates>();

      if (edges.Count == 1)
      {
        var originalEdge = edges[0];
        if (originalEdge.Target != originalEdge.Source)
        {
          if (originalEdge.Source == group)
          {
            // The null-conditional index yields null when no source candidate data were
            // registered; the same holds for the target lookups below.
            return context.SourcePortCandidatesMap?[originalEdge];
          }
          return context.TargetPortCandidatesMap?[originalEdge];
        }
      }

      foreach (var edge in edges)
      {
        if (edge.Source == group)
        {
          // the edge originates at our port: remember to use its constraint
          var sourcePortCandidatesOnGroup = context.SourcePortCandidatesMap?[edge];
          if (sourcePortCandidatesOnGroup != null)
          {
            portCandidateList.Add(sourcePortCandidatesOnGroup);
          }
        }

        if (edge.Target == group)
        {
          // the edge ends in our port: remember to use its constraint
          var targetPortCandidatesOnGroup = context.TargetPortCandidatesMap?[edge];
          if (targetPortCandidatesOnGroup != null)
          {
            portCandidateList.Add(targetPortCandidatesOnGroup);
          }
        }
      }

      if (portCandidateList.Count != 0)
      {
        return PortCandidatesFactory.CreateIntersection(portCandidateList);
      }

      return null;
    }

    /// <summary>
    /// Prepares the edge candidate maps that AssignPortsByOptimization hands to the matcher, and
    /// fills NodeInformation.Edges and GroupedEdges. Without port groups, the context maps are
    /// passed through unchanged and no edge is excluded. With groups, fresh maps copy each edge's
    /// candidates, each group's first edge gets the combined candidates of the whole group, and the
    /// other members are excluded from matching. The returned token, disposed after matching,
    /// copies the representative's assigned candidate to the rest of its group.
    /// </summary>
    private RestoreToken FindPerNodeEdgesCandidates(StageContext context, Node node, out IMapper<Edge, EdgePortCandidates> sourcePortCandidatesMap, out IMapper<Edge, EdgePortCandidates> targetPortCandidatesMap, out IMapper<Edge, bool> groupedEdgesMap)
    {
      var nodeInformation = context.NodeInformationMap[node];
      var portGroups = nodeInformation.PortGroups;
      if (portGroups.Count == 0)
      {
        sourcePortCandidatesMap = context.SourcePortCandidatesMap;
        targetPortCandidatesMap = context.TargetPortCandidatesMap;
        // No edge is excluded, so every edge at the node takes part in matching and is listed in
        // Edges.
        groupedEdgesMap = Mappers.FromConstant<Edge, bool>(false);
        nodeInformation.Edges.AddRange(node.Edges);
        return RestoreToken.Create(null);
      }

      groupedEdgesMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
      sourcePortCandidatesMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<EdgePortCandidates>();
      targetPortCandidatesMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<EdgePortCandidates>();

      foreach (var edge in node.OutEdges)
      {
        // Each outgoing edge first gets its own candidates. Representatives are overwritten below
        // with the combined candidates of their group.
        sourcePortCandidatesMap[edge] = context.SourcePortCandidatesMap?[edge];
        if (context.SourcePortGroupIdsMap?[edge] == null)
        {
          nodeInformation.Edges.Add(edge);
        }
      }

      foreach (var edge in node.InEdges)
      {
        targetPortCandidatesMap[edge] = context.TargetPortCandidatesMap?[edge];
        if (context.TargetPortGroupIdsMap?[edge] == null)
        {
          nodeInformation.Edges.Add(edge);
        }
      }

      // each port group is represented by its first edge which gets the combined candidates of the group
      foreach (var group in portGroups)
      {
        // group[0] is the first edge that CreatePortConstraintGroups added, scanning outgoing
        // edges before incoming ones. A self-loop representative passes both checks and gets
        // combined candidates at both ends.
        var representative = group[0];
        if (representative.Source == node)
        {
          sourcePortCandidatesMap[representative] = CreatePortCandidatesForGroup(context, node, group);
        }
        if (representative.Target == node)
        {
          targetPortCandidatesMap[representative] = CreatePortCandidatesForGroup(context, node, group);
        }
        foreach (var groupedEdge in group.Skip(1))
        {
          groupedEdgesMap[groupedEdge] = true;
          nodeInformation.GroupedEdges.Add(groupedEdge);
          nodeInformation.RepresentativeMap[groupedEdge] = representative;
        }
        // Only the representative enters Edges, so matching and FinishPortAssignments deal with
        // one edge per group.
        nodeInformation.Edges.Add(representative);
        nodeInformation.RepresentativeMap[representative] = representative;
      }

      // Runs when AssignPortsByOptimization leaves its using block, after the fallback loop, so
      // the copied candidate replaces any fallback candidate the grouped edges received there.
      return RestoreToken.Create(() =>
      {
        // the grouped edges use the candidate assigned to their representative
        foreach (var group in portGroups)
        {
          var representative = group[0];
          if (representative.Source == node)
          {
            ApplyCandidateToEdges(context, node, group.Skip(1), context.GetSourceCandidate(representative));
          }
          if (representative.Target == node)
          {
            ApplyCandidateToEdges(context, node, group.Skip(1), context.GetTargetCandidate(representative));
          }
        }
      });
    }

    /// <summary>
    /// Maps the same candidate onto the end of each edge that touches the node; an edge that
    /// touches it at both ends gets the candidate at both.
    /// </summary>
    private void ApplyCandidateToEdges(StageContext context, Node node, IEnumerable<Edge> edges, LayoutPortCandidate candidate)
    {
      foreach (var edge in edges)
      {
        if (edge.Source == node)
        {
          context.MapSourceEdge(edge, candidate);
        }
        if (edge.Target == node)
        {
          context.MapTargetEdge(edge, candidate);
        }
      }
    }

    /// <summary>
    /// Assigns candidates when the core layout's ports break some constraint. The matcher works on
    /// the per-node maps from FindPerNodeEdgesCandidates, skips the excluded group members and
    /// reports matches through MapEdgeCallback. Edge ends still without a candidate then get the
    /// cheapest one through DecideEdge. Disposing the token afterwards copies each representative's
    /// candidate onto the rest of its group.
    /// </summary>
    private void AssignPortsByOptimization(Node node, StageContext context)
    {
      using (FindPerNodeEdgesCandidates(context, node, out var sourceCandidatesMap, out var targetCandidatesMap, out var groupedEdgesMap))
      {
        var optimizer = new W3.PortCandidateMatcher();
        optimizer.ExcludedEdges = groupedEdgesMap;
        var nodePortCandidates = context.NodePortCandidatesMap?[node];
        optimizer.ComputeMatching(node, nodePortCandidates, sourceCandidatesMap, targetCandidatesMap, MapEdgeCallback);

        // give each edge that did not get a candidate from the optimization a specific candidate
        foreach (var edge in node.Edges)
        {
          // Self-loops at this node were already split into two helper edges, so each edge here
          // touches the node at exactly one end.
          var nodeEnd = edge.Source == node;
          var portCandidate = nodeEnd ? context.GetSourceCandidate(edge) : context.GetTargetCandidate(edge);
          // Grouped edges were excluded from matching and also reach this point. The candidate
          // DecideEdge gives them lasts only until the group token replaces it.
          if (portCandidate == null)
          {
            DecideEdge(edge, nodeEnd, context, nodePortCandidates);
          }
        }
      }

      // Turns the matcher's match into a candidate and stores it as the assigned candidate at the
      // matched end.
      void MapEdgeCallback(Edge edge, bool atSource, W3.PortCandidateMatcher.CandidateMatch match)
      {
        var portCandidate = match.CreateCandidate();
        context.MapEdge(edge, atSource, portCandidate);
      }
    }

    /// <summary>
    /// Temporarily replaces the self-loops at the given node by two edges that connect the node with
    /// small nodes at the first and last bend of the self-loop.
    /// </summary>
    private RestoreToken SplitSelfLoops(StageContext context, Node node)
    {
      var graph = node.Graph;
      var createdNodes = new List<Node>();
      var removedEdges = new List<Edge>();

      // ToList takes a snapshot because the loop removes edges from the node and adds new ones.
      foreach (var edge in node.InEdges.Where(inEdge => inEdge.SelfLoop).ToList())
      {
        graph.Remove(edge);
        removedEdges.Add(edge);

        var path = LayoutGraphHelper.GetPointsInclPorts(edge);
        var firstNode = graph.CreateNode(RectD.FromCenter(path[1], new SizeD(1, 1)));
        var lastNode = graph.CreateNode(RectD.FromCenter(path[path.Length - 2], new SizeD(1, 1)));
        createdNodes.Add(firstNode);
        createdNodes.Add(lastNode);

        // The outgoing helper carries the self-loop's source-end constraints and the incoming
        // helper its target-end constraints; the copies are made just below.
        var outEdge = graph.CreateEdge(node, firstNode, null, RelativePosition.After, null, RelativePosition.After);
        var inEdge = graph.CreateEdge(lastNode, node, null, RelativePosition.After, null, RelativePosition.After);
        context.EffectiveEdgeMap[outEdge] = edge;
        context.EffectiveEdgeMap[inEdge] = edge;

        if (context.SourcePortCandidatesMap != null)
        {
          context.SourcePortCandidatesMap[outEdge] = context.SourcePortCandidatesMap[edge];
        }
        if (context.TargetPortCandidatesMap != null)
        {
          context.TargetPortCandidatesMap[inEdge] = context.TargetPortCandidatesMap[edge];
        }
        if (context.SourcePortGroupIdsMap != null)
        {
          context.SourcePortGroupIdsMap[outEdge] = context.SourcePortGroupIdsMap[edge];
        }
        if (context.TargetPortGroupIdsMap != null)
        {
          context.TargetPortGroupIdsMap[inEdge] = context.TargetPortGroupIdsMap[edge];
        }
      }

      // Undoes the split: the helper nodes are removed first, then each self-loop is reinserted.
      return RestoreToken.Create(() =>
      {
        foreach (var createdNode in createdNodes)
        {
          graph.Remove(createdNode);
        }
        foreach (var removedEdge in removedEdges)
        {
          graph.Reinsert(removedEdge);
        }
      });
    }

    /// <summary>
    /// Builds a NodeInformation for every node, then decides the candidates for the edge ends of
    /// each node that has edges. The core layout's ports are kept when they already satisfy the
    /// constraints; otherwise the candidates come from optimization. ModifiedNodes records which
    /// nodes need port changes, which InsertGroupNodes checks later. Finally each edge end gets its
    /// representative's candidate, written to the effective edge so that split self-loops receive
    /// the candidates of their helpers.
    /// </summary>
    private void PreprocessNodePortCandidates(LayoutGraph graph, StageContext context)
    {
      foreach (var node in graph.Nodes)
      {
        var nodeInformation = new NodeInformation { PortGroups = CreatePortConstraintGroups(context, node) };

        context.NodeInformationMap[node] = nodeInformation;

        if (node.Degree != 0)
        {
          // The data are wrapped and the self-loops split for this node only. When the using
          // blocks end, the inner split is undone first and the wrappers are dropped after it.
          using (context.SwapCandidateData())
          using (SplitSelfLoops(context, node))
          {
            var groupState = ResolvePortGroups(node, context);

            if (groupState == PortGroupState.NotSatisfied)
            {
              AssignPortsByOptimization(node, context);
            }

            // SatisfiedAfterUnification also counts as modified, because grouped edges must still
            // move to their representative's offset.
            context.ModifiedNodes[node] = groupState != PortGroupState.Satisfied;

            // edges that are not part of a group represent themselves
            foreach (var edge in node.Edges)
            {
              var representativeMap = nodeInformation.RepresentativeMap;
              // Edges without a group have no entry yet. Mapping them to themselves lets the two
              // loops below treat every edge the same way.
              if (representativeMap[edge] == null)
              {
                representativeMap[edge] = edge;
              }
            }

            foreach (var edge in node.InEdges)
            {
              var representative = nodeInformation.RepresentativeMap[edge];
              // The candidate is taken from the representative's end at this node, which can
              // differ from this edge's end when incoming and outgoing edges share a group id. It
              // is stored at the target end because this loop runs over incoming edges.
              var portCandidate = context.GetPortCandidateForEdge(representative, representative.Source == node);
              // For a helper edge of a split self-loop, GetEffectiveEdge makes this write to the
              // target end of the self-loop itself.
              context.MapTargetEdge(context.GetEffectiveEdge(edge), portCandidate);
            }

            foreach (var edge in node.OutEdges)
            {
              var representative = nodeInformation.RepresentativeMap[edge];
              var portCandidate = context.GetPortCandidateForEdge(representative, representative.Source == node);
              context.MapSourceEdge(context.GetEffectiveEdge(edge), portCandidate);
            }
          }
        }
      }
    }

    /// <summary>
    /// Checks whether the ports calculated by the core layout already satisfy the candidates and port groups
    /// of the given node and, if so, assigns fixed candidates at these ports.
    /// </summary>
    private PortGroupState ResolvePortGroups(Node node, StageContext context)
    {
      // groupStrengths holds, per group id, the strongest constraint among the group's members.
      // groupRepresentatives holds the best member whose current port is valid. The result is
      // NotSatisfied when an ungrouped port is invalid, a group has no valid member, or its best
      // valid member has a lower strength than the group needs. It is SatisfiedAfterUnification
      // when a grouped edge is more than 0.001 from its representative's offset, and Satisfied
      // otherwise.
      var groupStrengths = new Dictionary<object, ConstraintStrength>();
      var groupRepresentatives = new Dictionary<object, PortGroupRepresentative>();
      var nodePortCandidates = context.NodePortCandidatesMap?[node];

      foreach (var edge in node.InEdges)
      {
        var side = GetPortSides(edge, false);
        // Incoming edges are checked at their target end against the target-side data; the loop
        // over outgoing edges below does the same with the source-side data.
        if (!AddToPortGroup(edge, side, edge.TargetPortOffset, context.TargetSketchOffsets[edge],
          context.TargetPortCandidatesMap?[edge], nodePortCandidates, context.TargetPortGroupIdsMap?[edge],
          groupStrengths, groupRepresentatives))
        {
          return PortGroupState.NotSatisfied;
        }
      }

      foreach (var edge in node.OutEdges)
      {
        var side = GetPortSides(edge, true);
        if (!AddToPortGroup(edge, side, edge.SourcePortOffset, context.SourceSketchOffsets[edge],
          context.SourcePortCandidatesMap?[edge], nodePortCandidates, context.SourcePortGroupIdsMap?[edge],
          groupStrengths, groupRepresentatives))
        {
          return PortGroupState.NotSatisfied;
        }
      }

      // A representative is only ever added for a group id that already has a strength entry, so
      // differing counts mean some group has no member with a valid port.
      if (groupRepresentatives.Count != groupStrengths.Count)
      {
        return PortGroupState.NotSatisfied;
      }

      foreach (var entry in groupStrengths)
      {
        // Example: one member has candidates, so the group needs Constrained, but only an
        // unconstrained member's port was valid. The representative is then Unconstrained, which
        // is below the need, so the group fails.
        if (entry.Value > groupRepresentatives[entry.Key].Strength)
        {
          return PortGroupState.NotSatisfied;
        }
      }

      // Nothing returns early from here on, so NodeInformation.Edges is filled here only when the
      // current ports are kept. After a NotSatisfied result, FindPerNodeEdgesCandidates fills it
      // instead.
      var nodeInformation = context.NodeInformationMap[node];
      var state = PortGroupState.Satisfied;
      var portGroups = nodeInformation.PortGroups;

      foreach (var group in portGroups)
      {
        var first = group.First();
        // A group exists only for edges whose id is non-null, so the id map used here is present.
        // The id of the first edge names the whole group.
        var groupId = first.Source == node ? context.SourcePortGroupIdsMap[first] : context.TargetPortGroupIdsMap[first];
        var representative = groupRepresentatives[groupId].Edge;
        var representativeOffset = representative.Source == node ? representative.SourcePortOffset : representative.TargetPortOffset;
        foreach (var edge in group)
        {
          if (edge == representative)
          {
            nodeInformation.Edges.Add(edge);
          }
          else
          {
            nodeInformation.GroupedEdges.Add(edge);
          }
          nodeInformation.RepresentativeMap[edge] = representative;
          // Any member more than 0.001 from the representative's offset means the ports must be
          // unified. For example, offsets (10, 0) and (10.01, 0) differ and give
          // SatisfiedAfterUnification.
          if (!(edge.Source == node ? edge.SourcePortOffset : edge.TargetPortOffset).EqualsEps(representativeOffset, 0.001))
          {
            state = PortGroupState.SatisfiedAfterUnification;
          }
        }
      }

      foreach (var edge in node.InEdges)
      {
        if (context.TargetPortGroupIdsMap?[edge] == null)
        {
          nodeInformation.Edges.Add(edge);
        }
      }

      foreach (var edge in node.OutEdges)
      {
        if (context.SourcePortGroupIdsMap?[edge] == null)
        {
          nodeInformation.Edges.Add(edge);
        }
      }

      // keep the current ports
      foreach (var edge in nodeInformation.Edges)
      {
        if (edge.Source == node)
        {
          var side = GetPortSides(edge, true);
          // The current side and offset become a fixed candidate. An offset that lies on no side
          // has no side flags and gets PortSides.Any instead; the target branch below does the
          // same.
          context.MapSourceEdge(edge, LayoutPortCandidate.CreateFixed(side == default(PortSides) ? PortSides.Any : side, edge.SourcePortOffset, 0, 1, null));
        }
        else
        {
          var side = GetPortSides(edge, false);
          context.MapTargetEdge(edge, LayoutPortCandidate.CreateFixed(side == default(PortSides) ? PortSides.Any : side, edge.TargetPortOffset, 0, 1, null));
        }
      }

      // the other edges of a group use the candidate of the representative
      foreach (var group in portGroups)
      {
        // Every member other than the representative gets the representative's candidate at its
        // own end at this node, so the whole group shares one candidate.
        var first = group.First();
        var groupId = first.Source == node ? context.SourcePortGroupIdsMap[first] : context.TargetPortGroupIdsMap[first];
        var representative = groupRepresentatives[groupId].Edge;
        var candidate = context.GetPortCandidateForEdge(representative, representative.Source == node);
        foreach (var edge in group.Where(groupEdge => groupEdge != representative))
        {
          context.MapEdge(edge, edge.Source == node, candidate);
        }
      }

      return state;
    }

    /// <summary>
    /// Feeds one edge end into the group bookkeeping and returns false only for an ungrouped end
    /// whose port breaks its constraints. A grouped end always returns true. It raises the group's
    /// needed strength to at least its own and, if its port is valid, competes as representative.
    /// There, PortGroupRepresentative.Pick keeps the earlier member unless the new one is strictly
    /// stronger.
    /// </summary>
    private bool AddToPortGroup(Edge edge, PortSides side, PointD offset, PointD? sketchOffset, EdgePortCandidates edgePortCandidates,
      NodePortCandidates nodePortCandidates, object groupId, Dictionary<object, ConstraintStrength> groupStrengths,
      Dictionary<object, PortGroupRepresentative> groupRepresentatives)
    {
      if (groupId != null)
      {
        var strength = GetConstraintStrength(edgePortCandidates);
        if (!groupStrengths.TryGetValue(groupId, out var currentStrength) || currentStrength < strength)
        {
          groupStrengths[groupId] = strength;
        }
        if (IsValidPort(offset, side, sketchOffset, edgePortCandidates, nodePortCandidates))
        {
          var representativeStrength = GetRepresentativeStrength(offset, side, sketchOffset, edgePortCandidates);
          var representative = new PortGroupRepresentative(edge, representativeStrength);
          if (groupRepresentatives.TryGetValue(groupId, out var currentRepresentative))
          {
            groupRepresentatives[groupId] = PortGroupRepresentative.Pick(currentRepresentative, representative);
          }
          else
          {
            groupRepresentatives[groupId] = representative;
          }
        }
      }
      else if (!IsValidPort(offset, side, sketchOffset, edgePortCandidates, nodePortCandidates))
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Finds the node border sides the port offset lies on: none when the port is inside the node,
    /// two at a corner. Under LocalOrthogonal the edge will be rerouted, so the sides of the
    /// adjacent bend, taken relative to the node center, are added too. Example: on a 40×20 node,
    /// port offset (0, −10) gives Top, and a first bend at offset (20, 5) makes the result
    /// Top|Right.
    /// </summary>
    private PortSides GetPortSides(Edge edge, bool atSource)
    {
      var nodeLayout = atSource ? edge.Source.Layout : edge.Target.Layout;
      var portOffset = atSource ? edge.SourcePortOffset : edge.TargetPortOffset;
      var sides = GetSides(nodeLayout, portOffset);
      if (RouteCorrectionPolicy != RouteCorrectionPolicy.LocalOrthogonal)
      {
        return sides;
      }

      // the edge will be rerouted, so the side of the adjacent bend counts as well
      var bends = edge.GetBendLocations();
      if (bends.Count != 0)
      {
        var bendOffset = bends[atSource ? 0 : bends.Count - 1] - nodeLayout.Center;
        var bendSides = GetSides(nodeLayout, bendOffset);
        sides |= bendSides;
      }
      return sides;
    }

    /// <summary>
    /// Each of the four tests allows a tolerance of 0.001, so a corner offset such as (20, 10) on a
    /// 40×20 node yields Right|Bottom.
    /// </summary>
    private static PortSides GetSides(NodeLayout nodeLayout, PointD offset)
    {
      var sides = default(PortSides);
      if (IsAbove(nodeLayout, offset))
      {
        sides |= PortSides.Top;
      }
      if (IsRight(nodeLayout, offset))
      {
        sides |= PortSides.Right;
      }
      if (IsBelow(nodeLayout, offset))
      {
        sides |= PortSides.Bottom;
      }
      if (IsLeft(nodeLayout, offset))
      {
        sides |= PortSides.Left;
      }
      return sides;
    }

    /// <summary>
    /// Constrained when the edge end has at least one candidate; a null or empty list is
    /// Unconstrained.
    /// </summary>
    private static ConstraintStrength GetConstraintStrength(EdgePortCandidates edgePortCandidates)
    {
      if (edgePortCandidates == null || !edgePortCandidates.Candidates.Any())
      {
        return ConstraintStrength.Unconstrained;
      }
      return ConstraintStrength.Constrained;
    }

    /// <summary>
    /// A port is valid only if it matches both the edge end's candidates and the node's candidates.
    /// A missing list on either side places no restriction.
    /// </summary>
    private bool IsValidPort(PointD offset, PortSides side, PointD? sketchOffset, EdgePortCandidates edgePortCandidates, NodePortCandidates nodePortCandidates)
    {
      if (!MatchesAnyCandidate(offset, side, sketchOffset, edgePortCandidates != null ? edgePortCandidates.Candidates : null))
      {
        return false;
      }
      if (!MatchesAnyCandidate(offset, side, sketchOffset, nodePortCandidates != null ? nodePortCandidates.Candidates : null))
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Strength that a valid member brings as representative: Constrained when its end has at least
    /// one candidate, Unconstrained otherwise.
    /// </summary>
    private ConstraintStrength GetRepresentativeStrength(PointD offset, PortSides side, PointD? sketchOffset, EdgePortCandidates edgePortCandidates)
    {
      if (edgePortCandidates == null || !edgePortCandidates.Candidates.Any())
      {
        return ConstraintStrength.Unconstrained;
      }
      return ConstraintStrength.Constrained;
    }

    /// <summary>
    /// A null list accepts any port, but an empty list accepts none. A candidate matches when it
    /// allows one of the port's sides and either is not concrete, which accepts any position on
    /// that side, or has exactly the same offset. FixedFromSketch candidates are compared with the
    /// offset the edge had before the core layout, so sketchOffset must have a value for them.
    /// </summary>
    private bool MatchesAnyCandidate(PointD offset, PortSides side, PointD? sketchOffset, IEnumerable<LayoutPortCandidate> candidates)
    {
      if (candidates == null)
      {
        return true;
      }
      foreach (var candidate in candidates)
      {
        if (candidate.IsOnSide(side, LayoutOrientation))
        {
          if (!candidate.IsConcrete)
          {
            return true;
          }
          var fixedOffset = candidate.Type == PortCandidateType.FixedFromSketch ? sketchOffset.Value : candidate.Offset;
          if (offset == fixedOffset)
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Fallback for an edge end the matcher left without a candidate: the end's own cheapest
    /// candidate, else the node's cheapest, else nothing is assigned. Ties keep the earlier
    /// candidate, since only a strictly lower cost replaces it; for example, costs 3, 1, 1 select
    /// the second.
    /// </summary>
    private static void DecideEdge(Edge edge, bool nodeEnd, StageContext context, NodePortCandidates nodePortCandidates)
    {
      if(!TryUseCandidates(edge, nodeEnd, context))
      {
        if (nodePortCandidates != null)
        {
          LayoutPortCandidate candidate = null;
          var cost = double.MaxValue;
          foreach (var candidatesCandidate in nodePortCandidates.Candidates)
          {
            if (candidate == null || candidatesCandidate.Cost < cost)
            {
              cost = candidatesCandidate.Cost;
              candidate = candidatesCandidate;
            }
          }
          if (candidate != null)
          {
            context.MapEdge(edge, nodeEnd, candidate);
          }
        }
      }
    }

    /// <summary>
    /// nodeEnd true means the source end. Returns false when the end has no candidate list or an
    /// empty one, which leaves the choice to DecideEdge.
    /// </summary>
    private static bool TryUseCandidates(Edge edge, bool nodeEnd, StageContext context)
    {
      // use the cheapest candidate of the edge
      var edgeCandidates = nodeEnd ? context.SourcePortCandidatesMap?[edge] : context.TargetPortCandidatesMap?[edge];
      if (edgeCandidates != null)
      {
        LayoutPortCandidate candidate = null;
        var cost = double.MaxValue;
        foreach (var layoutPortCandidate in edgeCandidates.Candidates)
        {
          if (candidate == null || layoutPortCandidate.Cost < cost)
          {
            cost = layoutPortCandidate.Cost;
            candidate = layoutPortCandidate;
          }
        }

        if (candidate != null)
        {
          context.MapEdge(edge, nodeEnd, candidate);
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Groups the node's edge ends by port group id, outgoing edges before incoming ones. Both
    /// passes share one dictionary, so an outgoing and an incoming edge with the same id object
    /// land in the same group. Groups appear in the order their ids are first seen, and each list
    /// is non-empty; its first edge is the representative used by FindPerNodeEdgesCandidates. Edges
    /// with a null id belong to no group.
    /// </summary>
    [NotNull]
    private static List<List<Edge>> CreatePortConstraintGroups([NotNull] StageContext context, [NotNull] Node node)
    {
      var outgoingEdgeGroups = new List<List<Edge>>();
      var portConstraintGroupMap = new Dictionary<object, List<Edge>>();

      //add the groups to a list
      if (context.SourcePortGroupIdsMap != null)
      {
        //cache the outgoing edges that share the same port group id, they will be grouped here
        foreach (var edge in node.OutEdges)
        {
          var groupId = context.SourcePortGroupIdsMap[edge];
          if (groupId != null)
          {
            if (!portConstraintGroupMap.ContainsKey(groupId))
            {
              outgoingEdgeGroups.Add(new List<Edge>());
              portConstraintGroupMap[groupId] = outgoingEdgeGroups.Last();
            }
            portConstraintGroupMap[groupId].Add(edge);
          }
        }
      }

      //we grouped the source port now the target port
      if (context.TargetPortGroupIdsMap != null)
      {
        foreach (var edge in node.InEdges)
        {
          var groupId = context.TargetPortGroupIdsMap[edge];

          if (groupId != null)
          {
            if (!portConstraintGroupMap.ContainsKey(groupId))
            {
              outgoingEdgeGroups.Add(new List<Edge>());

              portConstraintGroupMap[groupId] = outgoingEdgeGroups.Last();
            }
            portConstraintGroupMap[groupId].Add(edge);
          }
        }
      }

      return outgoingEdgeGroups;
    }

    /// <summary>
    /// Used only under LocalOrthogonal. Ends whose chosen candidate is FixedFromSketch get back the
    /// offset they had before the core layout, before group nodes and reverse edges are built from
    /// the ports. Ends without a recorded sketch offset keep their current offset.
    /// </summary>
    private static void RestoreSketchPortOffsets(LayoutGraph graph, StageContext context)
    {
      foreach (var edge in graph.Edges)
      {
        if (IsSketchCandidate(context.GetSourceCandidate(edge)))
        {
          var sourceOffset = context.SourceSketchOffsets[edge];
          if (sourceOffset.HasValue)
          {
            SetFixedPoint(edge, sourceOffset.Value, true);
          }
        }
        if (IsSketchCandidate(context.GetTargetCandidate(edge)))
        {
          var targetOffset = context.TargetSketchOffsets[edge];
          if (targetOffset.HasValue)
          {
            SetFixedPoint(edge, targetOffset.Value, false);
          }
        }
      }
    }

    private static bool IsSketchCandidate(LayoutPortCandidate candidate)
    {
      return candidate != null && candidate.Type == PortCandidateType.FixedFromSketch;
    }

    /// <summary>
    /// Surrounds nodes with port candidates by group nodes and replaces the part of an edge inside such a group node
    /// by a reverse edge that ends at a small node on the group node border.
    /// </summary>
    private static void InsertGroupNodes(LayoutGraph graph, StageContext context)
    {
      // A snapshot of the nodes is taken because group and center nodes are added while iterating.
      // For each edge of a node that receives a group node, the code either marks the whole edge
      // for routing or creates a reverse edge from the node to a center node at the group border.
      // The reverse edge is then routed in place of the part near the node.
      foreach (var node in LinkedItemEnumerableExtensions.ToArray(graph.Nodes))
      {
        var groupNode = context.TryCreateGroupNode(node, graph);
        if (groupNode == null)
        {
          continue;
        }

        var groupLayout = groupNode.Layout;
        foreach (var edge in node.Edges.ToList())
        {
          // Self-loops and edges between overlapping nodes are not split at a group border. They
          // are routed whole, but only when one of their end nodes needs port changes.
          if (edge.SelfLoop || edge.Source.Layout.Bounds.Intersects(edge.Target.Layout.Bounds))
          {
            if (context.ModifiedNodes[edge.Source] || context.ModifiedNodes[edge.Target])
            {
              context.MarkRouteEdge(edge);
            }
          }
          else if (node.Equals(edge.Source))
          {
            // Handles an outgoing edge at a modified source that has an assigned source candidate
            // or a source port group id and is not yet marked for routing. An outgoing edge that
            // fails these tests is left as it is; the target branch is not tried for it.
            if (context.ModifiedNodes[edge.Source]
                && (context.SourcePortCandidateExists(edge) || context.MapSourcePortToGroup(edge))
                && !context.NeedsRouting(edge))
            {
              // GetPointsOutside gets the edge path, the group node and the target node, and its
              // first returned point is where the center node is placed.
              var points = PathUtilities.GetPointsOutside(W3.GraphPathHelpers.GetPathList(edge), groupLayout, edge.Target.Layout, 0);
              PointD? firstPoint = points.Length == 0 ? default(PointD?) : points[0];
              // With no such point there is no place to split the edge. The whole edge is routed
              // instead, and any reverse edge already made for it at its other end is removed.
              if (!firstPoint.HasValue)
              {
                context.MarkRouteEdge(edge);
                context.RemoveReverseEdge(edge, graph);
              }
              else
              {
                var centerNode = context.CreateCenterNode(graph, firstPoint.Value);
                context.CreateReverseEdge(edge, node, groupLayout, centerNode);
              }
            }
          }
          else if (context.ModifiedNodes[edge.Target]
                   && (context.TargetPortCandidateExists(edge) || context.MapTargetPortToGroup(edge))
                   && !context.NeedsRouting(edge))
          {
            // Same as the outgoing case, but for the target end. The last point returned against
            // the source node and the group node is used.
            var points = PathUtilities.GetPointsOutside(W3.GraphPathHelpers.GetPathList(edge), edge.Source.Layout, groupLayout, 0);
            PointD? lastPoint = points.Length == 0 ? default(PointD?) : points[points.Length - 1];
            if (!lastPoint.HasValue)
            {
              context.MarkRouteEdge(edge);
              context.RemoveReverseEdge(edge, graph);
            }
            else
            {
              var centerNode = context.CreateCenterNode(graph, lastPoint.Value);
              context.CreateReverseEdge(edge, node, groupLayout, centerNode);
            }
          }
        }
      }
    }

    /// <summary>
    /// Hides every edge that is not marked, so the router sees only the marked edges, which include
    /// all reverse edges. Edge group ids and node port candidates are hidden during routing, and
    /// the route-edges key points at the stage's own marks. Disposing the group restores these data
    /// before the hidden edges come back. The per-end candidate data registered by StageContext
    /// stay visible to the router.
    /// </summary>
    private void RouteMarkedEdges(LayoutGraph graph, StageContext context)
    {
      // hide the edges that don't need routing
      var hider = new LayoutGraphHider(graph);

      foreach (var edge in graph.Edges)
      {
        if (context.NeedsRouting(edge))
        {
          continue;
        }
        hider.Hide(edge);
      }

      var backup = new DisposableGroup(graph.Context.HideItemData<object>(LayoutKeys.SourceEdgeGroupIdDataKey));
      backup.Add(graph.Context.HideItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey));
      backup.Add(graph.Context.HideItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey));
      backup.Add(graph.Context.MapItemData<bool>(LayoutKeys.RouteEdgesDataKey, context.RouteEdgesMap));
      using (backup)
      {
        edgeRouter.ApplyLayout(graph);
      }
      hider.UnhideEdges(hider.HiddenEdges);
    }

    /// <summary>
    /// Merges the routes of the reverse edges into their original edges and removes the helper elements.
    /// </summary>
    private static void RestoreEdges(LayoutGraph graph, StageContext context)
    {
      // For a reverse edge at the source, the original's bends inside the group node are dropped,
      // MergePaths joins the two point lists, and the reverse edge's bends are put in front. Those
      // bends run from the node outward. Example: bends a, b, c are reversed to c, b, a and each
      // is inserted at index 0, leaving a, b, c ahead of the remaining original bends. The
      // original's source port then takes the reverse edge's port at the node.
      foreach (var reverseEdge in context.Edges)
      {
        var reverseData = context.GetReverseData(reverseEdge);
        var atSource = reverseData.IsAtSource();
        var originalEdge = reverseData.GetOriginalEdge();
        var originalPoints = LayoutGraphHelper.GetBendLocations(originalEdge);
        var reversePoints = LayoutGraphHelper.GetBendLocations(reverseEdge);
        // Side of the CreateShadedCandidate candidate at the center node end, read from the
        // candidate data registered by the StageContext.
        var side = context.GetSideForCandidates(graph, reverseEdge, atSource);

        if (atSource)
        {
          var insidePoints = GetPointsInsideGroupNode(originalEdge, originalEdge.Source, context);
          originalPoints.RemoveAll(insidePoints);
          var portLocation = originalEdge.SourcePortLocation;
          MergePaths(reverseEdge.TargetPortLocation, originalPoints, reversePoints, portLocation, side, true);
          reversePoints.Reverse();
          foreach (var point in reversePoints)
          {
            originalPoints.Insert(0, point);
          }
          LayoutGraphHelper.SetBends(originalEdge, originalPoints.ToArray());
          originalEdge.SourcePortLocation = reverseEdge.SourcePortLocation;
        }
        else
        {
          // Target case: the same steps, but here the reverse bends already run from the center
          // node toward the node, so they are appended.
          var insidePoints = GetPointsInsideGroupNode(originalEdge, originalEdge.Target, context);
          originalPoints.RemoveAll(insidePoints);
          var portLocation = originalEdge.TargetPortLocation;
          MergePaths(reverseEdge.SourcePortLocation, originalPoints, reversePoints, portLocation, side, false);
          originalPoints.AddAll(reversePoints);
          LayoutGraphHelper.SetBends(originalEdge, originalPoints.ToArray());
          originalEdge.TargetPortLocation = reverseEdge.TargetPortLocation;
        }
        graph.Remove(reverseEdge);
      }

      // NewGroupNodes holds both the group nodes and the 1×1 center nodes, so this loop removes
      // every helper node.
      foreach (var node in context.NewGroupNodes)
      {
        graph.Remove(node);
      }
    }

    /// <summary>
    /// Current port offset, relative to the node center, at the chosen end; SetPortCandidates uses
    /// it as the starting position.
    /// </summary>
    private static PointD GetPortOffset(Edge edge, bool atSource)
    {
      if (!atSource)
      {
        return edge.TargetPortOffset;
      }
      return edge.SourcePortOffset;
    }

    /// <summary>
    /// Joins the original edge's kept points with the reverse edge's bends at connectionPoint, the
    /// reverse edge's port on the center node. With no reverse bends, connectionPoint is simply
    /// added at the node end of the path. For source ends both lists are reversed, so that the path
    /// ends and the reverse path starts at the group border, and they are reversed back at the end.
    /// AlignFirstPoint brings the reverse path's start in line with connectionPoint. If that start
    /// lies beyond connectionPoint and out of line, path points are dropped and intersection points
    /// added. If it does not lie beyond, connectionPoint is appended.
    /// </summary>
    private static void MergePaths(PointD connectionPoint, YList<PointD> path, YList<PointD> reversePath, PointD portLocation, PortSides side, bool atSource)
    {
      if (reversePath.Count == 0)
      {
        if (atSource)
        {
          path.Insert(0, connectionPoint);
          return;
        }
        path.Add(connectionPoint);
        return;
      }

      if (atSource)
      {
        path.Reverse();
        reversePath.Reverse();
      }

      AlignFirstPoint(connectionPoint, reversePath, side);
      var first = reversePath.First;
      var last = path.Count == 0 ? connectionPoint : path.Last;
      if (IsBeyond(first, connectionPoint, side))
      {
        if (!AreAligned(connectionPoint, first, last, side))
        {
          var removedPoints = new List<PointD>();
          var addedPoints = new List<PointD>();
          if (path.Count == 0)
          {
            // With no original points left, the first reverse point is replaced by a point on the
            // line from connectionPoint to the original port location.
            reversePath.Remove(first);
            addedPoints.Add(Intersect(first, last, portLocation, side));
          }
          else
          {
            PointD? previous = null;
            foreach (var point in path)
            {
              if (!previous.HasValue)
              {
                // previous starts at the first path point if that point lies before the reverse
                // start, otherwise at the original port location.
                previous = IsBefore(point, first, side) ? point : portLocation;
              }
              else if (IsBefore(point, first, side))
              {
                removedPoints.Add(previous.Value);
              }
              else if (IsAfter(point, first, side))
              {
                reversePath.Remove(first);
                addedPoints.Add(Intersect(first, previous.Value, point, side));
              }
            }
          }

          foreach (var point in addedPoints)
          {
            path.Add(point);
          }
          foreach (var point in removedPoints)
          {
            path.Remove(point);
          }
        }
      }
      else
      {
        path.Add(connectionPoint);
      }

      if (atSource)
      {
        path.Reverse();
        reversePath.Reverse();
      }
    }

    /// <summary>
    /// For Top, point has the larger Y; for Bottom, the smaller Y; for Right, the smaller X; for
    /// Left, the larger X. A combined side value matches none of these cases and gives false.
    /// </summary>
    private static bool IsBeyond(PointD point, PointD reference, PortSides side)
    {
      return side == PortSides.Top && reference.Y < point.Y
             || side == PortSides.Bottom && reference.Y > point.Y
             || side == PortSides.Right && reference.X > point.X
             || side == PortSides.Left && reference.X < point.X;
    }

    /// <summary>
    /// For Top and Bottom all three points must share one X, and for Left and Right one Y, compared
    /// exactly.
    /// </summary>
    private static bool AreAligned(PointD point, PointD first, PointD second, PortSides side)
    {
      if ((side == PortSides.Top || side == PortSides.Bottom) && first.X == second.X && second.X == point.X)
      {
        return true;
      }
      return (side == PortSides.Right || side == PortSides.Left) && first.Y == second.Y && second.Y == point.Y;
    }

    /// <summary>
    /// For Top, point has the smaller Y; for Bottom, the larger Y; for Right, the smaller X; for
    /// Left, the larger X. Equal coordinates count neither as before nor as after.
    /// </summary>
    private static bool IsBefore(PointD point, PointD reference, PortSides side)
    {
      return side == PortSides.Top && point.Y < reference.Y
             || side == PortSides.Bottom && point.Y > reference.Y
             || side == PortSides.Right && point.X < reference.X
             || side == PortSides.Left && point.X > reference.X;
    }

    /// <summary>
    /// Strict opposite of IsBefore on each side, so a point level with the reference is neither
    /// before nor after it.
    /// </summary>
    private static bool IsAfter(PointD point, PointD reference, PortSides side)
    {
      return side == PortSides.Top && point.Y > reference.Y
             || side == PortSides.Bottom && point.Y < reference.Y
             || side == PortSides.Right && point.X > reference.X
             || side == PortSides.Left && point.X < reference.X;
    }

    /// <summary>
    /// Returns the point on the line through the segment: at point's Y for Top and Bottom, or at
    /// point's X for Left and Right. Example: segment (0, 0)–(10, 20), side Top and point Y 10 give
    /// slope 2 and x = (10 − 0 + 0) / 2 = 5, so (5, 10). A vertical segment in the Top and Bottom
    /// case gives its end X.
    /// </summary>
    private static PointD Intersect(PointD point, PointD segmentStart, PointD segmentEnd, PortSides side)
    {
      if (side == PortSides.Top || side == PortSides.Bottom)
      {
        if (segmentEnd.X != segmentStart.X)
        {
          var slope = (segmentEnd.Y - segmentStart.Y) / (segmentEnd.X - segmentStart.X);
          return new PointD((point.Y - segmentStart.Y + slope * segmentStart.X) / slope, point.Y);
        }
        return new PointD(segmentEnd.X, point.Y);
      }

      if (segmentEnd.X != segmentStart.X)
      {
        // The divisor is Δx, which is checked against zero. A vertical segment keeps the y of its
        // end point.
        var slope = (segmentEnd.Y - segmentStart.Y) / (segmentEnd.X - segmentStart.X);
        var y = segmentStart.Y + slope * point.X - slope * segmentStart.X;
        return new PointD(point.X, y);
      }
      return new PointD(point.X, segmentEnd.Y);
    }

    /// <summary>
    /// Scans backward from the last point for a point lying past connectionPoint: larger Y for Top,
    /// smaller Y for Bottom, larger X for Left, smaller X for Right. The scan stops at the first
    /// such point; all points in front of it are removed, and a point in line with connectionPoint
    /// at its level is put first. Example: connection (10, 0), side Top, path (5, 8), (5, 20): (5,
    /// 20) qualifies, (5, 8) is removed, giving (10, 20), (5, 20). If no point qualifies the path
    /// stays unchanged.
    /// </summary>
    private static void AlignFirstPoint(PointD connectionPoint, YList<PointD> path, PortSides side)
    {
      var removedPoints = new YList<PointD>();
      PointD? alignedPoint = null;
      var found = false;
      for (var cell = path.LastCell; cell != null; cell = cell.Previous)
      {
        var point = cell.Info;
        if (found)
        {
          removedPoints.Add(point);
        }
        else if (side == PortSides.Top && point.Y > connectionPoint.Y || side == PortSides.Bottom && point.Y < connectionPoint.Y)
        {
          alignedPoint = new PointD(connectionPoint.X, point.Y);
          found = true;
        }
        else if (side == PortSides.Left && point.X > connectionPoint.X || side == PortSides.Right && point.X < connectionPoint.X)
        {
          alignedPoint = new PointD(point.X, connectionPoint.Y);
          found = true;
        }
      }

      if (found)
      {
        foreach (var point in removedPoints)
        {
          path.Remove(point);
        }
        path.Insert(0, alignedPoint.Value);
      }
    }

    /// <summary>
    /// Collects the edge's bends inside the bounds of the group node made for node. A group node
    /// must exist, which holds for every node that has reverse edges.
    /// </summary>
    [NotNull]
    private static IList<PointD> GetPointsInsideGroupNode([NotNull] Edge edge, [NotNull] Node node, StageContext context)
    {
      var insidePoints = new List<PointD>();
      var groupBounds = context.GetGroupNode(node).Layout.Bounds;

      foreach (var bend in edge.Bends)
      {
        var point = bend.Location;

        if (groupBounds.Contains(point))
        {
          insidePoints.Add(point);
        }
      }
      return insidePoints;
    }

    /// <summary>
    /// Half the value GetRectangleDistance returns for the two node rectangles, divided by √2.
    /// Example: a returned 40 gives 40 × 0.5 / 1.414 ≈ 14.14.
    /// </summary>
    internal static double GetNodeDistance([NotNull] Node node, [NotNull] Node other)
    {
      var nodeLayout = node.Layout;
      var otherLayout = other.Layout;
      return W3.RectangleGeometry.GetRectangleDistance(nodeLayout.X, nodeLayout.Y, nodeLayout.Width, nodeLayout.Height,
        otherLayout.X, otherLayout.Y, otherLayout.Width, otherLayout.Height, false) * 0.5 / SQRT_2;
    }

    /// <summary>
    /// Compares one coordinate of the point with each border line, within 0.001, in the order Top,
    /// Bottom, Left, Right. The other coordinate is not checked, so a point level with the top
    /// border but to the side of the node still gives Top. A null point, or one on no line, gives
    /// Any.
    /// </summary>
    private static PortSides FindConstraintSide(RectD nodeLayout, PointD? point)
    {
      if (!point.HasValue)
      {
        return PortSides.Any;
      }

      if (Math.Abs(nodeLayout.Y - point.Value.Y) < 1e-3)
      {
        return PortSides.Top;
      }
      if (Math.Abs(nodeLayout.Y + nodeLayout.Height - point.Value.Y) < 1e-3)
      {
        return PortSides.Bottom;
      }
      if (Math.Abs(nodeLayout.X - point.Value.X) < 1e-3)
      {
        return PortSides.Left;
      }
      if (Math.Abs(nodeLayout.X + nodeLayout.Width - point.Value.X) < 1e-3)
      {
        return PortSides.Right;
      }
      return PortSides.Any;
    }

    /// <summary>
    /// Writes an assigned candidate into the port offset of edge at one end. Concrete candidates
    /// set their own offset, or the sketch offset for FixedFromSketch. A free candidate leaves the
    /// port alone if it allows any side and the policy is not MovePortsToBorder, or if the port
    /// already lies on an allowed side. Otherwise, under MovePortsToBorder, an adjacent bend on an
    /// allowed side becomes the port, while other policies keep the port. Failing that, the port is
    /// projected onto the first allowed side in the order Top, Bottom, Left, Right.
    /// </summary>
    private void SetPortCandidates(Edge edge, Edge originalEdge, LayoutPortCandidate candidate, bool sourceNode, StageContext context)
    {
      if (candidate == null)
      {
        return;
      }

      if (candidate.IsConcrete)
      {
        if (IsSketchCandidate(candidate))
        {
          // The sketch offset is looked up on originalEdge because edge may be a reverse edge,
          // which has no recorded sketch offset.
          var sketchOffset = sourceNode ? context.SourceSketchOffsets[originalEdge] : context.TargetSketchOffsets[originalEdge];
          SetFixedPoint(edge, sketchOffset.Value, sourceNode);
          return;
        }
        SetFixedPoint(edge, candidate.Offset, sourceNode);
        return;
      }

      if (candidate.IsOnAnySide(LayoutOrientation) && RouteCorrectionPolicy != RouteCorrectionPolicy.MovePortsToBorder)
      {
        return;
      }

      var nodeLayout = sourceNode ? edge.Source.Layout : edge.Target.Layout;
      var originalPosition = GetPortOffset(edge, sourceNode);

      var positionSatisfiesConstraint =
        candidate.IsOnSide(PortSides.Top, LayoutOrientation) && IsAbove(nodeLayout, originalPosition)
        || candidate.IsOnSide(PortSides.Bottom, LayoutOrientation) && IsBelow(nodeLayout, originalPosition)
        || candidate.IsOnSide(PortSides.Right, LayoutOrientation) && IsRight(nodeLayout, originalPosition)
        || candidate.IsOnSide(PortSides.Left, LayoutOrientation) && IsLeft(nodeLayout, originalPosition);
      if (positionSatisfiesConstraint)
      {
        return;
      }

      //try to use the location of the adjacent bend if it lies on a valid side
      var bends = edge.GetBendLocations();
      if (bends.Count != 0)
      {
        // The bend is taken relative to the node center; for example, a node centered at (100, 50)
        // and a first bend at (120, 40) give offset (20, −10).
        var bendOffset = bends[sourceNode ? 0 : bends.Count - 1] - nodeLayout.Center;

        if (candidate.IsOnSide(PortSides.Top, LayoutOrientation) && IsAbove(nodeLayout, bendOffset)
            || candidate.IsOnSide(PortSides.Bottom, LayoutOrientation) && IsBelow(nodeLayout, bendOffset)
            || candidate.IsOnSide(PortSides.Right, LayoutOrientation) && IsRight(nodeLayout, bendOffset)
            || candidate.IsOnSide(PortSides.Left, LayoutOrientation) && IsLeft(nodeLayout, bendOffset))
        {
          if (RouteCorrectionPolicy == RouteCorrectionPolicy.MovePortsToBorder)
          {
            SetFixedPoint(edge, bendOffset, sourceNode);
          }

          return;
        }
      }

      // Example: a 40×20 node, offset (5, 3) and Top allowed give the new port (5, −10), keeping
      // X.
      if (candidate.IsOnSide(PortSides.Top, LayoutOrientation))
      {
        SetFixedPoint(edge, new PointD(originalPosition.X, -nodeLayout.Height * 0.5), sourceNode);
      }
      else if (candidate.IsOnSide(PortSides.Bottom, LayoutOrientation))
      {
        SetFixedPoint(edge, new PointD(originalPosition.X, nodeLayout.Height * 0.5), sourceNode);
      }
      else if (candidate.IsOnSide(PortSides.Left, LayoutOrientation))
      {
        SetFixedPoint(edge, new PointD(-nodeLayout.Width * 0.5, originalPosition.Y), sourceNode);
      }
      else if (candidate.IsOnSide(PortSides.Right, LayoutOrientation))
      {
        SetFixedPoint(edge, new PointD(nodeLayout.Width * 0.5, originalPosition.Y), sourceNode);
      }
    }

    /// <summary>
    /// Port offsets are relative to the node center, which the border tests below also assume.
    /// </summary>
    private static void SetFixedPoint([NotNull] Edge edge, PointD pointD, bool sourceNode)
    {
      if (sourceNode)
      {
        edge.SourcePortOffset = pointD;
      }
      else
      {
        edge.TargetPortOffset = pointD;
      }
    }

    /// <summary>
    /// True when X is within 0.001 of half the width and Y lies within half the height widened by
    /// 0.001. On a 40×20 node, both (20, 5) and the corner (20, 10) count as right.
    /// </summary>
    private static bool IsRight(NodeLayout nodeLayout, PointD pointD)
    {
      var halfHeight = nodeLayout.Height * 0.5;
      var width = nodeLayout.Width * 0.5;

      return Math.Abs(pointD.X - width) < 1e-3 && pointD.Y + 1e-3 > -halfHeight && pointD.Y - 1e-3 < halfHeight;
    }

    /// <summary>
    /// Same test as IsRight, mirrored to X at minus half the width.
    /// </summary>
    private static bool IsLeft(NodeLayout nodeLayout, PointD pointD)
    {
      var halfHeight = nodeLayout.Height * 0.5;
      var halfWidth = nodeLayout.Width * 0.5;

      return Math.Abs(pointD.X + halfWidth) < 1e-3 && pointD.Y + 1e-3 > -halfHeight && pointD.Y - 1e-3 < halfHeight;
    }

    /// <summary>
    /// True when Y is within 0.001 of minus half the height and X lies within half the width
    /// widened by 0.001.
    /// </summary>
    private static bool IsAbove(NodeLayout nodeLayout, PointD pointD)
    {
      var halfWidth = nodeLayout.Width * 0.5;
      var halfHeight = nodeLayout.Height * 0.5;

      return Math.Abs(pointD.Y + halfHeight) < 1e-3 && pointD.X + 1e-3 > -halfWidth && pointD.X - 1e-3 < halfWidth;
    }

    /// <summary>
    /// Same test as IsAbove, mirrored to Y at plus half the height.
    /// </summary>
    private static bool IsBelow(NodeLayout nodeLayout, PointD pointD)
    {
      var halfWidth = nodeLayout.Width * 0.5;
      var halfHeight = nodeLayout.Height * 0.5;
      return Math.Abs(pointD.Y - halfHeight) < 1e-3 && pointD.X + 1e-3 > -halfWidth && pointD.X - 1e-3 < halfWidth;
    }

    /// <summary>
    /// Per-node bookkeeping that PreprocessNodePortCandidates fills and FinishPortAssignments
    /// reads.
    /// </summary>
    private sealed class NodeInformation
    {
      /// <summary>
      /// Ungrouped edges and group representatives; FinishPortAssignments applies their candidates
      /// directly.
      /// </summary>
      internal readonly List<Edge> Edges = new List<Edge>();
      /// <summary>
      /// Group members other than the representative; they copy the representative's offset.
      /// </summary>
      internal readonly List<Edge> GroupedEdges = new List<Edge>();
      /// <summary>
      /// Port groups from CreatePortConstraintGroups, each a non-empty list of edges at the node.
      /// </summary>
      internal List<List<Edge>> PortGroups = new List<List<Edge>>();
      /// <summary>
      /// Maps each edge at the node to its group representative, or to itself when ungrouped; an
      /// edge with no entry reads as null.
      /// </summary>
      internal readonly IMapper<Edge, Edge> RepresentativeMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<Edge>();
    }

    /// <summary>
    /// Keeps track of the original edge of a reverse edge and whether the reverse edge starts at the source of the original edge.
    /// </summary>
    private sealed class EdgeReverseData
    {
      private readonly bool atSource;
      private readonly Edge originalEdge;

      internal EdgeReverseData(bool atSource, Edge originalEdge)
      {
        this.atSource = atSource;
        this.originalEdge = originalEdge;
      }

      internal bool IsAtSource()
      {
        return atSource;
      }

      internal Edge GetOriginalEdge()
      {
        return originalEdge;
      }
    }

    /// <summary>
    /// Holds the state of one ApplyLayoutImpl run: original and replacement candidate data, the
    /// candidate chosen per edge end, sketch offsets, helper nodes and edges, and routing marks. It
    /// is created before the core layout and undone by Restore.
    /// </summary>
    private sealed class StageContext
    {
      private readonly LayoutGraph graph;
      private readonly PortPlacementStage stage;
      /// <summary>
      /// Reverse edge to the original edge and the end it replaces.
      /// </summary>
      private readonly IMapper<Edge, EdgeReverseData> reverseDataMap;
      /// <summary>
      /// Node to the group node built around it by TryCreateGroupNode.
      /// </summary>
      private readonly IMapper<Node, Node> groupNodeMap;
      /// <summary>
      /// Original edge to its latest reverse edge, so RemoveReverseEdge can find it.
      /// </summary>
      private readonly IMapper<Edge, Edge> reverseEdgeMap;
      /// <summary>
      /// The single candidate chosen per source end, read through GetSourceCandidate; MapSourceEdge
      /// keeps it in step with sourceCandidatesData.
      /// </summary>
      private readonly IMapper<Edge, LayoutPortCandidate> sourceCandidateMap;
      private readonly IMapper<Edge, LayoutPortCandidate> targetCandidateMap;
      /// <summary>
      /// Mappers for the port group ids that Restore reverts; CreateReverseEdge copies ids onto
      /// reverse edges through them.
      /// </summary>
      private readonly DelegatingMapper<Edge, object> sourcePortGroupIdsBackup;
      private readonly DelegatingMapper<Edge, object> targetPortGroupIdsBackup;
      /// <summary>
      /// Port offsets recorded before the core layout, used for FixedFromSketch candidates.
      /// </summary>
      internal readonly IMapper<Edge, PointD?> SourceSketchOffsets;
      internal readonly IMapper<Edge, PointD?> TargetSketchOffsets;
      /// <summary>
      /// Copy of the grouping that group nodes are added to; Restore reverts it.
      /// </summary>
      private readonly LayoutGraphGrouping groupingData;
      /// <summary>
      /// Candidate lists registered under the context data keys in place of the originals.
      /// </summary>
      private readonly IMapper<Edge, EdgePortCandidates> sourceCandidatesData;
      private readonly IMapper<Edge, EdgePortCandidates> targetCandidatesData;
      internal readonly IMapper<Node, NodePortCandidates> NodePortCandidatesMap;
      /// <summary>
      /// Edges to be routed by RouteMarkedEdges, mapped into the context under the route-edges key
      /// during routing.
      /// </summary>
      private readonly IMapper<Edge, bool> routeEdgesMap;
      /// <summary>
      /// Reverse edges, merged back and removed by RestoreEdges.
      /// </summary>
      private readonly YList<Edge> newEdges;
      /// <summary>
      /// Group nodes and center nodes, all removed by RestoreEdges.
      /// </summary>
      private readonly YList<Node> newNodes;

      internal readonly IMapper<Node, NodeInformation> NodeInformationMap = new DictionaryMapper<Node, NodeInformation>();

      /// <summary>
      /// True for nodes whose ports must change; InsertGroupNodes only splits edges at such nodes.
      /// </summary>
      internal readonly IMapper<Node, bool> ModifiedNodes = new DictionaryMapper<Node, bool>();

      /// <summary>
      /// Helper edge of a split self-loop to the self-loop itself.
      /// </summary>
      internal readonly IMapper<Edge, Edge> EffectiveEdgeMap = new DictionaryMapper<Edge, Edge>();

      internal StageContext(LayoutGraph graph, PortPlacementStage stage)
      {
        this.graph = graph;
        this.stage = stage;
        groupingData = LayoutGraphGrouping.CopyGrouping(graph);

        // The original maps are kept before their keys are replaced below, so Restore can put them
        // back.
        SourcePortCandidatesMap = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
        TargetPortCandidatesMap = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
        SourcePortGroupIdsMap = graph.Context.GetItemData<object>(LayoutKeys.SourcePortGroupIdDataKey);
        TargetPortGroupIdsMap = graph.Context.GetItemData<object>(LayoutKeys.TargetPortGroupIdDataKey);
        NodePortCandidatesMap = graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);

        sourceCandidatesData = zaldaNia.Utils.Mappers.CreateEdgeMapper<EdgePortCandidates>();
        targetCandidatesData = zaldaNia.Utils.Mappers.CreateEdgeMapper<EdgePortCandidates>();

        // From here on the context serves these copies under the candidate keys; MapSourceEdge and
        // MapTargetEdge later narrow them to the chosen candidate.
        graph.Context.AddItemData(EdgePortCandidates.SourcePortCandidatesDataKey, sourceCandidatesData);
        graph.Context.AddItemData(EdgePortCandidates.TargetPortCandidatesDataKey, targetCandidatesData);

        // Entries are copied so the copies start with the same candidates as the originals.
        foreach (var edge in graph.Edges)
        {
          if (SourcePortCandidatesMap != null)
          {
            sourceCandidatesData[edge] = SourcePortCandidatesMap[edge];
          }
          if (TargetPortCandidatesMap != null)
          {
            targetCandidatesData[edge] = TargetPortCandidatesMap[edge];
          }
        }

        sourcePortGroupIdsBackup = graph.Context.GetItemMapper<object>(LayoutKeys.SourcePortGroupIdDataKey, false);
        targetPortGroupIdsBackup = graph.Context.GetItemMapper<object>(LayoutKeys.TargetPortGroupIdDataKey, false);

        newNodes = new YList<Node>();
        newEdges = new YList<Edge>();

        reverseDataMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, EdgeReverseData>();
        reverseEdgeMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
        groupNodeMap = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
        routeEdgesMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();

        sourceCandidateMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, LayoutPortCandidate>();
        targetCandidateMap = zaldaNia.Utils.Mappers.CreateMapper<Edge, LayoutPortCandidate>();
        SourceSketchOffsets = zaldaNia.Utils.Mappers.CreateMapper<Edge, PointD?>();
        TargetSketchOffsets = zaldaNia.Utils.Mappers.CreateMapper<Edge, PointD?>();

        // Recorded in the constructor, before the core layout runs, so these are the offsets the
        // edges came in with.
        foreach (var edge in graph.Edges)
        {
          SourceSketchOffsets[edge] = edge.SourcePortOffset;
          TargetSketchOffsets[edge] = edge.TargetPortOffset;
        }
      }

      /// <summary>
      /// These point at the original data, or at wrappers while a SwapCandidateData scope is open,
      /// and are null when the key was not registered.
      /// </summary>
      public IMapper<Edge, EdgePortCandidates> SourcePortCandidatesMap { get; private set; }
      public IMapper<Edge, EdgePortCandidates> TargetPortCandidatesMap { get; private set; }
      public IMapper<Edge, object> SourcePortGroupIdsMap { get; private set; }
      public IMapper<Edge, object> TargetPortGroupIdsMap { get; private set; }

      public IMapper<Edge, bool> RouteEdgesMap => routeEdgesMap;

      public YList<Edge> Edges
      {
        get
        {
          return newEdges;
        }
      }

      public YList<Node> NewGroupNodes
      {
        get
        {
          return newNodes;
        }
      }

      /// <summary>
      /// Falls back to the edge itself when it is not a self-loop helper.
      /// </summary>
      internal Edge GetEffectiveEdge(Edge edge)
      {
        return EffectiveEdgeMap[edge] ?? edge;
      }

      /// <summary>
      /// Creates a group node around node when at least one of its edge ends has an assigned
      /// candidate. The margin starts at 50, shrinks to the smallest GetNodeDistance to an opposite
      /// node, and is then divided by √2. Example: one neighbour with a returned rectangle distance
      /// of 40 gives 14.14, and 14.14 / 1.414 = 10, so the group node is 20 wider and 20 higher
      /// than the node. Ends at a distance of 0.001 or less are marked for routing instead of
      /// limiting the margin.
      /// </summary>
      internal Node TryCreateGroupNode(Node node, LayoutGraph graph)
      {
        // a group node around the node is needed if one of its edges has a port candidate
        const double preferredPortDistance = 50;
        double distance = preferredPortDistance;
        bool needEffectiveGroupNode = false;

        foreach (var edge in node.Edges)
        {
          // A self-loop passes this test, so only its source end is considered.
          if (edge.Source.Equals(node))
          {
            // outgoing edge
            if (sourceCandidateMap[edge] != null)
            {
              needEffectiveGroupNode = true;

              var distOut = GetNodeDistance(node, edge.Target);
              if (distOut > 0.001)
              {
                distance = Math.Min(distOut, distance);
              }
              else
              {
                RouteEdgesMap[edge] = true;
              }
            }
          }
          else
          {
            // incoming edge
            if (targetCandidateMap[edge] != null)
            {
              needEffectiveGroupNode = true;

              var distIn = GetNodeDistance(node, edge.Source);
              if (distIn > 0.001)
              {
                distance = Math.Min(distIn, distance);
              }
              else
              {
                RouteEdgesMap[edge] = true;
              }
            }
          }
        }

        if (!needEffectiveGroupNode)
        {
          return null;
        }

        var newNode = graph.CreateNode();
        var nodeLayout = node.Layout;
        distance /= SQRT_2;
        newNode.Layout.SetSize(nodeLayout.Width + 2 * distance, nodeLayout.Height + 2 * distance);
        newNode.Layout.SetLocation(nodeLayout.X - distance, nodeLayout.Y - distance);

        // The node is made a child of the new group node in the grouping copy.
        groupNodeMap[node] = newNode;
        groupingData.SetIsGroupNode(newNode, true);
        groupingData.SetParent(node, newNode);

        newNodes.Add(newNode);

        return newNode;
      }

      public void MarkRouteEdge(Edge edge)
      {
        RouteEdgesMap[edge] = true;
      }

      public bool NeedsRouting(Edge edge)
      {
        return RouteEdgesMap[edge];
      }

      public bool SourcePortCandidateExists(Edge edge)
      {
        return sourceCandidateMap[edge] != null;
      }

      public bool TargetPortCandidateExists(Edge edge)
      {
        return targetCandidateMap[edge] != null;
      }

      public bool MapTargetPortToGroup(Edge edge)
      {
        return targetPortGroupIdsBackup?[edge] != null;
      }

      public bool MapSourcePortToGroup(Edge edge)
      {
        return sourcePortGroupIdsBackup?[edge] != null;
      }

      /// <summary>
      /// Removes the reverse edge made for this edge at its other end, if there is one, because the
      /// edge is going to be routed whole.
      /// </summary>
      public void RemoveReverseEdge(Edge edge, LayoutGraph layoutGraph)
      {
        var reverseEdge = reverseEdgeMap[edge];
        if (reverseEdge != null)
        {
          Edges.Remove(reverseEdge);
          layoutGraph.Remove(reverseEdge);
        }
      }

      /// <summary>
      /// 1×1 node centered on the given point, kept in newNodes so that RestoreEdges removes it.
      /// </summary>
      internal Node CreateCenterNode(LayoutGraph originalGraph, PointD centerPoint)
      {
        var node = originalGraph.CreateNode(1, 1);
        node.Layout.SetCenter(centerPoint.X, centerPoint.Y);
        newNodes.Add(node);
        return node;
      }

      /// <summary>
      /// Builds the reverse edge that stands in for the part of edge between node and the group
      /// border. It runs from node to the center node for an outgoing edge and the other way for an
      /// incoming one. Its port at the center node is set to the center point, its Tag holds the
      /// original edge and it is marked for routing. At the node end it gets the original's
      /// assigned candidate, applied through SetPortCandidates, and the original's port group id;
      /// at the center node end it gets the candidate from CreateShadedCandidate.
      /// </summary>
      internal void CreateReverseEdge(Edge edge, Node node, NodeLayout groupLayout, Node centerNode)
      {
        Edge reverseEdge;
        PointD centerPoint;
        LayoutPortCandidate portCandidate;
        EdgePortCandidates edgeCandidates;

        if (node.Equals(edge.Source))
        {
          //edge was outgoing
          reverseEdge = graph.CreateEdge(node, centerNode, null, RelativePosition.After, null, RelativePosition.After);
          centerPoint = centerNode.Layout.Center;
          reverseEdge.TargetPortLocation = centerPoint;
          reverseEdge.Tag = edge;
          MarkRouteEdge(reverseEdge);

          Edges.Add(reverseEdge);
          reverseDataMap[reverseEdge] = new EdgeReverseData(true, edge);
          reverseEdgeMap[edge] = reverseEdge;

          portCandidate = sourceCandidateMap[edge];
          stage.SetPortCandidates(reverseEdge, edge, portCandidate, true, this);
          edgeCandidates = new EdgePortCandidates();
          if (portCandidate != null)
          {
            edgeCandidates.AddCandidate(portCandidate);
          }
          if (sourcePortGroupIdsBackup != null)
          {
            sourcePortGroupIdsBackup[reverseEdge] = SourcePortGroupIdsMap[edge];
          }
          sourceCandidatesData[reverseEdge] = edgeCandidates;
          targetCandidatesData[reverseEdge] = CreateShadedCandidate(centerPoint, groupLayout);
        }
        else
        {
          reverseEdge = graph.CreateEdge(centerNode, node, null, RelativePosition.After, null, RelativePosition.After);
          centerPoint = centerNode.Layout.Center;
          reverseEdge.SourcePortLocation = centerPoint;
          reverseEdge.Tag = edge;
          MarkRouteEdge(reverseEdge);

          Edges.Add(reverseEdge);
          reverseDataMap[reverseEdge] = new EdgeReverseData(false, edge);
          reverseEdgeMap[edge] = reverseEdge;

          portCandidate = targetCandidateMap[edge];
          stage.SetPortCandidates(reverseEdge, edge, portCandidate, false, this);
          edgeCandidates = new EdgePortCandidates();
          if (portCandidate != null)
          {
            edgeCandidates.AddCandidate(portCandidate);
          }
          if (targetPortGroupIdsBackup != null)
          {
            targetPortGroupIdsBackup[reverseEdge] = TargetPortGroupIdsMap[edge];
          }
          sourceCandidatesData[reverseEdge] = CreateShadedCandidate(centerPoint, groupLayout);
          targetCandidatesData[reverseEdge] = edgeCandidates;
        }
      }

      /// <summary>
      /// x and y are the point's offset from the group node center. The candidate side faces the
      /// inside of the group node: a point on the minimum-X border gets Right, on the maximum-X
      /// border Left, on the minimum-Y border Bottom and on the maximum-Y border Top. Example: a
      /// group at X 0 with width 100 and a point at X 0 give x = −50, so Right. A point on no
      /// border throws.
      /// </summary>
      private static EdgePortCandidates CreateShadedCandidate(PointD centerPoint, NodeLayout nodeLayout)
      {
        var x = centerPoint.X - nodeLayout.X - nodeLayout.Width * 0.5;
        var y = centerPoint.Y - nodeLayout.Y - nodeLayout.Height * 0.5;

        var edgeCandidates = new EdgePortCandidates();
        if (Math.Abs(x + nodeLayout.Width * 0.5) < 1e-3)
        {
          // east
          edgeCandidates.AddCandidate(LayoutPortCandidate.CreateFixed(PortSides.Right, PointD.Origin, 0, 1, null));
        }
        else if (Math.Abs(x - nodeLayout.Width * 0.5) < 1e-3)
        {
          // west
          edgeCandidates.AddCandidate(LayoutPortCandidate.CreateFixed(PortSides.Left, PointD.Origin, 0, 1, null));
        }
        else if (Math.Abs(y + nodeLayout.Height * 0.5) < 1e-3)
        {
          // south
          edgeCandidates.AddCandidate(LayoutPortCandidate.CreateFixed(PortSides.Bottom, PointD.Origin, 0, 1, null));
        }
        else if (Math.Abs(y - nodeLayout.Height * 0.5) < 1e-3)
        {
          // north
          edgeCandidates.AddCandidate(LayoutPortCandidate.CreateFixed(PortSides.Top, PointD.Origin, 0, 1, null));
        }
        else
        {
          throw new ArgumentException("The port is not on the group node border.");
        }
        return edgeCandidates;
      }

      /// <summary>
      /// Returns the side of the first port candidate at the center node end of the given reverse edge.
      /// </summary>
      /// <param name="graph">The graph.</param>
      /// <param name="edge">The reverse edge.</param>
      /// <param name="source">Whether the reverse edge starts at the source of its original edge.</param>
      internal PortSides GetSideForCandidates(LayoutGraph graph, Edge edge, bool source)
      {
        var candidates = source ?
          graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey)[edge] :
          graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey)[edge];

        // Uses the first candidate only; CreateShadedCandidate always puts exactly one there for
        // reverse edges.
        return candidates.Candidates.First().Side;
      }

      public EdgeReverseData GetReverseData(Edge edge)
      {
        return reverseDataMap[edge];
      }

      public Node GetGroupNode(Node node)
      {
        return groupNodeMap[node];
      }

      public void MapEdge(Edge edge, bool forSourceNode, LayoutPortCandidate candidate)
      {
        if (forSourceNode)
        {
          MapSourceEdge(edge, candidate);
        }
        else
        {
          MapTargetEdge(edge, candidate);
        }
      }

      /// <summary>
      /// Keeps two maps in step. The context data key gets a one-candidate list, or null, so that
      /// later layout calls on this graph see only the chosen candidate. sourceCandidateMap keeps
      /// the candidate itself for GetSourceCandidate.
      /// </summary>
      public void MapSourceEdge(Edge edge, LayoutPortCandidate candidate)
      {
        sourceCandidatesData[edge] = candidate != null ? new EdgePortCandidates(candidate) : null;
        sourceCandidateMap[edge] = candidate;
      }

      public void MapTargetEdge(Edge edge, LayoutPortCandidate candidate)
      {
        targetCandidatesData[edge] = candidate != null ? new EdgePortCandidates(candidate) : null;
        targetCandidateMap[edge] = candidate;
      }

      /// <summary>
      /// Gets the port candidate assigned to the source end of the edge.
      /// </summary>
      /// <param name="edge">The edge.</param>
      /// <returns>The port candidate assigned to the source end of the edge.</returns>
      public LayoutPortCandidate GetSourceCandidate(Edge edge)
      {
        return sourceCandidateMap[edge];
      }

      /// <summary>
      /// Gets the port candidate assigned to the target end of the edge.
      /// </summary>
      /// <param name="edge">The edge.</param>
      /// <returns>The port candidate assigned to the target end of the edge.</returns>
      public LayoutPortCandidate GetTargetCandidate(Edge edge)
      {
        return targetCandidateMap[edge];
      }

      /// <summary>
      /// Picks the source or target candidate according to forSourcePort.
      /// </summary>
      public LayoutPortCandidate GetPortCandidateForEdge(Edge edge, bool forSourcePort)
      {
        if (!forSourcePort)
        {
          return GetTargetCandidate(edge);
        }
        return GetSourceCandidate(edge);
      }

      /// <summary>
      /// Reads the candidate map properties, so any SwapCandidateData scope must be closed before
      /// this runs. When no original data existed, the key is removed, which undoes the
      /// registration made in the constructor.
      /// </summary>
      internal void Restore()
      {
        groupingData.Restore();
        sourcePortGroupIdsBackup?.Restore();
        targetPortGroupIdsBackup?.Restore();
        if (SourcePortCandidatesMap != null)
        {
          graph.Context.AddItemData(EdgePortCandidates.SourcePortCandidatesDataKey, SourcePortCandidatesMap);
        }
        else
        {
          graph.Context.Remove(EdgePortCandidates.SourcePortCandidatesDataKey);
        }
        if (TargetPortCandidatesMap != null)
        {
          graph.Context.AddItemData(EdgePortCandidates.TargetPortCandidatesDataKey, TargetPortCandidatesMap);
        }
        else
        {
          graph.Context.Remove(EdgePortCandidates.TargetPortCandidatesDataKey);
        }
      }

      /// <summary>
      /// Temporarily wraps the candidate and port group data so that changes can be reverted.
      /// </summary>
      internal IDisposable SwapCandidateData()
      {
        // Wraps each present map with an empty action and null. Within the scope, SplitSelfLoops
        // copies helper-edge entries through these wrappers, and the token puts the previous maps
        // back.
        var sourcePortCandidates = SourcePortCandidatesMap;
        SourcePortCandidatesMap = SourcePortCandidatesMap != null
          ? new WrappingMapper<Edge, EdgePortCandidates>(SourcePortCandidatesMap, () => { }, null)
          : null;
        var targetPortCandidates = TargetPortCandidatesMap;
        TargetPortCandidatesMap = TargetPortCandidatesMap != null
          ? new WrappingMapper<Edge, EdgePortCandidates>(TargetPortCandidatesMap, () => { }, null)
          : null;
        var sourcePortGroupIds = SourcePortGroupIdsMap;
        SourcePortGroupIdsMap = SourcePortGroupIdsMap != null
          ? new WrappingMapper<Edge, object>(SourcePortGroupIdsMap, () => { }, null)
          : null;
        var targetPortGroupIds = TargetPortGroupIdsMap;
        TargetPortGroupIdsMap = TargetPortGroupIdsMap != null
          ? new WrappingMapper<Edge, object>(TargetPortGroupIdsMap, () => { }, null)
          : null;

        return RestoreToken.Create(() =>
        {
          SourcePortCandidatesMap = sourcePortCandidates;
          TargetPortCandidatesMap = targetPortCandidates;
          SourcePortGroupIdsMap = sourcePortGroupIds;
          TargetPortGroupIdsMap = targetPortGroupIds;
        });
      }
    }

    /// <summary>
    /// An edge of a port group together with the strength of the constraint it satisfies.
    /// </summary>
    private readonly struct PortGroupRepresentative
    {
      private readonly Edge edge;
      private readonly ConstraintStrength strength;

      public PortGroupRepresentative(Edge edge, ConstraintStrength strength)
      {
        this.edge = edge;
        this.strength = strength;
      }

      public Edge Edge => edge;

      public ConstraintStrength Strength => strength;

      /// <summary>
      /// Keeps current unless other is strictly stronger, so on equal strength the member seen
      /// first stays; a null current yields other.
      /// </summary>
      public static PortGroupRepresentative Pick(PortGroupRepresentative? current, PortGroupRepresentative other)
      {
        if (current.HasValue)
        {
          if (current.Value.Strength >= other.Strength)
          {
            return current.Value;
          }
        }
        return other;
      }
    }

    /// <summary>
    /// Moves edge ends that lie inside a node onto a valid side of the node border.
    /// </summary>
    private static class BorderPortCorrection
    {
      /// <summary>
      /// An end is handled only when its candidate is concrete, does not cover all four sides, and
      /// places the port strictly inside the node. Its possible locations are the candidate's
      /// location plus its projections onto the candidate's sides, and the shortest valid pair of
      /// source and target locations is chosen. A bend is added at the chosen location; the port
      /// itself does not move.
      /// </summary>
      internal static void EnsurePortsOnBorder(Edge edge, StageContext context)
      {
        var sourceCandidate = context.GetSourceCandidate(edge);
        var targetCandidate = context.GetTargetCandidate(edge);
        var moveSource = IsInsideNode(edge.SourcePortLocation, edge.Source.Layout, sourceCandidate, out var sourceLocation);
        var moveTarget = IsInsideNode(edge.TargetPortLocation, edge.Target.Layout, targetCandidate, out var targetLocation);
        if (!moveSource && !moveTarget)
        {
          return;
        }

        var sourceLocations = GetBorderLocations(edge.Source.Layout, sourceLocation,
          moveSource ? sourceCandidate.Side : default(PortSides?));
        var targetLocations = GetBorderLocations(edge.Target.Layout, targetLocation,
          moveTarget ? targetCandidate.Side : default(PortSides?));
        var bestLocations = FindBestLocations(edge, edge.Source.Layout.Bounds, sourceLocations, sourceCandidate?.Side ?? PortSides.Any,
          edge.Target.Layout.Bounds, targetLocations, targetCandidate?.Side ?? PortSides.Any);

        // A bend is added only when the chosen location is more than 0.001 from the current port.
        if (moveSource && !edge.SourcePortLocation.EqualsEps(bestLocations.Item1, 0.001))
        {
          AddPortBend(edge, true, bestLocations.Item1);
        }
        if (moveTarget && !edge.TargetPortLocation.EqualsEps(bestLocations.Item2, 0.001))
        {
          AddPortBend(edge, false, bestLocations.Item2);
        }
      }

      /// <summary>
      /// Tries every source and target pair and keeps the valid one with the smallest sum of
      /// port-to-point, point-to-point and point-to-port distances; the strict comparison keeps the
      /// first of equal pairs. When no pair is valid, the first entries, which are the unprojected
      /// locations, are used. Example: ports (0, 0) and (100, 0) with points (0, 10) and (100, 10)
      /// give 10 + 100 + 10 = 120.
      /// </summary>
      private static Tuple<PointD, PointD> FindBestLocations(Edge edge, RectD sourceBounds, List<Tuple<PointD, PortSides>> sourceLocations, PortSides sourceSide,
        RectD targetBounds, List<Tuple<PointD, PortSides>> targetLocations, PortSides targetSide)
      {
        PointD? bestSource = null;
        PointD? bestTarget = null;
        var minLength = double.MaxValue;
        foreach (var sourceLocation in sourceLocations)
        {
          foreach (var targetLocation in targetLocations)
          {
            var sourcePoint = sourceLocation.Item1;
            var targetPoint = targetLocation.Item1;
            if (IsValidConnection(sourcePoint, targetPoint, sourceLocation, sourceSide, sourceBounds)
                && IsValidConnection(sourcePoint, targetPoint, targetLocation, targetSide, targetBounds))
            {
              var length = edge.SourcePortLocation.DistanceTo(sourcePoint) + sourcePoint.DistanceTo(targetPoint)
                           + edge.TargetPortLocation.DistanceTo(targetPoint);
              if (length < minLength)
              {
                bestSource = sourcePoint;
                bestTarget = targetPoint;
                minLength = length;
              }
            }
          }
        }

        if (!bestSource.HasValue)
        {
          return new Tuple<PointD, PointD>(sourceLocations[0].Item1, targetLocations[0].Item1);
        }
        return new Tuple<PointD, PointD>(bestSource.Value, bestTarget.Value);
      }

      /// <summary>
      /// Projected entries are always accepted. An unprojected entry is rejected when the straight
      /// segment crosses the node bounds on a side that side does not allow; when there is no
      /// crossing it is accepted.
      /// </summary>
      private static bool IsValidConnection(PointD sourcePoint, PointD targetPoint, Tuple<PointD, PortSides> location, PortSides side, RectD bounds)
      {
        if (location.Item2 == PortSides.Any)
        {
          var crossedSide = GetCrossedSide(sourcePoint, targetPoint, bounds, out var intersection);
          if (intersection.HasValue && (crossedSide & side) == 0)
          {
            return false;
          }
        }
        return true;
      }

      /// <summary>
      /// Tries the line from start to end, then from end to start; Any when neither gives a point.
      /// </summary>
      private static PortSides GetCrossedSide(PointD start, PointD end, RectD bounds, out PointD? intersection)
      {
        intersection = bounds.FindLineIntersection(start, end);
        if (!intersection.HasValue)
        {
          intersection = bounds.FindLineIntersection(end, start);
          if (!intersection.HasValue)
          {
            return PortSides.Any;
          }
        }
        return FindConstraintSide(bounds, intersection);
      }

      /// <summary>
      /// The first entry is always the location itself with side Any, so the list is never empty,
      /// which the fallback in FindBestLocations needs. After it comes one projection per side
      /// flag, in the order Right, Left, Top, Bottom.
      /// </summary>
      private static List<Tuple<PointD, PortSides>> GetBorderLocations(NodeLayout nodeLayout, PointD location, PortSides? sides)
      {
        var locations = new List<Tuple<PointD, PortSides>>();
        locations.Add(new Tuple<PointD, PortSides>(location, PortSides.Any));
        if (!sides.HasValue)
        {
          return locations;
        }

        var bounds = nodeLayout.Bounds;
        if ((sides.Value & PortSides.Right) != 0)
        {
          locations.Add(new Tuple<PointD, PortSides>(ProjectToBorder(location, PortSides.Right, bounds), PortSides.Right));
        }
        if ((sides.Value & PortSides.Left) != 0)
        {
          locations.Add(new Tuple<PointD, PortSides>(ProjectToBorder(location, PortSides.Left, bounds), PortSides.Left));
        }
        if ((sides.Value & PortSides.Top) != 0)
        {
          locations.Add(new Tuple<PointD, PortSides>(ProjectToBorder(location, PortSides.Top, bounds), PortSides.Top));
        }
        if ((sides.Value & PortSides.Bottom) != 0)
        {
          locations.Add(new Tuple<PointD, PortSides>(ProjectToBorder(location, PortSides.Bottom, bounds), PortSides.Bottom));
        }
        return locations;
      }

      /// <summary>
      /// Keeps the coordinate along the border; for example, bounds X 0..40, location (15, 7) and
      /// Right give (40, 7). Only single side flags are handled, and any other value throws.
      /// </summary>
      private static PointD ProjectToBorder(PointD location, PortSides side, RectD bounds)
      {
        if (side == PortSides.Right)
        {
          return new PointD(bounds.GetMaxX(), location.Y);
        }
        if (side == PortSides.Left)
        {
          return new PointD(bounds.X, location.Y);
        }
        if (side == PortSides.Bottom)
        {
          return new PointD(location.X, bounds.GetMaxY());
        }
        if (side == PortSides.Top)
        {
          return new PointD(location.X, bounds.Y);
        }
        throw new NotSupportedException(string.Format("The given side {0} is not supported.", side));
      }

      /// <summary>
      /// Example: node bounds 0..40 × 0..20 and offset (0, 0) give (20, 10), which is inside and on
      /// no border line, so the end must be moved. Null, non-concrete or all-side candidates leave
      /// the port where it is.
      /// </summary>
      private static bool IsInsideNode(PointD location, NodeLayout nodeLayout, LayoutPortCandidate candidate, out PointD fixedLocation)
      {
        if (candidate == null)
        {
          fixedLocation = location;
          return false;
        }
        if (candidate.IsConcrete && !IsOnAllSides(candidate.Side))
        {
          fixedLocation = nodeLayout.Center + candidate.Offset;
          return nodeLayout.Bounds.Contains(fixedLocation, 0) && FindConstraintSide(nodeLayout.Bounds, fixedLocation) == PortSides.Any;
        }
        fixedLocation = location;
        return false;
      }

      private static bool IsOnAllSides(PortSides side)
      {
        return (side & PortSides.Bottom) != 0 && (side & PortSides.Top) != 0 && (side & PortSides.Left) != 0 && (side & PortSides.Right) != 0;
      }

      /// <summary>
      /// The bend goes next to the port: first in the list for the source end, last for the target
      /// end.
      /// </summary>
      private static void AddPortBend(Edge edge, bool atSource, PointD location)
      {
        if (atSource)
        {
          LayoutGraphHelper.SetBends(edge, new[] { location }.Concat(LayoutGraphHelper.GetBendLocations(edge)));
          return;
        }
        LayoutGraphHelper.SetBends(edge, LayoutGraphHelper.GetBendLocations(edge).Concat(new[] { location }));
      }
    }

    /// <summary>
    /// NotSatisfied triggers optimization, and any state other than Satisfied marks the node as
    /// modified.
    /// </summary>
    private enum PortGroupState
    {
      NotSatisfied = 0,
      SatisfiedAfterUnification = 1,
      Satisfied = 2
    }

    /// <summary>
    /// The order matters: ResolvePortGroups and PortGroupRepresentative.Pick compare strengths,
    /// with Constrained ranked above Unconstrained.
    /// </summary>
    private enum ConstraintStrength
    {
      Unconstrained = 0,
      Constrained = 1
    }
  }
}
