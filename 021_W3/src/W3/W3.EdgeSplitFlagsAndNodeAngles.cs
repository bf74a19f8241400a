/*
 * Keeps per-edge data in step when edges are split or merged, and divides the out-edges around
 * each node into angle groups. E2D6 copies two flags and an integer from an edge and its reverse
 * onto the pieces of a split, or from the first piece onto a merged edge, while end marks stay
 * only at the outer ends. V2jg needs its representation from x2jN and its port data from x2jm
 * before f2j7 runs. f2j7 then picks a start edge per node, walks the out-edges in cyclic order,
 * cuts them where the shape label changes, and gives each group a side count and a cost.
 */
namespace W3
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;
	using System.Linq;

	internal sealed class E2D6 : IEdgeChangeListener 
	{
		private readonly IMapper<Edge, bool> primaryFlags;
		private readonly IMapper<Edge, bool> endMarks;
		private readonly IMapper<Edge, bool> secondaryFlags;
		private readonly IMapper<Edge, int> edgeValues;
		/// <summary>
		/// Supplies GetReverse, which pairs each edge with its opposite-direction twin; the
		/// handlers below write each value to an edge and to that twin.
		/// </summary>
		private readonly PlanarizationInfo reversal;

		public E2D6(PlanarizationInfo reversal, IMapper<Edge,bool> primaryFlags, IMapper<Edge,bool> secondaryFlags, IMapper<Edge, bool> endMarks, IMapper<Edge, int> edgeValues)
		{
			this.primaryFlags = primaryFlags;
			this.secondaryFlags = secondaryFlags;
			this.endMarks = endMarks;
			this.edgeValues = edgeValues;
			this.reversal = reversal;
		}

		/// <summary>
		/// Split handler: the original's flags go to every part and its reverse's flags to every
		/// part's reverse, and the integer value is the same in both directions. The original's end
		/// mark lands on parts[0] and the reverse's on the reverse of the last part, so marks stay
		/// at the outer ends.
		/// </summary>
		public void ANik(Edge original, Edge[] parts)
		{
			bool primary = primaryFlags[original];
			bool secondary = secondaryFlags[original];
			bool marked = endMarks[original];
			int value = edgeValues[original];
			
			Edge reverse = reversal.GetReverse(original);
			// Without a reverse edge, the reverse flags and mark default to false.
			bool reversePrimary;
			if (reverse != null)
				reversePrimary = primaryFlags[reverse];
			else
				reversePrimary = false;
			bool reverseSecondary;
			if (reverse != null)
				reverseSecondary = secondaryFlags[reverse];
			else
				reverseSecondary = false;
			bool reverseMarked;
			if (reverse != null)
				reverseMarked = endMarks[reversal.GetReverse(original)];
			else
				reverseMarked = false;
			// After the loop this holds the reverse of the last part, which is where the reverse
			// end mark goes.
			Edge lastReverse = null;
			for (int index = 0; index < parts.Length; index++)
			{
				Edge part = parts[index];
				lastReverse = reversal.GetReverse(part);
				primaryFlags[part] = primary;
				primaryFlags[lastReverse] = reversePrimary;
				secondaryFlags[part] = secondary;
				secondaryFlags[lastReverse] = reverseSecondary;
				edgeValues[part] = value;
				edgeValues[lastReverse] = value;
			}
			if (reverseMarked)
				endMarks[lastReverse] = true;
			if (marked)
				endMarks[parts[0]] = true;
		}

		/// <summary>
		/// Merge handler: a mark on any part in either direction marks the merged edge in that
		/// direction. Flags and value come from parts[0] and its reverse alone, so values on later
		/// parts are dropped.
		/// </summary>
		public void nNih(Edge[] parts, Edge merged)
		{
			bool anyMarked = false;
			bool anyReverseMarked = false;
			for (int index = 0; index < parts.Length; index++)
			{
				Edge part = parts[index];
				Edge partReverse = reversal.GetReverse(part);
				if (endMarks[part])
					anyMarked = true;
				if (endMarks[partReverse])
					anyReverseMarked = true;
			}
			if (anyMarked)
				endMarks[merged] = true;
			if (anyReverseMarked)
				endMarks[reversal.GetReverse(merged)] = true;
			bool primary = primaryFlags[parts[0]];
			bool secondary = secondaryFlags[parts[0]];
			int value = edgeValues[parts[0]];
			Edge firstReverse = reversal.GetReverse(parts[0]);
			bool reversePrimary = primaryFlags[firstReverse];
			bool reverseSecondary = secondaryFlags[firstReverse];
			Edge mergedReverse = reversal.GetReverse(merged);
			primaryFlags[merged] = primary;
			primaryFlags[mergedReverse] = reversePrimary;
			secondaryFlags[merged] = secondary;
			secondaryFlags[mergedReverse] = reverseSecondary;
			edgeValues[merged] = value;
			edgeValues[mergedReverse] = value;
		}
		/// <summary>
		/// Both face callbacks leave the stored edge data untouched.
		/// </summary>
		public void DNiV(Edge edge, Face[] first, Face[] second)
		{
		}
		public void TNip(Edge edge, Face[] first, Face[] second)
		{
		}
	}

