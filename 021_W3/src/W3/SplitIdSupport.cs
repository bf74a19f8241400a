/*
 * Lets edges that carry a source or target split id cross group boundaries in a recursive group
 * layout. SplitEdges wraps the split-id, target port candidate and target group id data so it can
 * override them. It then replaces each edge whose ends sit in different groups by a chain of parts
 * through every enclosing group node between them. StoreOffsets records the current port offsets
 * per split id and node, and CollectPortCandidates turns them into fixed port candidates for a
 * split node's edges. RestoreSplitEdges folds the parts back into the original edge, and Cleanup
 * drops all state and undoes the wrapping.
 */
namespace W3
{
  using System;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Grouping;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Geometry;
  internal sealed class SplitIdSupport
  {
    /// <summary>
    /// Graph whose edges are split and restored and whose context holds the split-id data.
    /// </summary>
    private readonly LayoutGraph graph;
    /// <summary>
    /// Hierarchy used to find parents, common ancestors and representatives; SetGrouping can
    /// replace it between steps.
    /// </summary>
    private LayoutGraphGrouping grouping;
    /// <summary>
    /// Port offsets keyed by split id and node, filled by StoreOffsets from edge source ends
    /// (sourceOffsets) and target ends (targetOffsets).
    /// </summary>
    private IMapper<SplitIdSupport.OffsetKey, PointD?> sourceOffsets;
    private IMapper<SplitIdSupport.OffsetKey, PointD?> targetOffsets;
    /// <summary>
    /// Per node, whether CollectPortCandidates should build fixed candidates for it; filled by
    /// InitializeSplitNodes.
    /// </summary>
    private IMapper<Node, bool> splitNodes;
    /// <summary>
    /// Edges chosen by NeedsSplit; they stay in the graph as the first part of their chain.
    /// </summary>
    private YList<Edge> splitEdges;
    /// <summary>
    /// Per original edge, the created parts in order from the first group node to the target,
    /// excluding the original edge itself.
    /// </summary>
    private IMapper<Edge, YList<Edge>> edgeParts;
    /// <summary>
    /// Maps every part, including the original edge, to the original edge; TargetDataGetter and
    /// IsSplitPart read it.
    /// </summary>
    private IMapper<Edge, Edge> originalEdges;
    /// <summary>
    /// Maps every part, including the original edge, to the part that ends at the real target.
    /// </summary>
    private IMapper<Edge, Edge> lastParts;
    /// <summary>
    /// Handles returned by MapItemData, kept so Cleanup can restore the data they replaced.
    /// </summary>
    private MapperBase<Edge, object> sourceSplitIdOverride;
    private MapperBase<Edge, object> targetSplitIdOverride;
    private MapperBase<Edge, EdgePortCandidates> targetPortCandidatesOverride;
    private MapperBase<Edge, object> targetGroupIdOverride;
    internal SplitIdSupport(LayoutGraph graph, LayoutGraphGrouping grouping)
    {
      this.graph = graph;
      this.grouping = grouping;
      sourceOffsets = zaldaNia.Utils.Mappers.CreateMapper<SplitIdSupport.OffsetKey, PointD?>();
      targetOffsets = zaldaNia.Utils.Mappers.CreateMapper<SplitIdSupport.OffsetKey, PointD?>();
      splitNodes = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
      edgeParts = zaldaNia.Utils.Mappers.CreateMapper<Edge, YList<Edge>>();
      originalEdges = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
      lastParts = zaldaNia.Utils.Mappers.CreateMapper<Edge, Edge>();
      splitEdges = new YList<Edge>();
    }

    internal void InitializeSplitNodes()
    {
      // Every node gets an entry, so IsSplitNode later reads a definite false for plain nodes.
      foreach (Node node in graph.Nodes)
      {
        splitNodes[node] = grouping.HasChildren(node) && HasSplitEdges(node);
      }
    }

