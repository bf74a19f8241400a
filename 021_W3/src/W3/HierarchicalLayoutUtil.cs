using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;
using Edge = zaldaNia.Layout.Graph.Edge;

namespace W3
{
  /// <summary>
  ///   Utility class for hierarchical layout algorithms.
  /// </summary>
  internal static class HierarchicalLayoutUtil
  {
    /// <summary>
    /// Creates the graph information used for crossing minimization and adds helper nodes for same-layer edges.
    /// </summary>
    public static LayerSequencingData CreateSequencingData(LayoutGraph graph, HierarchicalLayoutContext layoutContext, bool originalOrderWins, bool normalizeSelfLoops)
    {
      // Each same-layer edge is counted at both of its end nodes, so this sum is twice the number
      // of same-layer edges.
      var selfLoopCount = 0;
      foreach (var node in graph.Nodes)
      {
        var hierarchicalNodeInfo = layoutContext.GetNodeContext(node);
        selfLoopCount += hierarchicalNodeInfo.SameLayerEdgeCount;
      }

      // One helper node per same-layer edge, hence half the doubled count; for example 6 counted
      // ends give 3 extra nodes.
      var nodeCount = graph.Nodes.Count + (selfLoopCount >> 1);
      // Each helper node gets two helper edges, so the doubled count is exactly the number of
      // extra edges.
      var edgeCount = graph.Edges.Count + selfLoopCount;

      var initialOrder = new int[nodeCount];
      var layerNodeIDs = new int[nodeCount];
      var initialOrientations = new sbyte[edgeCount];
      var orientations= new sbyte[edgeCount];
      var sources = new int[edgeCount];
      var targets = new int[edgeCount];

      // Helper nodes must exist before the orders and orientations are filled, because those
      // arrays are indexed by node and edge index.
      var restoreToken = PrepareSelfloops(graph, layoutContext, initialOrder, layerNodeIDs);
      // With originalOrderWins, the comparers come from the existing order; otherwise another pair
      // is used.
      var comparers = originalOrderWins ? PortAlignmentSplitter.CreateUnsplit(graph, layoutContext) : PortAlignmentSplitter.Split(graph, layoutContext);
      var rgi = EdgeOrderComparers.CreateFromLayers(graph, layoutContext, initialOrder, layerNodeIDs, initialOrientations, sources, comparers.GetSourceOrientationId, orientations, targets, comparers.GetTargetOrientationId, EdgeStraighteningPolicy.bg4A, SelfLoopPlacement.t7Zr, EdgeGroupingStrategy.dgC4);
      if (normalizeSelfLoops)
      {
        foreach (var graphEdge in graph.Edges)
        {
          // Both calls are needed: the first reads the initial orientations against the current
          // ones, the second does the same with the roles swapped.
          NormalizeSelfLoop(graphEdge, initialOrientations, orientations, initialOrder);
          NormalizeSelfLoop(graphEdge, orientations, initialOrientations, initialOrder);
        }
      }

      var rfsi = new LayerSequencingData(graph, comparers, rgi, layoutContext, initialOrder, layerNodeIDs, initialOrientations, orientations, sources, targets);
      // The restore token is handed to the graph info so the helper nodes are removed again when
      // it is restored.
      rfsi.RestorePoint.AddToken(restoreToken);
      return rfsi;
    }

