/*
 * Registers every node as an obstacle, and on cell finalization stores the nodes kWSl reports for
 * that cell under IntersectingNodesKey until the cell is unlocked. Obstacles are centred on the
 * node, with each side at least 1: a zero-width node with height 4 at centre (5, 5) becomes (4.5,
 * 3, 1, 4).
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
namespace W3
{
	internal sealed class NodeObstaclePartitionExtension : PartitionExtensionBase
	{
		public override void PreparePartition(PathSearchConfiguration configuration, ObstacleRouterPartition obstaclePartition)
		{
			base.PreparePartition(configuration, obstaclePartition);
			foreach (Node node in configuration.Graph.Nodes)
			{
				SizeD sizeD = GetObstacleSize(node);
				PointD center = node.Layout.Center;
				double x = center.X - sizeD.Width * 0.5;
				double y = center.Y - sizeD.Height * 0.5;
				CWSD().kWSM(new RectD(x, y, sizeD.Width, sizeD.Height), node);
			}
		}
		public override void OnCellFinalized(PartitionCell cell)
		{
			cell.SetContextData<IList<Node>>(PartitionCell.IntersectingNodesKey, CWSD().kWSl(cell));
		}
		public override void OnCellUnlocked(PartitionCell cell)
		{
			cell.RemoveContextData<IList<Node>>(PartitionCell.IntersectingNodesKey);
		}
		private static SizeD GetObstacleSize(Node node)
		{
			return new SizeD(Math.Max(node.Layout.Width, 1.0), Math.Max(node.Layout.Height, 1.0));
		}
	}
}
