/*
 * Replaces the source or target of an edge's routing request with a small port obstacle. This
 * happens when that end has exactly one concrete port candidate lying outside its node, and the
 * port violation cost outweighs the edge's other routing costs. Each edge takes its candidates
 * from the edge-level data if either end has any; otherwise it takes the node-level candidates at
 * both ends. CreatePortObstacle builds the 1x1 obstacle, SWGV and IsOutside decide which
 * candidates lie outside the node, and IsPortViolationDominant decides whether the replacement is
 * applied. The source end is changed on the first sub-request of the edge's route data, the target
 * end on the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
    class FixedPortObstacleExtension : PartitionExtensionBase
    {
        public override void PreparePartition(PathSearchConfiguration configuration, ObstacleRouterPartition partition)
        {
            // Runs before the early return below, so the base preparation happens even when there
            // are no port candidates at all.
            base.PreparePartition(configuration, partition);
            LayoutGraph graph = configuration.Graph;
            zaldaNia.Layout.Internal.EdgeRoutingData data = configuration.GetLayoutDataProvider();
            IMapper<Node, NodePortCandidates> nodePortCandidates = graph.Context.GetItemData(NodePortCandidates.NodePortCandidatesDataKey);
            // With no node-level candidate mapping and PortCandidatesModified false, no edge is
            // visited and the partition keeps only the base preparation.
            if (nodePortCandidates == null && !data.PortCandidatesModified())
            {
                return;
            }
            foreach (Edge edge in graph.Edges)
            {
                Node source = edge.Source;
                Node target = edge.Target;
                // Both lists start empty for every edge; an end left empty gets no obstacle,
                // because CreatePortObstacle returns null for an empty list.
                List<LayoutPortCandidate> sourceCandidates = new List<LayoutPortCandidate>();
                List<LayoutPortCandidate> targetCandidates = new List<LayoutPortCandidate>();
                // Edge-level candidates take precedence: if either end of the edge has any,
                // node-level candidates are ignored for both ends, so an edge with candidates only
                // at its source leaves its target list empty.
                if (HasEdgePortCandidates(data,edge))
                {
                    IEnumerable<LayoutPortCandidate> sourceEnumerable = data.GetPortCandidates(edge,true);
                    List<LayoutPortCandidate> sourceList;
                    // A null sequence stays null and adds nothing; a non-null one is copied into a
                    // list before its entries are appended.
                    if (sourceEnumerable == null)
                    {
                        sourceList = null;
                    }
                    else
                    {
                        sourceList = sourceEnumerable.ToList<LayoutPortCandidate>();
                    }
                    List<LayoutPortCandidate> sourceEdgeCandidates = sourceList;
                    if (sourceEdgeCandidates != null && !CollectionUtil.IsNullOrEmpty(sourceEdgeCandidates))
                    {
                        CollectionOps.AddAll(sourceCandidates, sourceEdgeCandidates);
                    }
                    IEnumerable<LayoutPortCandidate> targetEnumerable = data.GetPortCandidates(edge,false);
                    List<LayoutPortCandidate> targetList;
                    if (targetEnumerable == null)
                    {
                        targetList = null;
                    }
                    else
                    {
                        targetList = targetEnumerable.ToList<LayoutPortCandidate>();
                    }
                    List<LayoutPortCandidate> targetEdgeCandidates = targetList;
                    if (targetEdgeCandidates != null && !CollectionUtil.IsNullOrEmpty(targetEdgeCandidates))
                    {
                        CollectionOps.AddAll(targetCandidates, targetEdgeCandidates);
                    }
                }
                else if (HasNodePortCandidates(edge, nodePortCandidates))
                {
                  // An end whose mapper entry is null contributes no candidates; only one end
                  // needs an entry for this branch to run.
                  NodePortCandidates sourcePortCandidates = nodePortCandidates[source];
                    if (sourcePortCandidates != null)
                    {
                        foreach (LayoutPortCandidate candidate in sourcePortCandidates.HTB)
                        {
                            sourceCandidates.Add(candidate);
                        }
                    }
                    NodePortCandidates targetPortCandidates = nodePortCandidates[target];
                    if (targetPortCandidates != null)
                    {
                        foreach (LayoutPortCandidate candidate in targetPortCandidates.HTB)
                        {
                            targetCandidates.Add(candidate);
                        }
                    }
                }
                // The same port crossing cost, read from the edge's descriptor, is given to the
                // obstacles at both ends.
                double portCrossingCost = data.GetEdgeDescriptor(edge).EdgeRouterCosts.PortCrossingCost;
                RoutingObstacle sourceObstacle = CreatePortObstacle(graph, source, sourceCandidates, portCrossingCost);
                // Requires that exactly one qualifying candidate exists, that the edge is not
                // already fixed, and that port violations dominate the edge's other costs.
                if (sourceObstacle != null && !data.IsAlreadyFixedEdge(edge) && IsPortViolationDominant(data,edge))
                {
                    oWPy sourceRequestData = data.GetRouteProcess(edge,partition);
                    PathSearchRequest sourceRequest = sourceRequestData.GetFirstSubRequest();
                    // Only the first sub-request is checked for the source end; if
                    // IsSourceOriginal is false, nothing on this end changes.
                    if (sourceRequest.IsSourceOriginal())
                    {
                        // The obstacle is set on both the sub-request and the route data, and the
                        // source port candidates are then narrowed to a single fixed one.
                        sourceRequest.SetSource(sourceObstacle);
                        sourceRequestData.SetSource(sourceObstacle);
                        List<LayoutPortCandidate> fixedSourceCandidates = new List<LayoutPortCandidate>(1);
                        // CreatePortObstacle returns non-null only when exactly one candidate is
                        // a fixed port outside the node; the replacement keeps that candidate's
                        // side and cost.
                        LayoutPortCandidate firstSourceCandidate = sourceCandidates.Find(candidate => candidate.IsConcrete && SWGV(graph, source, candidate));
                        fixedSourceCandidates.Add(LayoutPortCandidate.CreateFixed(firstSourceCandidate.Side, PointD.Origin, firstSourceCandidate.Cost, 1));
                        sourceRequestData.SetSourcePortCandidates(fixedSourceCandidates);
                    }
                }
                RoutingObstacle targetObstacle = CreatePortObstacle(graph, target, targetCandidates, portCrossingCost);
                if (targetObstacle != null && !data.IsAlreadyFixedEdge(edge) && IsPortViolationDominant(data,edge))
                {
                    // The route data is fetched again for the target end, which is read from the
                    // last sub-request, mirroring the first-sub-request handling of the source.
                    oWPy targetRequestData = data.GetRouteProcess(edge,partition);
                    PathSearchRequest targetRequest = targetRequestData.GetLastSubRequest();
                    if (targetRequest.IsTargetOriginal())
                    {
                        targetRequest.SetTarget(targetObstacle);
                        targetRequestData.SetTarget(targetObstacle);
                        List<LayoutPortCandidate> fixedTargetCandidates = new List<LayoutPortCandidate>(1);
                        // Cannot come back empty, by the same reasoning as at the source end: the
                        // target obstacle exists only when exactly one candidate passes this test.
                        LayoutPortCandidate firstTargetCandidate = targetCandidates.Find(candidate => candidate.IsConcrete && SWGV(graph, target, candidate));
                        fixedTargetCandidates.Add(LayoutPortCandidate.CreateFixed(firstTargetCandidate.Side, PointD.Origin, firstTargetCandidate.Cost, 1));
                        targetRequestData.SetTargetPortCandidates(fixedTargetCandidates);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an obstacle only when exactly one candidate is concrete and outside the node.
        /// Zero matches give null, and a second match resets the result to null while found stays
        /// true. Example: candidates inside, outside, outside give an obstacle at the first outside
        /// one, then null at the second.
        /// </summary>
        private RoutingObstacle CreatePortObstacle(LayoutGraph graph, Node node, List<LayoutPortCandidate> candidates, double cost)
        {
            ObstacleRouterPartition currentPartition = CWSD();
            RoutingObstacle obstacle = null;
            bool found = false;
            for (int i = 0; i < candidates.Count; i++)
            {
                LayoutPortCandidate candidate = candidates[i];
                if (candidate.IsConcrete && SWGV(graph,node,candidate))
                {
                    PointD location = GetPortLocation(node,candidate);
                    // A 1x1 square centered on the port: a node centered at (10, 20) with offset
                    // (5, 0) gives location (15, 20) and bounds from (14.5, 19.5) to (15.5, 20.5).
                    RectD bounds = new RectD(location.X - 0.5, location.Y - 0.5, 1.0, 1.0);
                    RoutingObstacle candidateObstacle = currentPartition.kWSM(bounds,new PortObstacleMarker());
                    // Every obstacle created here carries the port crossing cost that the caller
                    // passes in.
                    candidateObstacle.Cost = cost;
                    if (!found)
                    {
                        obstacle = candidateObstacle;
                    }
                    else
                    {
                        obstacle = null;
                    }
                    found = true;
                }
            }
            return obstacle;
        }

        private bool HasEdgePortCandidates(zaldaNia.Layout.Internal.EdgeRoutingData data, Edge edge)
        {
            IEnumerable<LayoutPortCandidate> sourceCandidates = data.GetPortCandidates(edge,true);
            IEnumerable<LayoutPortCandidate> targetCandidates = data.GetPortCandidates(edge,false);
            // && binds tighter than ||, so the result is true when at least one end has a
            // non-null, non-empty candidate sequence.
            return sourceCandidates != null && !CollectionUtil.IsEmpty(sourceCandidates) || targetCandidates != null && !CollectionUtil.IsEmpty(targetCandidates);
        }

        private bool HasNodePortCandidates(Edge edge, IMapper<Node, NodePortCandidates> nodePortCandidates)
        {
            // True when the mapping exists and at least one end node has a non-null entry; a null
            // mapping means no node-level candidates are used.
            return nodePortCandidates != null && (nodePortCandidates[edge.Source] != null || nodePortCandidates[edge.Target] != null);
        }

        private static PointD GetPortLocation(Node node, LayoutPortCandidate candidate)
        {
            // Candidate offsets are relative to the node center, so a zero offset lands exactly on
            // the center.
            return node.Layout.Center + candidate.Offset;
        }

        /// <summary>
        /// Same outside test as SWGV, but against an arbitrary rectangle and that rectangle's
        /// center instead of a node's layout.
        /// </summary>
        internal static bool yWGh(RectD bounds, LayoutPortCandidate candidate)
        {
            // Growing each side by 1E-06 makes a port lying exactly on the border count as inside;
            // for example, a width of 30 becomes 30.000002.
            RectD enlarged = new RectD(bounds.X - 1E-06, bounds.Y - 1E-06, bounds.Width + 2E-06, bounds.Height + 2E-06);
            PointD center = new PointD(bounds.X + bounds.Width / 2.0, bounds.Y + bounds.Height / 2.0);
            return IsOutside(enlarged, center, candidate);
        }

        internal static bool SWGV(LayoutGraph graph, Node node, LayoutPortCandidate candidate)
        {
            NodeLayout layout = node.Layout;
            // Applies the same 1E-06 tolerance as yWGh, here to the node's layout box around the
            // node's center.
            RectD enlarged = new RectD(layout.X - 1E-06, layout.Y - 1E-06, layout.Width + 2E-06, layout.Height + 2E-06);
            PointD center = node.Layout.Center;
            return IsOutside(enlarged, center, candidate);
        }

        private static bool IsOutside(RectD bounds, PointD center, LayoutPortCandidate candidate)
        {
            PointD location = center + candidate.Offset;
            // Outside means the offset location is not contained in the already enlarged bounds,
            // so all tolerance comes from the enlargement.
            return !bounds.Contains(location, 0.0);
        }

        private static bool IsPortViolationDominant(zaldaNia.Layout.Internal.EdgeRoutingData data, Edge edge)
        {
            EdgeRouterCosts costs = data.GetEdgeDescriptor(edge).EdgeRouterCosts;
            double violationCost = costs.PortViolationCost;
            // A violation cost of 10 or less is never dominant, whatever the other costs are.
            if (violationCost <= 10.0)
            {
                return false;
            }
            // The violation cost must exceed every listed cost, with bend and edge crossing costs
            // weighted by five and adjacent edge crossings by two. Example: violation 50 and bend
            // cost 8 pass that check (40), but an edge crossing cost of 12 gives 60 and the result
            // is false.
            return violationCost > costs.BendCost * 5.0 && violationCost > costs.EdgeLabelCrossingCost && violationCost > costs.NodeLabelCrossingCost && violationCost > costs.NodeCrossingCost && violationCost > costs.GroupNodeCrossingCost && violationCost > costs.EdgeCrossingCost * 5.0 && violationCost > costs.AdjacentEdgeCrossingCost * 2.0;
        }

        /// <summary>
        /// Has no members; a new instance is passed to kWSM together with each port obstacle's
        /// bounds.
        /// </summary>
        internal sealed class PortObstacleMarker
        {
        }
    }
}