    /// <summary>
    ///   Adds virtual nodes for self-loops.
    /// </summary>
    private static RestoreToken PrepareSelfloops(LayoutGraph graph, HierarchicalLayoutContext layoutContext, int[] initialOrder, int[] layerNodeIDs)
    {
      // The dummies list keeps creation order, so the restore step visits the helper nodes in the
      // same order they were made.
      var dummies = new List<Node>(4);
      var pairs = new Dictionary<Node, Edge>();
      var layers = layoutContext.Layers;
      var itemFactory = layoutContext.ItemFactory;
      for (var idx = 0; idx < layers.Count; idx++)
      {
        foreach (var u in layers[idx].Nodes)
        {
          for (var loopCell = layoutContext.GetNodeContext(u).FirstSameLayerEdgeCell; loopCell != null; loopCell = loopCell.Next)
          {
            var loop = loopCell.Info;
            //Add only the loop for one direction.
            if (loop.Source != u) continue;
            var loopInfo = layoutContext.GetEdgeContext(loop);

            var v = graph.CreateNode();
            dummies.Add(v);
            pairs.Add(v, loop);
            // For an upper same-layer edge the helper node is the source of both helper edges;
            // otherwise it is the target of both.
            if (loopInfo.UpperSameLayerEdge)
            {
              itemFactory.CreateHelperEdge(v, u, loop, false, true,
                  true, false);
              itemFactory.CreateHelperEdge(v, loop.Target, loop, false, true,
                  false, false);
            }
            else
            {
              itemFactory.CreateHelperEdge(u, v, loop, true, false,
                  false, false);
              itemFactory.CreateHelperEdge(loop.Target, v, loop, true, false,
                  true, false);
            }
            // A negative initial order marks a helper node and encodes its layer, shifted by one
            // so that layer 0 still gives a negative value (-1).
            initialOrder[v.Index] = -(idx + 1);
            // A layer node ID of -1 marks the helper node as belonging to no real layer node.
            layerNodeIDs[v.Index] = -1;
          }
        }
      }
      // The graph is changed only when the token is restored, not here.
      return RestoreToken.Create(() => 
        RestoreSelfloops(graph, dummies, pairs, layoutContext));
    }

    /// <summary>
    ///   Restore removed selfloops to the graph.
    /// </summary>
    private static void RestoreSelfloops(
        LayoutGraph graph, 
        List<Node> dummies, 
        Dictionary<Node, Edge> pairs,
        HierarchicalLayoutContext layoutContext)
    {
      foreach (var dummy in dummies)
      {
        var loop = pairs[dummy];
        
        var loopInfo = layoutContext.GetEdgeContext(loop);
        // An edge without an edge context is skipped, but its helper node is still removed below.
        if (loopInfo != null)
        {
          //Restore remaining misc properties
          foreach (var inEdge in dummy.InEdges)
          {
            var sourceLoopInfo = layoutContext.GetEdgeContext(inEdge);
            var flippedWeight = sourceLoopInfo?.LastSourcePortPosition ?? 0;
            // A helper edge that touches the loop's source updates one weight of the loop; a
            // helper edge at the other end updates the other weight.
            if (inEdge.Source == loop.Source)
            {
              loopInfo.LastSourcePortPosition = flippedWeight;
            }
            else
            {
              loopInfo.LastTargetPortPosition = flippedWeight;
            }
          }
          foreach (var outEdge in dummy.OutEdges)
          {
            var targetLoopInfo = layoutContext.GetEdgeContext(outEdge);
            var flippedWeight = targetLoopInfo?.LastTargetPortPosition ?? 0;
            if (outEdge.Target == loop.Source)
            {
              loopInfo.LastSourcePortPosition = flippedWeight;
            }
            else
            {
              loopInfo.LastTargetPortPosition = flippedWeight;
            }
          }
        }
        // Removing the helper node also takes away its helper edges, so the weights must be read
        // before this line.
        graph.Remove(dummy);

      }
    }

