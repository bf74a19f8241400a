/*
 * Radial layout whose layer distance adapts to node sizes. The constructor fixes zero layer
 * spacing, polyline routing and the given minimum distances. ApplyLayout derives the minimum layer
 * distance from the largest node and runs the base layout with its center-node data taken from
 * another key.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Radial;

namespace OBNOTO
{
	internal sealed class egSs : RadialLayout
	{
		private readonly double nodeDistance;

		private readonly double extraLayerDistance;

		internal egSs(double minimumDistance, double layerDistance)
		{
			nodeDistance = minimumDistance;
			extraLayerDistance = layerDistance;
			LayerSpacing = 0.0;
			MinimumEdgeDistance = minimumDistance;
			MinimumNodeDistance = minimumDistance;
			EdgeRoutingStyle = RoutingStyle.Polyline;
		}

		public override void ApplyLayout(LayoutGraph graph)
		{
			double maxHalfSize = 0.0;
			foreach (Node node in graph.Nodes)
			{
				double halfSize = GetHalfSize(node);
				maxHalfSize = Math.Max(maxHalfSize, halfSize);
			}
			// For example, a largest node of 80 by 40 has a half size of 40. With distances 20 and
			// 30 this gives 80 + 30 = 110, and an empty graph gives just the larger distance.
			base.MinimumLayerDistance = 2.0 * maxHalfSize + Math.Max(extraLayerDistance, nodeDistance);
			// For the duration of the base layout, CenterNodesDataKey reads the bool data
			// registered under GgQI.UgQZ. Disposing the mapping at the end of the using block
			// removes it again.
			using (graph.Context.MapItemData<bool>(CenterNodesDataKey, graph.Context.GetItemData<bool>(W3.GgQI.UgQZ)))
			{
				base.ApplyLayout(graph);
			}
		}

		internal override double dNio()
		{
			return 0.0;
		}

		private static double GetHalfSize(Node node)
		{
			return Math.Max(node.Layout.Width, node.Layout.Height) * 0.5;
		}
	}
}
