/*
 * Assigns layers to the nodes marked as incremental while keeping the layers already in the
 * context, in their existing order. The existing layers are chained in a weighted structure graph,
 * and each marked node in a component that touches those layers gets its own node in that graph.
 * Edges that form cycles are briefly reversed, ranks are assigned, and empty layers are inserted
 * where the ranks leave gaps. Every other component is laid out on its own by the separate
 * assigner and merged in afterwards.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class V700 : zaldaNia.Layout.Hierarchical.ILayerAssigner
	{
		/// <summary>
		/// Assigner for components that share no node with the existing layers;
		/// WeightedLayerAssigner by default, and I70s keeps it from being null.
		/// </summary>
		private zaldaNia.Layout.Hierarchical.ILayerAssigner separateComponentsAssigner;

		public V700()
		{
			separateComponentsAssigner = new WeightedLayerAssigner();
		}

		/// <summary>
		/// Only a value that is an ILayerAssigner replaces the current assigner; any other value
		/// under the key is ignored.
		/// </summary>
		internal void i70I(IDictionary<object,object> data)
		{
			object inner;
			if ((inner = data["IncrementalLayerer.separateComponentsLayerer"]) is zaldaNia.Layout.Hierarchical.ILayerAssigner)
			{
				I70s((zaldaNia.Layout.Hierarchical.ILayerAssigner)inner);
			}
		}

		public void AssignLayers(LayoutGraph graph, HierarchicalLayoutContext layoutContext)
		{
			// Without the incremental-node marks, no node is assigned and the context stays
			// unchanged.
			IMapper<Node,bool> affectedNodesMapper = graph.Context.GetItemData<bool>(HierarchicalLayoutCore.IncrementalNodesDataKey);
			if (affectedNodesMapper == null)
			{
				return;
			}
			List<Node> affectedNodes = new List<Node>(64);
			foreach (Node node in graph.Nodes)
			{
				if (affectedNodesMapper[node])
				{
					affectedNodes.Add(node);
				}
			}
			LayoutGraph structureGraph = LayoutGraph.CreateStructureGraph();
			structureGraph.Context.LayoutAbortController = graph.Context.LayoutAbortController;
			IMapper<Node,int> nodeToComponentMapping = graph.CreateNodeDataMap<int>();
			// Starts as the identity map from component to label; components that touch an
			// existing layer are later set to skippedLabel.
			int[] assignedComponentIndices = new int[W3.GraphConnectivity.FindConnectedComponents(graph, nodeToComponentMapping).Length];
			for (int i = 0; i < assignedComponentIndices.Length; ++i)
			{
				assignedComponentIndices[i] = i;
			}
			Node[] affectedNtoS = new Node[graph.Nodes.Count];
			IMapper<Edge,int> e2wMapper = structureGraph.CreateEdgeDataMap<int>();
			IMapper<Edge,int> minLengthMapper = structureGraph.CreateEdgeDataMap<int>();
			IMapper<Node,int> layerMapper = structureGraph.CreateNodeDataMap<int>();
			IReadOnlyList<HierarchicalLayoutLayer> affectedLayers = layoutContext.Layers;
			Node[] affectedLtoS = new Node[affectedLayers.Count];
			// The label of the first node in the first layer marks every component merged with the
			// existing layers; -1 when there are no layers, so no component is merged.
			int skippedLabel = affectedLayers.Count > 0 ? nodeToComponentMapping[affectedLayers[0].Nodes.First] : -1;
			YList<Edge> fixedEdges = new YList<Edge>();
			for (int i = 0; i < affectedLtoS.Length; ++i)
			{
				Node n = structureGraph.CreateNode();
				affectedLtoS[i] = n;
				int layerWeight = 0;
				ListCell<Node> node = affectedLayers[i].Nodes.FirstCell;
				for (; node != null; node = node.Next)
				{
					Node v = node.Info;
					layerWeight += v.InDegree;
					affectedNtoS[v.Index] = n;
					assignedComponentIndices[nodeToComponentMapping[v]] = skippedLabel;
				}
				// Consecutive layer nodes are chained with minimum length 1 so ranking keeps their
				// order; the weight is the summed in-degree of the later layer.
				if (i > 0)
				{
					Node prevNode = affectedLtoS[i - 1];
					Edge edge = structureGraph.CreateEdge(prevNode, n);
					fixedEdges.Add(edge);
					minLengthMapper[edge] = 1;
					e2wMapper[edge] = layerWeight;
				}
			}
			// Relabels nodes of each marked component, so all components touching the layers share
			// one label.
			foreach (Node node in graph.Nodes)
			{
				if (assignedComponentIndices[nodeToComponentMapping[node]] == skippedLabel)
				{
					nodeToComponentMapping[node] = skippedLabel;
				}
			}
			List<Edge> countedEdges = new List<Edge>(affectedNodes.Count + 32);
			foreach (Node affectedNode in affectedNodes)
			{
				if (nodeToComponentMapping[affectedNode] != skippedLabel)
				{
					continue;
				}
				// The node's own structure node replaces any layer node it was mapped to;
				// neighbours still unmapped are skipped, and parallel edges collapse into one
				// whose weight counts them.
				Node subnode = structureGraph.CreateNode();
				affectedNtoS[affectedNode.Index] = subnode;
				for (Edge edge = affectedNode.FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					if (edge.SelfLoop)
					{
						continue;
					}
					Node source = edge.Source;
					Node mappedSource = affectedNtoS[source.Index];
					if (mappedSource == null)
					{
						continue;
					}
					Edge e = mappedSource.GetEdgeTo(subnode);
					if (e == null)
					{
						e = structureGraph.CreateEdge(mappedSource, subnode);
						countedEdges.Add(e);
						e2wMapper[e] = 1;
						minLengthMapper[e] = 1;
					}
					else
					{
						e2wMapper[e] = e2wMapper[e] + 1;
					}
				}
				for (Edge edge = affectedNode.FirstOutEdge; edge != null; edge = edge.Next)
				{
					if (edge.SelfLoop)
					{
						continue;
					}
					Node target = edge.Target;
					Node mappedTarget = affectedNtoS[target.Index];
					if (mappedTarget == null)
					{
						continue;
					}
					Edge e = subnode.GetEdgeTo(mappedTarget);
					if (e == null)
					{
						e = structureGraph.CreateEdge(subnode, mappedTarget);
						countedEdges.Add(e);
						e2wMapper[e] = 1;
						minLengthMapper[e] = 1;
					}
					else
					{
						e2wMapper[e] = e2wMapper[e] + 1;
					}
				}
			}
			IMapper<Edge,double> e2tMapper = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
			int t = 1;
			// Each fixed edge costs more than all counted edges together, for example 11 when
			// there are 10 edges, so cycles are broken through counted edges; only those are
			// reversed below.
			int fixedEdgesMinT = t * (structureGraph.Edges.Count + 1);
			foreach (Edge edge in fixedEdges)
			{
				e2tMapper[edge] = fixedEdgesMinT;
			}
			for (int i = 0; i < countedEdges.Count; ++i)
			{
				Edge edge = countedEdges[i];
				e2tMapper[edge] = t;
			}
			IMapper<Edge,bool> edgeIsNonTreeEdgeMapper = zaldaNia.Utils.Mappers.CreateMapper<Edge,bool>();
			FeedbackEdgeSet.FindCycleEdgesByCosts(structureGraph, edgeIsNonTreeEdgeMapper, e2tMapper);
			YList<Edge> nonTreeEdges = new YList<Edge>();
			foreach (Edge edge in countedEdges)
			{
				if (edgeIsNonTreeEdgeMapper[edge])
				{
					structureGraph.ChangeEdge(edge, edge.Target, edge.Source);
					nonTreeEdges.Add(edge);
				}
			}
			// The counted edges flipped above are restored once the ranks exist, so the structure
			// graph ends as it was built.
			RankAssignment.AssignRanks(structureGraph, layerMapper, e2wMapper, minLengthMapper);
			foreach (Edge e in nonTreeEdges)
			{
				structureGraph.ChangeEdge(e, e.Target, e.Source);
			}
			int startLayer = int.MaxValue;
			foreach (Node n in structureGraph.Nodes)
			{
				startLayer = Math.Min(startLayer,layerMapper[n]);
			}
			// Shifts each existing layer to its rank minus startLayer; with ranks 0 and 2, one
			// empty layer is inserted at index 1.
			int layerIdx = 0;
			for (int i = 0; i < affectedLtoS.Length; ++i)
			{
				Node n = affectedLtoS[i];
				for (int gap = layerMapper[n] - startLayer; gap > layerIdx; ++layerIdx)
				{
					layoutContext.InsertLayer(HierarchicalLayoutLayerType.Regular, layerIdx);
				}
				++layerIdx;
			}
			foreach (Node v in affectedNodes)
			{
				if (nodeToComponentMapping[v] == skippedLabel)
				{
					Node subnode = affectedNtoS[v.Index];
					if (subnode != null)
					{
						int layerNo = layerMapper[subnode] - startLayer;
						// Empty layers are appended until the node's layer index exists.
						while (layerNo >= affectedLayers.Count)
						{
							layoutContext.InsertLayer(HierarchicalLayoutLayerType.Regular, affectedLayers.Count);
						}
						affectedLayers[layerNo].Add(v);
					}
					else
					{
						if (affectedLayers.Count == 0)
						{
							layoutContext.InsertLayer(HierarchicalLayoutLayerType.Regular, 0);
						}
						affectedLayers[0].Add(v);
					}
				}
			}
			PartitionNodeHider<int> componentLabelToConnectedGraphSkipper = new PartitionNodeHider<int>(graph, nodeToComponentMapping);
			// Each component not merged into skippedLabel is passed to GXNM, laid out by the
			// separate assigner in a fresh sub-context, and its layers are merged
			// right-top-aligned.
			for (int i = 0; i < assignedComponentIndices.Length; ++i)
			{
				int componentIndex = assignedComponentIndices[i];
				if (componentIndex == skippedLabel)
				{
					continue;
				}
				componentLabelToConnectedGraphSkipper.GXNM(componentIndex);
				HierarchicalLayoutContext subLayoutContext = new HierarchicalLayoutContext(layoutContext, new YList<HierarchicalLayoutLayer>());
				separateComponentsAssigner.AssignLayers(graph, subLayoutContext);
				MultiComponentLayerAssigner.MergeLayers(subLayoutContext, layoutContext, LayerMergingPolicy.AddRightTopAligned);
			}
			componentLabelToConnectedGraphSkipper.YXNP();
			graph.DisposeDataMap(nodeToComponentMapping);
		}

        public zaldaNia.Layout.Hierarchical.ILayerAssigner R70Z()
        {
            return separateComponentsAssigner;
        }

        /// <summary>
        /// A null assigner is rejected with ArgumentException, and the stored one stays in place.
        /// </summary>
        public void I70s(zaldaNia.Layout.Hierarchical.ILayerAssigner value)
        {
            if (value == null)
            {
                throw new ArgumentException();
            }
            separateComponentsAssigner = value;
        }
    }
}
