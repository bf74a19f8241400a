/*
 * PreparePartition registers each qualifying label with the obstacle partition through kWSM,
 * tagged with a WeightedNodeLabel. OnCellFinalized reads those obstacles back per cell and stores
 * the labels and their cost factors in the cell's context data as two index-aligned lists.
 * OnCellUnlocked removes both lists again. VWvT, set in PreparePartition, gates both the
 * registration and the per-cell step.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;
namespace W3
{
	/// <summary>
	/// Registers node labels as obstacles enlarged by 3 per side. A label is skipped when flagged
	/// in the zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey data, and group labels are skipped when that option is set.
	/// </summary>
	internal sealed class NodeLabelObstacleExtension : PartitionExtensionBase
	{
		/// <summary>
		/// Whether node labels are considered at all; set on each PreparePartition call.
		/// </summary>
		internal bool VWvT;
		public override void PreparePartition(PathSearchConfiguration configuration, ObstacleRouterPartition obstaclePartition)
		{
			base.PreparePartition(configuration, obstaclePartition);
			VWvT = configuration.EdgeRouter.IsNodeLabelConsidered();
			if (VWvT)
			{
				IMapper<NodeLabel, double> itemData = configuration.Graph.Context.GetItemData<double>(zaldaNia.Layout.Router.EdgeRouter.NodeLabelCrossingCostFactorDataKey);
				bool flag = configuration.EdgeRouter.NodeLabelPlacement == EdgeRouterNodeLabelPlacement.IgnoreGroupLabels;
				LayoutGraph graph = configuration.Graph;
				IMapper<NodeLabel, bool> itemData2 = graph.Context.GetItemData<bool>(zaldaNia.Layout.LayoutKeys.PlaceNodeLabelsDataKey);
				foreach (Node node in graph.Nodes)
				{
					if (flag && graph.IsGroupNode(node))
					{
						continue;
					}
					foreach (NodeLabel label in node.Labels)
					{
						if (itemData2 != null && itemData2[label])
						{
							continue;
						}
						RectD bounds = label.Layout.GetBounds();
						// A label outside its node or on a group node is always registered. A
						// label fully inside a non-group node is registered only when a cost
						// factor map exists and its factor is not at or below 0.
						if (!IsInsideNode(node, bounds) || graph.IsGroupNode(node) || (itemData != null && !(itemData[label] <= 0.0)))
						{
							RectD obstacleBounds = Enlarge(bounds);
							// Without a factor map every label gets factor 1.0.
							double costFactor = ((itemData != null) ? itemData[label] : 1.0);
							obstaclePartition.kWSM(obstacleBounds, new WeightedNodeLabel(label, costFactor));
						}
					}
				}
			}
		}
		private static bool IsInsideNode(Node node, RectD bounds)
		{
			return node.Layout.X <= bounds.X && node.Layout.X + node.Layout.Width >= bounds.X + bounds.Width && node.Layout.Y <= bounds.Y && node.Layout.Y + node.Layout.Height >= bounds.Y + bounds.Height;
		}
		/// <summary>
		/// Example: (10, 20, 30, 40) becomes (7, 17, 36, 46).
		/// </summary>
		private static RectD Enlarge(RectD bounds)
		{
			return new RectD(bounds.X - 3.0, bounds.Y - 3.0, bounds.Width + 6.0, bounds.Height + 6.0);
		}
		public override void OnCellFinalized(PartitionCell cell)
		{
			if (VWvT)
			{
				IForwardIterator<RoutingObstacle> next = CollectionUtil.CreateIterator(CWSD().GetObstacles(cell));
				IList<NodeLabel> list = new List<NodeLabel>();
				IList<double> list2 = new List<double>();
				while (next.HasNext)
				{
					RoutingObstacle routingObstacle = next.Next();
					if (routingObstacle.Data is WeightedNodeLabel)
					{
						WeightedNodeLabel l5wL = (WeightedNodeLabel)routingObstacle.Data;
						list.Add(l5wL.z5wA);
						list2.Add(l5wL.L5wE);
					}
				}
				// Lists are stored only when the cell has at least one weighted label; the same
				// index links a label to its factor.
				if (list.Count > 0)
				{
					cell.SetContextData(PartitionCell.NodeLabelsKey, list);
					cell.SetContextData(PartitionCell.PrimaryValuesKey, list2);
				}
			}
		}
		/// <summary>
		/// Runs whether or not VWvT is set.
		/// </summary>
		public override void OnCellUnlocked(PartitionCell cell)
		{
			cell.RemoveContextData<IList<NodeLabel>>(PartitionCell.NodeLabelsKey);
			cell.RemoveContextData<IList<double>>(PartitionCell.PrimaryValuesKey);
		}
		/// <summary>
		/// Carries a label and its crossing cost factor as obstacle data; n5wm returns the label.
		/// </summary>
		internal sealed class WeightedNodeLabel
		{
			internal readonly NodeLabel z5wA;
			internal readonly double L5wE;
			internal WeightedNodeLabel(NodeLabel label, double costFactor)
			{
				z5wA = label;
				L5wE = costFactor;
			}
			internal NodeLabel n5wm()
			{
				return z5wA;
			}
		}
	}
}
