using zaldaNia.Utils;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;

namespace W3
{
	/// <summary>
	/// Reverses all edges that run from a higher layer to a lower layer
	/// and can restore the reversed edges afterwards.
	/// </summary>
	internal sealed class LayerEdgeReverser
	{
		readonly ArrayList<Edge> reversedEdges = new ArrayList<Edge>();

		/// <summary>
		/// Reverses all edges that run "wrongly" from a higher layer to a lower layer.
		/// </summary>
		/// <param name="graph">The graph.</param>
		/// <param name="layoutContext">The context.</param>
		public void ReverseEdges(LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
			foreach (Edge e in graph.Edges) {
				int sourceLayer = layoutContext.GetNodeContext(e.Source).Layer;
				int targetLayer = layoutContext.GetNodeContext(e.Target).Layer;
				// Only edges from a higher to a lower layer are reversed. Edges within one layer
				// keep their direction.
				if (sourceLayer > targetLayer) {
					ReverseEdge(graph, layoutContext, e);
					// Every reversed edge is recorded so that RestoreEdges can undo exactly this
					// set.
					reversedEdges.Append(e);
				}
			}
		}

		public void ReverseEdge(LayoutGraph graph, HierarchicalLayoutContext layoutContext, Edge edge) {
			graph.ReverseEdge(edge);
			HierarchicalLayoutEdgeContext edgeCtx = layoutContext.GetEdgeContext(edge);
			// The flag is toggled rather than set, so reversing the same edge twice restores both
			// the direction and the flag.
			edgeCtx.Reversed = !edgeCtx.Reversed;
		}

		/// <summary>
		/// Reverses every recorded edge a second time, then clears the record. Calling this twice
		/// in a row therefore reverses nothing on the second call.
		/// </summary>
		public void RestoreEdges(LayoutGraph graph, HierarchicalLayoutContext layoutContext) {
			using (var enumerator = reversedEdges.L3U()) {
				while (enumerator.MoveNext()) {
					Edge edge = enumerator.Current;
					ReverseEdge(graph, layoutContext, edge);
				}
			}
			reversedEdges.ClearAll();
		}

		/// <summary>
		/// Changes the direction of all edges whose source lies in a higher layer than their target.
		/// </summary>
		/// <param name="graph">The graph.</param>
		/// <param name="layerIds">The layer of each node.</param>
		/// <returns>The reversed edges.</returns>
		public static YList<Edge> ReverseBackwardEdges(LayoutGraph graph, IMapper<Node, int> layerIds) {
			YList<Edge> reversed = new YList<Edge>();
			foreach (Edge edge in graph.Edges) {
				if (layerIds[edge.Source] > layerIds[edge.Target]) {
					// Swaps source and target in the graph itself. Unlike ReverseEdge, this does
					// not touch any edge context flag.
					graph.ChangeEdge(edge, edge.Target, edge.Source, null, RelativePosition.After, null, RelativePosition.After);
					reversed.Push(edge);
				}
			}
			return reversed;
		}
	}
}
