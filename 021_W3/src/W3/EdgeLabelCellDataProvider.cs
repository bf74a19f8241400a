#region Using directives

using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;

#endregion

namespace W3
{
	/// <summary>
	/// Partition grid data for <see cref="zaldaNia.Layout.Router.EdgeRouter">EdgeRouters</see> that registers
	/// edge label obstacles and stores, for each finalized cell, the labels within it together with their
	/// cost factors.
	/// </summary>
	sealed class EdgeLabelCellDataProvider : PartitionExtensionBase
	{
		internal static readonly zaldaNia.Layout.Graph.EdgeLabelDataKey<bool> MixedLabelDataKey = bXdP.SX7S;

		internal bool labelCrossingEnabled;

		public override void PreparePartition(zaldaNia.Layout.Router.PathSearchConfiguration configuration, ObstacleRouterPartition partitionGrid)
		{
			base.PreparePartition(configuration, partitionGrid);

			var router = configuration.EdgeRouter;
			labelCrossingEnabled = router.IsEdgeLabelConsidered();
			if (!labelCrossingEnabled)
			{
				// no need to do label crossing calculations
				return;
			}

			zaldaNia.Layout.Graph.LayoutGraph graph = configuration.Graph;
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.EdgeLabel, double> factors = graph.Context.GetItemData<double>(zaldaNia.Layout.Router.EdgeRouter.EdgeLabelCrossingCostFactorDataKey);
			zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.EdgeLabel, bool> mixed = graph.Context.GetItemData<bool>(MixedLabelDataKey);
			foreach (zaldaNia.Layout.Graph.Edge edge in graph.Edges)
			{
				// Edges that the configuration's IsHierarchicalEdge check selects add no label obstacles.
				if (configuration.GetLayoutDataProvider().IsHierarchicalEdge(edge))
				{
					continue;
				}

				foreach (zaldaNia.Layout.Graph.EdgeLabel label in edge.Labels)
				{
					// Labels flagged by MixedLabelDataKey are not registered as crossing
					// obstacles.
					if (mixed != null && mixed[label])
					{
						continue;
					}

					// The label box grows by 3 on each side, so a 10 by 4 label at (0,0) becomes a
					// 16 by 10 box at (-3,-3) and segments that only touch its border still count.
					zaldaNia.Geometry.RectD box = GetExpandedBounds(label, 3);
					partitionGrid.kWSM(box, CreateCostFactorObstacle(label, factors));
				}
			}
		}

		/// <summary>
		/// Returns the given edge label's box, expanded by the given amount in all directions.
		/// </summary>
		internal static zaldaNia.Geometry.RectD GetExpandedBounds(zaldaNia.Layout.Graph.EdgeLabel label, double buffer)
		{
			zaldaNia.Geometry.RectD bounds = label.Layout.GetBounds();
			return new zaldaNia.Geometry.RectD(bounds.X - buffer, bounds.Y - buffer, bounds.Width + 2 * buffer, bounds.Height + 2 * buffer);
		}

		internal static LabelCrossingObstacle CreateObstacle(eWDQ.q5DH item)
		{
			// Obstacles built here always use a cost factor of 1.
			return new LabelCrossingObstacle(item, 1);
		}
	
		internal static LabelCrossingObstacle CreateCostFactorObstacle(zaldaNia.Layout.Graph.EdgeLabel label, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.EdgeLabel, double> factors)
		{
			// Without a factor mapper every label costs factor 1.
			double factor = factors != null ? factors[label] : 1;
			return new LabelCrossingObstacle(label, factor);
		}

		/// <summary>
		/// After the <see cref="PartitionCell"/> that is currently being finalized got filled with all
		/// obstacle data it is examined to detect all edge labels that are located within it.
		/// For each such label its cost factor is stored in the cell for further use.
		/// </summary>
		public override void OnCellFinalized(zaldaNia.Layout.Router.PartitionCell cell)
		{
			if (!labelCrossingEnabled)
			{
				// no need to do label crossing calculations
				return;
			}

			List<object> labels = new List<object>();
			List<double> overlapLength = new List<double>();

			IList<zaldaNia.Layout.Router.RoutingObstacle> obstacles = this.CWSD().GetObstacles(cell);
			for (int i = 0; i < obstacles.Count; i++)
			{
				LabelCrossingObstacle obstacle = obstacles[i].Data as LabelCrossingObstacle;
				if (obstacle != null)
				{
					// labels and overlapLength are filled in step, so index i in both lists refers
					// to the same obstacle.
					labels.Add(obstacle.Item);
					overlapLength.Add(obstacle.CostFactor);
				}
			}

			// Cells without label obstacles get no entries, and readers treat the missing data as
			// zero cost.
			if (labels.Count > 0)
			{
				cell.SetContextData<IList<object>>(PartitionCell.ObjectsKey, labels);
				cell.SetContextData<IList<double>>(PartitionCell.SecondaryValuesKey, overlapLength);
			}
		}

		/// <summary>
		/// Removes the previously stored data to help GC after cell is unlocked
		/// </summary>
		public override void OnCellUnlocked(zaldaNia.Layout.Router.PartitionCell cell)
		{
			// Both keys are removed even when label crossing is off, which leaves no stale lists
			// on reused cells.
			cell.RemoveContextData<IList<object>>(PartitionCell.ObjectsKey);
			cell.RemoveContextData<IList<double>>(PartitionCell.SecondaryValuesKey);
		}

		/// <summary>
		/// Obstacle data that provides a cost factor for crossing the contained item.
		/// </summary>
		internal sealed class LabelCrossingObstacle
		{
			internal readonly object Item;
			internal readonly double CostFactor;

			internal LabelCrossingObstacle(object @object, double costFactor)
			{
				this.Item = @object;
				this.CostFactor = costFactor;
			}

			/// <returns> the item that is contained in a PartitionCell </returns>

			internal object GetItem()
			{
				return Item;
			}

			/// <returns> containing edge label that is contained in a PartitionCell (if any, otherwise null) </returns>

			internal zaldaNia.Layout.Graph.EdgeLabel GetEdgeLabel()
			{
				return this.Item is zaldaNia.Layout.Graph.EdgeLabel ? (zaldaNia.Layout.Graph.EdgeLabel) this.Item : null;
			}
		}
	}
}