    /// <summary>
    /// Normalizes the orientation of this SelfLoop regarding the 
    /// sequential order of the sameLayerSuccNodes and sameLayerPredNodes.
    /// </summary>
    private static void NormalizeSelfLoop(Edge e, sbyte[] orientations, sbyte[] initialOrientations, int[] initialOrder)
    {
      var idx = e.Index;

      // Only orientations of 1 or -1 are normalized; other values, such as -2, stay as they are.
      if (Math.Abs(orientations[idx]) != 1) return;

      //The order of the ports on a selfloop edge is the order of the other end.
      if (initialOrder[e.Target.Index] < 0)
      {
        // Takes the previous in-edge at the target, or the next one if there is no previous edge.
        var previousEdgeIdx = (e.NextLinked ?? e.PreviousLinked).Index;
        //The order of edges must be kept from the previous edge.
        if (initialOrientations[previousEdgeIdx] == -2)
        {
          // The three writes copy the orientation onto the neighbouring edge and flip its sign, so
          // both edges keep the same relative order.
          initialOrientations[idx] =(sbyte)-orientations[idx];
          initialOrientations[previousEdgeIdx] = orientations[idx];
          orientations[previousEdgeIdx] = (sbyte)-orientations[idx];
        }
      }
    }

    /// <summary>
    /// Swaps the two neighboring nodes if this reduces the number of crossings
    /// or, if the crossings stay the same, the number of edge bends.
    /// </summary>
    public static TransposeResult x7c4(
        ListCell<Node> nl1,
        ListCell<Node> nl2,
        bool useInEdges,
        bool useOutEdges,
        LayerSequencingData gi,
        LayerCrossingCounter c,
        Comparison<Edge> outEdgeComparison,
        Comparison<Edge> inEdgeComparison,
        SameLayerCrossingCounter random,
        bool useAlternationRule = true)
    {
      var n1 = nl1.Info;
      var n2 = nl2.Info;
      var n1Idx = n1.Index;
      var n2Idx = n2.Index;

      // When only one edge direction is used and the forward count is 0, the reverse count stays 0
      // because a swap can't improve on 0.
      var crossings = 0;
      var reverseCrossings = 0;

      //Update both crossing counts only if both terms are used.
      //So the case that the difference is zero can be checked safely.
      if (useInEdges)
      {
        crossings = c.o7cn(n1, n2, gi.SequenceIndices);
        if (useOutEdges || crossings > 0)
        {
          reverseCrossings = c.o7cn(n2, n1, gi.SequenceIndices);
        }
      }

      if (useOutEdges)
      {
        crossings += c.t7cU(n1, n2, gi.SequenceIndices);
        if (useInEdges || crossings > 0)
        {
          reverseCrossings += c.t7cU(n2, n1, gi.SequenceIndices);
        }
      }

      //Exchange nodes only if it leads to less crossings.
      if (crossings < reverseCrossings)
      {
        return TransposeResult.D7tR;
      }

      var result = TransposeResult.D7tR;

      if (crossings > reverseCrossings)
      {
        result |= TransposeResult.F7tu;
        // The graph info, the two list cells and the edge order at both nodes must all be swapped
        // together, or they stop agreeing.
        gi.SwapSequenceIndices(n1Idx, n2Idx);
        nl2.Info = n1;
        nl1.Info = n2;
        // These flags record which neighbouring layers see changed edge orders, so the caller
        // knows which sides to look at again.
        if (n1.OutDegree > 0 || n2.OutDegree > 0)
        {
          result |= TransposeResult.K7t1;
        }
        if (n1.InDegree > 0 || n2.InDegree > 0)
        {
          result |= TransposeResult.o7tl;
        }
        var incompare = useInEdges ? inEdgeComparison : null;
        var outcompare = useOutEdges ? outEdgeComparison : null;
        // The first node is re-sorted by moving its second edge and the second node by moving its
        // first edge, matching the two swap directions.
        G7t2(n1, incompare, outcompare, true);
        G7t2(n2, incompare, outcompare, false);
      } else
      {
        //No crossings were reduced, check if something was improved else.
        var crossingComplexity = ComplexityComparison(n1, n2, true, true, gi);
        var reverseCrossingComplexity = ComplexityComparison(n2, n1, true, true, gi);
        //as primary criterion, prefer less edge bending
          if (reverseCrossingComplexity < crossingComplexity || (useAlternationRule && !random.n7jw() && (reverseCrossingComplexity == crossingComplexity) && useInEdges && useOutEdges))
        {
          gi.SwapSequenceIndices(n1Idx, n2Idx);
          nl2.Info = n1;
          nl1.Info = n2;
          if (n1.OutDegree > 0 || n2.OutDegree > 0)
          {
            result |= TransposeResult.K7t1;
          }
          if (n1.InDegree > 0 || n2.InDegree > 0)
          {
            result |= TransposeResult.o7tl;
          }
          var incompare = useInEdges ? inEdgeComparison : null;
          var outcompare = useOutEdges ? outEdgeComparison : null;
          G7t2(n1, incompare, outcompare, true);
          G7t2(n2, incompare, outcompare, false);
        }
      }

      return result;
    }

