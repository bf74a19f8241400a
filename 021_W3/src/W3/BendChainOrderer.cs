/*
 * Finds chains of consecutive bend nodes in a layered graph and raises integer values on edges of
 * an auxiliary graph, whose nodes stand for the layout graph's nodes and edges through the
 * nodeCounterparts and edgeCounterparts arrays. ChainInfo.Create first records each node's layer
 * cell and the entry and exit edge of the chain it belongs to. Apply then walks the layers in
 * order and handles each chain once. For each chain it compares it with chain starts directly
 * beside it in the layer, using summed auxiliary edge weights between neighbouring nodes, to
 * choose which end gets the raised value. It then adds growing offsets along the chain's inner
 * edges, changing values in place while weights, counterparts and layers are only read.
 */
namespace W3
{
  internal static class BendChainOrderer
  {
    public static void Apply(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.IReadOnlyList<zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer> layers, zaldaNia.Layout.Graph.Node[] nodeCounterparts, zaldaNia.Layout.Graph.Node[] edgeCounterparts, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> values, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> weights, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context, i7fV grouping)
    {
      // Built once before the walk; its NodeCells lookup lets later steps move from a node to its
      // layer neighbours without searching the layer.
      BendChainOrderer.ChainInfo chains = BendChainOrderer.ChainInfo.Create(graph, layers, context);
      // Every node of a handled chain is marked, so the chain is not processed again when its
      // later nodes appear in subsequent layers.
      bool[] visited = new bool[graph.Nodes.Count];
      foreach (zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer layer in layers)
      {
        for (zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
        {
          zaldaNia.Layout.Graph.Node node = cell.Info;
          if (visited[node.Index] || !chains.IsInChain(node))
          {
            continue;
          }
          // inEdge is this node's only in-edge, and outEdge is the exit edge recorded for the
          // chain, which leaves chainEnd.
          zaldaNia.Layout.Graph.Edge inEdge = node.FirstInEdge;
          zaldaNia.Layout.Graph.Edge outEdge = chains.ChainLastEdges[node.Index];
          zaldaNia.Layout.Graph.Node chainEnd = outEdge.Source;
          zaldaNia.Layout.Graph.Node inCounterpart = edgeCounterparts[inEdge.Index];
          zaldaNia.Layout.Graph.Node outCounterpart = edgeCounterparts[outEdge.Index];
          // A chain whose entry or exit edge has no auxiliary counterpart keeps its values but is
          // still marked.
          if (inCounterpart == null || outCounterpart == null)
          {
            MarkChain(node, chainEnd, visited);
            continue;
          }
          // Each counterpart's first out-edge carries its current value, and the larger one is the
          // base for the raise below. Example: inValue 2 and outValue 5 give maxValue 5, so the
          // chosen side becomes 6.
          int inValue = values[inCounterpart.FirstOutEdge];
          int outValue = values[outCounterpart.FirstOutEdge];
          int maxValue = System.Math.Max(inValue, outValue);
          // Positive balance means the chain's target side is the tighter one; negative means its
          // source side is; zero leaves both sides as they are unless their values tie.
          int balance = 0;
          // Only a neighbour that starts a chain is compared. The left node is always passed first
          // to CompareChains because SumDistance walks forward along the layer from the first node
          // to the second.
          if (cell.Previous != null)
          {
            zaldaNia.Layout.Graph.Node previous = cell.Previous.Info;
            if (chains.IsChainStart(previous))
            {
              zaldaNia.Layout.Graph.Node previousEnd = chains.ChainLastEdges[previous.Index].Source;
              balance += CompareChains(previous, node, previousEnd, chainEnd, chains, nodeCounterparts, edgeCounterparts, weights, grouping);
            }
          }
          if (cell.Next != null)
          {
            zaldaNia.Layout.Graph.Node next = cell.Next.Info;
            if (chains.IsChainStart(next))
            {
              zaldaNia.Layout.Graph.Node nextEnd = chains.ChainLastEdges[next.Index].Source;
              balance += CompareChains(node, next, chainEnd, nextEnd, chains, nodeCounterparts, edgeCounterparts, weights, grouping);
            }
          }
          // Both out-edges of the chosen counterpart get the same new value. With balance zero and
          // tied values, say both 3, the entry side becomes 4. With balance zero and differing
          // values, nothing is raised.
          if (balance > 0)
          {
            values[inCounterpart.FirstOutEdge] = maxValue + 1;
            values[inCounterpart.LastOutEdge] = maxValue + 1;
          }
          else if (balance < 0)
          {
            values[outCounterpart.FirstOutEdge] = maxValue + 1;
            values[outCounterpart.LastOutEdge] = maxValue + 1;
          }
          else if (inValue == outValue)
          {
            values[inCounterpart.FirstOutEdge] = inValue + 1;
            values[inCounterpart.LastOutEdge] = inValue + 1;
          }
          // Offsets run from the chain start when the source side won (balance negative), and
          // otherwise from chainEnd backwards.
          ShiftChain(node, chainEnd, edgeCounterparts, values, (balance < 0));
          MarkChain(node, chainEnd, visited);
        }
      }
    }

    /// <summary>
    /// Follows first out-edges from start until it reaches end, so end must lie on that path.
    /// </summary>
    private static void MarkChain(zaldaNia.Layout.Graph.Node start, zaldaNia.Layout.Graph.Node end, bool[] visited)
    {
      for (zaldaNia.Layout.Graph.Node current = start; (object)current != (object)end; current = current.FirstOutEdge.Target)
      {
        visited[current.Index] = true;
      }
      visited[end.Index] = true;
    }

    /// <summary>
    /// Returns -1 when the source-side distance is strictly smaller than both the target-side and
    /// the inner distance, and 1 when the target-side one is. It returns 0 on ties, when any of the
    /// four nodes is outside a chain, or when any distance cannot be computed. Example: source 2,
    /// target 5, inner 4 give -1, while source 4 and target 4 give 0.
    /// </summary>
    private static int CompareChains(zaldaNia.Layout.Graph.Node first, zaldaNia.Layout.Graph.Node second, zaldaNia.Layout.Graph.Node firstEnd, zaldaNia.Layout.Graph.Node secondEnd, BendChainOrderer.ChainInfo chains, zaldaNia.Layout.Graph.Node[] nodeCounterparts, zaldaNia.Layout.Graph.Node[] edgeCounterparts, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> weights, i7fV grouping)
    {
      if (!chains.IsInChain(first) || !chains.IsInChain(second) || !chains.IsInChain(firstEnd) || !chains.IsInChain(secondEnd))
      {
        return 0;
      }
      zaldaNia.Layout.Graph.Edge firstIn = first.FirstInEdge;
      zaldaNia.Layout.Graph.Edge secondIn = second.FirstInEdge;
      // The cells of the entry edges' source nodes feed the source-side distance; the exit edges'
      // targets are used the same way below.
      zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> firstSourceCell = chains.NodeCells[firstIn.Source.Index];
      zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> secondSourceCell = chains.NodeCells[secondIn.Source.Index];
      int? sourceDistance = EndDistance(firstIn, secondIn, firstSourceCell, secondSourceCell, nodeCounterparts, edgeCounterparts, weights, grouping);
      if (!sourceDistance.HasValue)
      {
        return 0;
      }
      zaldaNia.Layout.Graph.Edge firstOut = firstEnd.FirstOutEdge;
      zaldaNia.Layout.Graph.Edge secondOut = secondEnd.FirstOutEdge;
      zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> firstTargetCell = chains.NodeCells[firstOut.Target.Index];
      zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> secondTargetCell = chains.NodeCells[secondOut.Target.Index];
      int? targetDistance = EndDistance(firstOut, secondOut, firstTargetCell, secondTargetCell, nodeCounterparts, edgeCounterparts, weights, grouping);
      if (!targetDistance.HasValue)
      {
        return 0;
      }
      // The inner distance is the widest gap between the two chains over their length, measured
      // from first towards second.
      int? innerDistance = MaxChainDistance(chains.NodeCells[first.Index], chains.NodeCells[second.Index], chains, nodeCounterparts, weights);
      if (!innerDistance.HasValue)
      {
        return 0;
      }
      if (sourceDistance.Value < targetDistance.Value && sourceDistance.Value < innerDistance.Value)
      {
        return -1;
      }
      if (targetDistance.Value < sourceDistance.Value && targetDistance.Value < innerDistance.Value)
      {
        return 1;
      }
      return 0;
    }

    /// <summary>
    /// Walks both chains in step through NextCell, sums the weights between the paired nodes at
    /// each step, and returns the largest sum. It stops once current leaves its chain and returns
    /// null as soon as one pair has no forward path. It returns 0 if firstCell is not in a chain.
    /// </summary>
    private static int? MaxChainDistance(zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> firstCell, zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> secondCell, BendChainOrderer.ChainInfo chains, zaldaNia.Layout.Graph.Node[] nodeCounterparts, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> weights)
    {
      int max = 0;
      zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> current = firstCell;
      zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> other = secondCell;
      while (chains.IsInChain(current.Info))
      {
        int? distance = SumDistance(current, other, nodeCounterparts, weights);
        if (!distance.HasValue)
        {
          return null;
        }
        max = System.Math.Max(max, distance.Value);
        current = chains.NextCell(current);
        other = chains.NextCell(other);
      }
      return max;
    }

    /// <summary>
    /// Measures how far apart two edges are where they meet their end nodes: the difference of
    /// their Orientation values, plus the summed weight between the end nodes when those differ.
    /// Returns null when either edge lacks a counterpart, when different end nodes do not share a
    /// non-null tabular group (including when grouping is null), or when no forward path joins
    /// them.
    /// </summary>
    private static int? EndDistance(zaldaNia.Layout.Graph.Edge firstEdge, zaldaNia.Layout.Graph.Edge secondEdge, zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> firstCell, zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> secondCell, zaldaNia.Layout.Graph.Node[] nodeCounterparts, zaldaNia.Layout.Graph.Node[] edgeCounterparts, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> weights, i7fV grouping)
    {
      zaldaNia.Layout.Graph.Node firstAux = edgeCounterparts[firstEdge.Index];
      zaldaNia.Layout.Graph.Node secondAux = edgeCounterparts[secondEdge.Index];
      if (firstAux == null || secondAux == null)
      {
        return null;
      }
      zaldaNia.Layout.Graph.Node firstNode = firstCell.Info;
      zaldaNia.Layout.Graph.Node secondNode = secondCell.Info;
      int firstOrientation = Orientation(firstAux, nodeCounterparts[firstNode.Index], weights);
      int secondOrientation = Orientation(secondAux, nodeCounterparts[secondNode.Index], weights);
      // Edges meeting at the same node need no walk along the layer, only the orientation
      // difference.
      if ((object)firstNode == (object)secondNode)
      {
        return firstOrientation - secondOrientation;
      }
      zaldaNia.Layout.Graph.Node firstGroup = grouping?.GetTabularGroup(firstNode);
      zaldaNia.Layout.Graph.Node secondGroup = grouping?.GetTabularGroup(secondNode);
      if (firstGroup == null || (object)firstGroup != (object)secondGroup)
      {
        return null;
      }
      int? distance = SumDistance(firstCell, secondCell, nodeCounterparts, weights);
      if (!distance.HasValue)
      {
        return null;
      }
      return firstOrientation - secondOrientation + distance.Value;
    }

    /// <summary>
    /// Walks Next cells from 'from' to 'to' and adds the weight of the auxiliary edge between the
    /// counterparts of each adjacent pair. Returns 0 when both cells are the same. Returns null if
    /// 'to' is not reached before the layer ends, or if an adjacent pair has no connecting
    /// auxiliary edge. Example: three nodes with edge weights 2 and 3 between them give 5.
    /// </summary>
    private static int? SumDistance(zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> from, zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> to, zaldaNia.Layout.Graph.Node[] nodeCounterparts, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> weights)
    {
      int sum = 0;
      zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> cell = from;
      zaldaNia.Layout.Graph.Node current = nodeCounterparts[from.Info.Index];
      while ((object)cell != (object)to)
      {
        zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> nextCell = cell.Next;
        if (nextCell == null)
        {
          return null;
        }
        zaldaNia.Layout.Graph.Node nextNode = nodeCounterparts[nextCell.Info.Index];
        zaldaNia.Layout.Graph.Edge edge = current.GetEdgeTo(nextNode);
        if (edge == null)
        {
          return null;
        }
        sum += weights[edge];
        cell = nextCell;
        current = nextNode;
      }
      return sum;
    }

    /// <summary>
    /// Signed difference of the weights on the auxiliary node's first and last out-edges. Example:
    /// weights 3 and 1 give 2 if the first out-edge targets reference, and -2 otherwise.
    /// </summary>
    private static int Orientation(zaldaNia.Layout.Graph.Node auxNode, zaldaNia.Layout.Graph.Node reference, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> weights)
    {
      int outValue = weights[auxNode.FirstOutEdge];
      int lastValue = weights[auxNode.LastOutEdge];
      if ((object)auxNode.FirstOutEdge.Target != (object)reference)
      {
        return lastValue - outValue;
      }
      return outValue - lastValue;
    }

    /// <summary>
    /// Adds 0, 1, 2 and so on to both out-edge values of each inner chain edge's counterpart.
    /// Forward counts from start along out-edges; otherwise it counts from end back along in-edges.
    /// Example: for chain s, a, e, forward adds 0 to s-a and 1 to a-e, while backward adds 0 to a-e
    /// and 1 to s-a. Edges without a counterpart are skipped but still advance the offset.
    /// </summary>
    private static void ShiftChain(zaldaNia.Layout.Graph.Node start, zaldaNia.Layout.Graph.Node end, zaldaNia.Layout.Graph.Node[] edgeCounterparts, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> values, bool forward)
    {
      int offset;
      zaldaNia.Layout.Graph.Node node;
      zaldaNia.Layout.Graph.Node aux;
      if (forward)
      {
        offset = 0;
        for (node = start; (object)node != (object)end; node = node.FirstOutEdge.Target)
        {
          aux = edgeCounterparts[node.FirstOutEdge.Index];
          if (aux != null)
          {
            values[aux.FirstOutEdge] += offset;
            values[aux.LastOutEdge] += offset;
          }
          offset++;
        }
        return;
      }
      int backOffset = 0;
      for (zaldaNia.Layout.Graph.Node current = end; (object)current != (object)start; current = current.FirstInEdge.Source)
      {
        zaldaNia.Layout.Graph.Node currentAux = edgeCounterparts[current.FirstInEdge.Index];
        if (currentAux != null)
        {
          values[currentAux.FirstOutEdge] += backOffset;
          values[currentAux.LastOutEdge] += backOffset;
        }
        backOffset++;
      }
    }

    /// <summary>
    /// Per-node chain data indexed by node index: the entry and exit edge of the node's chain, null
    /// for nodes outside chains, and the node's cell in its layer list.
    /// </summary>
    internal class ChainInfo
    {
      public readonly zaldaNia.Layout.Graph.Edge[] ChainFirstEdges;
      public readonly zaldaNia.Layout.Graph.Edge[] ChainLastEdges;
      public readonly zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node>[] NodeCells;

      private ChainInfo(zaldaNia.Layout.Graph.Edge[] firstEdges, zaldaNia.Layout.Graph.Edge[] lastEdges, zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node>[] cells)
      {
        ChainFirstEdges = firstEdges;
        ChainLastEdges = lastEdges;
        NodeCells = cells;
      }

      public bool IsInChain(zaldaNia.Layout.Graph.Node node)
      {
        // Membership depends only on whether an entry edge was recorded.
        return ChainFirstEdges[node.Index] != null;
      }

      public bool IsChainStart(zaldaNia.Layout.Graph.Node node)
      {
        // A chain node is the start only if the chain's entry edge is its own in-edge.
        return IsInChain(node) && (object)ChainFirstEdges[node.Index] == (object)node.FirstInEdge;
      }

      public zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> NextCell(zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> cell)
      {
        // Steps to the cell of the node reached by the first out-edge; Create must have recorded
        // that node's cell.
        return NodeCells[Successor(cell.Info).Index];
      }

      public zaldaNia.Layout.Graph.Node Successor(zaldaNia.Layout.Graph.Node node)
      {
        return node.FirstOutEdge.Target;
      }

      public static BendChainOrderer.ChainInfo Create(zaldaNia.Layout.Graph.LayoutGraph graph, System.Collections.Generic.IReadOnlyList<zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer> layers, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context)
      {
        // The arrays are sized to the node count so that node.Index can index them directly.
        zaldaNia.Layout.Graph.Edge[] firstEdges = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
        zaldaNia.Layout.Graph.Edge[] lastEdges = new zaldaNia.Layout.Graph.Edge[graph.Nodes.Count];
        zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node>[] cells = new zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node>[graph.Nodes.Count];
        foreach (zaldaNia.Layout.Hierarchical.HierarchicalLayoutLayer layer in layers)
        {
          for (zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node> cell = layer.Nodes.FirstCell; cell != null; cell = cell.Next)
          {
            zaldaNia.Layout.Graph.Node node = cell.Info;
            // Every node's cell is recorded, whether or not it belongs to a chain.
            cells[node.Index] = cell;
            // A node already covered by an earlier chain start is skipped, so each chain is
            // recorded once, from the first of its nodes met in layer order.
            if (firstEdges[node.Index] != null || !IsBendNode(node, context))
            {
              continue;
            }
            zaldaNia.Layout.Graph.Edge first = node.FirstInEdge;
            zaldaNia.Layout.Graph.Edge last = node.FirstOutEdge;
            // Extends last across the following bend nodes; it ends as the edge leaving the chain
            // into a non-bend node.
            for (; IsBendNode(last.Target, context); last = last.Target.FirstOutEdge)
            {
            }
            // Stamps entry and exit edges on the nodes from this one up to, but not including, the
            // exit edge's target. Example: for b1 -> b2 -> n, with b1 and b2 bends, both get b1's
            // in-edge as first and b2 -> n as last.
            for (zaldaNia.Layout.Graph.Node current = node; (object)current != (object)last.Target; current = current.FirstOutEdge.Target)
            {
              firstEdges[current.Index] = first;
              lastEdges[current.Index] = last;
            }
          }
        }
        return new BendChainOrderer.ChainInfo(firstEdges, lastEdges, cells);
      }

      /// <summary>
      /// True only for a node with exactly one in-edge and one out-edge whose layout context exists
      /// and has type Bend. The degree check comes first, so the context is looked up only for such
      /// nodes.
      /// </summary>
      private static bool IsBendNode(zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context)
      {
        if (node.InDegree == 1 && node.OutDegree == 1)
        {
          zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeContext nodeContext = context.GetNodeContext(node);
          if (nodeContext == null)
          {
            return false;
          }
          return nodeContext.Type == zaldaNia.Layout.Hierarchical.HierarchicalLayoutNodeType.Bend;
        }
        return false;
      }
    }
  }
}
