/*
 * Computes closeness as the reciprocal of a node's summed shortest-path distances to all nodes.
 * The weighted variant fills an all-pairs distance matrix from the edge costs, while the
 * unweighted one runs one single-source search per node.
 */
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	/// <summary>
	/// Calculates the closeness centrality for a graph.
	/// </summary>
	static class ClosenessCentrality {
		internal static void cXnI([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> closeness, [NotNull] IMapper<Edge, double> edgeCosts, bool directed) {
			var costs = new double[graph.Edges.Count];
			int index = 0;
			foreach (Edge edge in graph.Edges) {
				costs[index] = edgeCosts[edge];
				index++;
			}
			int nodeCount = graph.Nodes.Count;
			double[][] distances = ArrayOps.NewJaggedArray<double>(nodeCount, nodeCount);
			ShortestPaths.SXky(graph, directed, costs, distances);
			ICursor<Node> cursor = graph.Create_Node_Cursor();
			// Rows are assigned to nodes in node-cursor order. Distances 1, 2 and 3 sum to 6,
			// giving a closeness of 1/6.
			for (int row = 0; row != nodeCount; row++) {
				double sum = 0;
				for (int column = 0; column != nodeCount; column++) {
					sum += distances[row][column];
				}
				// A zero sum, as for a lone node, yields positive infinity rather than a division
				// by zero.
				closeness[cursor.Current] = sum == 0 ? double.PositiveInfinity : 1/sum;
				cursor.Next();
			}
		}

		internal static void PXns([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, double> closeness, bool directed) {
			// One distance buffer is reused for every source node.
			double[] distances = new double[graph.Nodes.Count];
			foreach (Node node in graph.Nodes) {
				double sum = 0;
				ShortestPaths.mXqk(
					graph,
					node,
					directed,
					distances,
					null);
				for (int index = 0; index != graph.Nodes.Count; index++) {
					sum += distances[index];
				}
				closeness[node] = sum == 0 ? double.PositiveInfinity : 1/sum;
			}
		}
	}
}
