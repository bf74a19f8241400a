/*
 * Chooses, for each end of an edge, one port candidate from the candidates set on that edge end or
 * on its node, and for concrete choices writes the candidate's offset onto the edge. A
 * PortCandidateAssigner caches one PortCandidateIterator per node, and an end at a group proxy
 * uses the group node's iterator. Each iterator tracks the capacity left on the node's candidates,
 * so choices made for earlier edge ends limit later ones. Selection prefers the lowest cost and
 * keeps an earlier selection when candidates are compatible with the edge's current offset. A
 * non-concrete winner is given a side: bottom at the source, top at the target.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Hierarchical
{
  /// <summary>
  /// A helper class that provides methods to select the correct port candidate for a given edge.
  /// </summary>
  class PortCandidateAssigner
  {
    /// <summary>
    /// Supplies each edge's earlier selections and edge-end candidate lists, and each node's type
    /// and group node.
    /// </summary>
    readonly HierarchicalLayoutContext nfLayoutContext;

    /// <summary>
    /// May be null; then only candidates set on edge ends are considered.
    /// </summary>
    readonly IMapper<Node, NodePortCandidates> nodePortCandidatesDP;

    /// <summary>
    /// Filled lazily and never cleared, so capacity used for one edge end stays used for the
    /// lifetime of this assigner.
    /// </summary>
    readonly Dictionary<Node, PortCandidateIterator> iterators = new Dictionary<Node, PortCandidateIterator>();


    public PortCandidateAssigner(HierarchicalLayoutContext nfLayoutContext,
        IMapper<Node, NodePortCandidates> nodePortCandidatesDP)
    {
      this.nfLayoutContext = nfLayoutContext;
      this.nodePortCandidatesDP = nodePortCandidatesDP;
    }

    /// <summary>
    /// Resolves the owning node's cached iterator and lets it choose. The choice is recorded
    /// through the item factory only when a layout context is given and a candidate was found. Any
    /// offset written to the edge happens inside the iterator either way.
    /// </summary>
    public LayoutPortCandidate AssignPortCandidateForEdge(
        Edge edge,
        HierarchicalLayoutContext layoutContext,
        bool forSource)
    {
      Node owner = forSource ? edge.Source : edge.Target;
      PortCandidateIterator it = GetPortCandidateIterator(owner);
      LayoutPortCandidate candidate = SelectPortCandidate(edge, it, forSource);
      if (candidate != null && layoutContext != null)
      {
        layoutContext.ItemFactory.SetSelectedPortCandidate(edge, forSource, candidate);
      }

      return candidate;
    }


    /// <summary>
    /// Same selection without recording it in a layout context.
    /// </summary>
    public LayoutPortCandidate AssignPortCandidateForEdge(Edge edge, bool forSource)
    {
      return AssignPortCandidateForEdge(edge, null, forSource);
    }

    /// <summary>
    /// Counts only the edge end's own list; candidates defined on the node do not make this true.
    /// </summary>
    internal bool HasFixedPortCandidates(Edge edge, bool forSource)
    {
      HierarchicalLayoutEdgeContext edgeContext = nfLayoutContext.GetEdgeContext(edge);
      EdgePortCandidates candidates = forSource ? edgeContext.SourcePortCandidates : edgeContext.TargetPortCandidates;
      return candidates != null && candidates.CandidateCount() != 0;
    }

    private bool HasPortCandidates(Node node)
    {
      return nodePortCandidatesDP != null && nodePortCandidatesDP[node] != null;
    }

    /// <summary>
    /// A node entry counts even if it holds no candidates; only a null provider or a null entry
    /// makes the node side false.
    /// </summary>
    public bool HasModifiablePortCandidates(Edge edge, bool forSource)
    {
      if (HasFixedPortCandidates(edge, forSource))
      {
        return true;
      }
      Node owner = forSource ? edge.Source : edge.Target;
      return HasPortCandidates(owner);
    }


    /// <summary>
    /// An end at a ProxyForEdgeAtGroup node is left alone. An end with no candidates anywhere is
    /// skipped, so no iterator is created for its node.
    /// </summary>
    public void AssignPortCandidatesForEdge(Edge edge, HierarchicalLayoutContext layoutContext)
    {
      if (nfLayoutContext.GetNodeContext(edge.Source).Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
      {
        if (HasModifiablePortCandidates(edge, true))
        {
          AssignPortCandidateForEdge(edge, layoutContext, true);
        }
      }

      if (nfLayoutContext.GetNodeContext(edge.Target).Type != HierarchicalLayoutNodeType.ProxyForEdgeAtGroup)
      {
        if (HasModifiablePortCandidates(edge, false))
        {
          AssignPortCandidateForEdge(edge, layoutContext, false);
        }
      }
    }

    private PortCandidateIterator GetPortCandidateIterator(Node node)
    {
      HierarchicalLayoutNodeContext nodeContext = nfLayoutContext.GetNodeContext(node);
      // Proxy nodes resolve to their group node, so every edge end routed here through a proxy
      // draws from the group's shared capacity.
      Node owner = nodeContext.Type == HierarchicalLayoutNodeType.ProxyForEdgeAtGroup ? nodeContext.GroupNode : node;
      PortCandidateIterator cached;
      if (iterators.TryGetValue(owner, out cached))
      {
        return cached;
      }
      if (nodePortCandidatesDP != null)
      {
        NodePortCandidates nodePortCandidates = nodePortCandidatesDP[owner];
        if (nodePortCandidates != null)
        {
          return iterators[owner] = new PortCandidateIterator(this, nodePortCandidates);
        }
      }
      // Nodes without candidates also get a cached, empty iterator, so a provider entry that
      // appears later for that node is not picked up.
      return iterators[owner] = new PortCandidateIterator(this);
    }

    private LayoutPortCandidate SelectPortCandidate(Edge edge, PortCandidateIterator it, bool forSource)
    {
      return it.SelectPortCandidate(edge, forSource);
    }

    class PortCandidateIterator
    {
      /// <summary>
      /// Built once for each node and kept by GetPortCandidateIterator, so used-up capacity is
      /// carried over from one edge end to the next.
      /// </summary>
      readonly YList<CapacityBoundPortCandidate> assignableCandidates = new YList<CapacityBoundPortCandidate>();
      readonly Dictionary<LayoutPortCandidate, CapacityBoundPortCandidate> candidateMapping =
        new Dictionary<LayoutPortCandidate, CapacityBoundPortCandidate>();
      readonly PortCandidateAssigner owner;

      public PortCandidateIterator(PortCandidateAssigner a)
        : this(a, null)
      {
      }

      internal PortCandidateIterator(PortCandidateAssigner a, NodePortCandidates nodePortCandidates)
      {
        owner = a;
        if (nodePortCandidates != null)
        {
          foreach (LayoutPortCandidate lp in nodePortCandidates.Candidates)
          {
            CapacityBoundPortCandidate bp = new CapacityBoundPortCandidate(lp);
            assignableCandidates.Add(bp);
            candidateMapping[lp] = bp;
          }
          // The sort makes GetAssignableCandidates yield node candidates cheapest first; exhausted
          // entries are later removed from this list.
          assignableCandidates.Sort(GetComparer());
        }
      }

      internal LayoutPortCandidate SelectPortCandidate(Edge edge, bool forSource)
      {
        LayoutPortCandidate candidate = GetSelectedPortCandidate(edge, forSource);
        // This current edge offset, not the earlier candidate's own offset, is what compatible
        // candidates must match.
        PointD selectedOffset = forSource ? edge.SourcePortOffset : edge.TargetPortOffset;

        EdgePortCandidates candidates = GetPortCandidatesForEdgeEnd(edge, forSource);
        if (candidates != null && candidates.CandidateCount() != 0)
        {
          // Without an earlier selection every candidate passes; with one, only those accepted by
          // ArePortCandidatesCompatible remain.
          ICollection<LayoutPortCandidate> assignableCandidateCollection = GetCandidatesForEdgeEnd(candidates, candidate, selectedOffset);
          // CollectionUtil.K7e is applied to the filtered hard spots; when it holds, an already selected
          // candidate is returned unchanged and no offset is written to the edge.
          if (W3.CollectionUtil.K7e(assignableCandidateCollection))
          {
            if (candidate != null)
            {
              return candidate;
            }
            LayoutPortCandidate tempCandidate = GetAdjustedPortCandidate(
                GetPortCandidateForGroupBorder(candidates, edge, forSource) ??
                GetBestPortCandidate(assignableCandidateCollection), forSource);
            RegisterAdjustedPortCandidates(tempCandidate, edge, forSource);
            return tempCandidate;
          }
          // Reached only when the check above fails; an earlier selection skips the group-border
          // path and goes straight to cost selection.
          if (candidate == null)
          {
            LayoutPortCandidate candidateForGroupBorder = GetPortCandidateForGroupBorder(candidates, edge, forSource);
            if (candidateForGroupBorder != null)
            {
              return candidateForGroupBorder;
            }
          }
          // GetBestPortCandidate can return null here, for example when every compatible candidate
          // is at zero capacity; then the earlier selection is kept.
          LayoutPortCandidate bestCandidate = GetBestPortCandidate(assignableCandidateCollection);
          if (bestCandidate == null)
          {
            return candidate;
          }
          LayoutPortCandidate finalCandidate = GetAdjustedPortCandidate(bestCandidate, forSource);
          RegisterAdjustedPortCandidates(finalCandidate, edge, forSource);
          return finalCandidate;
        }
        // With no candidates on the edge end or its node, the earlier selection, possibly null, is
        // returned and no capacity is used.
        return candidate;
      }

      /// <summary>
      /// Acts only when the edge end has its own list. It intersects that list with the node
      /// candidates that still have capacity, takes the cheapest, consumes its capacity and writes
      /// its offset.
      /// </summary>
      private LayoutPortCandidate GetPortCandidateForGroupBorder(EdgePortCandidates candidates, Edge e, bool forSource)
      {
        if (owner.HasFixedPortCandidates(e, forSource))
        {
          ICollection<LayoutPortCandidate> assignableCandidates = GetAssignableCandidates(candidates);
          LayoutPortCandidate tempCandidate = GetBestPortCandidate(assignableCandidates);
          if (tempCandidate != null)
          {
            LayoutPortCandidate adjustedCandidate = GetAdjustedPortCandidate(tempCandidate, forSource);
            RegisterAdjustedPortCandidates(adjustedCandidate, e, forSource);
            return adjustedCandidate;
          }
        }
        return null;
      }

      private LayoutPortCandidate GetSelectedPortCandidate(Edge edge, bool source)
      {
        if (!source)
        {
          return owner.nfLayoutContext.GetEdgeContext(edge).SelectedTargetPortCandidate;
        }
        return owner.nfLayoutContext.GetEdgeContext(edge).SelectedSourcePortCandidate;
      }

      /// <summary>
      /// Reads the portCandidates field directly rather than going through CandidateCount.
      /// </summary>
      private ICollection<LayoutPortCandidate> GetCandidatesForEdgeEnd(EdgePortCandidates candidates, LayoutPortCandidate definedCandidate, PointD definedPoint)
      {
        ICollection<LayoutPortCandidate> toReturn = new List<LayoutPortCandidate>();
        foreach (LayoutPortCandidate candidate in candidates.portCandidates)
        {
          if (definedCandidate == null || ArePortCandidatesCompatible(candidate, definedCandidate, definedPoint))
          {
            toReturn.Add(candidate);
          }
        }

        return toReturn;
      }

      /// <summary>
      /// An empty assignable list means the node had no candidates or all were used up; then the
      /// edge's whole list is returned as is. Otherwise only edge candidates still held by the node
      /// are returned, in sorted order. If the edge lists A, B, C and the node still holds C and B,
      /// with C cheaper, the result is C, B.
      /// </summary>
      private ICollection<LayoutPortCandidate> GetAssignableCandidates(EdgePortCandidates candidates)
      {
        var result = new List<LayoutPortCandidate>();
        if (assignableCandidates.Count == 0)
        {
          return candidates.portCandidates;
        }
        var candidateSet = new HashSet<LayoutPortCandidate>(candidates.portCandidates);
        foreach (CapacityBoundPortCandidate bc in assignableCandidates)
        {
          LayoutPortCandidate candidate = bc.PortCandidate;
          if (candidateSet.Contains(candidate))
          {
            result.Add(candidate);
          }

        }
        return result;
      }

      /// <summary>
      /// A non-concrete earlier candidate accepts every candidate. A concrete one requires a
      /// concrete candidate at exactly the edge's current offset. That candidate's side, taken for
      /// downward flow, must also equal the earlier candidate's Side. A non-concrete candidate
      /// therefore always fails against a concrete earlier selection.
      /// </summary>
      private static bool ArePortCandidatesCompatible(LayoutPortCandidate candidate, LayoutPortCandidate definedCandidate, PointD definedPoint)
      {
        PortSides candidateSide = candidate.GetSideForFlow(HierarchicalLayout.DIR_DOWN);
        PointD candidateOffset = candidate.IsConcrete ? candidate.Offset : PointD.Origin;
        return (!definedCandidate.IsConcrete || (candidate.IsConcrete && candidateOffset == definedPoint)) && (!definedCandidate.IsConcrete || candidateSide == definedCandidate.Side);
      }

      /// <summary>
      /// Maximises -Cost, so the lowest cost wins, and on ties the first in collection order wins.
      /// Candidates without a wrapper, such as edge-only ones, are never limited or counted. A cost
      /// of double.MaxValue, positive infinity or NaN never beats the start value, so such a
      /// candidate is never chosen. Example: costs 1 (capacity 2) and 2 (capacity 1) yield 1, 1,
      /// then 2, then null.
      /// </summary>
      private LayoutPortCandidate GetBestPortCandidate(ICollection<LayoutPortCandidate> candidates)
      {
        LayoutPortCandidate result = null;
        double bestCost = double.MinValue;
        foreach (LayoutPortCandidate candidate in candidates)
        {
          CapacityBoundPortCandidate bc;
          candidateMapping.TryGetValue(candidate, out bc);
          if (bc == null || bc.Capacity > 0)
          {
            double candidateCost = -candidate.Cost;
            if (candidateCost > bestCost)
            {
              bestCost = candidateCost;
              result = candidate;
            }
          }
        }
        CapacityBoundPortCandidate bestCandidate = null;
        if (result != null)
        {
          candidateMapping.TryGetValue(result, out bestCandidate);
        }
        if (bestCandidate != null)
        {
          --bestCandidate.Capacity;
          if (bestCandidate.Capacity <= 0)
          {
            // The mapping keeps the wrapper, so the Capacity > 0 test above still excludes the
            // exhausted candidate.
            assignableCandidates.Remove(bestCandidate);
          }
        }
        return result;
      }

      /// <summary>
      /// Holds a mutable copy of the candidate's capacity, so counting down never touches the
      /// LayoutPortCandidate itself.
      /// </summary>
      class CapacityBoundPortCandidate
      {
        readonly LayoutPortCandidate candidate;
        /// <summary>
        /// A starting value of zero or less means the candidate can never be chosen, though it
        /// stays in the assignable list.
        /// </summary>
        public int Capacity;

        public CapacityBoundPortCandidate(LayoutPortCandidate candidate)
        {
          this.candidate = candidate;
          Capacity = candidate.Capacity;
        }

        public LayoutPortCandidate PortCandidate => candidate;
      }

      private static readonly Comparison<CapacityBoundPortCandidate> COMPARISON = CompareCapacityBoundPortCandidates;
      /// <summary>
      /// Builds a new comparer on each call around the one shared delegate.
      /// </summary>
      private static IComparer<CapacityBoundPortCandidate> GetComparer()
      {
        return Comparer<CapacityBoundPortCandidate>.Create(COMPARISON);
      }

      /// <summary>
      /// Orders by cost, then by side value, then by offset along the side: Top by X ascending,
      /// Bottom by X descending, Right by Y ascending, any other side by Y descending. Offsets are
      /// compared here whether or not the candidates are concrete.
      /// </summary>
      private static int CompareCapacityBoundPortCandidates(CapacityBoundPortCandidate o1, CapacityBoundPortCandidate o2)
      {
        LayoutPortCandidate lp1 = o1.PortCandidate;
        LayoutPortCandidate lp2 = o2.PortCandidate;
        int result = lp1.Cost.CompareTo(lp2.Cost);
        if (result != 0)
        {
          return result;
        }
        PortSides side1 = lp1.Side;
        PortSides side2 = lp2.Side;
        int sideResult = Comparer<PortSides>.Default.Compare(side1, side2);
        if (sideResult != 0)
        {
          return sideResult;
        }
        if (side1 == PortSides.Top)
        {
          return lp1.Offset.X.CompareTo(lp2.Offset.X);
        }
        if (side1 == PortSides.Bottom)
        {
          return lp2.Offset.X.CompareTo(lp1.Offset.X);
        }
        if (side1 == PortSides.Right)
        {
          return lp1.Offset.Y.CompareTo(lp2.Offset.Y);
        }
        return lp2.Offset.Y.CompareTo(lp1.Offset.Y);
      }

      /// <summary>
      /// The edge end's own non-empty list takes precedence. Otherwise the node's candidates are
      /// copied into a new EdgePortCandidates on every call. This uses the edge's actual end node,
      /// not the group node that GetPortCandidateIterator switches to for proxies.
      /// </summary>
      private EdgePortCandidates GetPortCandidatesForEdgeEnd(Edge edge, bool forSource)
      {
        HierarchicalLayoutEdgeContext context = owner.nfLayoutContext.GetEdgeContext(edge);
        EdgePortCandidates candidates = forSource ? context.SourcePortCandidates : context.TargetPortCandidates;
        if (candidates == null || candidates.CandidateCount() == 0)
        {
          Node node = forSource ? edge.Source : edge.Target;
          NodePortCandidates pc = GetNodePortCandidates(node, owner.nodePortCandidatesDP);
          if (pc != null)
          {
            candidates = new EdgePortCandidates();
            foreach (LayoutPortCandidate lpc in pc.Candidates)
            {
              candidates.AddCandidate(lpc);
            }
          }
        }
        return candidates;
      }

      private NodePortCandidates GetNodePortCandidates(Node node,
          IMapper<Node, NodePortCandidates> dataProvider)
      {
        if (dataProvider != null)
        {
          return dataProvider[node];
        }
        return null;
      }
    }

    /// <summary>
    /// A non-concrete candidate carries no usable offset, so the edge's current offset is left
    /// unchanged.
    /// </summary>
    static internal void RegisterAdjustedPortCandidates(LayoutPortCandidate candidate, Edge edge, bool forSourceEdgeEnd)
    {
      if (!candidate.IsConcrete)
      {
        return;
      }
      if (forSourceEdgeEnd)
      {
        edge.SourcePortOffset = candidate.Offset;
      }
      else
      {
        edge.TargetPortOffset = candidate.Offset;
      }
    }

    /// <summary>
    /// Concrete candidates pass through unchanged; any other is given a fixed side, bottom for a
    /// source end and top for a target end.
    /// </summary>
    static internal LayoutPortCandidate GetAdjustedPortCandidate(LayoutPortCandidate candidate, bool forSource)
    {
      if (candidate.IsConcrete)
      {
        return candidate;
      }
      PortSides newSide = forSource ? PortSides.Bottom : PortSides.Top;
      return candidate.WithSide(newSide);
    }
  }
}
