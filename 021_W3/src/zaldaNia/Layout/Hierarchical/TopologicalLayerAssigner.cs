/*
 * Gives each node a layer one below the highest of its predecessors, one connected component at a
 * time, and collects the edges that point backwards. Depending on the reranking policy it then
 * pulls nodes down toward their successors and may tighten the layers. The result is the largest
 * layer count of any component.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Hierarchical
{
	public class TopologicalLayerAssigner : W3.IGraphLayerAssigner, ILayerAssigner
	{
		/// <summary>
		/// DownShift and TightTree rerank after the first pass; any other value keeps the
		/// first-pass layers.
		/// </summary>
		internal LayerRerankingPolicy i7Ig;

		public LayerRerankingPolicy RerankingPolicy
		{
			get
			{
				return i7Ig;
			}
			set
			{
				i7Ig = value;
			}
		}

		/// <summary>
		/// Returns 0 for an empty graph; otherwise each component is passed to GXNM and handled on
		/// its own, and reversed edges of all components are collected in one list.
		/// </summary>
		internal int x70C(LayoutGraph graph, IMapper<Node,int> layerIds, YList<Edge> reversedEdges)
		{
			if (graph.IsEmpty)
			{
				return 0;
			}
			IMapper<Node,int> tmpMapper = graph.CreateNodeDataMap<int>();
			int gnodeCount = W3.GraphConnectivity.FindConnectedComponents(graph, tmpMapper).Length;
			W3.PartitionNodeHider<int> componentSkipper = new W3.PartitionNodeHider<int>(graph, tmpMapper);
			int maxLayerIndex = 0;
			for (int componentIndex = 0; componentIndex < gnodeCount; ++componentIndex)
			{
				componentSkipper.GXNM(componentIndex);
				int layers = t704(graph, layerIds);
				CollectReversedEdges(graph, layerIds, reversedEdges);
				switch (i7Ig)
				{
				case LayerRerankingPolicy.DownShift:
					ShiftDown(graph, layerIds, layers);
					break;
				case LayerRerankingPolicy.TightTree:
					ShiftDown(graph, layerIds, layers);
					layers = TightenLayers(graph, layerIds);
					break;
				}
				maxLayerIndex = Math.Max(maxLayerIndex, layers);
			}
			componentSkipper.YXNP();
			graph.DisposeDataMap(tmpMapper);
			return maxLayerIndex;
		}

		int W3.IGraphLayerAssigner.AssignLayers(LayoutGraph graph, IMapper<Node,int> layerID, YList<Edge>
			reversedEdges)
		{
			return this.x70C(graph, layerID, reversedEdges);
		}

		/// <summary>
		/// A node gets one more than the largest layer its predecessors hold when it is visited, so
		/// an unset predecessor at -1 adds nothing; the chain a→b→c gives 0, 1, 2 and returns 3.
		/// </summary>
		internal int t704(LayoutGraph graph, IMapper<Node,int> layerIds)
		{
			YList<Node> nX3j = W3.TopologicalSorting.GetTopologicalOrder(graph);
			nX3j.Reverse();
			int maxDepth = 0;
			foreach (Node node in nX3j)
			{
				layerIds[node] = -1;
			}
			foreach (Node node in nX3j)
			{
				int layer = -1;
				foreach (Node predecessor in node.Predecessors)
				{
					layer = Math.Max(layer, layerIds[predecessor]);
				}
				layerIds[node] = layer + 1;
				maxDepth = Math.Max(maxDepth, layer + 1);
			}
			return maxDepth + 1;
		}

		private void CollectReversedEdges(LayoutGraph graph, IMapper<Node,int> layerIds, YList<Edge> reversedEdges)
		{
			reversedEdges.Splice(W3.LayerEdgeReverser.ReverseBackwardEdges(graph, layerIds));
		}

		private void ShiftDown(LayoutGraph graph, IMapper<Node,int> layerIds, int layerCount)
		{
			// One bucket per layer index up to layerCount, filled once, so a node that moves is
			// still visited only in its first bucket.
			YList<Node>[] nodeSets = new YList<Node>[layerCount + 1];
			for (int i = 0; i <= layerCount; ++i)
			{
				nodeSets[i] = new YList<Node>();
			}
			foreach (Node node in graph.Nodes)
			{
				nodeSets[layerIds[node]].AddLast(node);
			}
			// Lower layers are visited first, so successors have already moved when their
			// predecessors are checked.
			for (int i = layerCount - 1; i >= 0; --i)
			{
				foreach (Node node in nodeSets[i])
				{
					if (node.OutDegree == 0)
					{
						continue;
					}
					int minTargetLayer = layerCount;
					foreach (Node target in node.Successors)
					{
						minTargetLayer = Math.Min(minTargetLayer, layerIds[target]);
					}
					// Moves a node with at least as many out-edges as in-edges to just above its
					// nearest successor; successors in layers 3 and 5 move a node from layer 0 to
					// layer 2.
					if (minTargetLayer > layerIds[node] + 1 && node.OutDegree >= node.InDegree)
					{
						layerIds[node] = minTargetLayer - 1;
					}
				}
			}
		}

		/// <summary>
		/// Passes the layers to IXtV with every edge weighted 1, copies the resulting layers back,
		/// and returns IXtV's value as the layer count.
		/// </summary>
		private int TightenLayers(LayoutGraph graph, IMapper<Node,int> layerIds)
		{
			int[] nodeLayers = new int[graph.Nodes.Count];
			foreach (Node node in graph.Nodes)
			{
				nodeLayers[node.Index] = layerIds[node];
			}
			int[] edgeWeights = new int[graph.Edges.Count];
			W3.ArrayOps.Fill(edgeWeights, 1);
			int height = W3.RankAssignment.IXtV(graph, nodeLayers, edgeWeights);
			foreach (Node node in graph.Nodes)
			{
				layerIds[node] = nodeLayers[node.Index];
			}
			return height;
		}

		public virtual void AssignLayers([NotNull] LayoutGraph graph, [NotNull] HierarchicalLayoutContext layoutContext)
		{
			new W3.LayerAssignerWrapper(this).AssignLayers(graph, layoutContext);
		}
	}
}