    private bool HasSplitEdges(Node node)
    {
      // Reads the data from the node's own graph context rather than from the stored graph.
      LayoutGraph layoutGraph = node.Graph;
      IMapper<Edge, object> sourceSplitIds = layoutGraph.Context.GetItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey);
      IMapper<Edge, object> targetSplitIds = layoutGraph.Context.GetItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey);
      bool result = false;
      // When both id mappers exist, edges in either direction count; when only one exists, only
      // out-edges (source ids) or in-edges (target ids) are checked.
      if (sourceSplitIds != null && targetSplitIds != null)
      {
        foreach (Edge edge in node.Edges)
        {
          if (sourceSplitIds[edge] != null || targetSplitIds[edge] != null)
          {
            // An edge only counts if the grouping gives its other end a representative under this
            // node.
            if (grouping.GetRepresentative(edge.Opposite(node), node) != null)
            {
              result = true;
            }
          }
        }
      }
      else if (sourceSplitIds != null)
      {
        foreach (Edge edge in node.OutEdges)
        {
          if (sourceSplitIds[edge] != null && grouping.GetRepresentative(edge.Target, node) != null)
          {
            result = true;
          }
        }
      }
      else if (targetSplitIds != null)
      {
        foreach (Edge edge in node.InEdges)
        {
          if (targetSplitIds[edge] != null && grouping.GetRepresentative(edge.Source, node) != null)
          {
            result = true;
          }
        }
      }
      return result;
    }

    internal bool IsSplitNode(Node node)
    {
      // A null node is never a split node.
      return node != null && splitNodes[node];
    }

    internal bool HasSplitId(Edge edge)
    {
      return HasSourceSplitId(edge) || HasTargetSplitId(edge);
    }

    internal bool HasSourceSplitId(Edge edge)
    {
      IMapper<Edge, object> splitIds = graph.Context.GetItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey);
      return splitIds != null && splitIds[edge] != null;
    }

    internal bool HasTargetSplitId(Edge edge)
    {
      IMapper<Edge, object> splitIds = graph.Context.GetItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey);
      return splitIds != null && splitIds[edge] != null;
    }

    /// <summary>
    /// Looks in targetOffsets first, so a part leaving a group node under the same id starts where
    /// the part entering that node ended; a source offset is only the fallback. A null id has no
    /// stored offset.
    /// </summary>
    private PointD? GetSourceOffset(object splitId, Node node)
    {
      if (splitId != null)
      {
        PointD? point = targetOffsets[new SplitIdSupport.OffsetKey(splitId, node)];
        if (!point.HasValue)
        {
          return sourceOffsets[new SplitIdSupport.OffsetKey(splitId, node)];
        }
        return point;
      }

      return null;
    }

    private void SetSourceOffset(object splitId, Node node, PointD offset)
    {
      var key = new SplitIdSupport.OffsetKey(splitId, node);
      sourceOffsets[key] = offset;
    }

    /// <summary>
    /// Mirror of GetSourceOffset: an offset recorded at a source end for this id and node wins over
    /// one recorded at a target end.
    /// </summary>
    private PointD? GetTargetOffset(object splitId, Node node)
    {
      if (splitId != null)
      {
        PointD? point = sourceOffsets[new SplitIdSupport.OffsetKey(splitId, node)];
        if (!point.HasValue)
        {
          return targetOffsets[new SplitIdSupport.OffsetKey(splitId, node)];
        }
        return point;
      }
      return null;
    }

    private void SetTargetOffset(object splitId, Node node, PointD offset)
    {
      var key = new SplitIdSupport.OffsetKey(splitId, node);
      targetOffsets[key] = offset;
    }

    /// <summary>
    /// Returns how many of the node's edges still need free port placement: the full degree for a
    /// non-split node, otherwise the number of edges with no stored offset for their split id at
    /// this node.
    /// </summary>
    internal int CollectPortCandidates(Node node, YList<LayoutPortCandidate> candidates, IMapper<Edge, EdgePortCandidates> sourceCandidates, IMapper<Edge, EdgePortCandidates> targetCandidates)
    {
      IMapper<Edge, object> itemData = graph.Context.GetItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey);
      IMapper<Edge, object> itemData2 = graph.Context.GetItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey);
      int num = 0;
      if (IsSplitNode(node))
      {
        {
          foreach (Edge edge in node.Edges)
          {
            Node source = edge.Source;
            Node target = edge.Target;
            // For an edge with this node at its source, only the source id is used, even when the
            // edge also ends here.
            if (source == node && itemData != null)
            {
              object obj = itemData[edge];
              PointD? sourceOffset = GetSourceOffset(obj, node);
              if (sourceOffset.HasValue)
              {
                PortSides portSides = GetPortSide(source, sourceOffset.Value);
                // The stored offset becomes the only candidate; its side comes from GetPortSide,
                // and the same candidate is also appended to the shared list.
                EdgePortCandidates edgePortCandidates = new EdgePortCandidates().AddFixedCandidate(portSides, sourceOffset, 0.0, null);
                sourceCandidates[edge] = edgePortCandidates;
                candidates.Add(edgePortCandidates.portCandidates[0]);
              }
              else
              {
                num++;
              }
            }
            else if (target == node && itemData2 != null)
            {
              object obj2 = itemData2[edge];
              PointD? targetOffset = GetTargetOffset(obj2, node);
              if (targetOffset.HasValue)
              {
                PortSides portSides2 = GetPortSide(target, targetOffset.Value);
                EdgePortCandidates edgePortCandidates2 = new EdgePortCandidates().AddFixedCandidate(portSides2, targetOffset, 0.0, null);
                targetCandidates[edge] = edgePortCandidates2;
                candidates.Add(edgePortCandidates2.portCandidates[0]);
              }
              else
              {
                num++;
              }
            }
            else
            {
              num++;
            }
          }
        }
        return num;
      }
      return node.Degree;
    }

    /// <summary>
    /// Treats the offset as measured from the node center and snaps it to a side within 0.1. For a
    /// 40 by 20 node, (5, -10) lies on the top border away from the corners, so Top. (20, -10) is a
    /// corner, fails all four checks and gives Any, as does any point off the border.
    /// </summary>
    private PortSides GetPortSide(Node node, PointD offset)
    {
      NodeLayout layout = node.Layout;
      double num = layout.Width * 0.5;
      double num2 = layout.Height * 0.5;
      double x = offset.X;
      double y = offset.Y;
      if (Math.Abs(y + num2) < 0.1 && Math.Abs(x - num) > 0.1 && Math.Abs(x + num) > 0.1)
      {
        return PortSides.Top;
      }
      if (Math.Abs(y - num2) < 0.1 && Math.Abs(x - num) > 0.1 && Math.Abs(x + num) > 0.1)
      {
        return PortSides.Bottom;
      }
      if (Math.Abs(x + num) < 0.1 && Math.Abs(y - num2) > 0.1 && Math.Abs(y + num2) > 0.1)
      {
        return PortSides.Left;
      }
      if (Math.Abs(x - num) < 0.1 && Math.Abs(y - num2) > 0.1 && Math.Abs(y + num2) > 0.1)
      {
        return PortSides.Right;
      }
      return PortSides.Any;
    }

    internal void StoreOffsets()
    {
      IMapper<Edge, object> itemData = graph.Context.GetItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey);
      IMapper<Edge, object> itemData2 = graph.Context.GetItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey);
      // Nothing is stored when neither id mapper is registered; otherwise each end with an id
      // records its current offset, and a later store for the same id and node overwrites the
      // earlier one.
      if (itemData != null || itemData2 != null)
      {
        {
          foreach (Edge edge in graph.Edges)
          {
            object obj = itemData != null ? itemData[edge] : null;
            if (obj != null)
            {
              Node source = edge.Source;
              SetSourceOffset(obj, source, edge.SourcePortOffset);
            }

            object obj2 = itemData2 != null ? itemData2[edge] : null;
            if (obj2 != null)
            {
              Node target = edge.Target;
              SetTargetOffset(obj2, target, edge.TargetPortOffset);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns whether any edge was split. Returns false without wrapping anything when no split-id
    /// data is registered.
    /// </summary>
    internal bool SplitEdges()
    {
      IMapper<Edge, object> itemData = graph.Context.GetItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey);
      IMapper<Edge, object> itemData2 = graph.Context.GetItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey);
      if (itemData == null && itemData2 == null)
      {
        return false;
      }
      // The target data is wrapped before any parts exist; its getters look up originalEdges at
      // call time, so parts created below are seen.
      WrapTargetData();
      IMapper<Edge, object> edgeIdMapper = WrapSourceSplitIds();
      IMapper<Edge, object> edgeIdMapper2 = WrapTargetSplitIds();
      // Re-reads both keys after wrapping, so lookups go through the getters and see the overrides
      // written by SplitEdge.
      IMapper<Edge, object> itemData3 = graph.Context.GetItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey);
      IMapper<Edge, object> itemData4 = graph.Context.GetItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey);
      {
        // Candidates are collected first and split in a second pass, so the graph's edge set is
        // not changed while it is being enumerated.
        foreach (Edge edge in graph.Edges)
        {
          if (NeedsSplit(edge, itemData3, itemData4))
          {
            splitEdges.Add(edge);
          }
        }
      }
      {
        foreach (Edge edge in splitEdges)
        {
          // Reads the original target id here, before SplitEdge overrides this edge's target id
          // with the edge itself.
          SplitEdge(edge, edgeIdMapper, edgeIdMapper2, itemData4[edge]);
        }
      }
      return splitEdges.Count > 0;
    }

    /// <summary>
    /// Needs a split id at either end, different parents for the two ends, and neither end the
    /// parent of the other; an edge between a group and its direct child is left alone.
    /// </summary>
    private bool NeedsSplit(Edge edge, IMapper<Edge, object> sourceSplitIds, IMapper<Edge, object> targetSplitIds)
    {
      Node source = edge.Source;
      Node target = edge.Target;
      Node parent = grouping.GetParent(source);
      Node parent2 = grouping.GetParent(target);
      return (sourceSplitIds[edge] != null || targetSplitIds[edge] != null) && parent != parent2 && parent != target && parent2 != source;
    }

    /// <summary>
    /// Builds the node chain: the source's ancestors going up, then the target's ancestors going
    /// down, each stopping below the nearest common ancestor. For source S in group A and target T
    /// in group B, with A and B under one common ancestor, the chain is A, B. The original edge
    /// becomes S to A, then A to B and B to T are created.
    /// </summary>
    private void SplitEdge(Edge edge, IMapper<Edge, object> sourceSplitIds, IMapper<Edge, object> targetSplitIds, object targetSplitId)
    {
      Node source = edge.Source;
      Node target = edge.Target;
      Node nearestCommonAncestor = grouping.GetNearestCommonAncestor(source, target);
      PointD targetPortOffset = edge.TargetPortOffset;
      YList<Edge> yList = new YList<Edge>();
      YList<Node> yList2 = new YList<Node>();
      YList<Node> yList3 = new YList<Node>();
      Node parent = grouping.GetParent(target);
      while (parent != nearestCommonAncestor)
      {
        // AddFirst reverses the upward walk, so after Splice the target-side groups run downward
        // toward the target.
        yList3.AddFirst(parent);
        parent = grouping.GetParent(parent);
      }
      parent = grouping.GetParent(source);
      while (parent != nearestCommonAncestor)
      {
        yList2.AddLast(parent);
        parent = grouping.GetParent(parent);
      }
      yList2.Splice(yList3);
      if (yList2.Count > 0)
      {
        Node node = source;
        Edge lastPart;
        for (ListCell<Node> listCell = yList2.FirstCell; listCell != null; listCell = listCell.Next)
        {
          Node node2 = listCell.Info;
          if (node != source)
          {
            Edge edge2 = graph.CreateEdge(node, node2, null, RelativePosition.After, null, RelativePosition.After);
            yList.Add(edge2);
            // Inner parts use the original edge object as their split id at both ends, so
            // consecutive parts meet at the same stored offset on each group node.
            sourceSplitIds[edge2] = edge;
            targetSplitIds[edge2] = edge;
          }
          else
          {
            // The original edge is rerouted to the first group node instead of being copied, and
            // keeps its source id and source port offset.
            graph.ChangeEdge(edge, source, node2, null, RelativePosition.After, null, RelativePosition.After);
            targetSplitIds[edge] = edge;
          }
          node = node2;
        }
        if (node != target)
        {
          Edge edge3 = graph.CreateEdge(node, target, null, RelativePosition.After, null, RelativePosition.After);
          yList.Add(edge3);
          sourceSplitIds[edge3] = edge;
          // Only the last part gets the original target id and target port offset; the last part
          // also gets the overrides through TargetDataGetter.
          targetSplitIds[edge3] = targetSplitId;
          edge3.TargetPortOffset = targetPortOffset;
        }
        else
        {
          Edge edge4 = yList.Last;
          targetSplitIds[edge4] = targetSplitId;
          edge4.TargetPortOffset = targetPortOffset;
        }
        lastPart = yList.Last;
        {
          foreach (Edge part in yList)
          {
            originalEdges[part] = edge;
            lastParts[part] = lastPart;
          }
        }
        // The original edge maps to itself, so IsSplitPart and the target getters treat it as a
        // part too.
        originalEdges[edge] = edge;
        lastParts[edge] = lastPart;
        edgeParts[edge] = yList;
      }
    }

    /// <summary>
    /// Returns the overrides mapper, which SplitEdge writes to; the mapped getter prefers an
    /// override and otherwise falls back to the data that was registered before.
    /// </summary>
    private IMapper<Edge, object> WrapSourceSplitIds()
    {
      SplitIdSupport.SourceSplitIdGetter getter = new SplitIdSupport.SourceSplitIdGetter();
      getter.overrides = zaldaNia.Utils.Mappers.CreateMapper<Edge, object>();
      getter.original = graph.Context.GetItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey);
      sourceSplitIdOverride = graph.Context.MapItemData<object>(RecursiveGroupLayout.SourceSplitIdDataKey, new DataGetter<Edge, object>(getter.Get));
      return getter.overrides;
    }

    private IMapper<Edge, object> WrapTargetSplitIds()
    {
      SplitIdSupport.TargetSplitIdGetter getter = new SplitIdSupport.TargetSplitIdGetter();
      getter.overrides = zaldaNia.Utils.Mappers.CreateMapper<Edge, object>();
      getter.original = graph.Context.GetItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey);
      targetSplitIdOverride = graph.Context.MapItemData<object>(RecursiveGroupLayout.TargetSplitIdDataKey, new DataGetter<Edge, object>(getter.Get));
      return getter.overrides;
    }

    /// <summary>
    /// Each key is only wrapped when data is registered for it, so Cleanup only restores what was
    /// replaced.
    /// </summary>
    private void WrapTargetData()
    {
      SplitIdSupport.TargetDataGetter getter = new SplitIdSupport.TargetDataGetter();
      getter.owner = this;
      getter.portCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
      if (getter.portCandidates != null)
      {
        targetPortCandidatesOverride = graph.Context.MapItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey, new DataGetter<Edge, EdgePortCandidates>(getter.GetPortCandidates));
      }
      getter.groupIds = graph.Context.GetItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey);
      if (getter.groupIds != null)
      {
        targetGroupIdOverride = graph.Context.MapItemData<object>(LayoutKeys.TargetEdgeGroupIdDataKey, new DataGetter<Edge, object>(getter.GetGroupId));
      }
    }

    /// <summary>
    /// For each split edge, appends the bends of its parts in chain order, then removes the parts
    /// and reconnects the original edge to the last part's target with that part's target port
    /// offset.
    /// </summary>
    internal void RestoreSplitEdges()
    {
      {
        foreach (Edge edge in splitEdges)
        {
          YList<Edge> yList = edgeParts[edge];
          PointD? point = null;
          Node node = null;
          {
            foreach (Edge part in yList)
            {
              {
                foreach (Bend bend in part.Bends)
                {
                  // Bends are appended after the original edge's own bends, so the merged route
                  // runs from source to target.
                  edge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
                }
              }
              point = part.TargetPortOffset;
              node = part.Target;
              if (edge != part)
              {
                graph.Remove(part);
              }
            }
          }
          graph.ChangeEdge(edge, edge.Source, node, null, RelativePosition.After, null, RelativePosition.After);
          edge.TargetPortOffset = point.Value;
        }
      }
    }

    /// <summary>
    /// The mappers are dropped before the data is restored; after this IsSplitPart returns false
    /// for every edge.
    /// </summary>
    internal void Cleanup()
    {
      sourceOffsets = null;
      targetOffsets = null;
      splitNodes = null;
      splitEdges = null;
      edgeParts = null;
      originalEdges = null;
      lastParts = null;
      if (sourceSplitIdOverride != null)
      {
        sourceSplitIdOverride.Restore();
        sourceSplitIdOverride = null;
      }
      if (targetSplitIdOverride != null)
      {
        targetSplitIdOverride.Restore();
        targetSplitIdOverride = null;
      }
      if (targetPortCandidatesOverride != null)
      {
        targetPortCandidatesOverride.Restore();
        targetPortCandidatesOverride = null;
      }
      if (targetGroupIdOverride != null)
      {
        targetGroupIdOverride.Restore();
        targetGroupIdOverride = null;
      }
    }

    /// <summary>
    /// Later calls to NeedsSplit, SplitEdge and HasSplitEdges use the new hierarchy; the stored
    /// parts and offsets are kept.
    /// </summary>
    internal void SetGrouping(LayoutGraphGrouping grouping)
    {
      this.grouping = grouping;
    }

    /// <summary>
    /// Value key for the offset maps; each lookup builds a new instance, so matching relies on
    /// Equals and GetHashCode comparing the split id and node.
    /// </summary>
    private class OffsetKey
    {
      private readonly object splitId;
      private readonly Node node;

      internal OffsetKey(object splitId, Node node)
      {
        this.splitId = splitId;
        this.node = node;
      }

      public override bool Equals(object obj)
      {
        if (this == obj)
        {
          return true;
        }
        if (obj == null || GetType() != obj.GetType())
        {
          return false;
        }
        OffsetKey other = (OffsetKey)obj;
        // Calls Equals on splitId, so keys are only ever built with a non-null id.
        return splitId.Equals(other.splitId) && node.Equals(other.node);
      }

      public override int GetHashCode()
      {
        return HashCode.Combine(splitId, node);
      }
    }

    private sealed class SourceSplitIdGetter
    {
      public IMapper<Edge, object> overrides;
      public IMapper<Edge, object> original;
      public SourceSplitIdGetter()
      {
      }

      /// <summary>
      /// An override wins; edges without one report the originally registered id, or null if none
      /// was registered.
      /// </summary>
      internal object Get(Edge edge)
      {
        object obj = overrides[edge];
        if (obj != null)
        {
          return obj;
        }
        return original != null ? original[edge] : null;
      }
    }

    private sealed class TargetSplitIdGetter
    {
      public IMapper<Edge, object> overrides;
      public IMapper<Edge, object> original;
      public TargetSplitIdGetter()
      {
      }

      internal object Get(Edge edge)
      {
        object obj = overrides[edge];
        if (obj != null)
        {
          return obj;
        }
        return original != null ? original[edge] : null;
      }
    }

    private sealed class TargetDataGetter
    {
      public SplitIdSupport owner;
      public IMapper<Edge, EdgePortCandidates> portCandidates;
      public IMapper<Edge, object> groupIds;
      public TargetDataGetter()
      {
      }

      /// <summary>
      /// Edges that are not parts pass through unchanged. For a chain, only the last part reports
      /// the original edge's target candidates, and earlier parts, the original edge among them,
      /// report null so their group-node ends stay free.
      /// </summary>
      internal EdgePortCandidates GetPortCandidates(Edge edge)
      {
        Edge edge2 = owner.originalEdges[edge];
        Edge edge3 = owner.lastParts[edge];
        if (edge2 != null)
        {
          if (edge == edge3)
          {
            return portCandidates[edge2];
          }
        }
        else
        {
          return portCandidates[edge];
        }
        return null;
      }

      /// <summary>
      /// Same rule as GetPortCandidates, so the original target group id only applies at the real
      /// target.
      /// </summary>
      internal object GetGroupId(Edge edge)
      {
        Edge edge2 = owner.originalEdges[edge];
        Edge edge3 = owner.lastParts[edge];
        if (edge2 != null)
        {
          if (edge == edge3)
          {
            return groupIds[edge2];
          }
        }
        else
        {
          return groupIds[edge];
        }
        return null;
      }
    }

    internal bool IsSplitPart(Edge edge)
    {
      // Also false once Cleanup has dropped the mapping.
      return originalEdges != null && originalEdges[edge] != null;
    }

    internal void ClearSplitPartBends()
    {
      foreach (Edge edge in splitEdges)
      {
        // The original edge is the first part; the created parts start without bends.
        edge.ClearBends();
      }
    }
  }
}
