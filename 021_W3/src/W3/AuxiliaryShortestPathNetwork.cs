/*
 * Answers shortest-path queries between two nodes of the embedding. It works on a structure graph
 * whose nodes stand for clusters (Face), plus an extra source and sink node. Each query first
 * removes the previous query's temporary edges. ConnectTerminals then links the terminals and the
 * hierarchy levels between them, the costs are built, and ShortestPaths runs directed from source
 * to sink. Per-edge type and origin node live in the edgeData map. UgXB rewires the graph when a
 * cluster is replaced by parts, and Dispose undoes the additions before the base class cleans up.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Processor computing shortest paths in an auxiliary network with an additional source and sink node.
	/// </summary>
	internal class AuxiliaryShortestPathNetwork : ClusterStructureGraphBuilder
	{
		/// <summary>
		/// Belongs to no cluster; it is reached only through the type 0 edges that ConnectTerminals
		/// adds for the current query.
		/// </summary>
		private readonly zaldaNia.Layout.Graph.Node source;
		private readonly zaldaNia.Layout.Graph.Node sink;
		/// <summary>
		/// Holds the edges added by the last query; they stay in structureGraph until the next
		/// query or Dispose removes them.
		/// </summary>
		private readonly YList<Edge> temporaryEdges;
		private readonly IMapper<Edge, EdgeData> edgeData;

		/// <summary>
		/// CreateStructureGraph is called after the edge data map exists and before the source and sink nodes are
		/// added.
		/// </summary>
		public AuxiliaryShortestPathNetwork(PlanarEmbeddingData context) : base(context)
		{
			edgeData = structureGraph.CreateEdgeDataMap<EdgeData>();
			CreateStructureGraph();
			source = structureGraph.CreateNode(null, null);
			sink = structureGraph.CreateNode(null, null);
			temporaryEdges = new YList<Edge>();
		}

		public override void Dispose()
		{
			// Temporary edges go first, while source and sink are still in the graph.
			RemoveTemporaryEdges();
			structureGraph.Remove(source);
			structureGraph.Remove(sink);
			structureGraph.DisposeDataMap(edgeData);
			base.Dispose();
		}

		/// <summary>
		/// Uses the GetWeight costs unchanged and returns the edge list from YXq4, with no edges
		/// made free.
		/// </summary>
		public YList<Edge> igXV(Node start, Node end)
		{
			RemoveTemporaryEdges();

			// create graph with new source and target nodes
			ConnectTerminals(start, end);

			// initialize costs of edges
			return ShortestPaths.YXq4(structureGraph, source, sink, true, GetEdgeCosts(structureGraph));
		}

		/// <summary>
		/// Base costs come from ShortestPaths.WXkm rather than GetWeight, and each edge in edges
		/// costs nothing. The path is appended to the caller's list, not cleared first.
		/// </summary>
		public double ggXF(Node start, Node end, YList<Edge> edges, YList<Edge> path)
		{
			RemoveTemporaryEdges();

			// create graph with new source and target nodes
			ConnectTerminals(start, end);

			// initialize costs of edges
			double[] costs = ShortestPaths.WXkm(structureGraph);

			// set zero costs for specified edges
			foreach (Edge edge in edges)
			{
				// The costs array is indexed by structure-graph edge indices, so each given edge
				// is first mapped to its structure copy.
				Edge copy = GetStructureEdge(edge);
				costs[copy.Index] = 0;
			}

			// Sized by node count because the predecessor entries are indexed per node of structureGraph.
			Edge[] predecessors = new Edge[structureGraph.Nodes.Count];
			double result = ShortestPaths.EXqC(structureGraph, source, sink, true, costs, predecessors);

			// return edges on shortest path
			path.AddAll(ShortestPaths.uXk3(source, sink, predecessors));

			return result;
		}

		/// <summary>
		/// Same as ggXF, but the terminals are the edge's endpoints, costs come from GetWeight, and
		/// the free edges are the list data stores for this edge.
		/// </summary>
		public double QgXf(Edge edge, YList<Edge> path)
		{
			YList<Edge> sequence = data.GetEdgeList(edge);

			RemoveTemporaryEdges();

			// create graph with new source and target nodes
			ConnectTerminals(edge.Source, edge.Target);

			// initialize costs of edges
			double[] costs = GetEdgeCosts(structureGraph);

			// set zero costs for specified edges
			foreach (Edge sequenceEdge in sequence)
			{
				Edge copy = GetStructureEdge(sequenceEdge);
				costs[copy.Index] = 0;
			}

			Edge[] predecessors = new Edge[structureGraph.Nodes.Count];
			double result = ShortestPaths.EXqC(structureGraph, source, sink, true, costs, predecessors);

			// return edges on shortest path
			path.AddAll(ShortestPaths.uXk3(source, sink, predecessors));
			return result;
		}

		/// <summary>
		/// Integer weights from GetWeight are stored as doubles at each edge's Index.
		/// </summary>
		private double[] GetEdgeCosts(LayoutGraph graph)
		{
			double[] costs = new double[graph.Edges.Count];
			foreach (Edge edge in graph.Edges)
			{
				int cost = GetWeight(edge);
				costs[edge.Index] = cost;
			}
			return costs;
		}

		/// <summary>
		/// Source gets type 0 edges into the clusters of start's non-child edges; the clusters of
		/// end's non-child edges get type 1 edges into sink. Both hierarchy chains are then walked
		/// up to, but excluding, their common ancestor. Start's side gets type 3 crossings and
		/// end's side type 4. If start's parent is already the ancestor, the first loop adds
		/// nothing.
		/// </summary>
		private void ConnectTerminals(Node start, Node end)
		{
			foreach (Edge edge in data.GetNonChildEdges(start))
			{
				Node node = GetNodeForCluster(data.GetCluster(edge));
				Edge created = structureGraph.CreateEdge(source, node, null, RelativePosition.After, null, RelativePosition.After);
				QgX4(created, 0);
				AddTemporaryEdge(created);
			}
			foreach (Edge edge in data.GetNonChildEdges(end))
			{
				Node node = GetNodeForCluster(data.GetCluster(edge));
				Edge created = structureGraph.CreateEdge(node, sink, null, RelativePosition.After, null, RelativePosition.After);
				QgX4(created, 1);
				AddTemporaryEdge(created);
			}
			IVisitorNode startElement = hierarchy.tgdL(start);
			IVisitorNode endElement = hierarchy.tgdL(end);
			IVisitorNode ancestor = VisitorTreeUtil.SgdU(startElement, endElement);
			// Stepping to the parent first means start's own element is never passed to wgXZ.
			startElement = startElement.JNDm();
			for (; startElement != ancestor; startElement = startElement.JNDm())
			{
				wgXZ(((GraphVisitorNode) startElement).ggdR(), 3);
			}
			endElement = endElement.JNDm();
			for (; endElement != ancestor; endElement = endElement.JNDm())
			{
				wgXZ(((GraphVisitorNode) endElement).ggdR(), 4);
			}
		}

		/// <summary>
		/// For each child edge of node, links that edge's cluster to the cluster of its partner
		/// edge and records node as Origin. Type 3 runs first→second and any other type runs
		/// second→first.
		/// </summary>
		public void wgXZ(Node node, int type)
		{
			foreach (Edge edge in data.GetChildEdges(node))
			{
				Face element = data.GetCluster(edge);
				Node first = GetNodeForCluster(element);
				Edge other = data.GetPartnerEdge(edge);
				// A partner that leaves node is swapped for its reverse, so the second cluster
				// comes from the edge that ends at node.
				if (other.Source == node)
				{
					other = data.GetReverseEdge(other);
				}
				Face otherElement = data.GetCluster(other);
				Node second = GetNodeForCluster(otherElement);
				if (type == 3)
				{
					Edge created = structureGraph.CreateEdge(first, second, null, RelativePosition.After, null, RelativePosition.After);
					mg5d(created, node);
					QgX4(created, 3);
					AddTemporaryEdge(created);
				}
				else
				{
					Edge created = structureGraph.CreateEdge(second, first, null, RelativePosition.After, null, RelativePosition.After);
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
				// Edges may already be gone, for example after UgXB removed structure edges.
				if (structureGraph.Contains(edge))
				{
					structureGraph.Remove(edge);
				}
			}
			temporaryEdges.Clear();
		}

		private void AddTemporaryEdge(Edge edge)
		{
			temporaryEdges.Add(edge);
		}

		/// <summary>
		/// Removes element's node and the structure copies of its edges and twins, then adds one
		/// node per part. Each part edge gets a forward and a backward edge to its neighbour's
		/// node.
		/// </summary>
		public void UgXB(Face element, Face[] parts)
		{
			Node node = GetNodeForCluster(element);
			foreach (Edge edge in element.GetEdges())
			{
				Edge twin = data.GetReverseEdge(edge);
				Edge copy = GetStructureEdge(edge);
				Edge twinCopy = GetStructureEdge(twin);
				if (structureGraph.Contains(copy))
				{
					structureGraph.Remove(copy);
				}
				if (structureGraph.Contains(twinCopy))
				{
					structureGraph.Remove(twinCopy);
				}
			}
			structureGraph.Remove(node);
			for (int i = 0; i < parts.Length; i++)
			{
				Face part = parts[i];
				Node partNode = structureGraph.CreateNode(null, null);
				SetCorrespondingClusterToNode(part, partNode);
			}
			// Indexed by edges of the original graph; marking both an edge and its twin stops a
			// pair from being created twice when both sides lie in parts.
			bool[] handled = new bool[originalGraph.Edges.Count];
			for (int i = 0; i < parts.Length; i++)
			{
				Face part = parts[i];
				Node partNode = GetNodeForCluster(part);
				foreach (Edge edge in part.GetEdges())
				{
					Edge twin = data.GetReverseEdge(edge);
					Face neighbor = data.GetCluster(twin);
					// All part nodes already exist here, so a neighbour that is another part
					// resolves to its new node.
					Node neighborNode = GetNodeForCluster(neighbor);
					if (!handled[edge.Index])
					{
						Edge forward = structureGraph.CreateEdge(partNode, neighborNode, null, RelativePosition.After, null, RelativePosition.After);
						SetCorrespondingEdges(edge, forward);
						handled[edge.Index] = true;
						Edge backward = structureGraph.CreateEdge(neighborNode, partNode, null, RelativePosition.After, null, RelativePosition.After);
						SetCorrespondingEdges(twin, backward);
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
			// An edge that GetOriginalEdge maps to something reports type 2, ignoring any stored type.
			if (GetOriginalEdge(edge) != null)
			{
				return 2;
			}
			// Reading an edge without data creates an entry with Type 0, the same value as source
			// edges.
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
			return GetOriginalEdge(edge);
		}

		/// <summary>
		/// Creates the entry on first access, so callers never get null.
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


		/// <summary>
		/// Origin is set only for the crossing edges from wgXZ; other edges keep null.
		/// </summary>
		private sealed class EdgeData
		{
			internal int Type;
			internal Node Origin;
		}
	}
}
