/*
 * Handles the self-loops of a layered layout: it takes them out of the graph, derives a side and
 * turn for each from its port candidates, and stands in for them with helper edges in per-node
 * side configurations. It then hands out concrete port offsets from collected candidate points and
 * reserves the room their segments and labels take in the nodes' border lines. State is shared
 * through the hidden-loop list, the per-edge EdgeData mapper, the per-node configuration and loop
 * lists, and the collected candidate boxes. InitAndHideSelfLoops or HideSelfLoop must run before
 * the hide, unhide and reinstate methods, and PrepareEdgeData before anything that reads edge
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using YList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>;

namespace zaldaNia.Layout.Hierarchical
{
  // handles the self-loops of the hierarchical layout: hides and restores them, assigns their ports
  // from the collected port candidates and reserves their space in the border lines of their nodes.
  internal sealed class TreePortAssignment
  {
    // structure that collects the port candidates and is able to return the port candidates of 
    // a given side in sorted order.
    private sealed class PortCandidateBox
    {
      /// <summary>
      /// One list per side index 0 to 3; Push and the comparers use the same index, so a point
      /// pushed for side 1 is only ever sorted and handed out as a side-1 candidate.
      /// </summary>
      private readonly List<PointD>[] m_pointLists = new List<PointD>[4];

      /// <summary>
      /// Exposes the array itself, so PortCandidateDistributor reads and indexes these lists
      /// directly rather than through copies.
      /// </summary>
      public List<PointD>[] PointLists
      {
        get { return m_pointLists; }
      }

      public PortCandidateBox()
      {
        for (int a = 0; a < 4; ++a)
        {
          PointLists[a] = new List<PointD>();
        }
      }

      /// <summary>
      /// side must be 0 to 3, or the array access throws IndexOutOfRangeException; duplicates are
      /// kept, so pushing the same point twice makes two candidates.
      /// </summary>
      public void Push(int side, PointD point)
      {
        PointLists[side].Add(point);
      }

      /// <summary>
      /// Sorts side 0 by ascending X, side 1 by ascending Y, side 2 by descending X and side 3 by
      /// descending Y, so the distributor's front and back cursors walk each side in a fixed
      /// direction; sorting again just re-sorts the lists in place.
      /// </summary>
      public void Sort()
      {
        for (int i = 0; i < 4; ++i)
        {
          PointLists[i].Sort(PortCandidateBox.s_sorter[i]);
        }
      }

      // the comparers used for the sorting of each side in sort method
      static readonly Comparison<PointD>[] s_sorter = new Comparison<PointD>[] {
                (p, q) => p.X.CompareTo(q.X),
                (p, q) => p.Y.CompareTo(q.Y),
                (p, q) => q.X.CompareTo(p.X),
                (p, q) => q.Y.CompareTo(p.Y)
            };
    }


    // hands out the sorted port candidates of each side, either from the start,
    // from behind the candidates reserved for the counted edges, or from the end.
    private sealed class PortCandidateDistributor
    {
      /// <summary>
      /// The box is shared, not copied; the constructor sorts its lists in place, which changes the
      /// order for any other holder of the same box.
      /// </summary>
      readonly PortCandidateBox m_candidates;
      /// <summary>
      /// Three cursors per side: column 0 is the front cursor, column 1 starts just behind the
      /// reserved previous-layer slots, and column 2 is the back cursor that counts down from the
      /// last index.
      /// </summary>
      readonly int[,] m_portMatrix = new int[4, 3];

      internal PortCandidateDistributor(PortCandidateBox candidates, CombinatorialNodeConfiguration conf,
          Func<Edge, bool> counted)
      {
        m_candidates = candidates;
        //initialize sorters
        candidates.Sort();

        for (int i = 0; i < 4; ++i)
        {
          m_portMatrix[i, 0] = 0;
          // Reserves one front slot for each previous-layer edge on this side that passes the
          // counted predicate. Example: five candidates and two counted edges give cursors 0, 2
          // and 4, so NextX yields index 0 then 1, NextY starts at 2 and PreviousY starts at 4.
          m_portMatrix[i, 1] = conf.GetSideConfiguration(i).GetPreviousLayerEdges().GetEdges().Count(counted);
          m_portMatrix[i, 2] = candidates.PointLists[i].Count - 1;
        }
      }

      // returns assigned port candidates
      public PointD NextX(int index)
      {
        // Post-increments the front cursor; the cursors are not bounded by the list size, so
        // callers must not ask a side for more ports than it has candidates, or the list indexer
        // throws ArgumentOutOfRangeException.
        return m_candidates.PointLists[index][m_portMatrix[index, 0]++];
      }
      public PointD NextY(int index)
      {
        // Hands out the slots after the reserved ones; ApplyPreferredOctilinearPorts gives these
        // to the same-layer turns -4, 0 and 4.
        return m_candidates.PointLists[index][m_portMatrix[index, 1]++];
      }
      public PointD PreviousY(int index)
      {
        // Walks backwards from the last candidate, so these ports come from the far end of the
        // sorted side; ApplyPreferredOctilinearPorts gives them to the turns it files as next
        // layer.
        return m_candidates.PointLists[index][m_portMatrix[index, 2]--];
      }
    }

    /// <summary>
    /// Passed on to BackLoopDescription.CalculateBackLoopMargins in RouteSelfLoops.
    /// </summary>
    private readonly LineBendStraightener m_straightener;
    /// <summary>
    /// Supplies edge labels and the vertical test in UpdateRegionOccupations and is passed to
    /// CalculateBackLoopMargins.
    /// </summary>
    private readonly HierarchicalLayouter m_layouter;
    /// <summary>
    /// Every self-loop recorded so far; null until InitAndHideSelfLoops or HideSelfLoop creates it,
    /// and the hide, unhide and reinstate methods throw InvalidOperationException while it is null.
    /// </summary>
    private YList m_selfLoops;
    /// <summary>
    /// Copied onto the BackLoopDescription in RouteSelfLoops, together with the mirrored
    /// orientations below.
    /// </summary>
    private readonly LayoutOrientation m_inEdgeOrientation;
    private readonly MirroredOrientations m_mirroredOrientations;
    /// <summary>
    /// Set by ConsiderBackLoopRouting; while true, ShouldSkip marks every edge as skipped.
    /// </summary>
    private bool m_considerBackLoopRouting;
    /// <summary>
    /// Per-edge EdgeData created by PrepareEdgeData; GetEdgeData throws while this is null or holds
    /// nothing for an edge.
    /// </summary>
    private IMapper<Edge, BackLoopDescription.EdgeData> m_edgeDataMapper;
    /// <summary>
    /// Port candidate of each helper edge made by AddSelfLoopHelperEdges, read through IsNotFixed
    /// when the distributor counts reserved slots.
    /// </summary>
    private IMapper<Edge, LayoutPortCandidate> m_helperEdgeCandidates;
    /// <summary>
    /// Filled lazily by GetConfiguration; HasConfiguration on this map is how the port and routing
    /// passes pick the nodes that carry self-loops.
    /// </summary>
    private readonly DataMap<Node, CombinatorialNodeConfiguration> m_configurations;
    /// <summary>
    /// Self-loops of each node, filled by AddSelfLoopHelperEdges, then sorted and iterated by the
    /// port and routing passes.
    /// </summary>
    private readonly DataMap<Node, YList> m_nodeSelfLoops;
    readonly HierarchicalLayoutEdgeDescriptor m_edgeDescriptor;
    /// <summary>
    /// Fallback for the first and last segment length and for the node distance when a context has
    /// no descriptor; set through PortDistanceIfNotPresent.
    /// </summary>
    private double m_portDistanceIfNotPresent = 15d;
    /// <summary>
    /// Fallback minimum distance for edges without a descriptor in RouteSelfLoops, also passed to
    /// BackLoopDescription.
    /// </summary>
    private double m_minimumDistanceBetweenPorts = 10d;
    /// <summary>
    /// Candidate points per node collected by AddOctilinearPortCandidate; nodes without an entry
    /// keep their offsets when octilinear ports are applied.
    /// </summary>
    private readonly Dictionary<Node, PortCandidateBox> m_portCandidates = new Dictionary<Node, PortCandidateBox>();
    /// <summary>
    /// Helper nodes created for self-loops; IsSelfLoop tests edge ends against this set.
    /// </summary>
    private readonly HashSet<Node> m_bendNodes = new HashSet<Node>();

    public TreePortAssignment(LayoutOrientation inEdgeOrientation, MirroredOrientations mirroredOrientations,
        LineBendStraightener straightener, HierarchicalLayouter layouter, HierarchicalLayoutEdgeDescriptor edgeDescriptor)
    {
      m_configurations = new DataMap<Node, CombinatorialNodeConfiguration>();
      m_nodeSelfLoops = new DataMap<Node, YList>();
      m_straightener = straightener;
      m_layouter = layouter;
      m_inEdgeOrientation = inEdgeOrientation;
      m_mirroredOrientations = mirroredOrientations;
      m_edgeDescriptor = edgeDescriptor;
    }

    /// <summary>
    /// Returns the live list, or null before any hide call; later additions show up in the returned
    /// list.
    /// </summary>
    internal YList GetSelfLoops()
    {
      return m_selfLoops;
    }

    /// <summary>
    /// Reads the source or target port group from the edge context and pairs it with that end's
    /// node; returns null when no group is set, which callers treat as ungrouped.
    /// </summary>
    private static PortGroupKey GetPortGroup(Edge edge, bool source, HierarchicalLayoutContext context)
    {
      object group = source
        ? context.GetEdgeContext(edge).SourcePortGroup
        : context.GetEdgeContext(edge).TargetPortGroup;
      if (group != null)
      {
        return new PortGroupKey(source ? edge.Source : edge.Target, group);
      }
      return null;
    }

    //collects the self-loop edges and hides them
    public void InitAndHideSelfLoops(LayoutGraph graph)
    {
      // Created only if absent, so repeated calls append to the loops already recorded; each
      // self-loop found is removed from the graph and recorded by HideSelfLoop.
      if (m_selfLoops == null)
      {
        m_selfLoops = new YList();
      }
      // find all self loops
      foreach (Edge edge in graph.Edges)
      {
        if (edge.SelfLoop)
        {
          HideSelfLoop(graph, edge);
        }
      }
    }


    //hides self-loops from graph temporarily
    public void HideSelfLoops(LayoutGraph graph)
    {
      if (m_selfLoops == null)
      {
        throw new InvalidOperationException(
          "Cannot hide self-loops when InitAndHideSelfLoops was not called before!");
      }
      // Removes every recorded loop still in the graph; loops already hidden are skipped, so
      // calling this twice changes nothing the second time.
      for (var cell = m_selfLoops.FirstCell; cell != null; cell = cell.Next)
      {
        if (graph.Contains(cell.Info))
        {
          graph.Remove(cell.Info);
        }
      }
    }


    //temporarily hides a single self-loop until the next call UnhideSelfLoops()
    public void HideSelfLoop(LayoutGraph graph, Edge edge)
    {
      // The edge is recorded even when the graph does not contain it, so UnhideSelfLoops can bring
      // back an edge that was removed elsewhere.
      if (m_selfLoops == null)
      {
        m_selfLoops = new YList();
      }
      if (graph.Contains(edge))
      {
        graph.Remove(edge);
      }
      m_selfLoops.Add(edge);
    }


    //unhides a previously hidden set of self-loops
    public void UnhideSelfLoops(LayoutGraph graph)
    {
      if (m_selfLoops == null)
      {
        throw new InvalidOperationException(
          "Cannot un-hide self-loops when InitAndHideSelfLoops was not called before!");
      }
      // Reinserts only the loops missing from the graph; the list keeps them, so a later
      // HideSelfLoops works on the same set.
      for (var cell = m_selfLoops.FirstCell; cell != null; cell = cell.Next)
      {
        if (!graph.Contains(cell.Info))
        {
          graph.Reinsert(cell.Info);
        }
      }
    }


    public CombinatorialNodeConfiguration GetConfiguration(LayoutGraph graph, Node node,
        HierarchicalLayoutContext context)
    {
      // Creates a configuration from the node's layout on first request and caches it, so later
      // calls and HasConfiguration see the same instance.
      var conf = m_configurations[node];
      if (conf == null)
      {
        conf = new CombinatorialNodeConfiguration(node.Layout);
        m_configurations[node] = conf;
      }
      return conf;
    }


    public YList GetNodeInEdges(Node node)
    {
      // Creates the node's list on first request; AddSelfLoopHelperEdges adds each self-loop to
      // the list of its source node.
      var selfLoops = m_nodeSelfLoops[node];
      if (selfLoops == null)
      {
        selfLoops = new YList();
        m_nodeSelfLoops[node] = selfLoops;
      }
      return selfLoops;
    }


    public bool HasConfiguration(Node key)
    {
      // True only after GetConfiguration has run for the node, which here happens when
      // AddSelfLoopHelperEdges visits one of its self-loops.
      return m_configurations.ContainsKey(key);
    }


    internal void PrepareEdgeData(LayoutGraph graph, YList edges,
        HierarchicalLayoutContext context, bool updatePortCandidates = true)
    {
      // An empty list returns before the mappers exist, so GetEdgeData keeps throwing until a call
      // with edges. The edges are expected to be hidden: each is reinserted for the graph queries
      // and removed again at the end of its step.
      if (edges.Count == 0)
      {
        return;
      }

      if (m_edgeDataMapper == null)
      {
        m_edgeDataMapper = zaldaNia.Utils.Mappers.CreateEdgeMapper<BackLoopDescription.EdgeData>();
      }
      if (m_helperEdgeCandidates == null)
      {
        m_helperEdgeCandidates = zaldaNia.Utils.Mappers.CreateEdgeMapper<LayoutPortCandidate>();
      }

      IMapper<Edge, IncrementalEdgeHint> incrementalHints = graph.Context
        .GetItemData<IncrementalEdgeHint>(HierarchicalLayout.IncrementalEdgeHintsDataKey);

      for (var cell = edges.FirstCell; cell != null; cell = cell.Next)
      {
        var edge = cell.Info;

        graph.Reinsert(edge);

        var isSkipped = ShouldSkip(edge, m_considerBackLoopRouting, incrementalHints);

        // Skipped edges keep their selected candidates; for the rest, both ends with no
        // side-specific candidate get one derived from the current geometry.
        if (!isSkipped & updatePortCandidates)
        {
          GetCachedPortCandidate(graph, context, edge, true);
          GetCachedPortCandidate(graph, context, edge, false);
        }

        // The new record replaces any earlier one and holds only IsSkipped; candidates, sides and
        // turn are filled in by UpdateEdgeData.
        var edgeData = new BackLoopDescription.EdgeData();
        edgeData.IsSkipped = isSkipped;
        m_edgeDataMapper[edge] = edgeData;

        graph.Remove(edge);
      }
    }


    internal void UpdateEdgeData(LayoutGraph graph, YList edges,
        HierarchicalLayoutContext context, bool updatePortCandidates = true)
    {
      // Every listed edge must have been through PrepareEdgeData, or GetEdgeData throws.
      for (var cell = edges.FirstCell; cell != null; cell = cell.Next)
      {
        UpdateEdgeData(graph, cell.Info, context, updatePortCandidates);
      }
    }

    private void UpdateEdgeData(LayoutGraph graph, Edge edge,
        HierarchicalLayoutContext context, bool updatePortCandidates = true)
    {
      // Candidates are resolved first, sides derived from them, and the turn computed last from
      // those sides, so this order must stay. With updatePortCandidates set, the resolved
      // candidates become the edge's selected ones, so later lookups start from them.
      var edgeData = GetEdgeData(edge);
      edgeData.SourcePortCandidate = GetSourcePortCandidate(edge, context);
      edgeData.TargetPortCandidate = GetTargetPortCandidate(edge, context);
      if (updatePortCandidates)
      {
        context.ItemFactory.SetSelectedPortCandidate(edge, true, edgeData.SourcePortCandidate);
        context.ItemFactory.SetSelectedPortCandidate(edge, false, edgeData.TargetPortCandidate);
      }
      edgeData.SourceSide = PortSideIndices.FromSide(edgeData.SourcePortCandidate.Side, 2);
      edgeData.TargetSide = PortSideIndices.FromSide(edgeData.TargetPortCandidate.Side, 0);
      edgeData.Turn = BackLoopDescription.CalculateTurn(edge, edgeData.SourceSide, edgeData.TargetSide,
        edgeData.IsSkipped, graph);
    }


    internal void AddSelfLoopHelperEdges(LayoutGraph graph, HierarchicalLayoutContext context, bool considerAll)
    {
      // For each recorded loop, a temporary bend node gets one helper edge per considered end,
      // filed into the side configuration of the loop's node by turn. Helper edges and node leave
      // the graph at once but stay referenced by the configuration lists, m_helperEdgeCandidates
      // and m_bendNodes. Sides and turn come from the last UpdateEdgeData; only the candidates are
      // refreshed here.
      if (m_selfLoops == null || m_selfLoops.Count == 0)
      {
        return;
      }

      var itemFactory = context.ItemFactory;
      // Port group keys that already got a helper edge during this call; later loops of the same
      // group get none of their own at that end.
      HashSet<object> outPortGroups = new HashSet<object>();
      HashSet<object> inPortGroups = new HashSet<object>();

      for (var cell = m_selfLoops.FirstCell; cell != null; cell = cell.Next)
      {
        var edge = cell.Info;
        // Loops are normally hidden here, so each is reinserted for the factory calls and removed
        // again at the end unless it was present on entry.
        bool wasPresent = graph.Contains(edge);
        if (!wasPresent)
        {
          graph.Reinsert(edge);
        }

        // Source and target of a self-loop are one node, so this single configuration receives
        // both helper edges.
        var configuration = GetConfiguration(graph, edge.Source, context);
        GetNodeInEdges(edge.Source).Add(edge);

        var edgeData = GetEdgeData(edge);
        edgeData.SourcePortCandidate = GetSourcePortCandidate(edge, context);
        edgeData.TargetPortCandidate = GetTargetPortCandidate(edge, context);

        var turn = edgeData.Turn;
        var side = edgeData.SourceSide;
        var otherSide = edgeData.TargetSide;

        // An end takes part when considerAll is set or its candidate is not concrete; if neither
        // end does, no helper node is created.
        bool considered = considerAll || !edgeData.SourcePortCandidate.IsConcrete;
        bool otherConsidered = considerAll || !edgeData.TargetPortCandidate.IsConcrete;
        if (considered | otherConsidered)
        {
          var helperNode = itemFactory.CreateBendNode(edge, null, null, false);
          m_bendNodes.Add(helperNode);
          if (considered)
          {
            object sourcePortGroup = GetPortGroup(edge, true, context);
            // Add returns false for a key already seen, which skips the helper edge for a repeated
            // group; ungrouped ends with a null key always get one.
            if (sourcePortGroup == null || outPortGroups.Add(sourcePortGroup))
            {
              var helperEdge = itemFactory.CreateHelperEdge(edge.Source, helperNode, edge, true,
                false, false, false);
              m_helperEdgeCandidates[helperEdge] = edgeData.SourcePortCandidate;
              // Turns -4, 0 and 4 go to the same-layer list, -3, -2 and 3 to the previous-layer
              // list, -1, 1 and 2 to the next-layer list; any other turn files the edge nowhere.
              switch (turn)
              {
                case -4:
                case 0:
                case 4:
                  configuration.GetSideConfiguration(side).GetSameLayerEdges().Add(helperEdge);
                  break;
                case -3:
                case -2:
                case 3:
                  configuration.GetSideConfiguration(side).GetPreviousLayerEdges().Add(helperEdge);
                  break;
                case -1:
                case 1:
                case 2:
                  configuration.GetSideConfiguration(side).GetNextLayerEdges().Add(helperEdge);
                  break;
              }
              graph.Remove(helperEdge);
            }
          }
          if (otherConsidered)
          {
            object targetPortGroup = GetPortGroup(edge, false, context);
            if (targetPortGroup == null || inPortGroups.Add(targetPortGroup))
            {
              var helperEdge = itemFactory.CreateHelperEdge(helperNode, edge.Target, edge, false,
                true, false, false);
              m_helperEdgeCandidates[helperEdge] = edgeData.TargetPortCandidate;
              // The target end uses the mirror of the source mapping: -1, 1 and 2 count as
              // previous layer and -3, -2 and 3 as next layer, so one turn puts the two ends on
              // opposite lists.
              switch (turn)
              {
                case -4:
                case 0:
                case 4:
                  configuration.GetSideConfiguration(otherSide).GetSameLayerEdges().Add(helperEdge);
                  break;
                case -1:
                case 1:
                case 2:
                  configuration.GetSideConfiguration(otherSide).GetPreviousLayerEdges().Add(helperEdge);
                  break;
                case -3:
                case -2:
                case 3:
                  configuration.GetSideConfiguration(otherSide).GetNextLayerEdges().Add(helperEdge);
                  break;
              }
              graph.Remove(helperEdge);
            }
          }
          // remove the helper node after the calculation for this edge is done. 
          graph.Remove(helperNode);
        }

        if (!wasPresent)
        {
          graph.Remove(edge);
        }
      }
    }


    public void ApplyPreferredOctilinearPorts(LayoutGraph graph, HierarchicalLayoutContext context)
    {
      // The port group tables live across all nodes, and nodes are visited in layer order, so the
      // first edge of a group anywhere sets the offset its later members copy.
      var sideOrder = new int[] { 0, 0, 1, 0 };
      // (4 + target side - source side) & 3 is the side distance modulo 4: 0 same side, 1 and 3
      // adjacent, 2 opposite. sideOrder ranks opposite-side loops after all others, and within a
      // rank loops sort by source side. Example: e1 from side 0 to 2 gives 2, e2 from side 1 to 2
      // gives 1, so e2 sorts first.
      var comparer = new Comparison<Edge>((e1, e2) =>
      {
        int ss1 = GetSideIndex(e1, true), ss2 = GetSideIndex(e2, true);
        int ts1 = GetSideIndex(e1, false), ts2 = GetSideIndex(e2, false);
        int s1 = (4 + ts1 - ss1) & 3, s2 = (4 + ts2 - ss2) & 3;
        if (s1 == 2 && s2 == 2)
        { // opposite sides handling
          // The arguments are swapped relative to the other returns, so two opposite-side loops
          // are ordered by the smaller of their side indices in the reverse direction.
          return NodeUtils.CompareNumber(Math.Min(ss2, ts2), Math.Min(ss1, ts1));
        }
        s1 = sideOrder[s1]; s2 = sideOrder[s2];
        if (s1 == s2)
        {
          return NodeUtils.CompareNumber(ss1, ss2);
        }
        return NodeUtils.CompareNumber(s1, s2);
      });

      // Group key to the first edge that received a port for that group at the source or target
      // end.
      var outPortGroups = new LookupTable<object, Edge>();
      var inPortGroups = new LookupTable<object, Edge>();

      foreach (var layer in context.Layers)
      {
        foreach (var node in layer.Nodes)
        {
          ApplyPreferredOctilinearPorts(graph, context, node, comparer, outPortGroups, inPortGroups);
        }
      }
    }

    private void ApplyPreferredOctilinearPorts(LayoutGraph graph, HierarchicalLayoutContext context, Node node,
        Comparison<Edge> comparer, LookupTable<object, Edge> outPortGroups, LookupTable<object, Edge> inPortGroups)
    {
      // A node needs a configuration, at least one self-loop and collected candidates; missing any
      // of them, its loops keep their offsets.
      if (!HasConfiguration(node))
      {
        return;
      }
      var inEdges = GetNodeInEdges(node);
      if (inEdges.Count == 0)
      {
        return;
      }
      PortCandidateBox candidates;
      if (!m_portCandidates.TryGetValue(node, out candidates))
      {
        return;
      }
      var conf = GetConfiguration(graph, node, context);
      // Only non-fixed previous-layer helper edges reserve front slots; the loops are sorted first
      // because slots are handed out in iteration order.
      var world = new PortCandidateDistributor(candidates, conf, IsNotFixed);

      // The sort works in place, so RouteSelfLoops later visits the loops in this order.
      inEdges.Sort(comparer);

      foreach (var edge in inEdges)
      {
        var wasPresent = graph.Contains(edge);
        if (!wasPresent)
        {
          graph.Reinsert(edge);
        }

        // calculate ports
        var sideSourcePort = GetSideIndex(edge, true);
        var sideTargetPort = GetSideIndex(edge, false);
        PointD sourcePort = default(PointD);
        PointD targetPort = default(PointD);
        var turn = GetTurn(edge);
        // Both points start equal; when the edge is skipped or clipping yields no points they stay
        // equal, which AssignOffset reads as a non-ascending path.
        PointD firstPoint = edge.SourcePortOffset;
        PointD lastPoint = edge.SourcePortOffset;
        if (!IsSkipped(edge))
        {
          var box = GetNodeBox(GetNodeBounds(edge.Source, graph));
          // The path is clipped against the node box widened by 0.1, and its first and last points
          // tell AssignOffset which way the loop runs along the side.
          PointD[] path = PathClipper.ClipPath(GetAlternativePath(edge, graph), box, box);
          if (path.Length != 0)
          {
            lastPoint = path[path.Length - 1];
            firstPoint = path[0];
          }
        }

        // Fixed source candidates keep their offset; only free ends get a slot from the
        // distributor or the offset of their group.
        if (!GetSourcePortCandidate(edge).IsFixed())
        {
          object portGroup = GetPortGroup(edge, true, context);
          // An ungrouped edge or the first edge of a group takes a new slot; later members of the
          // group copy that edge's offset below.
          if (portGroup == null || !outPortGroups.ContainsKey(portGroup))
          {
            if (portGroup != null)
            {
              outPortGroups[portGroup] = edge;
            }
            // The slot choice mirrors the helper-edge lists: next-layer turns take from the back,
            // same-layer turns from behind the reserved slots, previous-layer turns from the
            // front.
            switch (turn)
            {
              case -1:
              case 1:
              case 2:
                sourcePort = world.PreviousY(sideSourcePort);
                break;
              case -4:
              case 0:
              case 4:
                sourcePort = world.NextY(sideSourcePort);
                break;
              case -3:
              case -2:
              case 3:
                sourcePort = world.NextX(sideSourcePort);
                break;
            }
            // For non-skipped loops with turn 0 or 4, the slot goes to whichever end the path
            // direction selects, which can be the other end.
            if (!IsSkipped(edge) && (turn == 0 || turn == 4))
            {
              AssignOffset(edge, sideSourcePort, firstPoint, lastPoint, sourcePort, true);
            }
            else
            {
              edge.SourcePortOffset = sourcePort;
            }
          }
          else
          {
            // Copies the source offset the group's first edge holds now.
            Edge otherEdge = outPortGroups[portGroup];
            edge.SourcePortOffset = otherEdge.SourcePortOffset;
          }
        }

        if (!GetTargetPortCandidate(edge).IsFixed())
        {
          // The target end follows the same pattern with the mirrored choice: same-layer turns
          // from behind the reserved slots, turns -1, 1 and 2 from the front, the rest from the
          // back.
          object portGroup = GetPortGroup(edge, false, context);
          if (portGroup == null || !inPortGroups.ContainsKey(portGroup))
          {
            if (portGroup != null)
            {
              inPortGroups[portGroup] = edge;
            }
            switch (turn)
            {
              case -4:
              case 0:
              case 4:
                targetPort = world.NextY(sideTargetPort);
                break;
              case -1:
              case 1:
              case 2:
                targetPort = world.NextX(sideTargetPort);
                break;
              case -3:
              case -2:
              case 3:
                targetPort = world.PreviousY(sideTargetPort);
                break;
            }
            if (!IsSkipped(edge) && (turn == 0 || turn == 4))
            {
              AssignOffset(edge, sideSourcePort, firstPoint, lastPoint, targetPort, false);
            }
            else
            {
              edge.TargetPortOffset = targetPort;
            }
          }
          else
          {
            Edge otherEdge = inPortGroups[portGroup];
            edge.TargetPortOffset = otherEdge.TargetPortOffset;
          }
        }

        if (!wasPresent)
        {
          graph.Remove(edge);
        }
      }
    }

    // assigns the offset to the source or the target port, depending on the direction of the path along the given side
    private static void AssignOffset(Edge edge, int side, PointD firstPoint, PointD lastPoint, PointD offset,
        bool source)
    {
      // Ascending means the path runs toward larger X on sides 0 and 2 or larger Y on sides 1 and
      // 3; toSource holds when that matches side < 2, and a target call flips it. Example: side 0
      // with first X 5 and last X 20 is ascending, so a source call writes SourcePortOffset, while
      // on side 2 the same path writes TargetPortOffset. Other side values write nothing.
      bool ascending;
      switch (side)
      {
        case 0:
        case 2:
          ascending = firstPoint.X < lastPoint.X;
          break;
        case 1:
        case 3:
          ascending = firstPoint.Y < lastPoint.Y;
          break;
        default:
          return;
      }
      bool toSource = (side < 2) == ascending;
      if (!source)
      {
        toSource = !toSource;
      }
      if (toSource)
      {
        edge.SourcePortOffset = offset;
      }
      else
      {
        edge.TargetPortOffset = offset;
      }
    }


    public void RouteSelfLoops(LayoutGraph graph, HierarchicalLayoutContext context)
    {
      // Registers the value providers BackLoopDescription reads, then, per node with self-loops,
      // moves the node to the origin, builds its four border lines, calls
      // CalculateBackLoopMargins, widens the lines by every segment and label, and moves the node
      // back. reinstateSelfLoops later shifts the bends by the node location.
      m_configurations.Refresh();

      IMapper<Edge, IncrementalEdgeHint> incrementalHints = graph.Context
        .GetItemData<IncrementalEdgeHint>(HierarchicalLayout.IncrementalEdgeHintsDataKey);
      // Views over the one-argument candidate getters, so they return the candidates stored in
      // each loop's EdgeData instead of resolving them again.
      IMapper<Edge, LayoutPortCandidate> sourceCandidates = Mappers.FromDelegate<Edge, LayoutPortCandidate>(
          new DataGetter<Edge, LayoutPortCandidate>(GetSourcePortCandidate), null);
      IMapper<Edge, LayoutPortCandidate> targetCandidates = Mappers.FromDelegate<Edge, LayoutPortCandidate>(
          new DataGetter<Edge, LayoutPortCandidate>(GetTargetPortCandidate), null);
      IMapper<Edge, double> thickness = Mappers.FromDelegate<Edge, double>(
          new DataGetter<Edge, double>(edge => Math.Max(context.GetEdgeContext(edge).Thickness, 1d)), null);
      // Each provider falls back to a value of this class when the edge or node has no descriptor:
      // edge distance to m_minimumDistanceBetweenPorts, segment lengths and node distance to
      // m_portDistanceIfNotPresent, and octilinear length to 0.
      graph.Context.AddItemData<double>(BackLoopDescription.EdgeMinimumDistanceKey,
          new DataGetter<Edge, double>(edge =>
          {
            var descriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            return descriptor != null ? descriptor.MinimumDistance : m_minimumDistanceBetweenPorts;
          }), (DataSetter<Edge, double>)null);
      graph.Context.AddItemData<double>(BackLoopDescription.MinimumLastSegmentLengthKey,
          new DataGetter<Edge, double>(edge =>
          {
            var descriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            return descriptor != null
              ? descriptor.MinimumLastSegmentLength
              : m_portDistanceIfNotPresent;
          }), (DataSetter<Edge, double>)null);
      graph.Context.AddItemData<double>(BackLoopDescription.NodeMinimumDistanceKey,
          new DataGetter<Node, double>(node =>
          {
            var descriptor = context.GetNodeContext(node).NodeDescriptor;
            return descriptor != null ? descriptor.MinimumDistance : m_portDistanceIfNotPresent;
          }), (DataSetter<Node, double>)null);
      graph.Context.AddItemData<double>(BackLoopDescription.MinimumFirstSegmentLengthKey,
          new DataGetter<Edge, double>(edge =>
          {
            var descriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            return descriptor != null ? descriptor.MinimumFirstSegmentLength : m_portDistanceIfNotPresent;
          }), (DataSetter<Edge, double>)null);
      graph.Context.AddItemData<bool>(BackLoopDescription.SelfLoopRoutingKey,
          new DataGetter<Edge, bool>(edge =>
          {
            var descriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            // A loop counts as self-loop routed only when it has a descriptor whose self-loop
            // style differs from the enum's default value.
            return descriptor != null &&
                   descriptor.RoutingStyleDescriptor.SelfLoopRoutingStyle != default;
          }), (DataSetter<Edge, bool>)null);
      graph.Context.AddItemData<double>(BackLoopDescription.MinimumOctilinearSegmentLengthKey,
          new DataGetter<Edge, double>(edge =>
          {
            var descriptor = context.GetEdgeContext(edge).EdgeDescriptor;
            return descriptor != null ? descriptor.MinimumOctilinearSegmentLength : 0d;
          }), (DataSetter<Edge, double>)null);
      graph.Context.AddItemData<double>(BackLoopDescription.ThicknessKey, thickness);

      // May be null; then no loop is treated as a back loop in the margin updates.
      var selfLoopCache = SelfLoopCache.Get(graph);
      try
      {
        // Reused for every node; all four entries are overwritten for each node, so no line from
        // an earlier node carries over.
        var borderLines = new BorderLine[4];
        var backLoopDescription = new BackLoopDescription(m_portDistanceIfNotPresent,
            m_minimumDistanceBetweenPorts);
        backLoopDescription.Context = context;
        backLoopDescription.Orientation = m_inEdgeOrientation;
        backLoopDescription.MirroredOrientations = m_mirroredOrientations;
        backLoopDescription.ConsiderBackLoopRouting = m_considerBackLoopRouting;

        foreach (var layer in context.Layers)
        {
          foreach (var node in layer.Nodes)
          {
            if (HasConfiguration(node))
            {
              var inEdges = GetNodeInEdges(node);
              if (inEdges.Count >= 1)
              {
                var nodeLayout = node.Layout;
                double tx = nodeLayout.X;
                double ty = nodeLayout.Y;
                // With the node at the origin, the border lines and the port locations used below
                // share the node's own frame; the saved location is restored once its loops are
                // done.
                nodeLayout.SetLocation(0, 0);
                // Border lines come only from a DefaultHierarchicalLayoutNodeContext; for any
                // other context all four are null and the margin and label updates below change
                // nothing.
                var nodeContext = context.GetNodeContext(node) as DefaultHierarchicalLayoutNodeContext;
                if (nodeContext != null)
                {
                  for (int i = 0; i < 4; ++i)
                  {
                    borderLines[i] = nodeContext.GetBorderLine(i, nodeLayout);
                  }
                }
                else
                {
                  for (int i = 0; i < 4; ++i)
                  {
                    borderLines[i] = null;
                  }
                }
                backLoopDescription.CalculateBackLoopMargins(graph, node, inEdges, sourceCandidates,
                  targetCandidates, borderLines, m_layouter, m_straightener, incrementalHints, m_edgeDataMapper);

                foreach (Edge edge in inEdges)
                {
                  // A loop is a back loop when the cache holds data for its node; back loops get
                  // no half-thickness padding on vertical segments.
                  bool isBackLoop = selfLoopCache != null && selfLoopCache.GetCachedData(edge.Source) != null;
                  double minimumDistance = thickness[edge];
                  // Walks the polyline from the source port through every bend to the target port,
                  // widening the border lines one segment at a time, then reserves label space.
                  PointD nextPoint = edge.SourcePortLocation;
                  foreach (Bend bend in edge.Bends)
                  {
                    var oldCurrentPoint = bend.Location;
                    updateMargins(borderLines, nextPoint, oldCurrentPoint, minimumDistance, isBackLoop);
                    nextPoint = oldCurrentPoint;
                  }
                  updateMargins(borderLines, nextPoint, edge.TargetPortLocation, minimumDistance, isBackLoop);
                  UpdateRegionOccupations(borderLines, graph, edge, context);
                }
                nodeLayout.SetLocation(tx, ty);
              }
            }
          }
        }
      }
      finally
      {
        // The providers are removed even when routing throws, so none of them outlive this call on
        // the shared graph context.
        graph.Context.Remove<double>(BackLoopDescription.EdgeMinimumDistanceKey);
        graph.Context.Remove<double>(BackLoopDescription.MinimumLastSegmentLengthKey);
        graph.Context.Remove<double>(BackLoopDescription.NodeMinimumDistanceKey);
        graph.Context.Remove<double>(BackLoopDescription.MinimumFirstSegmentLengthKey);
        graph.Context.Remove<bool>(BackLoopDescription.SelfLoopRoutingKey);
        graph.Context.Remove<double>(BackLoopDescription.MinimumOctilinearSegmentLengthKey);
        graph.Context.Remove<double>(BackLoopDescription.ThicknessKey);
      }
    }


    private static void updateMargins(BorderLine[] mainMargins, PointD point1, PointD point2,
        double minimumDistance, bool backloop)
    {
      // Margin 0 keeps the smallest Y and margin 2 the largest Y over an X range, margin 3 the
      // smallest X and margin 1 the largest X over a Y range, as in the rectangle overload of
      // mark. Axis-parallel segments become rectangles padded by half the thickness; oblique ones
      // become sloped lines merged into the margins.
      if (point1.X == point2.X || point1.Y == point2.Y)
      {
        var halfWidth = minimumDistance * 0.5d;
        var minx = Math.Min(point1.X, point2.X) - halfWidth;
        var maxx = Math.Max(point1.X, point2.X) + halfWidth;
        var miny = Math.Min(point1.Y, point2.Y) - halfWidth;
        var maxy = Math.Max(point1.Y, point2.Y) + halfWidth;
        // Example: from (0,10) to (30,10) with thickness 4 gives X -2 to 32 and Y 8 to 12; 34
        // exceeds 4, so margin 0 gets minimum 8 and margin 2 maximum 12 over X -2 to 32. A
        // zero-length segment has equal extents and takes the vertical branch.
        if (maxx - minx > maxy - miny)
        {
          // horizontal line
          if (mainMargins[0] != null)
          {
            mainMargins[0].SetMinValue(minx, maxx, miny);
          }
          if (mainMargins[2] != null)
          {
            mainMargins[2].SetMaxValue(minx, maxx, maxy);
          }
        }
        else
        {
          // vertical line
          if (backloop)
          {
            // For back loops the padding added above is taken off again, so vertical back-loop
            // segments reserve only their own line.
            minx += halfWidth;
            maxx -= halfWidth;
            miny += halfWidth;
            maxy -= halfWidth;
          }
          if (mainMargins[3] != null)
          {
            mainMargins[3].SetMinValue(miny, maxy, minx);
          }
          if (mainMargins[1] != null)
          {
            mainMargins[1].SetMaxValue(miny, maxy, maxx);
          }
        }
      }
      else
      {
        //oblique case
        double diagLength = Math.Sqrt(2) * minimumDistance * 0.5;
        // diagLength, half the thickness times the square root of 2, is the axis offset of a band
        // that wide around a 45-degree line. top and bottom hold the smaller and larger X, and
        // topx and topy the Y at those two ends.
        bool minmax = point1.X < point2.X;
        double top = minmax ? point1.X : point2.X;
        double bottom = minmax ? point2.X : point1.X;
        double topx = minmax ? point1.Y : point2.Y;
        double topy = minmax ? point2.Y : point1.Y;
        BorderLine ml;

        // Each margin gets a BorderLine over the segment's range whose end values are moved by
        // diagLength toward the side being reserved, merged as a minimum into margins 0 and 3 and
        // as a maximum into margins 2 and 1.
        if (mainMargins[0] != null)
        {
          if (topx < topy)
          {
            topx -= diagLength;
            bottom += diagLength;
          }
          else
          {
            topy -= diagLength;
            top -= diagLength;
          }
          ml = new BorderLine(top, bottom, topx, topy);
          mainMargins[0].MergeWithMin(ml);
        }

        if (mainMargins[2] != null)
        {
          if (topx < topy)
          {
            topy += diagLength;
            top -= diagLength;
          }
          else
          {
            topx += diagLength;
            bottom += diagLength;
          }
          ml = new BorderLine(top, bottom, topx, topy);
          mainMargins[2].MergeWithMax(ml);
        }

        // The same is done along Y for margins 3 and 1: left and right hold the smaller and larger
        // Y, and leftx and lefty the X at those ends.
        bool leftRight = point1.Y < point2.Y;
        double left = leftRight ? point1.Y : point2.Y;
        double right = (leftRight ? point2.Y : point1.Y) + diagLength;
        double leftx = leftRight ? point1.X : point2.X;
        double lefty = leftRight ? point2.X : point1.X;
        if (mainMargins[3] != null)
        {
          if (leftx < lefty)
          {
            leftx -= diagLength;
            right += diagLength;
          }
          else
          {
            lefty -= diagLength;
            left -= diagLength;
          }
          ml = new BorderLine(left, right, leftx, lefty);
          mainMargins[3].MergeWithMin(ml);
        }
        if (mainMargins[1] != null)
        {
          if (leftx < lefty)
          {
            lefty += diagLength;
            left -= diagLength;
          }
          else
          {
            leftx += diagLength;
            right += diagLength;
          }
          ml = new BorderLine(left, right, leftx, lefty);
          mainMargins[1].MergeWithMax(ml);
        }
      }
    }


    private void UpdateRegionOccupations(BorderLine[] margins, LayoutGraph graph, Edge edge,
        HierarchicalLayoutContext context)
    {
      // For each label, finds one path segment, horizontal when IsVertical is true and vertical
      // otherwise, searching from the start for source or center placement and from the end
      // otherwise, and reserves the label's area there. Both searches need at least three path
      // points and never check segment 0; with no match the label reserves nothing.
      var points = EdgePaths.GetPath(edge);
      var labels = m_layouter.GetEdgeLabels(graph, edge, false);
      if (labels != null)
      {
        for (var a = 0; a < labels.Length; ++a)
        {
          var ll = labels[a];
          var preferred = ll.PreferredPlacement;
          var expandLabel = m_layouter.IsVertical(edge, points, context);
          if (preferred.IsAtSource() || preferred.IsAtCenter())
          {
            for (int i = 1, n = EdgePaths.GetPointCount(points) - 1; i < n; ++i)
            {
              var line = EdgePaths.GetSegment(points, i);
              if ((expandLabel && line.IsHorizontal(1e-08))
                  || (!expandLabel && line.IsVertical(1e-08)))
              {
                mark(margins, ll, preferred, line);
                break;
              }
            }
          }
          else
          {
            for (int i = EdgePaths.GetPointCount(points) - 2; i > 0; --i)
            {
              var line = EdgePaths.GetSegment(points, i);
              if ((expandLabel && line.IsHorizontal(1e-08))
                  || (!expandLabel && line.IsVertical(1e-08)))
              {
                mark(margins, ll, preferred, line);
                break;
              }
            }
          }
        }
      }
    }


    private static void mark(BorderLine[] margins, EdgeLabelLayout ll,
        EdgeLabelPreferredPlacement preferred, LineSegment segment)
    {
      // Center-anchored labels sit centered on the segment over its full length; others sit beside
      // it, their distance clamped to at least 0, on a side picked by segment direction and
      // placement. Each rectangle starts at the segment end with the smaller coordinate along the
      // segment.
      if (segment == null)
      {
        return;
      }

      var firstPoint = segment.FirstEndPoint;
      var secondPoint = segment.SecondEndPoint;
      var left = firstPoint.X < secondPoint.X;
      var up = firstPoint.Y < secondPoint.Y;

      double height, halfheight, width, halfwidth;
      if (preferred.AnchoredToCenter())
      {
        if (segment.IsHorizontal(1e-08))
        {
          height = ll.Height;
          halfheight = height * 0.5;
          width = Math.Abs(segment.DeltaX);
          // Example: a segment from (10,50) to (40,50) with label height 8 runs toward larger X,
          // so the rectangle starts at (10,46) with width 30 and height 8.
          if (left)
          {
            mark(margins, firstPoint.X, firstPoint.Y - halfheight, width, height);
          }
          else
          {
            mark(margins, secondPoint.X, secondPoint.Y - halfheight, width, height);
          }
        }
        else
        {
          width = ll.Width;
          halfwidth = width * 0.5;
          height = Math.Abs(segment.DeltaY);
          if (up)
          {
            mark(margins, firstPoint.X - halfwidth, firstPoint.Y, width, height);
          }
          else
          {
            mark(margins, secondPoint.X - halfwidth, secondPoint.Y, width, height);
          }
        }
      }
      else
      {
        double distance = Math.Max(0, preferred.DistanceToEdge);
        if (segment.IsHorizontal(1e-08))
        {
          height = ll.Height + distance;
          width = Math.Abs(segment.DeltaX);
          // With an along-edge position the label goes on the smaller-Y side when the segment runs
          // toward larger X and on the larger-Y side otherwise; without one the sides swap.
          if (preferred.HasAlongEdgePosition())
          {
            if (left)
            {
              mark(margins, firstPoint.X, firstPoint.Y - height, width, height);
            }
            else
            {
              mark(margins, secondPoint.X, secondPoint.Y, width, height);
            }
          }
          else
          {
            if (left)
            {
              mark(margins, firstPoint.X, firstPoint.Y, width, height);
            }
            else
            {
              mark(margins, secondPoint.X, secondPoint.Y - height, width, height);
            }
          }
        }
        else
        {
          height = Math.Abs(segment.DeltaY);
          width = ll.Width + distance;
          // With an along-edge position the label goes on the larger-X side when the segment runs
          // toward larger Y and on the smaller-X side otherwise.
          if (preferred.HasAlongEdgePosition())
          {

            if (up)
            {
              mark(margins, firstPoint.X, firstPoint.Y, width, height);
            }
            else
            {
              mark(margins, secondPoint.X - width, secondPoint.Y, width, height);
            }
          }
          else
          {
            // Shared-lane placement takes the opposite sides; a vertical segment with neither
            // along-edge nor shared-lane placement reserves nothing.
            if (preferred.HasSharedLanePosition())
            {
              if (up)
              {
                mark(margins, firstPoint.X - width, firstPoint.Y, width, height);
              }
              else
              {
                mark(margins, secondPoint.X, secondPoint.Y, width, height);
              }
            }
          }
        }
      }
    }


    private static void mark(BorderLine[] margins, double xposition, double yposition, double width,
        double height)
    {
      // The rectangle's smaller-Y edge becomes a minimum of margin 0 and its larger-Y edge a
      // maximum of margin 2 over its X range; its smaller-X edge a minimum of margin 3 and its
      // larger-X edge a maximum of margin 1 over its Y range. Null margins are skipped.
      if (margins[0] != null)
      {
        margins[0].SetMinValue(xposition, xposition + width, yposition);
      }
      if (margins[1] != null)
      {
        margins[1].SetMaxValue(yposition, yposition + height, xposition + width);
      }
      if (margins[2] != null)
      {
        margins[2].SetMaxValue(xposition, xposition + width, yposition + height);
      }
      if (margins[3] != null)
      {
        margins[3].SetMinValue(yposition, yposition + height, xposition);
      }
    }


    public void reinstateSelfLoops(LayoutGraph graph, HierarchicalLayoutContext context)
    {
      // Adds the source node's location to every bend of each recorded loop in the graph, the
      // counterpart of RouteSelfLoops working with the node moved to the origin. Each call shifts
      // again, so it belongs once after each routing pass, and hidden loops are not shifted.
      if (m_selfLoops == null)
      {
        throw new InvalidOperationException(
          "Cannot finalize self-loops when InitAndHideSelfLoops was not called before!");
      }
      // update self-loop bend locations
      for (var cell = m_selfLoops.FirstCell; cell != null; cell = cell.Next)
      {
        var edge = cell.Info;
        if (graph.Contains(edge))
        {
          var nodeLayout = edge.Source.Layout;
          double tx = nodeLayout.X;
          double ty = nodeLayout.Y;
          foreach (Bend b in edge.Bends)
          {
            b.X = b.X + tx;
            b.Y = b.Y + ty;
          }
        }
      }
    }

    private LayoutPortCandidate GetSourcePortCandidate(Edge edge, HierarchicalLayoutContext context)
    {
      // Uses the selected candidate, else the cheapest free one. When that is missing or not tied
      // to a side, returns a free candidate whose side differs from the target's: Bottom when the
      // target is on Left or Right, Left otherwise, with the found candidate's concrete flag as
      // its fixed flag.
      var edgeContext = context.GetEdgeContext(edge);
      var candidate = edgeContext.SelectedSourcePortCandidate ?? GetFreePortCandidate(edge, edgeContext, true);
      if (candidate == null || candidate.IsOnAnySide())
      {
        bool isFixed = candidate != null && candidate.IsConcrete;
        var other = edgeContext.SelectedTargetPortCandidate ?? GetFreePortCandidate(edge, edgeContext, false);
        if (other == null || other.IsOnAnySide())
        {
          return LayoutPortCandidate.CreateFree(PortSides.Left, isFixed, edge, true);
        }
        if (other.IsOnSide(PortSides.Top))
        {
          return LayoutPortCandidate.CreateFree(PortSides.Left, isFixed, edge, true);
        }
        if (other.IsOnSide(PortSides.Left))
        {
          return LayoutPortCandidate.CreateFree(PortSides.Bottom, isFixed, edge, true);
        }
        if (other.IsOnSide(PortSides.Right))
        {
          return LayoutPortCandidate.CreateFree(PortSides.Bottom, isFixed, edge, true);
        }
        return LayoutPortCandidate.CreateFree(PortSides.Left, isFixed, edge, true);
      }
      return candidate;
    }

    private void GetCachedPortCandidate(LayoutGraph graph, HierarchicalLayoutContext context, Edge edge, bool considerSource)
    {
      // Replaces a missing or any-side candidate with a free one on the side the current geometry
      // gives and stores it as the selected candidate; nothing is returned.
      var edgeContext = context.GetEdgeContext(edge);

      LayoutPortCandidate candidate;
      if (considerSource)
      {
        candidate = edgeContext.SelectedSourcePortCandidate ?? GetFreePortCandidate(edge, edgeContext, true);
      }
      else
      {
        candidate = edgeContext.SelectedTargetPortCandidate ?? GetFreePortCandidate(edge, edgeContext, false);
      }
      if (candidate == null || candidate.IsOnAnySide())
      {
        var prescribedPortSide = GetPortSide(edge, graph, considerSource);

        bool isSelfLoop = edge.SelfLoop;
        if (isSelfLoop)
        {
          // Only a self-loop whose geometry gives Left or Right qualifies for the cache override,
          // which then moves it to Top when SelfLoopCache holds data for its node.
          bool wrongRectangularType = prescribedPortSide == PortSides.Top
                                      || prescribedPortSide == PortSides.Bottom;
          isSelfLoop = !wrongRectangularType;
        }
        if (isSelfLoop)
        {
          var cacheHandler = SelfLoopCache.Get(graph);
          if (cacheHandler != null && cacheHandler.HasCachedData(edge.Source, context.GetNodeContext(edge.Source)))
          {
            prescribedPortSide = PortSides.Top;
          }
        }
        context.ItemFactory.SetSelectedPortCandidate(edge, considerSource, LayoutPortCandidate.CreateFree(prescribedPortSide, candidate != null && candidate.IsConcrete, edge, considerSource));
      }
    }

    private LayoutPortCandidate GetTargetPortCandidate(Edge edge, HierarchicalLayoutContext context)
    {
      // Mirrors the source rule: Right when the source is on Top or Bottom, Top otherwise. With
      // both rules, ends derived this way never share a side, since two derived ends give Left and
      // Top.
      var edgeContext = context.GetEdgeContext(edge);
      var candidate = edgeContext.SelectedTargetPortCandidate ?? GetFreePortCandidate(edge, edgeContext, false);
      if (candidate == null || candidate.IsOnAnySide())
      {
        bool isFixed = candidate != null && candidate.IsConcrete;
        var other = edgeContext.SelectedSourcePortCandidate ?? GetFreePortCandidate(edge, edgeContext, true);
        if (other == null || other.IsOnAnySide())
        {
          return LayoutPortCandidate.CreateFree(PortSides.Top, isFixed, edge, false);
        }
        if (other.IsOnSide(PortSides.Top))
        {
          return LayoutPortCandidate.CreateFree(PortSides.Right, isFixed, edge, false);
        }
        if (other.IsOnSide(PortSides.Left))
        {
          return LayoutPortCandidate.CreateFree(PortSides.Top, isFixed, edge, false);
        }
        if (other.IsOnSide(PortSides.Bottom))
        {
          return LayoutPortCandidate.CreateFree(PortSides.Right, isFixed, edge, false);
        }
        return LayoutPortCandidate.CreateFree(PortSides.Top, isFixed, edge, false);
      }
      return candidate;
    }

    internal LayoutPortCandidate GetFreePortCandidate(Edge edge, HierarchicalLayoutEdgeContext edgeContext,
        bool source)
    {
      // Takes the lowest cost; on equal cost a non-concrete candidate replaces a fixed one. A
      // fixed winner writes its offset to the edge's port at once, a side effect of every lookup.
      // Returns the winner converted with GetCandidateInDirection for DIR_DOWN, or null when there
      // are no candidates.
      var candidates = source ? edgeContext.SourcePortCandidates : edgeContext.TargetPortCandidates;
      if (null != candidates && !candidates.PortCandidates.IsEmpty())
      {
        LayoutPortCandidate cheapest = null;
        foreach (var candidate in candidates.PortCandidates)
        {
          if (cheapest == null || candidate.Cost < cheapest.Cost ||
              (candidate.Cost == cheapest.Cost && !candidate.IsConcrete && cheapest.IsFixed()))
          {
            cheapest = candidate;
          }
        }
        if (cheapest.IsFixed())
        {
          var offset = cheapest.Offset;
          if (source)
          {
            edge.SourcePortOffset = offset;
          }
          else
          {
            edge.TargetPortOffset = offset;
          }
        }
        return cheapest.GetCandidateInDirection(HierarchicalLayout.DIR_DOWN);
      }
      return null;
    }


    internal static bool ShouldSkip(Edge edge, bool considerBackLoopRouting,
        IMapper<Edge, IncrementalEdgeHint> incrementalHints)
    {
      // Back-loop routing marks every edge as skipped; otherwise an edge is skipped when its
      // incremental hint is not None, and never when there is no hint mapper.
      if (considerBackLoopRouting)
      {
        return true;
      }
      if (incrementalHints == null)
      {
        return false;
      }
      return incrementalHints[edge] != IncrementalEdgeHint.None;
    }

    private BackLoopDescription.EdgeData GetEdgeData(Edge edge)
    {
      // Throws ArgumentException both before PrepareEdgeData has created the mapper and for edges
      // it never prepared; every accessor below goes through it.
      var data = m_edgeDataMapper?[edge];
      if (data == null)
      {
        throw new ArgumentException("No EdgeInfo available for this edge");
      }
      return data;
    }

    internal bool IsSkipped(Edge edge)
    {
      return GetEdgeData(edge).IsSkipped;
    }

    internal int GetTurn(Edge edge)
    {
      return GetEdgeData(edge).Turn;
    }

    internal int GetSideIndex(Edge edge, bool source)
    {
      if (!source)
      {
        return GetEdgeData(edge).TargetSide;
      }
      return GetEdgeData(edge).SourceSide;
    }

    internal LayoutPortCandidate GetSourcePortCandidate(Edge edge)
    {
      return GetEdgeData(edge).SourcePortCandidate;
    }

    internal LayoutPortCandidate GetTargetPortCandidate(Edge edge)
    {
      return GetEdgeData(edge).TargetPortCandidate;
    }


    private static PortSides GetPortSide(Edge edge, LayoutGraph graph, bool considerSource)
    {
      // Uses the source node's box for both ends, as fits self-loops. Sides are tested Top,
      // Bottom, Left, Right within 0.1 of the widened box, so a corner reports Top or Bottom.
      // Example: bounds (0,0,100,50) give box Y -0.1, so a port at y 0 is 0.1 away and reports
      // Top. With no match, source defaults to Left and target to Top.
      var box = GetNodeBox(GetNodeBounds(edge.Source, graph));
      var location = getPortLocation(edge, box, graph, considerSource);
      if (location == null)
      {
        location = considerSource ? edge.SourcePortLocation : edge.TargetPortLocation;
      }
      double x = location.Value.X;
      double y = location.Value.Y;


      if (Math.Abs(y - box.Y) <= 0.1)
      {
        return PortSides.Top;
      }
      if (Math.Abs(y - box.Y - box.Height) <= 0.1)
      {
        return PortSides.Bottom;
      }
      if (Math.Abs(x - box.X) <= 0.1)
      {
        return PortSides.Left;
      }
      if (Math.Abs(x - box.X - box.Width) <= 0.1)
      {
        return PortSides.Right;
      }
      return considerSource ? PortSides.Left : PortSides.Top;
    }

    internal static RectD GetNodeBox(IRectangle box)
    {
      // Widens by 0.1 on every side, so width and height grow by 0.2; both the octilinear clipping
      // and the side tests use this box.
      var topLeft = box.GetTopLeft();
      return new RectD(topLeft.X - 0.1, topLeft.Y - 0.1, box.Width + 0.2, box.Height + 0.2);
    }

    private static PointD? getPortLocation(Edge edge, RectD box, LayoutGraph graph, bool source)
    {
      // compute prescribed port location
      PointD[] alternativePath = GetAlternativePath(edge, graph);
      // Walks the path from the end asked for; for each segment touching the box it tests the
      // sides in the order Y-min, X-max, Y-max, X-min and returns the first crossing. Paths under
      // two points or with no crossing give null.
      if (alternativePath.Length < 2)
      {
        return null;
      }

      PointD test = source ? alternativePath[0] : alternativePath[alternativePath.Length - 1];
      for (int i = 1; i < alternativePath.Length; ++i)
      {
        // go through alternative edge path
        PointD prev = test;
        double prevx = prev.X, prevy = prev.Y;
        PointD curr = source ? alternativePath[i] : alternativePath[alternativePath.Length - 1 - i];
        double x = curr.X, y = curr.Y;

        // find the line and test all four sides
        if (LineSegment.BoxIntersectsSegment(box, prevx, prevy, x, y))
        {
          double rx = box.X, ry = box.Y;
          double rx2 = rx + box.Width, ry2 = ry + box.Height;

          var p = getPortLocation(prevx, prevy, x, y, rx, ry, rx2, ry, false);
          if (p != null)
          {
            return p;
          }
          p = getPortLocation(prevx, prevy, x, y, rx2, ry, rx2, ry2, true);
          if (p != null)
          {
            return p;
          }
          p = getPortLocation(prevx, prevy, x, y, rx2, ry2, rx, ry2, false);
          if (p != null)
          {
            return p;
          }
          p = getPortLocation(prevx, prevy, x, y, rx, ry2, rx, ry, true);
          if (p != null)
          {
            return p;
          }
        }
        test = curr;
      }

      return null;
    }


    // returns the alternative edge path if this edge corresponds to a node group edge or the edge path if not
    internal static PointD[] GetAlternativePath(Edge edge, LayoutGraph graph)
    {
      // The alternative path wins whenever the mapper exists and holds one for the edge, and it is
      // copied into a new array.
      var alternativeEdgePaths = graph.Context.GetItemData<IEnumerable<PointD>>(HierarchicalLayout.AlternativeEdgePathDataKey);
      if (alternativeEdgePaths != null && alternativeEdgePaths[edge] != null)
      {
        // this edge belongs to a node group edge
        return alternativeEdgePaths[edge].ToArray();
      }
      // ordinary edge
      return EdgePaths.GetPath(edge);
    }

    internal static IRectangle GetNodeBounds(Node node, LayoutGraph graph)
    {
      // Alternative bounds win when present for the node, otherwise the node's own layout bounds
      // are used.
      var alternativeBoundsMapper = graph.Context.GetItemData<IRectangle>(HierarchicalLayout.AlternativeGroupBoundsDataKey);
      if (alternativeBoundsMapper != null && alternativeBoundsMapper[node] != null)
      {
        // node belongs to a node group
        return alternativeBoundsMapper[node];
      }
      // other node
      return node.Layout.Bounds;
    }

    private static PointD? getPortLocation(double prevx, double prevy, double x, double y, double rx, double ry,
        double rx2, double ry2, bool vertical)
    {
      // Intersects the lines through the segment and the box side, then accepts the point only
      // within the segment's extent along the varying axis and within the side's own extent, each
      // with a 1e-8 tolerance; vertical means the side has fixed X.
      var curr = new PointD(prevx, prevy);
      var prev = new PointD(x, y);
      var r1 = new PointD(rx, ry);
      var r2 = new PointD(rx2, ry2);

      var p = GeometryUtilities.GetLineLineIntersection(curr, prev, r1, r2);
      if (p == null)
      {
        return null;
      }
      double delta = 0.00000001d;

      double px = p.Value.X, px1 = px + delta, px2 = px - delta;
      double py = p.Value.Y, py1 = py + delta, py2 = py - delta;
      // the intersection must be enclosed by the edge segment and by the box side
      if (vertical)
      {
        if (prevx < x)
        {
          if (px1 < prevx || x < px2)
          {
            return null;
          }
        }
        else
        {
          if (px1 < x || prevx < px2)
          {
            return null;
          }
        }
        if (ry < ry2)
        {
          if (py1 < ry || ry2 < py2)
          {
            return null;
          }
        }
        else
        {
          if (py1 < ry2 || ry < py2)
          {
            return null;
          }
        }
      }
      else
      {
        if (prevy < y)
        {
          if (py1 < prevy || y < py2)
          {
            return null;
          }
        }
        else
        {
          if (py1 < y || prevy < py2)
          {
            return null;
          }
        }
        if (rx < rx2)
        {
          if (px1 < rx || rx2 < px2)
          {
            return null;
          }
        }
        else
        {
          if (px1 < rx2 || rx < px2)
          {
            return null;
          }
        }
      }
      return p;
    }

    public double PortDistanceIfNotPresent
    {
      // Write-only; it affects later RouteSelfLoops calls, which pass it to BackLoopDescription
      // and use it as a fallback.
      set { m_portDistanceIfNotPresent = value; }
    }


    public double MinimumDistanceBetweenPorts
    {
      // Also read as a fallback edge distance by the providers RouteSelfLoops registers.
      get { return m_minimumDistanceBetweenPorts; }
      set { m_minimumDistanceBetweenPorts = value; }
    }


    // assigns default top and bottom port candidates to the self-loops that use back-loop routing
    internal void AssignDefaultPortCandidates(HierarchicalLayoutContext context, LayoutGraph graph)
    {
      // Both candidate objects are shared by every loop assigned below.
      var sourceCandidates = LayoutPortCandidate.CreateFree(PortSides.Bottom, 0d, 1, null);
      var targetCandidates = LayoutPortCandidate.CreateFree(PortSides.Top, 0d, 1, null);
      var decorations = graph.Context
        .GetItemData<double?>(LayoutKeys.EdgeDirectednessDataKey);

      var incrementalHints = graph.Context
        .GetItemData<IncrementalEdgeHint>(HierarchicalLayout.IncrementalEdgeHintsDataKey);
      var descriptors = graph.Context
        .GetItemData<HierarchicalLayoutEdgeDescriptor>(HierarchicalLayout.EdgeDescriptorDataKey);
      // m_selfLoops must exist, as the loop over it has no null check. Only loops with back-loop
      // routing that ShouldSkip marks skipped are changed, and only ends without a side-specific
      // selected candidate. Missing directedness counts as 1; zero leaves the loop alone. Example:
      // -1 gives the source Top and the target Bottom.
      foreach (var edge in m_selfLoops)
      {
        if (IsBackLoopRoutingEnabled(descriptors, edge))
        {
          var considered = ShouldSkip(edge, m_considerBackLoopRouting, incrementalHints);
          double directed;
          if (decorations != null)
          {
            var deco = decorations[edge];
            directed = deco.HasValue ? deco.Value : 1d;
          }
          else
          {
            directed = 1d;
          }
          if (considered && directed != 0)
          {
            var dec = context.ItemFactory;
            var ectx = context.GetEdgeContext(edge);
            if (ectx.SelectedSourcePortCandidate == null || ectx.SelectedSourcePortCandidate.IsOnAnySide())
            {
              dec.SetPortCandidate(edge, true, directed > 0 ? sourceCandidates : targetCandidates);
            }
            if (ectx.SelectedTargetPortCandidate == null || ectx.SelectedTargetPortCandidate.IsOnAnySide())
            {
              dec.SetPortCandidate(edge, false, directed > 0 ? targetCandidates : sourceCandidates);
            }
          }
        }
      }
    }

    private bool IsBackLoopRoutingEnabled(IMapper<Edge, HierarchicalLayoutEdgeDescriptor> descriptors, Edge edge)
    {
      // The per-edge descriptor wins; without one, the descriptor given to the constructor
      // decides.
      HierarchicalLayoutEdgeDescriptor usedDescriptor = descriptors != null ? descriptors[edge] : null;
      if (usedDescriptor == null)
      {
        usedDescriptor = m_edgeDescriptor;
      }
      return usedDescriptor.BackLoopRouting;
    }

    internal void HideFolderNodeMagicEdges(LayoutGraph graph)
    {
      // Removes loops at folder nodes from the graph but keeps them recorded, so
      // ShowFolderNodeMagicEdges can put them back; without folder-node data nothing happens.
      // m_selfLoops must exist.
      IMapper<Node, bool> folderNodes = graph.Context.GetItemData<bool>(HierarchicalLayout.FolderNodesDataKey);
      if (folderNodes != null)
      {
        foreach (var edge in m_selfLoops)
        {
          if (graph.Contains(edge))
          {
            if (folderNodes[edge.Source])
            {
              graph.Remove(edge);
            }
          }
        }
      }

    }


    internal void ShowFolderNodeMagicEdges(LayoutGraph graph)
    {
      // Reinserts only the missing loops of folder nodes; loops of other nodes stay as they are.
      IMapper<Node, bool> folderNodes = graph.Context.GetItemData<bool>(HierarchicalLayout.FolderNodesDataKey);
      if (folderNodes != null)
      {
        foreach (var edge in m_selfLoops)
        {
          if (!graph.Contains(edge))
          {
            if (folderNodes[edge.Source])
            {
              graph.Reinsert(edge);
            }
          }
        }
      }
    }

    internal void ConsiderBackLoopRouting(bool flag)
    {
      // Affects only ShouldSkip calls made afterwards, from PrepareEdgeData and
      // AssignDefaultPortCandidates, and the flag copied onto BackLoopDescription in
      // RouteSelfLoops.
      m_considerBackLoopRouting = flag;
    }

    internal void AddOctilinearPortCandidate(Node key, int side, PointD candidate)
    {
      PortCandidateBox entry;
      // Creates the node's box on first use; side must be 0 to 3, and points keep arrival order
      // until a distributor sorts them.
      if (!m_portCandidates.TryGetValue(key, out entry))
      {
        entry = new PortCandidateBox();
        m_portCandidates.Add(key, entry);
      }
      entry.Push(side, candidate);
    }


    /// <summary>
    /// Indicates whether the edge is part of a self-loop bend representation.
    /// </summary>
    /// <param name="edge">The edge to test.</param>
    public bool IsSelfLoop(Edge edge)
    {
      // True for the helper edges made by AddSelfLoopHelperEdges, since one end of each is a
      // recorded helper node; an edge matches only when one of its ends is such a node.
      return m_bendNodes.Contains(edge.Source) || m_bendNodes.Contains(edge.Target);
    }

    private bool IsNotFixed(Edge edge)
    {
      // Decides which previous-layer helper edges reserve a front slot in the distributor: those
      // whose recorded candidate is not fixed.
      return !m_helperEdgeCandidates[edge].IsFixed();
    }
  }
}
