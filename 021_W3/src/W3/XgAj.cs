/*
 * Runs a hierarchical layout with zero spacing and ignored labels, with edge directions taken from
 * a weight mapping stored under wkey. ApplyLayout first stores that mapping in weightedEdges,
 * which the direction-building methods read, so they work only after it. A depth-first traversal
 * then turns the weights into a direction mapper. This mapper replaces the data under wkey and,
 * for the duration of the run, under the edge-directedness key. QgAH runs a second hierarchical
 * layout with zero minimum edge lengths and distances and with integrated edge labels.
 */
using System;

using zaldaNia.Layout;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

using Edge = zaldaNia.Layout.Graph.Edge;
using EdgeDataKey = zaldaNia.Layout.Graph.EdgeDataKey<double?>;
using LayoutGraph = zaldaNia.Layout.Graph.LayoutGraph;
using Node = zaldaNia.Layout.Graph.Node;

namespace W3
{
	internal sealed class XgAj : ILayoutAlgorithm
	{
		private readonly TimeSpan duration;

		/// <summary>
		/// The temporary independent data key for the edge direction.
		/// </summary>
		private readonly EdgeDataKey wkey;

		private IMapper<Edge, double?> weightedEdges;

		internal XgAj(EdgeDataKey wkey, TimeSpan duration)
		{
			this.duration = duration;
			this.wkey = wkey;
		}

		public void ApplyLayout(LayoutGraph graph)
		{
			// Without weight data the graph is left untouched.
			weightedEdges = graph.Context.GetItemData(wkey);
			if (weightedEdges == null)
			{
				return;
			}
			var inputEdgeDirectionData = graph.Context.GetItemData(
					LayoutKeys.EdgeDirectednessDataKey);
			var edgeDirections = buildEdgeDirectionsMapper(graph);
			// The weights under wkey are replaced by the derived directions and are not put back
			// afterwards.
			graph.Context.AddItemData(wkey, edgeDirections);
			graph.Context.AddItemData(LayoutKeys.EdgeDirectednessDataKey, edgeDirections);
			var hl = new HierarchicalLayout
			{
				NodeDistance = 0, EdgeDistance = 0, NodeToEdgeDistance = 0,
				MinimumLayerDistance = 0, EdgeLabelPlacement = EdgeLabelPlacement.Ignore,
				NodeLabelPlacement = NodeLabelPlacement.Ignore
			};

			var rsDesc = new RoutingStyleDescriptor
				(RoutingStyle.Orthogonal, false)
			{
				DefaultRoutingStyle = RoutingStyle.Polyline
			};
			hl.DefaultEdgeDescriptor.RoutingStyleDescriptor = rsDesc;
			hl.StopDuration = duration;
			hl.ApplyLayoutCore(graph);
			// Restores the caller's directedness data, or removes the key if there was none
			// before.
			if (inputEdgeDirectionData != null)
			{
				graph.Context.AddItemData(LayoutKeys.EdgeDirectednessDataKey,
						inputEdgeDirectionData);
			}
			else
			{
				graph.Context.Remove<double?>(LayoutKeys.EdgeDirectednessDataKey);
			}
		}

		private void propagate(Node node, IMapper<Edge, double?> dirs, sbyte[] status)
		{
			// recursively propagates the edge direction from the given start node
			foreach (var edge in node.Edges)
			{
				bool source = edge.Source == node;
				// An edge leads away from node when node is its source with a positive weight, or
				// its target with a negative weight. Null or zero weights fail both lifted
				// comparisons and are skipped.
				if ((!source || !(weightedEdges[edge] > 0)) && (source || !(weightedEdges[edge] < 0)))
				{
					continue;
				}

				var opp = source ? edge.Target : edge.Source;
				var flag = status[opp.Index];
				switch (flag)
				{
					// Status 0 means unvisited, 1 means started and 2 means finished. Edges
					// reaching a node with status 1 get no entry in dirs, so a cycle is never
					// closed.
					case 0:
						dirs[edge] = weightedEdges[edge];
						status[opp.Index] = 1;
						propagate(opp, dirs, status);
						break;
					case 2:
						dirs[edge] = weightedEdges[edge];
						break;
				}
			}
			status[node.Index] = 2;
		}

		private IMapper<Edge, double?> buildEdgeDirectionsMapper
			(LayoutGraph graph)
		{
			var dirs = zaldaNia.Utils.Mappers.CreateEdgeMapper<double?>();

			// queue contains all leftmost nodes: nodes that do
			// not have incoming edges in the direction of the edge
			var queue = new YList<Node>();
			var status = new sbyte[graph.Nodes.Count];
			foreach (var node in graph.Nodes)
			{
				// A node counts as leftmost when no in-edge has a positive weight and no out-edge
				// has a negative one, meaning no weighted edge points into it.
				var leftmost = true;
				foreach (var edge in node.InEdges)
				{
					if (!leftmost)
					{
						break;
					}

					var direction = weightedEdges[edge];
					if (direction.HasValue && direction.Value > 0)
					{
						leftmost = false;
					}
				}

				foreach (var edge in node.OutEdges)
				{
					if (!leftmost)
					{
						break;
					}

					var direction = weightedEdges[edge];
					if (direction.HasValue && direction.Value < 0)
					{
						leftmost = false;
					}
				}

				if (leftmost)
				{
					queue.Add(node);
					status[node.Index] = 1;
				}
			}

			// remaining unvisited nodes are starting nodes
			foreach (var node in graph.Nodes)
			{
				// All other nodes are queued after the leftmost ones so that every node gets a
				// traversal start.
				if (status[node.Index] != 1)
				{
					queue.Add(node);
				}
			}

			while (queue.tRP != 0)
			{
				var node = queue.Pop();
				// Nodes already finished by an earlier propagation are skipped.
				if (status[node.Index] == 2)
				{
					continue;
				}

				status[node.Index] = 1;
				propagate(node, dirs, status);
			}
			return dirs;
		}
	}

	internal sealed class QgAH : ILayoutAlgorithm
	{

		public void ApplyLayout(LayoutGraph graph)
		{
			var hl = new HierarchicalLayout
			{
				MinimumLayerDistance = 0
			};
			var hled = hl.DefaultEdgeDescriptor;
			hled.MinimumDistance = 0;
			hled.MinimumLength = 0;
			hled.MinimumLastSegmentLength = 0;
			hled.MinimumFirstSegmentLength = 0;

			var rsDesc = new RoutingStyleDescriptor
				(RoutingStyle.Orthogonal, false)
			{
				DefaultRoutingStyle = RoutingStyle.Polyline
			};
			hled.RoutingStyleDescriptor = rsDesc;
			// Unlike XgAj, edge labels are placed by the layout itself.
			hl.EdgeLabelPlacement = EdgeLabelPlacement.Integrated;
			hl.ApplyLayout(graph);
		}
	}
}