internal class V2jg
  {
    protected LayoutGraph graph;
    protected OrthogonalRepresentation context;
    protected F2Tn portInfo;
    public V2jg()
    {
    }
    /// <summary>
    /// Stores the representation and takes the graph from it; both fields are read by f2j7.
    /// </summary>
    [SpecialName]
    public void x2jN(OrthogonalRepresentation value)
    {
      this.context = value;
      this.graph = value.GetGraph();
    }
    [SpecialName]
    public void x2jm(F2Tn value)
    {
      this.portInfo = value;
    }
    /// <summary>
    /// Writes, for each node, the list of angle groups that lie between consecutive boundary edges
    /// in cyclic out-edge order, beginning at the chosen start edge.
    /// </summary>
    public void f2j7(IMapper<Node, YList<NodeAngle>> result)
    {
      // Reverse shapes of non-inserted shaped edges are updated before any label is read below.
      foreach (Edge edge in this.graph.Collect_All_Edges())
      {
        if (!this.context.IsInsertedEdge(edge) && this.context.GetShape(edge) != null)
          this.context.UpdateReverseShape(edge);
      }
      foreach (Node node in this.graph.Nodes)
      {
        Edge firstCandidate = this.portInfo.GetFirstOutgoing(node);
        Edge secondCandidate = this.portInfo.GetFirstIncoming(node);
        Edge startEdge = (Edge) null;
        // The start edge is taken from A2Tc, then G2T9, then on dummy nodes the first shaped
        // out-edge. Without one, the node gets an empty group list.
        if (firstCandidate != null)
        {
          startEdge = firstCandidate;
        }
        else
        {
          if (secondCandidate != null)
          {
            startEdge = secondCandidate;
          }
          else
          {
            if (this.context.IsDummy(node))
            {
              // The null check on startEdge keeps the first shaped out-edge and skips later ones.
              foreach (Edge outEdge in node.OutEdges)
              {
                if (this.context.GetShape(outEdge) != null)
                {
                  if (startEdge == null)
                    startEdge = outEdge;
                }
              }
            }
          }
        }
        YList<NodeAngle> groups = new YList<NodeAngle>();
        if (startEdge != null)
        {
          ICursor<Edge> edges = node.GetOutEdgeCursor(null);
          this.MoveTo(edges, startEdge);
          // Collecting turns the cursor a full circle, so it is moved back to the start edge
          // before grouping.
          YList<Edge> boundaries = this.CollectBoundaries(edges);
          NodeAngle group;
          Edge previousBoundary = boundaries.First;
          this.MoveTo(edges, startEdge);
          // Each group runs from the previous boundary through the next one, both included, so
          // neighbouring groups share a boundary edge. With boundaries a,b,d,e,a the groups are
          // [a,b], [b,c,d], [d,e] and [e,a].
          foreach (Edge boundary in (IEnumerable<Edge>) boundaries.Skip<Edge>(1))
          {
            group = new NodeAngle();
            group.AddEdge(edges.Current);
            do
            {
              mXNt.QXNq<Edge>(edges);
              group.AddEdge(edges.Current);
            }
            while (edges.Current != boundary);
            int steps = this.CountSteps(previousBoundary, boundary, startEdge);
            group.SetAngle(steps);
            if (this.context.IsDummy(node))
            {
              // On dummy nodes, groups whose boundaries lie on adjacent sides get weight 500 and
              // all others 0. On any other node every group gets 5000.
              if (steps == 0)
                group.SetCost(new int?(500));
              else
                group.SetCost(new int?(0));
            }
            else
            {
              group.SetCost(new int?(5000));
            }
            groups.Add(group);
            previousBoundary = boundary;
          }
        }
        result[node] = groups;
      }
    }

    /// <summary>
    /// Walks once around from the cursor's edge and returns that edge, then the first and last edge
    /// of each run of equal shape labels, then that edge again. Unlabelled edges are passed over,
    /// so they fall into the group of the gap. Example: labels a=X, b=X, c=none, d=Y, e=Y give
    /// a,b,d,e,a.
    /// </summary>
    private YList<Edge> CollectBoundaries(ICursor<Edge> cursor)
    {
      YList<Edge> boundaries = new YList<Edge>();
      Edge first = cursor.Current;
      boundaries.Add(first);
      mXNt.QXNq<Edge>(cursor);
      Edge lastLabelled = first;
      Edge groupStart = first;
      while (cursor.Current != first)
      {
        Edge current = cursor.Current;
        string label = this.context.GetShape(current);
        if (label != null)
        {
          // A label change closes the current run at its last labelled edge, unless the run holds
          // only one edge, and opens a new run here.
          if (!this.context.GetShape(groupStart).Equals(label))
          {
            if (lastLabelled != groupStart)
              boundaries.Add(lastLabelled);
            boundaries.Add(current);
            groupStart = current;
          }
          lastLabelled = current;
        }
        mXNt.QXNq<Edge>(cursor);
      }
      if (lastLabelled != groupStart)
        boundaries.Add(lastLabelled);
      boundaries.Add(first);
      return boundaries;
    }
    /// <summary>
    /// Advances the cursor until it sits on target; a full turn without a match throws
    /// ArgumentException.
    /// </summary>
    private void MoveTo(ICursor<Edge> cursor, Edge target)
    {
      Edge start = cursor.Current;
      do
      {
        if (cursor.Current == target)
          return;
        mXNt.QXNq<Edge>(cursor);
      }
      while (cursor.Current != start);
      throw new ArgumentException("edge is not in EdgeCursor");
    }

    /// <summary>
    /// Counts the counter-clockwise quarter turns that bring to's side onto from's side, minus one:
    /// equal sides give -1, one turn gives 0, three turns give 2. When the sides match and to is
    /// the start edge, the group closes the full circle and counts 3.
    /// </summary>
    private int CountSteps(Edge from, Edge to, Edge startEdge)
    {
      OrthogonalDirection fromSide = this.context.GetFirstDirection(from);
      OrthogonalDirection toSide = this.context.GetFirstDirection(to);
      int steps = -1;
      while (fromSide != toSide)
      {
        toSide = toSide.TurnCounterClockwise();
        ++steps;
      }
      if (steps == -1 && to == startEdge)
        steps = 3;
      return steps;
    }
  }
}
