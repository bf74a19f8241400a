/*
 * Adds a path-search cost for entering partition cells that hold node labels, scaled by the
 * current edge's NodeLabelCrossingCost. InitializeCurrentPathRequest reads that cost once per
 * request. CalculateAllCosts charges it when a step enters a cell with new labels, and
 * CalculateHeuristicCosts adds an estimate taken from the pre-routing result.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
namespace W3
{
	/// <summary>
	/// Charges for crossing node labels, weighting each by the per-label cost factors stored on the
	/// cell.
	/// </summary>
	internal sealed class NodeLabelCrossingExtension : PathSearchExtension
	{
		private double nodeLabelCrossingCost;
		private bool enabled;
		protected internal override void InitializeCurrentPathRequest()
		{
			base.InitializeCurrentPathRequest();
			nodeLabelCrossingCost = Context.CurrentEdgeDescriptor.EdgeRouterCosts.NodeLabelCrossingCost;
			// A zero or negative cost turns off the per-step charge; the heuristic does not read
			// this flag and compares the cost itself.
			enabled = nodeLabelCrossingCost > 0.0;
		}
		internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval[] enterIntervals, EdgeCellInfo[] nextEdgeCellInfos, double[] costs, double[] maxCosts)
		{
			double num = CalculateLabelCrossingCost(nextCell, entrance.Cell);
			// Every interval gets the same charge. When the charge is 0, the costs array is left
			// as it was.
			if (num > 0.0)
			{
				ArrayOps.SetAll(costs, num);
			}
		}
		protected internal override double CalculateHeuristicCosts(CellEntrance entrance)
		{
			PathSearchContext context = Context;
			PreRoutingResult nWhN = context.GetPreRoutingResult();
			double num = 0.0;
			if (!Context.IsTargetCell(entrance.Cell) && nWhN.yWhr(entrance.Cell))
			{
				EdgeRouterCosts edgeRouterCosts = context.CurrentEdgeDescriptor.EdgeRouterCosts;
				// The estimate applies only when label crossings cost at least as much as both
				// edge label crossings and node crossings.
				if (nodeLabelCrossingCost >= edgeRouterCosts.EdgeLabelCrossingCost && nodeLabelCrossingCost >= edgeRouterCosts.NodeCrossingCost)
				{
					int num2 = nWhN.iWhO(entrance.Cell);
					num = nodeLabelCrossingCost * (double)num2;
				}
			}
			return num;
		}
		private double CalculateLabelCrossingCost(PartitionCell nextCell, PartitionCell currentCell)
		{
			if (!enabled)
			{
				return 0.0;
			}
			IList<double> list = nextCell.GetContextData<IList<double>>(PartitionCell.PrimaryValuesKey);
			if (list == null || list.Count == 0)
			{
				return 0.0;
			}
			IList<NodeLabel> list2 = nextCell.GetContextData<IList<NodeLabel>>(PartitionCell.NodeLabelsKey);
			IList<NodeLabel> currentLabels = currentCell.GetContextData<IList<NodeLabel>>(PartitionCell.NodeLabelsKey);
			// Staying among the same set of labels is free, so only entering new labels costs.
			if (list2 != null && currentLabels != null && ContainSameLabels(list2, currentLabels))
			{
				return 0.0;
			}
			if (Context.GetPreRoutingResult().xWhx(list2))
			{
				return 0.0;
			}
			double num = 0.0;
			// Example: factors 0.5 and 1 with a cost of 10 sum to 15.
			foreach (double item in list)
			{
				num += item * nodeLabelCrossingCost;
			}
			return num;
		}
		private static bool ContainSameLabels(IList<NodeLabel> labels, IList<NodeLabel> otherLabels)
		{
			// Equal counts are checked first; then every distinct label of the first list must
			// appear in the second.
			if (labels.Count != otherLabels.Count)
			{
				return false;
			}
			HashSet<object> hashSet = new HashSet<object>(labels);
			HashSet<object> hashSet2 = new HashSet<object>(otherLabels);
			IForwardIterator<object> IForwardIterator = W3.CollectionUtil.CreateIterator(hashSet);
			while (IForwardIterator.HasNext)
			{
				if (!hashSet2.Contains(IForwardIterator.Next()))
				{
					return false;
				}
			}
			return true;
		}
	}
}
