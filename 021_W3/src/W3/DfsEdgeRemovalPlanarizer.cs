/*
 * Runs a depth-first search that deletes each edge reported with a false flag and keeps it for
 * later insertion, then adds reverse edges for the surviving edges, computes faces and picks an
 * outer face.
 */
namespace W3
{
	using zaldaNia.Layout.Graph;
	using zaldaNia.Utils;

	internal class DfsEdgeRemovalPlanarizer : DepthFirstSearch, IEdgeRemovalPlanarizer
	{
		private LayoutGraph graph;

		private readonly YList<Edge> removedEdges;

		public void cNit(PlanarizationInfo planarInformation)
		{
			graph = planarInformation.GetGraph();
			Start(graph);
			ICursor<Edge> cursor = graph.Edges.GetCursor();
			cursor.ToLast();
			while (cursor.Ok)
			{
				planarInformation.CreateReverseEdge(cursor.Current);
				cursor.Previous();
			}
			planarInformation.CalculateFaces();
			planarInformation.SetOuterFace(planarInformation.GetFace(graph.Edges.First));
		}

		/// <summary>
		/// Contains the edges to insert at the end of the current computation.
		/// </summary>
		public YList<Edge> vNiq()
		{
			return removedEdges;
		}

		protected override void EncounterEdge(Edge edge, Node node, bool flag)
		{
			if (!flag)
			{
				// The edge is recorded before it leaves the graph, so vNiq hands it back for
				// reinsertion.
				vNiq().Add(edge);
				node.Graph.Remove(edge);
			}
		}

		public DfsEdgeRemovalPlanarizer()
		{
			removedEdges = new YList<Edge>();
			graph = null;
		}
	}
}
