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
	internal sealed class ComplexStarRemover
	{
		private readonly PlanarEmbeddingData context;
		private readonly LayoutGraph graph;
		private readonly GroupVisitorTree tree;
		private Edge currentEdge;

		/// <summary>
		/// Caches the layout graph and hierarchy tree from the context, so later calls see the
		/// graph as it was at construction.
		/// </summary>
		public ComplexStarRemover(PlanarEmbeddingData context)
		{
			currentEdge = null;
			this.context = context;
			graph = this.context.GetGraph();
			tree = this.context.GetHierarchy();
		}

		public void IgXn(YList<Edge> edges)
		{
			// Sorting first means edges with higher GetCounter values are handled before lower ones.
			SortEdges(edges);
			foreach (Edge edge in edges)
			{
				// Stored in a field because JoinEdgesAt passes it to MarkHandled after a join.
				currentEdge = edge;
				// Skips edges that IsHandled flags and edges whose GetCounter value is below one.
				if (!context.IsHandled(currentEdge) && context.GetCounter(currentEdge) >= 1)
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
		/// Removes the edge and its twin. An endpoint that IsActive reports is then merged with its
		/// remaining pair of edges.
		/// </summary>
		public void zgXK(Edge edge)
		{
			Edge twin = context.GetReverseEdge(edge);
			Node source = edge.Source;
			Node target = edge.Target;
			VisitorNode sourceElement = tree.tgdL(source);
			VisitorNode targetElement = tree.tgdL(target);

			// replace diagonal edges by rectangular join or replace both edges
			if (sourceElement == targetElement.JNDm())
			{
				context.RemoveChildEdge(source, edge);
				context.RemoveNonChildEdge(target, twin);
				graph.Remove(edge);
				graph.Remove(twin);
				if (context.IsActive(target))
				{
					JoinEdgesAt(target);
				}
			}
			// replace diagonal edges by rectangular join or replace both edges
			else if (targetElement == sourceElement.JNDm())
			{
				context.RemoveChildEdge(target, twin);
				context.RemoveNonChildEdge(source, edge);
				graph.Remove(edge);
				graph.Remove(twin);
				if (context.IsActive(source))
				{
					JoinEdgesAt(source);
				}
			}
			// replace both edges
			else
			{
				context.RemoveNonChildEdge(target, twin);
				context.RemoveNonChildEdge(source, edge);
				// Both edges are removed only after RemoveNonChildEdge has been called for both endpoints, so
				// each call still finds its edge in the graph.
				graph.Remove(edge);
				graph.Remove(twin);
				if (context.IsActive(source))
				{
					JoinEdgesAt(source);
				}
				if (context.IsActive(target))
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
				Edge second = context.GetNonChildEdges(node).First;
				Edge secondTwin;
				// Ordering step: whichever outgoing edge GetNonChildEdges lists first, this ensures first
				// comes before second in the sequence.
				if (context.IsReversed(second))
				{
					first = context.GetReverseEdge(second);
					second = context.GetPredecessorEdge(first);
					secondTwin = context.GetReverseEdge(second);
				}
				else
				{
					secondTwin = context.GetReverseEdge(second);
					first = context.GetSuccessorEdge(second);
				}

				Edge joined;
				Edge joinedTwin;
				Edge original = context.GetLinkedEdge(first);
				YList<Edge> sequence = context.GetLinkedEdgeList(first);
				context.MarkHandled(original);

				Node joinedSource;
				Node joinedTarget;
				VisitorNode sourceElement;
				VisitorNode targetElement;
				GraphVisitorNode nodeElement;
				// With only two edges left in the sequence, the original edge is reinserted
				// instead of creating a new one. A twin is made with CreateReverseEdge only when none exists.
				if (sequence.Count == 2)
				{
					joined = original;
					joinedTwin = context.GetReverseEdge(joined);
					graph.Reinsert(joined);
					if (joinedTwin != null)
					{
						graph.Reinsert(joinedTwin);
					}
					else
					{
						joinedTwin = context.CreateReverseEdge(joined);
					}
					context.SetHasEdgeList(joined, false);
				}
				else
				{
					Edge previous = context.GetSuccessorEdge(first);
					Edge next = context.GetPredecessorEdge(second);

					// create new diagonal edge
					joined = graph.CreateEdge(first.Source, second.Target, null, RelativePosition.After, null, RelativePosition.After);
					joinedTwin = context.CreateReverseEdge(joined);

					// replace old diagonal edges in sequence
					ListCell<Edge> cell = sequence.InsertBefore(joined, context.GetEdgeCell(first));
					context.SetEdgeCell(joined, cell);
					sequence.Remove(first);
					sequence.Remove(second);

					// Any GetPartnerEdge link on a neighbouring edge that pointed at first or second is
					// redirected to the joined edge.
					if (previous != null)
					{
						if (context.GetPartnerEdge(first) == previous)
						{
							context.SetPartnerEdge(joined, previous);
						}
						if (context.GetPartnerEdge(previous) == first)
						{
							context.SetPartnerEdge(previous, joined);
						}
					}
					if (next != null)
					{
						if (context.GetPartnerEdge(second) == next)
						{
							context.SetPartnerEdge(joined, next);
						}
						if (context.GetPartnerEdge(next) == second)
						{
							context.SetPartnerEdge(next, joined);
						}
					}

					context.SetLinkedEdge(joined, original);
				}

				joinedSource = joined.Source;
				joinedTarget = joined.Target;
				sourceElement = tree.tgdL(joinedSource);
				targetElement = tree.tgdL(joinedTarget);

				if (targetElement == sourceElement.JNDm())
				{
					context.ReplaceNonChildEdge(joinedSource, first, joined);
					context.ReplaceChildEdge(joinedTarget, secondTwin, joinedTwin);
				}
				else if (sourceElement == targetElement.JNDm())
				{
					context.ReplaceChildEdge(joinedSource, first, joined);
					context.ReplaceNonChildEdge(joinedTarget, secondTwin, joinedTwin);
				}
				else
				{
					context.ReplaceNonChildEdge(joinedSource, first, joined);
					context.ReplaceNonChildEdge(joinedTarget, secondTwin, joinedTwin);
				}

				// The node is taken out of the tree before it is removed from the graph, while
				// tgdL can still resolve it.
				context.MarkHandled(currentEdge);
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
		/// Compares with the arguments swapped, which gives descending order by GetCounter.
		/// </summary>
		private int CompareEdges(Edge first, Edge second)
		{
			return W3.IEnumerableExtensions.Compare(context.GetCounter(second), context.GetCounter(first));
		}
	}
}
