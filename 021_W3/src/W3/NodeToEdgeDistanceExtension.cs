/*
 * Adds MinimumNodeToEdgeDistanceCost when a path runs inside the node-to-edge distance zone of a
 * node other than the edge's endpoints. For each request, InitializeCurrentPathRequest caches the
 * source and target data, the combined target cell bounds, the port candidate assignment, and
 * whether any candidate limits port sides. Start entrances and later steps are costed through
 * ViolatesNodeToEdgeDistance, which compares the zone node lists of the current and exit cells.
 * Group nodes, nodes touching an endpoint ancestor group, nodes near the target, and nodes holding
 * a port candidate are exempted in various cases. CleanUp releases the cached state.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.Graph;


namespace W3
{
    sealed class NodeToEdgeDistanceExtension : PathSearchExtension
    {
        /// <summary>
        /// This field and the others below except grouping are filled only when the cost is
        /// positive. They are read only along paths guarded by considerNodeToEdgeDistance or
        /// hasPortSideConstraints.
        /// </summary>
        private EdgePortCandidateAssignment requestDescriptor;
        private object sourceData;
        private object targetData;
        private RectD? targetCellBounds;
        /// <summary>
        /// Set once in Initialize and kept across requests until CleanUp.
        /// </summary>
        private zaldaNia.Layout.Graph.LayoutGraphGrouping grouping;
        private double nodeToEdgeDistanceCost;
        private bool considerNodeToEdgeDistance;
        private bool hasPortSideConstraints;

        protected internal override void CleanUp()
        {
            base.CleanUp();
            sourceData = null;
            targetData = null;
            targetCellBounds = null;
            grouping = null;
            requestDescriptor = null;
            hasPortSideConstraints = false;
        }

        protected internal override void Initialize(PathSearchConfiguration configuration)
        {
            base.Initialize(configuration);
            this.grouping = configuration.Grouping;
        }

        protected internal override void InitializeCurrentPathRequest()
        {
            base.InitializeCurrentPathRequest();
            nodeToEdgeDistanceCost = (Context.CurrentEdgeDescriptor.EdgeRouterCosts.MinimumNodeToEdgeDistanceCost);
            // A cost of zero or less turns off every check in this class for the request.
            considerNodeToEdgeDistance = nodeToEdgeDistanceCost > 0;
            if (considerNodeToEdgeDistance)
            {
                PathSearchRequest request = Context.CurrentRequest;
                sourceData = request.Source.Data;
                targetData = request.Target.Data;
                targetCellBounds = Context.CombinedTargetCell.Bounds;
                requestDescriptor = request.GetPortCandidateInfo();
                // When true, CalculateAllCosts hands each step to the base implementation instead
                // of charging one flat cost.
                hasPortSideConstraints = HasPortSideConstraints(requestDescriptor);
            }
        }

        private static bool HasPortSideConstraints(EdgePortCandidateAssignment descriptor)
        {
            // Null matches are skipped. Any match whose sides differ from PortSides.Any counts as
            // a constraint.
            foreach (PortCandidateMatcher.CandidateMatch portConstraint in descriptor.KWqe(false))
            {
                if (portConstraint != null && portConstraint.Sides() != PortSides.Any)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only entrances with a predecessor are costed, such as those built from a source cell.
        /// The two checks add up, so one entrance can cost twice nodeToEdgeDistanceCost.
        /// </summary>
        protected internal override double CalculateStartEntranceCost(CellEntrance entrance)
        {
            double cost = 0;
            if (considerNodeToEdgeDistance && entrance.PreviousEntrance != null)
            {
                if (IsCloseToOtherNode(entrance.Cell))
                    cost += nodeToEdgeDistanceCost;
                if(ViolatesNodeToEdgeDistance(entrance.PreviousEntrance, entrance.Cell, entrance.EnterInterval))
                    cost += nodeToEdgeDistanceCost;
            }
            return cost;
        }

        /// <summary>
        /// Only the first non-group node that is neither the source nor the target data is
        /// examined; later nodes in the list are ignored. That node makes the cell close unless it
        /// touches an endpoint ancestor group, is near the target, or contains a port candidate.
        /// </summary>
        private bool IsCloseToOtherNode(PartitionCell cell)
        {
            ArrayList<zaldaNia.Layout.Graph.Node> nodes = GetNodesInDistance(cell);
            zaldaNia.Layout.Graph.Node otherNode = null;
            for (int i = 0; i < nodes.Size(); i++)
            {
                zaldaNia.Layout.Graph.Node node = nodes.Get(i);
                if (!grouping.IsGroupNode(node) && (object)node != sourceData && (object)node != targetData)
                {
                    otherNode = node;
                    break;
                }
            }
            if (otherNode != null && IsInsideEndpointGroup(otherNode, cell))
            {
                return false;
            }
            if (otherNode != null && !ContainsPortCandidate(otherNode) && !this.IsNearTarget(otherNode))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Without side constraints, the whole step is checked once with no interval. On a
        /// violation, every entry of enterAndExitCosts is overwritten with the cost; otherwise the
        /// arrays stay untouched.
        /// </summary>
        internal override void CalculateAllCosts(CellEntrance entrance, PartitionCell exitCell, OrthogonalInterval[] enterIntervals,
                    EdgeCellInfo[] edgeCellInfos, double[] enterAndExitCosts, double[] obstacleCosts)
        {
            double cost = 0;
            if (hasPortSideConstraints)
            {
                base.CalculateAllCosts(entrance, exitCell, enterIntervals, edgeCellInfos, enterAndExitCosts, obstacleCosts);
                return;
            }
            if (considerNodeToEdgeDistance && ViolatesNodeToEdgeDistance(entrance, exitCell, null))
                cost = nodeToEdgeDistanceCost;
            if (cost > 0)
                ArrayOps.SetAll(enterAndExitCosts, cost);
        }

        protected override double CalculateCosts(CellEntrance entrance, PartitionCell exitCell, OrthogonalInterval enterInterval,
                                                 EdgeCellInfo edgeCellInfo, double totalCosts)
        {
            double cost = 0;
            if (considerNodeToEdgeDistance && ViolatesNodeToEdgeDistance(entrance, exitCell, enterInterval))
                cost = nodeToEdgeDistanceCost;
            return cost;
        }

        /// <summary>
        /// Returns early with false on two conditions of the pre-routing result for exitCell. It
        /// then looks for an entered node, and finally for a left node.
        /// </summary>
        private bool ViolatesNodeToEdgeDistance(CellEntrance entrance, PartitionCell exitCell, OrthogonalInterval enterInterval)
        {
            PreRoutingResult costs = Context.GetPreRoutingResult();
            if (costs.yWhr(exitCell) && costs.IWh3(exitCell)) {
                return false;
            }
            if (costs.MWhm(exitCell)) {
                return false;
            }
            PartitionCell cell = entrance.Cell;
            IList<zaldaNia.Layout.Graph.Node> list = cell.GetIntersectingNodes();
            ArrayList<zaldaNia.Layout.Graph.Node> cellNodes = GetNodesInDistance(cell);
            ArrayList<zaldaNia.Layout.Graph.Node> exitCellNodes = GetNodesInDistance(exitCell);
            // list holds the nodes intersecting the current cell, not the exit cell.
            zaldaNia.Layout.Graph.Node node = FindEnteredNode(cellNodes, exitCellNodes, list);
            if(node != null) {
                if (costs.GWhR(node) || costs.VWhe(node)) {
                    return false;
                }
                if (IsInsideEndpointGroup(node, exitCell)) {
                    return false;
                }
                // Because && binds tighter than ||, there are two violation cases. The first is a
                // node that is neither near the target nor holds a port candidate. The second is a
                // node near the target when an interval is given and cWqu rejects it.
                if (!IsNearTarget(node) && !ContainsPortCandidate(node) || IsNearTarget(node) && enterInterval != null && !requestDescriptor.cWqu(enterInterval, false)) {
                    return true;
                }
            }
            IList<zaldaNia.Layout.Graph.Node> exitIntersectingNodes = exitCell.GetIntersectingNodes();
            // A left node counts only when it is near the target or holds a port candidate and the
            // path has already left both endpoint areas.
            zaldaNia.Layout.Graph.Node leftNode = FindLeftNode(cellNodes, exitCellNodes, exitIntersectingNodes);
            if (leftNode != null)
            {
                if (!IsNearTarget(leftNode) && !ContainsPortCandidate(leftNode))
                {
                    return false;
                }
                if (!HasLeftEndpointAreas(entrance))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks every ancestor of otherNode. It returns true at the first ancestor that is an
        /// endpoint of the current edge, does not overlap exitCell, and overlaps or touches
        /// otherNode.
        /// </summary>
        private bool IsInsideEndpointGroup(zaldaNia.Layout.Graph.Node otherNode, PartitionCell exitCell)
        {
            zaldaNia.Layout.Graph.Node parent = grouping.GetParent(otherNode);
            if (parent == null)
            {
                return false;
            }
            // Shrinking exitCell by 1e-06 per side means that an ancestor merely touching the cell
            // does not count as overlapping it.
            RectD insets = new RectD(exitCell.MinX + 1e-06, exitCell.MinY + 1e-06, exitCell.Width - 2e-06, exitCell.Height - 2e-06);
            while (parent != null)
            {
                if (IsEndpointOfCurrentEdge(parent))
                {
                    RectD bounds = parent.Layout.Bounds;
                    if (!RectangleOps.Overlaps(insets, bounds) && RectangleOps.OverlapsOrTouches(bounds, otherNode.Layout.Bounds))
                    {
                        return true;
                    }
                }
                parent = grouping.GetParent(parent);
            }
            return false;
        }

        private bool IsEndpointOfCurrentEdge(zaldaNia.Layout.Graph.Node node)
        {
            zaldaNia.Layout.Graph.Edge edge = Context.CurrentEdge;
            // Merged requests never count an ancestor as an endpoint.
            if (!Context.CurrentRequest.IsMerged()) {
                if ((object)edge.Source == node || (object)edge.Target == node) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Follows the PreviousEntrance chain back from entrance. Each flag stays true while every
        /// cell seen is a source or target cell, or lists that endpoint node in its zone list. The
        /// result is true only once both flags have turned false, and the loop stops early at that
        /// point.
        /// </summary>
        private bool HasLeftEndpointAreas(CellEntrance entrance)
        {
            bool flag = true;
            bool flag2 = true;
            PathSearchContext currentPathRequestContext = Context;
            for (CellEntrance previousEntrance = entrance; (flag || flag2) && previousEntrance != null; previousEntrance = previousEntrance.PreviousEntrance)
            {
                PartitionCell cell = previousEntrance.Cell;
                flag &= (currentPathRequestContext.IsSourceCell(cell) || (sourceData is zaldaNia.Layout.Graph.Node && cell.GetNodesInNodeToEdgeDistance().Contains((zaldaNia.Layout.Graph.Node)sourceData)));
                flag2 &= (currentPathRequestContext.IsTargetCell(cell) || (targetData is zaldaNia.Layout.Graph.Node && cell.GetNodesInNodeToEdgeDistance().Contains((zaldaNia.Layout.Graph.Node)targetData)));
            }
            return !(flag || flag2);
        }

        private bool IsNearTarget(zaldaNia.Layout.Graph.Node node)
        {
            // targetCellBounds has a value only after a request with a positive cost, which is the
            // only case that reaches here.
            return IsWithinNodeDistance(targetCellBounds.Value, node);
        }

        /// <summary>
        /// Returns true when any candidate location from vWqr lies inside the node's plain bounds.
        /// Margins and the distance are not added.
        /// </summary>
        private bool ContainsPortCandidate(zaldaNia.Layout.Graph.Node node)
        {
            IList<LayoutPortCandidate> candidates = requestDescriptor.gWqO(false);
            if (candidates != null && candidates.Count > 0)
            {
                RectD bounds = node.Layout.Bounds;
                foreach (LayoutPortCandidate candidate in candidates)
                {
                    PointD location = requestDescriptor.vWqr(candidate, false);
                    if (RectangleOps.Contains(bounds, location))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Example: a node at (0,0) sized 40x20, distance 5, and no margins give (-5,-5) sized
        /// 50x30. A rect that only touches this area still counts as within distance.
        /// </summary>
        private bool IsWithinNodeDistance(RectD rect, zaldaNia.Layout.Graph.Node node)
        {
            double distance = Configuration.EdgeRouter.MinimumNodeToEdgeDistance;
            RectD bounds = node.Layout.Bounds;
            InsetsD insets = NodeMarginSupport.GetMargins(Configuration.Graph, node);
            return RectangleOps.OverlapsOrTouches(new RectD(bounds.X - distance - insets.Left, bounds.Y - distance - insets.Top, bounds.Width + 2.0*distance + insets.Left + insets.Right,
                                bounds.Height + 2.0*distance + insets.Top + insets.Bottom), rect);
        }

        /// <summary>
        /// Returns the first non-group exit-cell node for which cellNodes.X3S is false, provided it
        /// does not intersect the current cell. An intersecting node is still returned when the
        /// source node also intersects that cell and the exit list holds more than one node.
        /// Otherwise the search moves on to the next node.
        /// </summary>
        private zaldaNia.Layout.Graph.Node FindEnteredNode(ArrayList<zaldaNia.Layout.Graph.Node> cellNodes, ArrayList<zaldaNia.Layout.Graph.Node> exitCellNodes,
                                                          IList<zaldaNia.Layout.Graph.Node> intersectingNodes)
        {
            for (int i = 0; i < exitCellNodes.Size(); i++) {
                zaldaNia.Layout.Graph.Node node = exitCellNodes.Get(i);
                if (!grouping.IsGroupNode(node) && !cellNodes.X3S(node)) {
                    if (!intersectingNodes.Contains(node))
                    {
                        return node;
                    }
                    if (sourceData is zaldaNia.Layout.Graph.Node && intersectingNodes.Contains((zaldaNia.Layout.Graph.Node)sourceData) && exitCellNodes.Size() > 1)
                    {
                        return node;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first non-group node of the current cell for which exitCellNodes.X3S is
        /// false and which does not intersect the exit cell.
        /// </summary>
        private zaldaNia.Layout.Graph.Node FindLeftNode(ArrayList<zaldaNia.Layout.Graph.Node> cellNodes, ArrayList<zaldaNia.Layout.Graph.Node> exitCellNodes,
                                                          IList<zaldaNia.Layout.Graph.Node> intersectingNodes)
        {
            for (int i = 0; i < cellNodes.Size(); i++) {
                zaldaNia.Layout.Graph.Node node = cellNodes.Get(i);
                if (!grouping.IsGroupNode(node) && !exitCellNodes.X3S(node) && !intersectingNodes.Contains(node))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the cell's zone list without group nodes, so an empty or all-group list yields an
        /// empty result.
        /// </summary>
        private ArrayList<zaldaNia.Layout.Graph.Node> GetNodesInDistance(PartitionCell partitionCell)
        {
            IList<zaldaNia.Layout.Graph.Node> nodes = partitionCell.GetNodesInNodeToEdgeDistance();
            ArrayList<zaldaNia.Layout.Graph.Node> set = new ArrayList<zaldaNia.Layout.Graph.Node>();
            for (int j = 0; j < nodes.Count; j++)
            {
                zaldaNia.Layout.Graph.Node node = nodes[j];
                if (!grouping.IsGroupNode(node))
                {
                    set.Append(node);
                }
            }
            return set;
        }
    }
}
