using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Processor deletes complex star structures. These structures are formed
	/// by some graphs elements, where each of those elements has a degree of
	/// two and is connected with at least one other element of a structure.
	/// </summary>
	internal sealed class jgXU
	{
		private readonly tggX context;
		private readonly LayoutGraph graph;
		private readonly pgdW tree;
		private Edge currentEdge;

		/// <summary>
		/// Caches the layout graph and hierarchy tree from the context, so later calls see the
		/// graph as it was at construction.
		/// </summary>
		public jgXU(tggX context)
		{
			currentEdge = null;
			this.context = context;
			graph = this.context.GetGraph();
			tree = this.context.GetHierarchy();
		}

		public void IgXn(YList<Edge> edges)
		{
			// Sorting first means edges with higher KggF values are handled before lower ones.
			SortEdges(edges);
			foreach (Edge edge in edges)
			{
				// Stored in a field because JoinEdgesAt passes it to PggV after a join.
				currentEdge = edge;
				// Skips edges that FggJ flags and edges whose KggF value is below one.
				if (!context.FggJ(currentEdge) && context.KggF(currentEdge) >= 1)
				{
					YList<Edge> sequence = context.GetEdgeList(currentEdge);
					if (sequence != null && Gg7f.vg7Z(context, currentEdge))
					{
						hgXH(sequence);
						Gg7f.pg7I(context, currentEdge);
					}
				}
			}
		}

		public void hgXH(YList<Edge> edges)
		{
			foreach (Edge edge in edges)
			{
				zgXK(edge);
			}
		}

		/// <summary>
		/// Removes the edge and its twin. An endpoint that gg7X reports is then merged with its
		/// remaining pair of edges.
		/// </summary>
		public void zgXK(Edge edge)
		{
			Edge twin = context.Bggm(edge);
			Node source = edge.Source;
			Node target = edge.Target;
			Tgda sourceElement = tree.tgdL(source);
			Tgda targetElement = tree.tgdL(target);

			// replace diagonal edges by rectangular join or replace both edges
			if (sourceElement == targetElement.JNDm())
			{
				context.Qg7d(source, edge);
				context.Yggs(target, twin);
				graph.Remove(edge);
				graph.Remove(twin);
				if (context.gg7X(target))
				{
					JoinEdgesAt(target);
				}
			}
			// replace diagonal edges by rectangular join or replace both edges
			else if (targetElement == sourceElement.JNDm())
			{
				context.Qg7d(target, twin);
				context.Yggs(source, edge);
				graph.Remove(edge);
				graph.Remove(twin);
				if (context.gg7X(source))
				{
					JoinEdgesAt(source);
				}
			}
			// replace both edges
			else
			{
				context.Yggs(target, twin);
				context.Yggs(source, edge);
				// Both edges are removed only after Yggs has been called for both endpoints, so
				// each call still finds its edge in the graph.
				graph.Remove(edge);
				graph.Remove(twin);
				if (context.gg7X(source))
				{
					JoinEdgesAt(source);
				}
				if (context.gg7X(target))
				{
					JoinEdgesAt(target);
				}
			}
		}

		/// <summary>
		/// Has an effect only when the node has exactly two outgoing edges; any other degree leaves
		/// the graph unchanged.
		/// </summary>
		private void JoinEdgesAt(Node node)
		{
			if (node.OutDegree == 2)
			{
				Edge first;
				Edge second = context.MggI(node).First;
				Edge secondTwin;
				// Ordering step: whichever outgoing edge MggI lists first, this ensures first
				// comes before second in the sequence.
				if (context.Wggy(second))
				{
					first = context.Bggm(second);
					second = context.PggM(first);
					secondTwin = context.Bggm(second);
				}
				else
				{
					secondTwin = context.Bggm(second);
					first = context.Ngge(second);
				}

				Edge joined;
				Edge joinedTwin;
				Edge original = context.xggu(first);
				YList<Edge> sequence = context.KggR(first);
				context.PggV(original);

				Node joinedSource;
				Node joinedTarget;
				Tgda sourceElement;
				Tgda targetElement;
				fgdu nodeElement;
				// With only two edges left in the sequence, the original edge is reinserted
				// instead of creating a new one. A twin is made with Pggr only when none exists.
				if (sequence.Count == 2)
				{
					joined = original;
					joinedTwin = context.Bggm(joined);
					graph.Reinsert(joined);
					if (joinedTwin != null)
					{
						graph.Reinsert(joinedTwin);
					}
					else
					{
						joinedTwin = context.Pggr(joined);
					}
					context.yggU(joined, false);
				}
				else
				{
					Edge previous = context.Ngge(first);
					Edge next = context.PggM(second);

					// create new diagonal edge
					joined = graph.CreateEdge(first.Source, second.Target, null, RelativePosition.After, null, RelativePosition.After);
					joinedTwin = context.Pggr(joined);

					// replace old diagonal edges in sequence
					ListCell<Edge> cell = sequence.InsertBefore(joined, context.GetEdgeCell(first));
					context.SetEdgeCell(joined, cell);
					sequence.Remove(first);
					sequence.Remove(second);

					// Any wgg8 link on a neighbouring edge that pointed at first or second is
					// redirected to the joined edge.
					if (previous != null)
					{
						if (context.wgg8(first) == previous)
						{
							context.uggx(joined, previous);
						}
						if (context.wgg8(previous) == first)
						{
							context.uggx(previous, joined);
						}
					}
					if (next != null)
					{
						if (context.wgg8(second) == next)
						{
							context.uggx(joined, next);
						}
						if (context.wgg8(next) == second)
						{
							context.uggx(next, joined);
						}
					}

					context.Aggl(joined, original);
				}

				joinedSource = joined.Source;
				joinedTarget = joined.Target;
				sourceElement = tree.tgdL(joinedSource);
				targetElement = tree.tgdL(joinedTarget);

				if (targetElement == sourceElement.JNDm())
				{
					context.lggC(joinedSource, first, joined);
					context.Cg7g(joinedTarget, secondTwin, joinedTwin);
				}
				else if (sourceElement == targetElement.JNDm())
				{
					context.Cg7g(joinedSource, first, joined);
					context.lggC(joinedTarget, secondTwin, joinedTwin);
				}
				else
				{
					context.lggC(joinedSource, first, joined);
					context.lggC(joinedTarget, secondTwin, joinedTwin);
				}

				// The node is taken out of the tree before it is removed from the graph, while
				// tgdL can still resolve it.
				context.PggV(currentEdge);
				nodeElement = tree.tgdL(node);
				tree.tgdQ(nodeElement);
				graph.Remove(node);
			}
		}

		private void SortEdges(YList<Edge> edges)
		{
			edges.Sort(CompareEdges);
		}

		/// <summary>
		/// Compares with the arguments swapped, which gives descending order by KggF.
		/// </summary>
		private int CompareEdges(Edge first, Edge second)
		{
			return W3.IEnumerableExtensions.Compare(context.KggF(second), context.KggF(first));
		}
	}
}
