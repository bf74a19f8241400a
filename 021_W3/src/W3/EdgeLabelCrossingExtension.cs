/*
 * Adds a cost for crossing edge labels to the router's shortest-path search. Each path request
 * reads the label crossing cost from the current edge descriptor, and only a positive value
 * enables the extension. Cells get per-label cost factors and label items from
 * EdgeLabelCellDataProvider.OnCellFinalized, under SecondaryValuesKey and ObjectsKey. The start
 * cell and each move are charged the sum of factor times cost, minus a set of exemptions in
 * GetEdgeLabelCrossingCost. The heuristic adds cost times a step count from the pre-routing
 * result, but only when label crossings cost at least as much as node and node-label crossings.
 */
namespace W3
{
	using System.Collections.Generic;

	/// <summary>
	/// An extension implementation for <see cref="zaldaNia.Layout.Router.EdgeRouter"/> that takes edge label
	/// crossing into account during calculation of the shortest path search.
	/// </summary>
	sealed class EdgeLabelCrossingExtension : zaldaNia.Layout.Router.PathSearchExtension
	{
		/// <summary>
		/// Set once per path request and read by all cost methods, so InitializeCurrentPathRequest
		/// must run before any of them.
		/// </summary>
		private double edgeLabelCrossingCost;
		private bool considerEdgeLabels;

		protected internal override void InitializeCurrentPathRequest()
		{
			base.InitializeCurrentPathRequest();
			edgeLabelCrossingCost = this.Context.CurrentEdgeDescriptor.EdgeRouterCosts.EdgeLabelCrossingCost;
			considerEdgeLabels = edgeLabelCrossingCost > 0;
		}

		protected internal override double CalculateStartEntranceCost(zaldaNia.Layout.Router.CellEntrance entrance)
		{
			if (!considerEdgeLabels)
			{
				return 0;
			}
			
			// The list holds one cost factor per label obstacle overlapping the cell, filled by
			// EdgeLabelCellDataProvider.OnCellFinalized.
			IList<double> overlapList = entrance.Cell.GetContextData<IList<double>>(zaldaNia.Layout.Router.PartitionCell.SecondaryValuesKey);
			if (overlapList == null || overlapList.Count == 0)
			{
				return 0;
			}

			double value = 0;
			// Example: factors 1 and 2.5 with cost 3 give 3 + 7.5 = 10.5.
			foreach (double overlapLength in overlapList)
			{
				value += overlapLength * edgeLabelCrossingCost;
			}
			return value;
		}

		internal override void CalculateAllCosts(zaldaNia.Layout.Router.CellEntrance entrance, zaldaNia.Layout.Router.PartitionCell targetCell, zaldaNia.Layout.Router.OrthogonalInterval[] segmentIntervals, zaldaNia.Layout.Router.EdgeCellInfo[] segmentCells, double[] distances, double[] bends)
		{
			// The cell being moved to is passed first, so its labels are the ones charged, and
			// entrance.Cell serves as the comparison cell.
			double value = GetEdgeLabelCrossingCost(targetCell, entrance.Cell);
			// A zero cost leaves the distances array untouched; otherwise the whole array and the
			// value are handed to ArrayOps.SetAll.
			if (value > 0)
			{
				ArrayOps.SetAll(distances, value);
			}
		}
	
		protected internal override double CalculateHeuristicCosts(zaldaNia.Layout.Router.CellEntrance entrance)
		{
			var context = this.Context;
			PreRoutingResult helper = context.GetPreRoutingResult();
			double success = 0;
			if (!this.Context.IsTargetCell(entrance.Cell) && helper.yWhr(entrance.Cell))
			{
				zaldaNia.Layout.Router.EdgeRouterCosts costs = context.CurrentEdgeDescriptor.EdgeRouterCosts;
				// Example: cost 5 and a step count of 3 give 15; if either node cost is higher,
				// the heuristic stays 0.
				if (edgeLabelCrossingCost >= costs.NodeLabelCrossingCost && edgeLabelCrossingCost >= costs.NodeCrossingCost)
				{
					int steps = helper.iWhO(entrance.Cell);
					success = edgeLabelCrossingCost * steps;
				}
			}
			return success;
		}

