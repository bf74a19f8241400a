/*
 * Finds, around candidate nodes, pairs of neighbours reached through consecutive qualifying
 * out-edges, and joins each pair with an edge when both border one face. CollectTriples must run
 * first, because InsertConnectingEdges only reads the triples it stores. Existing or created
 * connecting edges are set in the given edge map. Each created edge is registered with the
 * planarization data, splits its face and is returned.
 */
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class NeighborConnector
	{
		/// <summary>
		/// Holds a centre node and two of its neighbours, fixed at construction.
		/// </summary>
		internal sealed class NodeTriple
		{
			private readonly Node center;

			private readonly Node first;

			private readonly Node second;

			internal NodeTriple(Node node, Node node2, Node node3)
			{
				center = node;
				first = node2;
				second = node3;
			}

			public Node GetCenter()
			{
				return center;
			}

			public Node GetFirst()
			{
				return first;
			}

			public Node GetSecond()
			{
				return second;
			}
		}

		private readonly IMapper<Node, bool> candidateNodes;

		private readonly List<NodeTriple> triples;

		private readonly F2Tn edgeData;

		private readonly IMapper<Edge, bool> connectorMarks;

		public NeighborConnector(IMapper<Node, bool> candidates, F2Tn data, IMapper<Edge, bool> marks)
		{
			candidateNodes = candidates;
			edgeData = data;
			connectorMarks = marks;
			triples = new List<NodeTriple>();
		}

		public void CollectTriples(PlanarizationInfo graphData)
		{
			IMapper<Node, SymmetrySyncStep.ContourEdges> itemData = graphData.GetGraph().Context.GetItemData<SymmetrySyncStep.ContourEdges>(SymmetrySyncStep.ContourEdgesKey);
			foreach (Node node in graphData.GetGraph().Nodes)
			{
				if (!candidateNodes[node])
				{
					continue;
				}
				ICursor<Edge> cursor = node.GetOutEdgeCursor(null);
				if (itemData[node] == null)
				{
					continue;
				}
				// A node qualifies only with exactly one out-edge of one kind. For example, counts
				// {1, 3} make flag true and flag2 false, so the start edge comes from
				// GetFirstOutgoing. When both counts are 1, flag2 takes precedence and
				// GetFirstIncoming is used.
				int[] array = CountOutEdges(node, graphData);
				bool flag = array[0] == 1;
				bool flag2 = array[1] == 1;
				Edge edge = null;
				if (flag2)
				{
					edge = edgeData.GetFirstIncoming(node);
				}
				else if (flag)
				{
					edge = edgeData.GetFirstOutgoing(node);
				}
				if (edge == null)
				{
					continue;
				}
				// The cursor is placed on the start edge, so the walk below begins just after it.
				cursor.ToFirst();
				while (cursor.Ok && cursor.Current != edge)
				{
					mXNt.QXNq<Edge>(cursor);
				}
				Node node2 = edge.Target;
				mXNt.QXNq<Edge>(cursor);
				// The walk stops when the cursor reaches the start edge again. node2 keeps the
				// neighbour last reached, so each qualifying edge pairs that neighbour with the
				// new one.
				while (cursor.Current != edge)
				{
					Edge current = cursor.Current;
					Node node3 = node2;
					// Only edges of the same kind as the chosen one (IsTemporary true when the single
					// edge had it true, otherwise false) advance the neighbour, so each triple
					// pairs consecutive neighbours of that kind.
					if ((graphData.IsTemporary(current) & flag2) || (!graphData.IsTemporary(current) & flag))
					{
						node2 = current.Target;
						if (graphData.IsNormal(node3) && graphData.IsNormal(node2))
						{
							triples.Add(new NodeTriple(node, node3, node2));
						}
					}
					mXNt.QXNq<Edge>(cursor);
				}
			}
		}

		private int[] CountOutEdges(Node node, PlanarizationInfo graphData)
		{
			// Slot 0 counts out-edges where IsTemporary is true, slot 1 those where it is false.
			int[] array = new int[2];
			foreach (Edge outEdge in node.OutEdges)
			{
				if (graphData.IsTemporary(outEdge))
				{
					array[0]++;
				}
				else
				{
					array[1]++;
				}
			}
			return array;
		}

		public YList<Edge> InsertConnectingEdges(PlanarizationInfo graphData)
		{
			YList<Edge> yList = new YList<Edge>();
			LayoutGraph layoutGraph = graphData.GetGraph();
			for (int num = triples.Count - 1; num >= 0; num--)
			{
				NodeTriple triple = triples[num];
				Node node = triple.GetFirst();
				Node node2 = triple.GetSecond();
				Edge edge = node.GetConnectingEdge(node2);
				// Neighbours that are already joined only get their existing edge marked.
				if (edge != null)
				{
					connectorMarks[edge] = true;
					continue;
				}
				Edge matchedEdge = null;
				Edge edge2 = null;
				int num2 = 0;
				Node node3 = triple.GetCenter();
				// Direction 2 is sought when the centre has exactly one temporary out-edge, and
				// direction 1 otherwise.
				bool flag = CountOutEdges(node3, graphData)[0] == 1;
				ICursor<Edge> cursor = node.GetOutEdgeCursor(null);
				while (cursor.Ok)
				{
					Edge current = cursor.Current;
					// Only the last match on node survives in matchedEdge and edge2. edge2 is the
					// reverse of the cursor's current edge after SXNh.
					if ((edgeData.GetDirection(current) == 2 && flag) || (edgeData.GetDirection(current) == 1 && !flag))
					{
						matchedEdge = current;
						mXNt.SXNh<Edge>(cursor);
						edge2 = graphData.GetReverse(cursor.Current);
						mXNt.QXNq<Edge>(cursor);
						num2++;
					}
					cursor.Next();
				}
				Edge edge3 = null;
				foreach (Edge outEdge in node2.OutEdges)
				{
					if ((edgeData.GetDirection(outEdge) == 2 && flag) || (edgeData.GetDirection(outEdge) == 1 && !flag))
					{
						edge3 = outEdge;
						num2++;
					}
				}
				// num2 counts matches on both neighbours, so with both edges non-null a total of 2
				// means exactly one match at each. For example, one match at node and two at node2
				// gives 3, and no edge is created.
				if (edge3 == null || matchedEdge == null)
				{
					continue;
				}
				Face obj = graphData.GetFace(graphData.GetReverse(edge3));
				Face obj2 = graphData.GetFace(matchedEdge);
				// An edge is only created when exactly two matching edges were found in total and
				// both resolve to the same Face object.
				if (num2 == 2 && (object)obj2 == (object)obj)
				{
					// The new edge gets direction 0 and is marked original before SplitFace
					// divides obj2 along it, between edge2 and the reverse of edge3.
					Edge edge4 = layoutGraph.CreateEdge(node, node2, null, RelativePosition.After, null, RelativePosition.After);
					connectorMarks[edge4] = true;
					yList.Add(edge4);
					edgeData.SetDirection(edge4, 0);
					graphData.MarkOriginal(edge4);
					Edge reverseEdge = graphData.GetReverse(edge3);
					graphData.SplitFace(obj2, edge4, edge2, reverseEdge);
				}
			}
			return yList;
		}
	}
}
