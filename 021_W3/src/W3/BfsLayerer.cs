/*
 * Splits a graph into breadth-first layers measured from a set of start nodes. It returns one list
 * of nodes per depth and writes each node's depth into a mapper, using -1 for nodes that are never
 * reached. OXn1 either forwards to CalculateLayers for one traversal direction or, for Both, runs
 * a predecessor pass and a successor pass and merges them.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Analysis;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
namespace W3
{
	internal static class BfsLayerer
	{
		[NotNull]
		public static YList<Node>[] OXn1([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Node> startingNodes, [CanBeNull] IMapper<Node, int> resultLayers = null, TraversalDirection direction = TraversalDirection.Undirected, int maxDepthLevel = 0)
		{
			// Without a caller mapper the depths go into a fresh mapper, so only the returned
			// layers are visible.
			if (resultLayers == null)
			{
				resultLayers = new zaldaNia.Utils.DictionaryMapper<Node, int>();
			}
			if (direction == TraversalDirection.Both)
			{
				IMapper<Node, int> predLayers = new zaldaNia.Utils.DictionaryMapper<Node, int>();
				IMapper<Node, int> succLayers = new zaldaNia.Utils.DictionaryMapper<Node, int>();
				YList<Node>[] preds = CalculateLayers(graph, startingNodes, TraversalDirection.Predecessor, predLayers, maxDepthLevel);
				YList<Node>[] succs = CalculateLayers(graph, startingNodes, TraversalDirection.Successor, succLayers, maxDepthLevel);
				int maxlevel = System.Math.Max(preds.Length, succs.Length);
				YList<Node>[] result = new YList<Node>[maxlevel];
				for (int level = 0; level < maxlevel; level++)
				{
					result[level] = new YList<Node>();
				}
				foreach (Node n in graph.Nodes)
				{
					int predLayer = predLayers[n];
					int succLayer = succLayers[n];
					// -1 means the node was unreached in that pass, so the other pass wins;
					// otherwise the nearer depth wins. For example, pred 2 and succ 1 give 1, and
					// pred -1 and succ 3 give 3.
					int layer = predLayer < 0 ? succLayer : succLayer < 0 ? predLayer : System.Math.Min(predLayer, succLayer);
					resultLayers[n] = layer;
					// Nodes unreached in both passes keep -1 and go into no layer.
					if (layer >= 0)
					{
						result[layer].Add(n);
					}
				}
				return result;
			}
			else
			{
				return CalculateLayers(graph, startingNodes, direction, resultLayers, maxDepthLevel);
			}
		}
		[NotNull]
		private static YList<Node>[] CalculateLayers([NotNull] LayoutGraph graph, [NotNull] IEnumerable<Node> startingNodes, TraversalDirection direction, [NotNull] IMapper<Node, int> resultLayers, int maxDepthLevel)
		{
			YList<YList<Node>> result = new YList<YList<Node>>();
			if (graph.IsEmpty)
			{
				return new YList<Node>[0];
			}
			YList<Node> currentLayer = new YList<Node>();
			int curDepth = 0;
			foreach (Node n in graph.Nodes)
			{
				// -1 marks unvisited, and a node is labelled only on first reach, so later layers
				// never revisit it.
				resultLayers[n] = -1;
			}
			foreach (Node n in startingNodes)
			{
				resultLayers[n] = curDepth;
				currentLayer.AddLast(n);
			}
			while (currentLayer.Size != 0)
			{
				YList<Node> previousLayer = currentLayer;
				result.AddLast(previousLayer);
				currentLayer = new YList<Node>();
				curDepth++;
				// The check runs after the layer is stored, so maxDepthLevel 2 yields layers 0 and
				// 1; 0 or less means no limit.
				if (maxDepthLevel > 0 && maxDepthLevel == curDepth)
				{
					break;
				}
				foreach (Node node in previousLayer)
				{
					ILinkedItemEnumerable<Node> nodes;
					switch (direction)
					{
						case TraversalDirection.Successor:
							{
								nodes = node.Successors;
								break;
							}
						case TraversalDirection.Predecessor:
							{
								nodes = node.Predecessors;
								break;
							}
						default:
							{
								nodes = node.Neighbors;
								break;
							}
					}
					foreach (Node n in nodes)
					{
						if (resultLayers[n] == -1)
						{
							resultLayers[n] = curDepth;
							currentLayer.AddLast(n);
						}
					}
				}
			}
			return result.ToArray();
		}
	}
}