    /// <summary>
    /// Returns the number of bends which can be saved if node a and node b are swapped.
    /// </summary>
    private static int ComplexityComparison(Node a, Node b, bool inEdges, bool outEdges, LayerSequencingData gi)
    {
      // The in-edge part is assigned and the out-edge part added, so the result is 0 when both
      // flags are false.
      var improvementCount = 0;
      if(inEdges)
      {
        improvementCount = ComplexityCompareInEdges(a, b, gi);
      }
      if(outEdges)
      {
        improvementCount += ComplexityCompareOutEdges(a, b, gi);
      }
      return improvementCount;
    }

    private static int ComplexityCompareInEdges(Node a, Node b, LayerSequencingData gi)
    {
      var improvementCount = 0;
      // SequenceIndices holds the current position of each node; each counted edge adds the sign of (other
      // position - own position).
      var ownOrderValue = gi.SequenceIndices[a.GetRawIndex()];
      for (Edge e = a.FirstInEdge; e != null; e = e.NextLinked)
      {
        var sourceOrder = gi.LayerIndices[e.Source.GetRawIndex()];
        // Only sources with a negative order, that is helper nodes, are counted; edges from real
        // nodes are skipped.
        if (sourceOrder >= 0) continue;
        var otherNode = e.Next == null ? e.Previous.Target : e.Next.Target;
        // The partner node being compared is skipped, since swapping with it changes the
        // difference by itself.
        if (otherNode == b) continue;
        var differenceSign = gi.SequenceIndices[otherNode.GetRawIndex()] - ownOrderValue;
        // Each edge adds only the sign (+1, 0 or -1), so the result counts edges, not distances.
        improvementCount += differenceSign > 0 ? 1 : differenceSign < 0 ? -1 : 0;
      }

      return improvementCount;
    }

    private static int ComplexityCompareOutEdges(Node a, Node b, LayerSequencingData gi)
    {
      var improvementCount = 0;
      var ownOrderValue = gi.SequenceIndices[a.GetRawIndex()];
      for (Edge e = a.FirstOutEdge; e != null; e = e.Next)
      {
        var targetOrder = gi.LayerIndices[e.Target.GetRawIndex()];
        // Only targets with a negative order, that is helper nodes, are counted, as with in-edges.
        if (targetOrder >= 0) continue;
        var otherNode = e.NextLinked == null ? e.PreviousLinked.Source : e.NextLinked.Source;
        if (otherNode == b) continue;
        var differenceSign = gi.SequenceIndices[otherNode.GetRawIndex()] - ownOrderValue;
        improvementCount += differenceSign > 0 ? 1 : differenceSign < 0 ? -1 : 0;
      }
      return improvementCount;
    }

