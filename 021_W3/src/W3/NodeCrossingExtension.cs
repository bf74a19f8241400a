/*
 * Charges a cost when a route passes between partition cells whose lists of intersecting nodes
 * differ, that is, when it enters or leaves a node's area. FindEnteredNode and FindLeftNode
 * compare the previous cell's node list with the next cell's. GetCrossingCost turns that result
 * into the full cost, a reduced cost or zero, depending on target ports inside the node and on
 * whether the entrance is marked. The same check prices the start entrance and every next cell,
 * while the heuristic reads counts from the pre-routing result instead.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
namespace W3
{
	internal sealed class NodeCrossingExtension : PathSearchExtension
	{
		private double nodeCrossingCost;
		/// <summary>
		/// Capped at four bend costs plus one: a node cost of 10 and a bend cost of 1 give 5.
		/// </summary>
		private double reducedNodeCrossingCost;
		/// <summary>
		/// Combined target cell bounds, set per edge only when the extension is enabled;
		/// IsInTargetBounds reads them.
		/// </summary>
		private RectD? targetBounds;
		private LayoutGraphGrouping grouping;
		private bool enabled;
		protected internal override void CleanUp()
		{
			base.CleanUp();
			targetBounds = null;
			grouping = null;
		}
		protected internal override void Initialize(PathSearchConfiguration configuration)
		{
			base.Initialize(configuration);
			grouping = configuration.Grouping;
		}
		protected internal override void InitializeCurrentPathRequest()
		{
			base.InitializeCurrentPathRequest();
			nodeCrossingCost = Context.CurrentEdgeDescriptor.EdgeRouterCosts.NodeCrossingCost;
			reducedNodeCrossingCost = Math.Min(nodeCrossingCost, 4.0 * Context.CurrentEdgeDescriptor.EdgeRouterCosts.BendCost + 1.0);
			enabled = nodeCrossingCost > 0.0;
			if (enabled)
			{
				targetBounds = Context.CombinedTargetCell.Bounds;
			}
		}
		protected internal override double CalculateStartEntranceCost(CellEntrance currentEntrance)
		{
			if (!enabled)
			{
				return 0.0;
			}
			double num = 0.0;
			// A start entrance without a previous entrance crosses nothing and costs 0.
			if (currentEntrance.PreviousEntrance != null)
			{
				PartitionCell cell = currentEntrance.Cell;
				IList<Node> previousNodes = currentEntrance.PreviousEntrance.Cell.GetIntersectingNodes();
				IList<Node> nextNodes = cell.GetIntersectingNodes();
				num += GetCrossingCost(currentEntrance.PreviousEntrance, previousNodes, nextNodes);
			}
			return num;
		}
		/// <summary>
		/// A single cost per next cell, whatever its enter interval, written to every slot only
		/// when positive; a zero cost leaves the arrays as they were.
		/// </summary>
		internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell nextCell, OrthogonalInterval[] enterIntervals, EdgeCellInfo[] nextEdgeCellInfos, double[] costs, double[] maxCosts)
		{
			if (!enabled)
			{
				return;
			}
			double num = CalculateCrossingCost(entrance, nextCell);
			if (num > 0.0)
			{
				ArrayOps.SetAll(costs, num);
			}
		}
		/// <summary>
		/// Not gated by enabled. For a non-target cell where yWhr holds, the estimate is
		/// nodeCrossingCost times the iWhO count, but only when the node crossing cost is at least
		/// both label crossing costs.
		/// </summary>
		protected internal override double CalculateHeuristicCosts(CellEntrance entrance)
		{
			PathSearchContext context = Context;
			PreRoutingResult nWhN = context.GetPreRoutingResult();
			double num = 0.0;
			if (!Context.IsTargetCell(entrance.Cell) && nWhN.yWhr(entrance.Cell))
			{
				EdgeRouterCosts edgeRouterCosts = context.CurrentEdgeDescriptor.EdgeRouterCosts;
				if (nodeCrossingCost >= edgeRouterCosts.NodeLabelCrossingCost && nodeCrossingCost >= edgeRouterCosts.EdgeLabelCrossingCost)
				{
					int num2 = nWhN.iWhO(entrance.Cell);
					num = nodeCrossingCost * (double)num2;
				}
			}
			return num;
		}
		private double CalculateCrossingCost(CellEntrance sourceEntrance, PartitionCell targetCell)
		{
			IList<Node> previousNodes = sourceEntrance.Cell.GetIntersectingNodes();
			IList<Node> nextNodes = targetCell.GetIntersectingNodes();
			return GetCrossingCost(sourceEntrance, previousNodes, nextNodes);
		}
		private double GetCrossingCost(CellEntrance entrance, IList<Node> previousNodes, IList<Node> nextNodes)
		{
			// When xWhx holds for the next cell's nodes, the move is free.
			if (Context.GetPreRoutingResult().xWhx(nextNodes))
			{
				return 0.0;
			}
			Node node = FindEnteredNode(previousNodes, nextNodes);
			// An entered node is charged unless the entrance is marked and the node is the request
			// target. It gets the full cost without a target port inside, the reduced cost when
			// KWqe(false) has other than one entry, and zero otherwise.
			if (node != null && (!entrance.IsMarked() || !node.Equals(Context.CurrentRequest.Target.Data)))
			{
				if (!HasTargetPortInside(node))
				{
					return nodeCrossingCost;
				}
				if (Context.CurrentRequest.GetPortCandidateInfo().KWqe(false).Count != 1)
				{
					return reducedNodeCrossingCost;
				}
				return 0.0;
			}
			Node node2 = FindLeftNode(previousNodes, nextNodes);
			if (node2 != null)
			{
				// Leaving a node costs only for a marked entrance, when the node lies in the
				// target bounds or holds a target port, and once the path has left the end cells.
				if (!entrance.IsMarked() || (!IsInTargetBounds(node2) && !HasTargetPortInside(node2)))
				{
					return 0.0;
				}
				if (!HasLeftEndCells(entrance))
				{
					return 0.0;
				}
				return nodeCrossingCost;
			}
			return 0.0;
		}
		/// <summary>
		/// Walks back through previous entrances, ANDing whether each cell is a source cell and
		/// whether it is a target cell, and stops once both flags are false. Example: a target cell
		/// reached from an ordinary cell gives true; a chain of target cells only gives false.
		/// </summary>
		private bool HasLeftEndCells(CellEntrance entrance)
		{
			bool flag = true;
			bool flag2 = true;
			for (CellEntrance cellEntrance = entrance; flag | flag2 && cellEntrance != null; flag &= Context.IsSourceCell(cellEntrance.Cell), flag2 &= Context.IsTargetCell(cellEntrance.Cell), cellEntrance = cellEntrance.PreviousEntrance)
			{
			}
			return !(flag | flag2);
		}
		private bool IsInTargetBounds(Node node)
		{
			return Encloses(targetBounds.Value, node);
		}
		private bool HasTargetPortInside(Node node)
		{
			PathSearchRequest currentRequest = Context.CurrentRequest;
			EdgePortCandidateAssignment portCandidates = currentRequest.GetPortCandidateInfo();
			IList<LayoutPortCandidate> nodePortCandidatesForEdge = portCandidates.gWqO(false);
			if (nodePortCandidatesForEdge != null && nodePortCandidatesForEdge.Count > 0)
			{
				RectD nodeBounds = node.Layout.Bounds;
				foreach (LayoutPortCandidate item in nodePortCandidatesForEdge)
				{
					PointD location = portCandidates.vWqr(item, false);
					if (RectangleOps.Contains(nodeBounds, location))
					{
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// True when the node's bounds, grown by 1e-6 on each side, overlap or touch bounds.
		/// </summary>
		private bool Encloses(RectD bounds, Node node)
		{
			RectD bounds2 = node.Layout.Bounds;
			return RectangleOps.OverlapsOrTouches(new RectD(bounds2.X - 1E-06, bounds2.Y - 1E-06, bounds2.Width + 2E-06, bounds2.Height + 2E-06), bounds);
		}
		/// <summary>
		/// Returns the first non-group next node absent from the previous list. A node present in
		/// both also counts when the source data is a different Node that appears in the previous
		/// list.
		/// </summary>
		private Node FindEnteredNode(IList<Node> previousNodes, IList<Node> nextNodes)
		{
			for (int i = 0; i < nextNodes.Count; i++)
			{
				Node node = nextNodes[i];
				if (grouping.IsGroupNode(node))
				{
					continue;
				}
				if (!previousNodes.Contains(node))
				{
					return node;
				}
				object data = Context.CurrentRequest.Source.Data;
				if (node != data)
				{
					object obj = data;
					if (obj is Node && previousNodes.Contains((Node)obj))
					{
						return node;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the first non-group node of the previous cell missing from the next cell, or
		/// null.
		/// </summary>
		private Node FindLeftNode(IList<Node> previousNodes, IList<Node> nextNodes)
		{
			for (int i = 0; i < previousNodes.Count; i++)
			{
				Node node = previousNodes[i];
				if (!grouping.IsGroupNode(node) && !nextNodes.Contains(node))
				{
					return node;
				}
			}
			return null;
		}
	}
}
