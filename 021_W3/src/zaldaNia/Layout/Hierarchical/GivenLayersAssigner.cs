using System;
using System.Linq;
using zaldaNia.Analysis;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Hierarchical
{
	/// <summary>
	/// Layers the nodes according to the data provider node value <see cref="LayerIndexDataKey"/>.
	/// </summary>
	/// <seealso cref="LayerIndexDataKey"/>
	public class GivenLayersAssigner : ILayerLabeler, ILayerAssigner
	{
		/// <summary>
		/// A key representing the layer assignment to be used by this algorithm.
		/// <para>
		/// This integer should be set for all nodes in the input graph of this algorithm.
		/// </para>
		/// </summary>
		/// <seealso cref="LayoutGraph.Context"/>
		[NotNull]
		public static readonly NodeDataKey<int> LayerIndexDataKey = W3.LayoutDataKeys.GivenLayersLayerIndexDataKey;

		/// <summary>
		/// Maps given layer indices to consecutive ones starting at 0 and returns the layer count;
		/// the relative order of layers is kept.
		/// </summary>
		internal static int NormalizeLayerId([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> layerId, [NotNull] IMapper<Node, int> normalizedLayerId)
		{
			if (graph.IsEmpty)
			{
				return 0;
			}
			Node[] nodes = graph.Nodes.ToArray();
			ArrayHelper.Sort(nodes, delegate(Node x, Node y)
			{
				return layerId[x].CompareTo(layerId[y]);
			});
			// The offset starts at the smallest index, so the lowest layer becomes 0 even when
			// indices are negative or above zero.
			int previousLayerId = layerId[nodes[0]];
			int normalizedPreviousLayerId = previousLayerId;
			for (int i = 0; i < nodes.Length; i++)
			{
				int currentLayerId = layerId[nodes[i]];
				// Only gaps wider than one close; equal indices share a layer. Example: indices 2,
				// 5, 5, 9 become 0, 1, 1, 2 and the count is 3.
				if (currentLayerId - previousLayerId > 1)
				{
					// The offset grows by the width of each gap, so every later index shifts down
					// by all gaps seen so far.
					normalizedPreviousLayerId += currentLayerId - previousLayerId - 1;
				}
				normalizedLayerId[nodes[i]] = currentLayerId - normalizedPreviousLayerId;
				previousLayerId = currentLayerId;
			}
			return previousLayerId - normalizedPreviousLayerId + 1;
		}

		internal int DoLabeling([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> layerID, [NotNull] YList<Edge> reversedEdges)
		{
			if (graph.IsEmpty)
			{
				return 0;
			}
			IMapper<Node, int> givenLayerId = graph.Context.GetItemData(LayerIndexDataKey);
			// Every node must carry a given index; without the data there is nothing to layer by.
			if (givenLayerId == null)
			{
				throw new ArgumentException("Given graph does not yield LAYER_ID_KEY DataProvider");
			}
			int nLayers = NormalizeLayerId(graph, givenLayerId, layerID);
			// Reversed edges are read from the normalized layers, so normalization must run first.
			reversedEdges.Splice(LayerEdgeReverser.ReverseBackwardEdges(graph, layerID));
			return nLayers;
		}

		int ILayerLabeler.DoLabeling([NotNull] LayoutGraph graph, [NotNull] IMapper<Node, int> layerID, [NotNull] YList<Edge> reversedEdges)
		{
			return DoLabeling(graph, layerID, reversedEdges);
		}

		/// <summary>
		/// Assigns layers to <paramref name="graph"/>.
		/// </summary>
		/// <param name="graph">The <see cref="LayoutGraph"/> instance to apply the layering algorithm on</param>
		/// <param name="layoutContext">The actual coreLayout instance</param>
		public virtual void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
		{
			new LayerAssignerWrapper(this).AssignLayers(graph, layoutContext);
		}
	}
}