    /// <summary>
    ///Resorts the edges attached to the specified node.
    /// </summary>
    /// <param name="node">the specified node</param>
    /// <param name="inEdgeComparison">the comparison used for resorting incoming edges</param>
    /// <param name="outEdgeComparison">the comparison used for resorting outgoing edges</param>
    /// <param name="modifyGraph"><code>true</code> if the second edge is moved, <code>false</code> if the first edge is moved.</param>
    public static void G7t2(Node node, Comparison<Edge> inEdgeComparison, Comparison<Edge> outEdgeComparison, bool modifyGraph)
    {
      var graph = node.Graph;
      if(modifyGraph)
      {
        if (inEdgeComparison != null)
        {
          var inDegree = node.InDegree;
          if(inDegree > 1)
          {
            // This is a single insertion step: it only works if every edge but the last one is
            // already sorted.
            var last = node.FirstInEdge;  // last edge in inEdges
            var last2 = node.LastInEdge; // edge previous to last in inEdges

            // bubble down the last element
            while(inEdgeComparison(last, last2) > 0)
            {
              if(last2.Next != null)
              {
                // situation:           last--last2--next
                graph.ChangeEdge(last2, last2.Source, last2.Target, last2.Next, RelativePosition.Before, last, RelativePosition.Before);
              }
              else
              {
                // situation:           last2--last
                graph.ChangeEdge(last2, last2.Source, last2.Target, last2.Previous, RelativePosition.After, last, RelativePosition.Before);
              }
              last2 = node.LastInEdge;
            }
          }
        }
        if (outEdgeComparison != null)
        {
          var outDegree = node.OutDegree;
          if(outDegree > 1)
          {
            var first1 = node.FirstOutEdge; // first edge in outEdges
            var first2 = node.LastOutEdge; // edge next to first in outEdges

            // bubble up the first element
            while (outEdgeComparison(first1, first2) > 0)
            {
              if(first2.NextLinked != null)
              {
                // situation:           last--last2--next
                graph.ChangeEdge(first2, first2.Source, first2.Target, first1, RelativePosition.Before, first2.NextLinked,
                    RelativePosition.Before);
              }
              else
              {
                // situation:           first1--first2
                graph.ChangeEdge(first2, first2.Source, first2.Target, first1, RelativePosition.Before, first2.PreviousLinked,
                    RelativePosition.After);
              }
              first2 = node.LastOutEdge;
            }
          }
        }
      } else
      {
        // In this branch the moving edge itself is moved, not its neighbour, so the head of the
        // list is read again after each move.
        if (inEdgeComparison != null && node.InDegree > 1)
        {
          var last2 = node.LastInEdge; // last edge in inEdges
          var last = node.FirstInEdge;  // edge previous to last in inEdges

          // bubble down the last element
          while(inEdgeComparison(last, last2) > 0)
          {
            if(last.Next != null)
            {
              // situation:           last--last2--next
              graph.ChangeEdge(last, last.Source, last.Target, last.Next, RelativePosition.Before, last2, RelativePosition.After);
            }
            else
            {
              // situation:           last2--last
              graph.ChangeEdge(last, last.Source, last.Target, last.Previous, RelativePosition.After, last2, RelativePosition.After);
            }
            last = node.FirstInEdge;
          }
        }
        if (outEdgeComparison != null && node.OutDegree > 1)
        {
          var first2 = node.LastOutEdge; // edge next to first in sucEdges
          var first1 = node.FirstOutEdge; // first edge in sucEdges

          // bubble up the first element
          while(outEdgeComparison(first1, first2) > 0)
          {
            if(first1.NextLinked != null)
            {
              // situation:           first1--first2
              graph.ChangeEdge(first1, first1.Source, first1.Target, first2, RelativePosition.After, first1.NextLinked, RelativePosition.Before);
            }
            else
            {
              // situation:           first1--first2
              graph.ChangeEdge(first1, first1.Source, first1.Target, first2, RelativePosition.After, first1.PreviousLinked, RelativePosition.After);
            }
            first1 = node.FirstOutEdge;
          }
        }
      }
    }