		private double GetEdgeLabelCrossingCost(zaldaNia.Layout.Router.PartitionCell sourceCell, zaldaNia.Layout.Router.PartitionCell targetCell)
		{
			if (!considerEdgeLabels)
			{
				return 0;
			}

			IList<double> overlapList = sourceCell.GetContextData<IList<double>>(zaldaNia.Layout.Router.PartitionCell.SecondaryValuesKey);
			if (overlapList == null || overlapList.Count == 0)
			{
				return 0;
			}

			IList<object> sourceObstacles = sourceCell.GetContextData<IList<object>>(zaldaNia.Layout.Router.PartitionCell.ObjectsKey);
			IList<object> targetObstacles = targetCell.GetContextData<IList<object>>(zaldaNia.Layout.Router.PartitionCell.ObjectsKey);
			// When both cells list the same labels (equal counts and every item of the first found
			// in the second), the move stays inside the same label area and costs nothing.
			if (sourceObstacles != null && targetObstacles != null && CheckLabels(sourceObstacles, targetObstacles))
			{
				return 0;
			}

			if (Context.GetPreRoutingResult().xWhx<object>(sourceObstacles))
			{
				return 0;
			}

			zaldaNia.Layout.Router.RoutingObstacle target = Context.CurrentRequest.Target;
			// No cost when the charged cell holds just one item and that item is the current
			// request's target label, so routing onto a label target is free.
			if (sourceObstacles != null && sourceObstacles.Count == 1 && target.Data is EdgeLabelCellDataProvider.LabelCrossingObstacle)
			{
				EdgeLabelCellDataProvider.LabelCrossingObstacle labelObstacle = (EdgeLabelCellDataProvider.LabelCrossingObstacle)target.Data;
				if (sourceObstacles[0] == labelObstacle.GetItem())
				{
					return 0;
				}
			}

			if (HasSourceLabelObstacleDataPath(sourceObstacles))
			{
				return 0;
			}

			double value = 0;
			foreach (double overlapLength in overlapList)
			{
				value += overlapLength * edgeLabelCrossingCost;
			}
			return value;
		}

		/// <summary>
		/// Returns true only when the current edge has a source group id other than itself, and
		/// every item in the list is an edge label whose owner has that same id, compared by
		/// reference.
		/// </summary>
		private bool HasSourceLabelObstacleDataPath(IList<object> sourceObstacles)
		{
			zaldaNia.Layout.Internal.EdgeRoutingData settings = Configuration.GetLayoutDataProvider();
			zaldaNia.Layout.Graph.Edge edge = Context.CurrentEdge;
			object sourceKey = settings.GetEdgeGroupId(edge, true);
			if (sourceKey != null && sourceKey != (object) edge)
			{
				foreach (object o in sourceObstacles)
				{
					if (!(o is zaldaNia.Layout.Graph.EdgeLabel))
					{
						return false;
					}

					zaldaNia.Layout.Graph.EdgeLabel label = (zaldaNia.Layout.Graph.EdgeLabel)o;
					zaldaNia.Layout.Graph.Edge obstacleEdge = label.Owner;
					if (settings.GetEdgeGroupId(obstacleEdge, true) != sourceKey)
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		private static bool CheckLabels(IList<object> labels1, IList<object> labels2)
		{
			if (labels1.Count != labels2.Count)
			{
				return false;
			}

			HashSet<object> set1 = new HashSet<object>(labels1);
			HashSet<object> set2 = new HashSet<object>(labels2);
			foreach (object label in set1)
			{
				if (!set2.Contains(label))
				{
					return false;
				}
			}

			return true;
		}
	}
}
