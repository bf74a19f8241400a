using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Processor computing shortest paths in an auxiliary network with an additional source and sink node.
	/// </summary>
	internal class wgXh : Tg7J
	{
		private readonly zaldaNia.Layout.Graph.Node source;
		private readonly zaldaNia.Layout.Graph.Node sink;
		private readonly YList<Edge> temporaryEdges;
		private readonly IMapper<Edge, EdgeData> edgeData;

		/// <summary>
		/// Jg7a is called after the edge data map exists and before the source and sink nodes are
		/// added.
		/// </summary>
		public wgXh(tggX context) : base(context)
		{
			edgeData = Kg7t.CreateEdgeDataMap<EdgeData>();
			Jg7a();
			source = Kg7t.CreateNode(null, null);
			sink = Kg7t.CreateNode(null, null);
			temporaryEdges = new YList<Edge>();
		}

		/// <summary>
		/// Temporary edges are removed before the terminals and the data map, so none of them refer
		/// to removed nodes.
		/// </summary>
		public override void Dispose()
		{
			RemoveTemporaryEdges();
			Kg7t.Remove(source);
			Kg7t.Remove(sink);
			Kg7t.DisposeDataMap(edgeData);
			base.Dispose();
		}

		public YList<Edge> igXV(Node start, Node end)
		{
			// Edges left over from the previous query are cleared, so each query sees only its own
			// terminal connections.
			RemoveTemporaryEdges();

			// create graph with new source and target nodes
			ConnectTerminals(start, end);

			// initialize costs of edges
			return tXqq.YXq4(Kg7t, source, sink, true, GetEdgeCosts(Kg7t));
		}

		public double ggXF(Node start, Node end, YList<Edge> edges, YList<Edge> path)
		{
			RemoveTemporaryEdges();

			// create graph with new source and target nodes
			ConnectTerminals(start, end);

			// initialize costs of edges
			double[] costs = tXqq.WXkm(Kg7t);

			// set zero costs for specified edges
			foreach (Edge edge in edges)
			{
				Edge copy = jg7v(edge);
				costs[copy.Index] = 0;
			}

			// Sized by node count because the predecessor entries are indexed per node of Kg7t.
			Edge[] predecessors = new Edge[Kg7t.Nodes.Count];
			double result = tXqq.EXqC(Kg7t, source, sink, true, costs, predecessors);

			// return edges on shortest path
			path.AddAll(tXqq.uXk3(source, sink, predecessors));

			return result;
		}

		public double QgXf(Edge edge, YList<Edge> path)
		{
			// The sequence is read before temporary edges are removed and terminals are
			// reconnected.
			YList<Edge> sequence = hg79.GetEdgeList(edge);

			RemoveTemporaryEdges();

			// create graph with new source and target nodes
			ConnectTerminals(edge.Source, edge.Target);

			// initialize costs of edges
			double[] costs = GetEdgeCosts(Kg7t);

			// set zero costs for specified edges
			foreach (Edge sequenceEdge in sequence)
			{
				Edge copy = jg7v(sequenceEdge);
				costs[copy.Index] = 0;
			}

			Edge[] predecessors = new Edge[Kg7t.Nodes.Count];
			double result = tXqq.EXqC(Kg7t, source, sink, true, costs, predecessors);

			// return edges on shortest path
			path.AddAll(tXqq.uXk3(source, sink, predecessors));
			return result;
		}

		private double[] GetEdgeCosts(LayoutGraph graph)
		{
			double[] costs = new double[graph.Edges.Count];
			foreach (Edge edge in graph.Edges)
			{
				int cost = ug7H(edge);
				costs[edge.Index] = cost;
			}
			return costs;
		}

		/// <summary>
		/// The source gets a type 0 edge to each element next to start, and each element next to
		/// end gets a type 1 edge to the sink. Each ancestor of start below the common ancestor
		/// adds type 3 bypass edges, and each ancestor of end adds type 4 bypass edges, pointing
		/// the other way.
		/// </summary>
		private void ConnectTerminals(Node start, Node end)
		{
			foreach (Edge edge in hg79.MggI(start))
			{
				Node node = Eg7U(hg79.GggL(edge));
				Edge created = Kg7t.CreateEdge(source, node, null, RelativePosition.After, null, RelativePosition.After);
				QgX4(created, 0);
				AddTemporaryEdge(created);
			}
			foreach (Edge edge in hg79.MggI(end))
			{
				Node node = Eg7U(hg79.GggL(edge));
				Edge created = Kg7t.CreateEdge(node, sink, null, RelativePosition.After, null, RelativePosition.After);
				QgX4(created, 1);
				AddTemporaryEdge(created);
			}
			jgdO startElement = Mg7q.tgdL(start);
			jgdO endElement = Mg7q.tgdL(end);
			jgdO ancestor = Rgdw.SgdU(startElement, endElement);
			// Climbing starts at the parent, so the start and end elements are never bypassed
			// themselves. When a parent is already the common ancestor, nothing is added on that
			// side.
			startElement = startElement.JNDm();
			for (; startElement != ancestor; startElement = startElement.JNDm())
			{
				wgXZ(((fgdu) startElement).ggdR(), 3);
			}
			endElement = endElement.JNDm();
			for (; endElement != ancestor; endElement = endElement.JNDm())
			{
				wgXZ(((fgdu) endElement).ggdR(), 4);
			}
		}

		public void wgXZ(Node node, int type)
		{
			foreach (Edge edge in hg79.Ugg4(node))
			{
				Face element = hg79.GggL(edge);
				Node first = Eg7U(element);
				Edge other = hg79.wgg8(edge);
				// Uses the twin when needed so that second is always taken from an edge that does
				// not leave this node.
				if (other.Source == node)
				{
					other = hg79.Bggm(other);
				}
				Face otherElement = hg79.GggL(other);
				Node second = Eg7U(otherElement);
				if (type == 3)
				{
					Edge created = Kg7t.CreateEdge(first, second, null, RelativePosition.After, null, RelativePosition.After);
					mg5d(created, node);
					QgX4(created, 3);
					AddTemporaryEdge(created);
				}
				else
				{
					Edge created = Kg7t.CreateEdge(second, first, null, RelativePosition.After, null, RelativePosition.After);
					mg5d(created, node);
					QgX4(created, 4);
					AddTemporaryEdge(created);
				}
			}
		}

		private void RemoveTemporaryEdges()
		{
			foreach (Edge edge in temporaryEdges)
			{
				if (Kg7t.Contains(edge))
				{
					Kg7t.Remove(edge);
				}
			}
			temporaryEdges.Clear();
		}

		private void AddTemporaryEdge(Edge edge)
		{
			temporaryEdges.Add(edge);
		}

		/// <summary>
		/// Replaces the element's node with one node per part. Copies in both directions are
		/// removed first, then one forward and one backward edge are created for each original edge
		/// pair.
		/// </summary>
		public void UgXB(Face element, Face[] parts)
		{
			Node node = Eg7U(element);
			foreach (Edge edge in element.GetEdges())
			{
				Edge twin = hg79.Bggm(edge);
				Edge copy = jg7v(edge);
				Edge twinCopy = jg7v(twin);
				if (Kg7t.Contains(copy))
				{
					Kg7t.Remove(copy);
				}
				if (Kg7t.Contains(twinCopy))
				{
					Kg7t.Remove(twinCopy);
				}
			}
			Kg7t.Remove(node);
			for (int i = 0; i < parts.Length; i++)
			{
				Face part = parts[i];
				Node partNode = Kg7t.CreateNode(null, null);
				Sg7b(part, partNode);
			}
			bool[] handled = new bool[ag7c.Edges.Count];
			for (int i = 0; i < parts.Length; i++)
			{
				Face part = parts[i];
				Node partNode = Eg7U(part);
				foreach (Edge edge in part.GetEdges())
				{
					Edge twin = hg79.Bggm(edge);
					Face neighbor = hg79.GggL(twin);
					Node neighborNode = Eg7U(neighbor);
					// The handled flags are set for both an edge and its twin, so a pair reached
					// again from the neighbouring part does not create duplicate copies.
					if (!handled[edge.Index])
					{
						Edge forward = Kg7t.CreateEdge(partNode, neighborNode, null, RelativePosition.After, null, RelativePosition.After);
						yg7K(edge, forward);
						handled[edge.Index] = true;
						Edge backward = Kg7t.CreateEdge(neighborNode, partNode, null, RelativePosition.After, null, RelativePosition.After);
						yg7K(twin, backward);
						handled[twin.Index] = true;
					}
				}
			}
		}

		public void QgX4(Edge edge, int type)
		{
			GetEdgeData(edge).Type = type;
		}

		public int mgXz(Edge edge)
		{
			// An edge that Eg7T maps to something reports type 2, ignoring any stored type.
			if (Eg7T(edge) != null)
			{
				return 2;
			}
			return GetEdgeData(edge).Type;
		}

		public void mg5d(Edge edge, Node node)
		{
			GetEdgeData(edge).Origin = node;
		}

		public Node Kg5W(Edge edge)
		{
			return GetEdgeData(edge).Origin;
		}

		public Edge Dg52(Edge edge)
		{
			return Eg7T(edge);
		}

		/// <summary>
		/// Edge data is created lazily, so reading the type or origin of an unmarked edge gives 0
		/// or null.
		/// </summary>
		private EdgeData GetEdgeData(Edge edge)
		{
			EdgeData data = edgeData[edge];
			if (data == null)
			{
				data = CreateEdgeData();
				edgeData[edge] = data;
			}
			return data;
		}

		private EdgeData CreateEdgeData()
		{
			return new EdgeData();
		}


		private sealed class EdgeData
		{
			internal int Type;
			internal Node Origin;
		}
	}
}