    /// <summary>
    /// Sorts the edges at all nodes
    /// configured by the two comparison instances.
    /// </summary>
    /// <param name="nodes">the nodes where to sort edges</param>
    /// <param name="gi">the current GraphInfo instance</param>
    /// <param name="inCompare">the comparison used to sort the incident incoming edges</param>
    /// <param name="outCompare">the comparison used to sort the incident outgoing edges</param>
    public static void SortIncidentEdges(YList<Node> nodes, LayerSequencingData gi,
                            Comparison<Edge> inCompare, Comparison<Edge> outCompare)
    {
      // With neither comparison given, nothing is sorted.
      if(inCompare == null && outCompare == null)
      {
        return;
      }

      for(ListCell<Node> c = nodes.FirstCell; c != null; c = c.Next)
      {
        var node = c.Info;
        if(inCompare != null)
        {
          node.SortInEdgeList(inCompare, gi.EdgeBuffer);
        }
        if(outCompare != null)
        {
          node.SortOutEdgeList(outCompare, gi.EdgeBuffer);
        }
      }
    }

    /// <summary>
    /// Performes an ordering step in the iteratively optimization loop of <see cref="EdgeOrderComparers"/>.
    /// </summary>
    public static void k7t7(LayerSequencingData gi, RandomSource random, Func<ListCell<Node>[], int[], DepthFirstSearch> crossMinStrategyFactory, SameLayerCrossingCounter swimlaneDescriptor,
        IHierarchicalConstraintSupport postsorter, Comparison<Node> swimlaneComparison, bool noInterSwimlaneCrossingOptimization = true, bool postProcessSwimlanes = true)
    {
      var graph = gi.Graph;
      Node startNode = null;
      var nodeArray = new ListCell<Node>[graph.Nodes.Count];
      var layerArray = new int[graph.Nodes.Count];
      // The first node of the first layer is the start node unless a random one replaces it below.
      for(var i = 0; i < gi.Layers.Length; i++)
      {
        var layer = gi.Layers[i];
        if(startNode == null)
        {
          startNode = layer.First;
        }

        for(var cell = layer.FirstCell; cell != null; cell = cell.Next)
        {
          var node = cell.Info;
          nodeArray[node.Index] = cell;
          // Layers are stored one higher, so 0 in layerArray means the node was not placed in any
          // layer.
          layerArray[node.Index] = i + 1;
        }
      }

      if(random != null)
      {
        // Walks the node list to the randomly picked index, because nodes are reached only in
        // enumeration order.
        var nodeIndex = random.PNoX(graph.Nodes.Count);
        foreach(var node in graph.Nodes)
        {
          if(nodeIndex == 0)
          {
            startNode = node;
            break;
          }
          nodeIndex--;
        }

        ShuffleEdges(gi, random);
        // All positions are reset to 0 after the shuffle so the strategy begins with no
        // carried-over order.
        ArrayOps.Fill(gi.SequenceIndices, 0);
      }

      IComparer<Edge> normalOutEdgeComparer = swimlaneDescriptor.o7jZ(new EdgeOrderComparers.UnknownSideNeutralComparer(gi.PrimaryFlags), false, random);
      var normalInEdgeComparer = new EdgeOrderComparers.UnknownSideNeutralComparer(gi.SecondaryFlags);
      // Edges are sorted before the strategy starts, because it reads the edge order at each node.
      graph.PerformSortEdges(normalInEdgeComparer.Compare, normalOutEdgeComparer.Compare, gi.EdgeBuffer);

      var strategy = crossMinStrategyFactory(nodeArray, layerArray);
      strategy.SetDirected(false);
      strategy.SetLookFurther(true);
      strategy.Start(graph, startNode);

      if(postsorter != null)
      {
        // UpdateSequenceIndices runs before the post sorter, which then reads the orders in SequenceIndices.
        gi.UpdateSequenceIndices();
        var postProcessCompare = postsorter.qNj6(graph, gi.Layers, gi.SequenceIndices, noInterSwimlaneCrossingOptimization);
        gi.SortLayers(postProcessCompare);
      }
      else if(swimlaneComparison != null)
      {
        gi.SortLayers(swimlaneComparison);
      }
      else
      {
        gi.UpdateSequenceIndices();
      }

      if(postProcessSwimlanes)
      {
        for(var i = 0; i < gi.Layers.Length; i++)
        {
          swimlaneDescriptor.RecountLayer(i, LayerSweepDirection.b7jx, false);
        }
      }
    }

    /// <summary>
    /// Do a pre-ordering step by shuffle in-edges and out-edges at each node.
    /// </summary>
    private static void ShuffleEdges(LayerSequencingData gi, RandomSource random)
    {
      var graph = gi.Graph;
      foreach (var node in graph.Nodes)
      {
        // Each node gets a random key; the two comparisons then sort in-edges by source key and
        // out-edges by target key.
        gi.NodeWeights[node.Index] = random.NextInt();
      }
      // The keys are cast to int before comparing, so two keys with the same whole part compare as
      // equal.
      graph.PerformSortEdges(
          (e, f) => W3.IEnumerableExtensions.Compare((int)gi.NodeWeights[e.Source.Index], (int)gi.NodeWeights[f.Source.Index]),
          (e, f) => W3.IEnumerableExtensions.Compare((int)gi.NodeWeights[e.Target.Index], (int)gi.NodeWeights[f.Target.Index]),
          gi.EdgeBuffer);
    }

    public static bool p7ty(int nodeIndex, bool isEnd, LayerSequencingData rankingData, GroupingSupport parameters, BusBundleHandler contextData)
    {
      if(!parameters.HasGroups)
      {
        return false;
      }

      // When the option is off, the method always returns false.
      var nc = rankingData.NodeContexts[nodeIndex];

      if(!isEnd)
      {
        if(nc.Type == HierarchicalLayoutNodeType.GroupBegin && contextData.isBusNode(nc.GroupNode))
        {
          return true;
        }
      }
      else
      {
        if(nc.Type == HierarchicalLayoutNodeType.GroupEnd)
        {
          return false;
        }
      }

      // If none of the group rules apply, the result is just isEnd.
      return isEnd;
    }

    public static bool X7tN(int nodeIndex, bool isStart, LayerSequencingData rankingData, GroupingSupport parameters, BusBundleHandler contextData)
    {
      if(!parameters.HasGroups)
      {
        return false;
      }

      var nc = rankingData.NodeContexts[nodeIndex];

      if(!isStart)
      {
        if(nc.Type == HierarchicalLayoutNodeType.GroupEnd && contextData.isBusNode(nc.GroupNode))
        {
          return true;
        }
      }
      else
      {
        if(nc.Type == HierarchicalLayoutNodeType.GroupBegin)
        {
          return false;
        }
      }

      // Mirror of p7ty with the group begin and end cases swapped; if no rule applies, the result
      // is just isStart.
      return isStart;
    }

    /// <summary>
    /// Calculates the median of the specified list and returns it.
    /// </summary>
    /// <param name="values">the list</param>
    /// <param name="size">the length of the list</param>
    /// <returns>the median value of <code>values</code></returns>
    public static float Median(float[] values, int size)
    {
      //Sort the list.
      ArrayOps.SortRange(values, 0, size);

      var m = size >> 1;
      if((size % 2) == 1)
      {
        //size is odd: take middle element.
        return values[m];
      }

      //Size is even: So now we try to take the median.
      if(size == 2)
      {
        return (values[0] + values[1]) * 0.5f;
      }

      // left and right measure the spread of the lower and upper halves of the values.
      var left = values[m - 1] - values[0];
      var right = values[size - 1] - values[m];
      if(left != 0 || right != 0)
      {
        // Weights the two middle values by the spread of the opposite half; e.g. 0,1,3,10 gives
        // left 1, right 7, and (1*7+3*1)/8 = 1.25.
        return ((values[m - 1] * right) + (values[m] * left)) / (left + right);
      }

      // With no spread on either side the plain average is used, so the division above never
      // divides by zero.
      return (values[m - 1] + values[m]) * 0.5f;
    }
  }
}
