/*
 * Decides, before the full path search, whether the current edge-routing request can be served by
 * a direct walk over the router partition's cells or needs a path through obstacles, and records
 * the outcome, the chosen cells and the crossed obstacles in the context's PreRoutingResult.
 * PreRoute first runs SearchDirect, a best-first walk from the neighbors of the source cells
 * toward target cells picked by FindTargetCells; when no clean target neighbor exists,
 * FindTargetCells falls back to a cost graph built by BuildCrossingGraph. If the direct walk
 * fails, cells are flooded into components of equal crossing status, the components are linked in
 * a graph, and the cheapest component paths mark their cells with countdown values. A per-cell
 * obstacle cache and the component data persist across calls and are dropped only when one of the
 * three crossing costs changes. PreRoute must run before the search methods, since it sets the
 * context and costs they read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Math = System.Math;
using zaldaNia.Algorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Holds caches keyed by partition cell that outlive a single PreRoute call: the
    /// crossed-obstacle sets, and the component assignment with its component graph. Each instance
    /// is bound to the partition taken from its configuration at construction.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "LoopCanBeConvertedToQuery")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ForCanBeConvertedToForeach")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "IdentifierTypo")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "BadParensSpaces")]
    internal sealed class PreRoutingSearch
    {
        private int visitedCellCount;

        /// <summary>
        /// Supplies the router partition, the layout data provider and the grouping that
        /// ComputeCrossingCosts uses to classify obstacles.
        /// </summary>
        private readonly PathSearchConfiguration searchConfiguration;

        /// <summary>
        /// Partition whose cells, neighbor lists and obstacles the searches walk; fixed at
        /// construction.
        /// </summary>
        private readonly ObstacleRouterPartition partition;

        /// <summary>
        /// Context of the current request, replaced on each PreRoute; the search methods read
        /// source and target cells, the request and the PreRoutingResult from it.
        /// </summary>
        private PathSearchContext searchContext;

        /// <summary>
        /// Crossing costs of the last PreRoute call; null before the first call, so CostsChanged
        /// reports no change then. ComputeCrossingCosts dereferences it and therefore also depends
        /// on PreRoute having run.
        /// </summary>
        private EdgeRouterCosts costs;

        /// <summary>
        /// Per-cell cache of crossed obstacles (nodes, weighted node labels, edge-label obstacles),
        /// filled lazily by ComputeCrossingCosts and replaced when crossing costs change. A cell
        /// whose examination found no charged obstacle keeps an empty set; a cell is absent if it
        /// was never examined or all three costs were zero.
        /// </summary>
        private Myk<PartitionCell, ISet<object>> crossedObstacles;

        /// <summary>
        /// Component graph state, rebuilt together by CollectComponents and BuildComponentGraph
        /// while componentsDirty is set: one node per component, paired edges between adjacent
        /// components, their costs, and the cells of each component node.
        /// </summary>
        private LayoutGraph componentGraph;
        private IMapper<Edge, double> componentEdgeCosts;
        private IMapper<object, Node> componentNodes;
        /// <summary>
        /// Maps each flooded cell to its component key, which is the Id of the cell the component
        /// was seeded from.
        /// </summary>
        private Myk<PartitionCell, object> cellComponents;
        private IMapper<Node, YList<PartitionCell>> componentCells;
        /// <summary>
        /// Starts true so the first PreRoute that reaches the component step builds the components;
        /// it is set again only on a cost change, so later requests reuse components flooded from
        /// an earlier request's first source cell.
        /// </summary>
        private bool componentsDirty = true;

        /// <summary>
        /// Takes the partition once and starts with empty caches; costs and context stay unset
        /// until PreRoute.
        /// </summary>
        internal PreRoutingSearch(PathSearchConfiguration configuration)
        {
            searchConfiguration = configuration;
            partition = configuration.GetRouterPartition();
            crossedObstacles = new Myk<PartitionCell, ISet<object>>();
            cellComponents = new Myk<PartitionCell, object>();
        }

        /// <summary>
        /// Per-request entry point. A true result from the direct search is reported as XWhJ(true)
        /// and ends the work. Otherwise the start and target components are linked through the
        /// cheapest paths of the component graph, and every cell of each intermediate component is
        /// marked with MWhE, has its obstacles added via UpdateObstacles and receives a countdown
        /// value through JWhP that falls toward 0 at the target component.
        /// </summary>
        internal void PreRoute(PathSearchContext context)
        {
            searchContext = context;
            PreRoutingResult path = context.GetPreRoutingResult();
            EdgeRouterCosts edgeRouterCosts = context.CurrentRequest.Descriptor.EdgeRouterCosts;
            // Cached obstacle sets and components depend on which crossing costs are non-zero, so
            // any change discards both; on the first call nothing is cached yet.
            if (CostsChanged(edgeRouterCosts))
            {
                crossedObstacles = new Myk<PartitionCell, ISet<object>>();
                ClearComponents();
                componentsDirty = true;
            }
            // Stored after the comparison so the next call compares against this request's costs.
            costs = edgeRouterCosts;
            // SearchDirect only returns false after it has set both the start and the target cell
            // on the result, so the component lookups below have cells to read.
            if (SearchDirect(true))
            {
                path.XWhJ(true);
            }
            else
            {
                path.XWhJ(false);
                // Components are flooded from the first source cell of whichever request builds
                // them; the lookups below rely on the start and target cells having a component.
                if (componentsDirty)
                {
                    YList<PartitionCell> yList = CollectComponents();
                    BuildComponentGraph(yList);
                    componentsDirty = false;
                }
                Node node = componentNodes[GetCellComponent(path.GetStartCell())];
                Node node2 = componentNodes[GetCellComponent(path.GetTargetCell())];
                IList<IList<Edge>> list = new List<IList<Edge>>();
                // Large starting bound so the first enumerated path is always accepted.
                var num = 2.147483647E+09;
                // Enumerates paths between the two component nodes with ShortestPaths.BXkL, called
                // with 10 and true, under the 0/1 edge costs set in BuildComponentGraph.
                IEnumerator<IList<Edge>> enumerator =
                    ShortestPaths.BXkL(componentGraph, componentEdgeCosts, node, node2, 10, true).GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var first = enumerator.Current;
                    var num2 = 0d;
                    foreach (var edge in first)
                    {
                        num2 += componentEdgeCosts[edge];
                    }

                    // Keeps paths while each cost is no greater than the last kept one and stops
                    // at the first higher cost; with costs 2, 2, 3 the first two paths are kept
                    // and the enumeration ends at the third.
                    if (!(num2 <= num))
                    {
                        break;
                    }

                    num = num2;
                    list.Add(first);
                }

                enumerator.Dispose();
                foreach (var item2 in list)
                {
                    // The countdown starts at half the edge count; for a 4-edge path num3 is 2, so
                    // the start component gets 2 and the target component 0.
                    var num3 = item2.Count / 2;
                    path.JWhP(GetCellComponent(path.GetStartCell()), num3);
                    path.JWhP(GetCellComponent(path.GetTargetCell()), 0);
                    var num4 = num3 - 1;
                    // flag flips on every edge and num4 drops after every second edge: with 4
                    // edges the first two edge targets get 1, the third gets 0, and the fourth,
                    // the target node, is skipped.
                    var flag = false;
                    foreach (var item in item2)
                    {
                        var target = item.Target;
                        // The target component keeps the 0 set above and its cells are not marked.
                        if ((target != node2))
                        {
                            foreach (var current in componentCells[target])
                            {
                                path.MWhE(current);
                                // Adds the cell's node, node-label and edge-label obstacles to the
                                // result.
                                UpdateObstacles(path, current, true);
                                path.JWhP(GetCellComponent(current), num4);
                            }

                            if (flag)
                            {
                                num4--;
                            }
                        }

                        flag = !flag;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the component key of a cell; callers treat a cell without a component as null,
        /// which is how unflooded cells are recognized.
        /// </summary>
        internal object GetCellComponent(PartitionCell partitionCell)
        {
            return cellComponents[partitionCell];
        }

        private void SetComponent(PartitionCell partitionCell, object obj)
        {
            cellComponents[partitionCell] = obj;
        }

        /// <summary>
        /// Drops every component assignment; PreRoute pairs this with componentsDirty so the graph
        /// is rebuilt before it is read again.
        /// </summary>
        private void ClearComponents()
        {
            cellComponents = new Myk<PartitionCell, object>();
        }

        /// <summary>
        /// Reports a change only when a previous cost set exists and at least one of the three
        /// crossing costs differs; other cost fields such as PortViolationCost leave the caches
        /// intact.
        /// </summary>
        private bool CostsChanged(EdgeRouterCosts edgeRouterCosts)
        {
            return costs != null && (edgeRouterCosts.NodeCrossingCost != costs.NodeCrossingCost ||
                                     edgeRouterCosts.NodeLabelCrossingCost !=
                                     costs.NodeLabelCrossingCost || !(edgeRouterCosts.EdgeLabelCrossingCost ==
                                                                      costs.EdgeLabelCrossingCost));
        }

        /// <summary>
        /// Builds the component graph from the flooded cells: one node per distinct component key,
        /// with its cells gathered in componentCells, and one pair of opposite edges between any
        /// two components that have neighboring cells. An edge costs 1 when its target component
        /// has crossings and 0 otherwise, so a cheapest component path minimizes the number of
        /// crossing components entered. Crossing status is judged from a component's first listed
        /// cell, which FloodComponent makes uniform across the component.
        /// </summary>
        private void BuildComponentGraph(YList<PartitionCell> yList)
        {
            componentEdgeCosts = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
            componentNodes = zaldaNia.Utils.Mappers.CreateMapper<object, Node>();
            componentCells = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, YList<PartitionCell>>();
            componentGraph = LayoutGraph.CreateStructureGraph();
            // Per component node, whether its first cell has crossings; read when edge costs are
            // assigned below.
            IMapper<Node, bool> imapper = zaldaNia.Utils.Mappers.CreateMapper<Node, bool>();
            foreach (var item in yList)
            {
                var obj2 = GetCellComponent(item);
                var node = componentNodes[obj2];
                if (node == null)
                {
                    var obj = componentGraph.CreateNode();
                    componentNodes[obj2] = obj;
                    var yList2 = new YList<PartitionCell>();
                    componentCells[obj] = yList2;
                    yList2.Add(item);
                    imapper[obj] = HasCrossings(item);
                }
                else
                {
                    componentCells[node].Add(item);
                }
            }

            foreach (var node in componentGraph.Nodes)
            {
                var yList3 = componentCells[node];
                // Each neighboring component is handled once per component node, and a cell's own
                // key is skipped so no self edges arise.
                var hashSet = new HashSet<object>();
                foreach (var item2 in yList3)
                {
                    foreach (var item3 in partition.GetNeighbors(item2))
                    {
                        var obj3 = GetCellComponent(item3);
                        if (hashSet.Add(obj3) && !GetCellComponent(item2).Equals(obj3))
                        {
                            var node2 = componentNodes[obj3];
                            // Both directions are created together, so an existing edge means the
                            // pair is already linked and each adjacent pair gets exactly one edge
                            // per direction.
                            if (node.GetEdgeTo(node2) == null)
                            {
                                componentGraph.CreateEdge(node, node2);
                                componentGraph.CreateEdge(node2, node);
                            }
                        }
                    }
                }
            }


            foreach (var edge in componentGraph.Edges)
            {
                if (imapper[edge.Target])
                {
                    componentEdgeCosts[edge] = 1.0;
                }
                else
                {
                    componentEdgeCosts[edge] = 0.0;
                }
            }
        }


        /// <summary>
        /// Floods components outward from the request's first source cell: the source cell's
        /// component is keyed by its Id, and each cell FloodComponent cannot absorb is queued as a
        /// seed for a new component. Returns all flooded cells in the order they were reached.
        /// </summary>
        private YList<PartitionCell> CollectComponents()
        {
            var list = new YList<PartitionCell>();
            var sourceCell = searchContext.GetSourceCell(0);
            // Called for its side effect of filling the obstacle cache for the source cell before
            // flooding compares it with neighbors.
            HasCrossings(sourceCell);
            SetComponent(sourceCell, (object) sourceCell.Id);
            var yList1 = new YList<PartitionCell>();
            yList1.Add(sourceCell);
            while (yList1.tRP != 0)
            {
                var yObject = yList1.Pop();
                // A seed already absorbed by a later flood has a component and is skipped; the
                // source cell is let through because it got its key before its first flood, and it
                // is never queued again since only unassigned cells become seeds.
                if (GetCellComponent(yObject) == null || sourceCell.Equals(yObject))
                {
                    FloodComponent(list, yList1, yObject);
                }
            }

            return list;
        }

        /// <summary>
        /// Grows one component from a cell with a worklist over partition neighbors. An unassigned
        /// neighbor joins when both cells are free of crossings, or both have crossings with equal
        /// obstacle sets; otherwise it is handed to possibleSuccessors as a seed. Hence all cells
        /// of a component share one crossing status, and a crossing component shares one obstacle
        /// set. Every reached cell is appended to from.
        /// </summary>
        private void FloodComponent(YList<PartitionCell> from, YList<PartitionCell> possibleSuccessors,
            PartitionCell partitionCell)
        {
            var list = new YList<PartitionCell>();
            // Visited set is local to this flood: a neighbor rejected once is not retested from
            // another cell of the component, which gives the same answer since all members share
            // status and obstacle set.
            var list2 = new HashSet<PartitionCell> {partitionCell};
            list.Add(partitionCell);
            var obj = GetCellComponent(partitionCell);
            if (obj == null)
            {
                obj = partitionCell.Id;
                SetComponent(partitionCell, obj);
            }

            while (list.tRP != 0)
            {
                var partitionCell2 = list.Pop();
                from.Add(partitionCell2);
                var flag = HasCrossings(partitionCell2);
                foreach (var partitionCell3 in partition.GetNeighbors(partitionCell2))
                {
                    if (!list2.Add(partitionCell3))
                    {
                        continue;
                    }

                    var obj2 = GetCellComponent(partitionCell3);
                    if (obj.Equals(obj2))
                    {
                        list.Add(partitionCell3);
                    }
                    else
                    {
                        // Neighbor already belongs to another component; it is neither joined nor
                        // reseeded.
                        if (obj2 != null)
                        {
                            continue;
                        }

                        // Example: from a crossing cell with obstacles {A}, an unassigned neighbor
                        // with {A} joins, while one with {A, B} or with no crossings becomes a
                        // seed; from a crossing-free cell, any crossing neighbor becomes a seed.
                        var flag2 = true;
                        if (HasCrossings(partitionCell3))
                        {
                            if (!flag || !HaveSameObstacles(partitionCell2, partitionCell3))
                            {
                                flag2 = false;
                            }
                        }
                        else if (flag)
                        {
                            flag2 = false;
                        }


                        if (flag2)
                        {
                            SetComponent(partitionCell3, obj);
                            list.Add(partitionCell3);
                        }
                        else
                        {
                            possibleSuccessors.Add(partitionCell3);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Source candidates come from gWqO(true) and are tested against the source bounds, target
        /// candidates from gWqO(false) against the target bounds; the first match returns true.
        /// </summary>
        private static bool HasSpecialEndpoints(PathSearchRequest request)
        {
            var source = request.Source;
            var target = request.Target;
            var data = source.Data;
            var data2 = target.Data;
            // Endpoints whose data is FixedPortObstacleExtension.PortObstacleMarker, or whose port candidates pass FixedPortObstacleExtension.yWGh against
            // the endpoint bounds, always fall back to the direct search.
            if (IsSpecialObstacleData(data) || IsSpecialObstacleData(data2))
            {
                return true;
            }

            var candidateSet = request.GetPortCandidateInfo();
            foreach (var layoutPortCandidate in candidateSet.gWqO(true))
            {
                if (FixedPortObstacleExtension.yWGh(source.Bounds, layoutPortCandidate))
                {
                    return true;
                }
            }

            foreach (var layoutPortCandidate2 in candidateSet.gWqO(false))
            {
                if (FixedPortObstacleExtension.yWGh(target.Bounds, layoutPortCandidate2))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsSpecialObstacleData(object obj)
        {
            return obj is FixedPortObstacleExtension.PortObstacleMarker;
        }


        /// <summary>
        /// Decides whether moving from node into successor adds an obstacle not already crossed at
        /// node; BuildCrossingGraph charges an edge only in that case. A successor without a cached
        /// set never counts. Examples: {A} to {A, B} is true, {A, B} to {A} is false, and an
        /// uncached node entering any cached successor is true.
        /// </summary>
        private bool CrossesNewObstacle(PartitionCell node, PartitionCell successor)
        {
            if (HaveSameObstacles(node, successor))
            {
                return false;
            }

            if (crossedObstacles.ContainsKey(successor))
            {
                if (!crossedObstacles.ContainsKey(node))
                {
                    return true;
                }

                var set = crossedObstacles[node];
                foreach (var obj in crossedObstacles[successor])
                {
                    if (!set.Contains(obj))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// False when either cell has no cached set, even if neither would cross anything.
        /// </summary>
        private bool HaveSameObstacles(PartitionCell partitionCell, PartitionCell partitionCell2)
        {
            return crossedObstacles.ContainsKey(partitionCell) && crossedObstacles.ContainsKey(partitionCell2) &&
                   SetEquals(crossedObstacles[partitionCell], crossedObstacles[partitionCell2]);
        }

        /// <summary>
        /// Equal counts plus every element of the first set found in the second prove equality.
        /// </summary>
        private static bool SetEquals(ISet<object> set, ISet<object> set2)
        {
            if (set.Count != set2.Count)
            {
                return false;
            }

            foreach (var item in set)
            {
                if (!set2.Contains(item))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tries to connect the endpoint cells without the component step, returning true when it
        /// does or when the request is handled directly anyway: merged requests, special endpoints,
        /// no target cell, self loops or no start neighbor. Otherwise runs a best-first search from
        /// the neighbors of the source cells (target cells when forward is false), ordered by
        /// distance to the rectangle enclosing the chosen target cells, and returns true on
        /// reaching a target cell or a cell of a target cell's component. Returns false only when
        /// the queue empties.
        /// </summary>
        private bool SearchDirect(bool forward)
        {
            var path = searchContext.GetPreRoutingResult();
            if (searchContext.CurrentRequest.IsMerged())
            {
                return true;
            }

            if (HasSpecialEndpoints(searchContext.CurrentRequest))
            {
                return true;
            }

            // One-element array lets FindTargetCells report whether it accepted clean target cells
            // directly; hashSet receives the accepted target cells and serves as the hit test
            // below.
            var array = new bool[1];
            var hashSet = new HashSet<PartitionCell>();
            var targetCells = FindTargetCells(forward, array, hashSet);
            if (targetCells.IsEmpty())
            {
                return true;
            }

            // Set before the self-loop check, so the result has a target cell whenever one was
            // found.
            path.SetTargetCell(targetCells.Get(0));
            if (searchContext.CurrentEdge.SelfLoop)
            {
                return true;
            }

            var partitionCell = PartitionCell.CreateEnclosingCell(targetCells);
            IMapper<CellEntrance, PriorityHeap<CellEntrance>.HeapEntry> otherMapper =
                zaldaNia.Utils.Mappers.CreateMapper<CellEntrance, PriorityHeap<CellEntrance>.HeapEntry>();
            var priorityQueue = new MappedMinQueue<CellEntrance>(100, otherMapper);
            HashSet<object> hashSet2 = null;
            // Component keys of the target cells are gathered only when those cells were accepted
            // directly; after the crossing-graph fallback hashSet2 stays null and only exact
            // target cells end the search.
            if (array[0])
            {
                hashSet2 = new HashSet<object>();
                for (var i = 0; i < targetCells.Size(); i++)
                {
                    var partitionCell2 = targetCells.Get(i);
                    var obj = GetCellComponent(partitionCell2);
                    if (obj != null)
                    {
                        hashSet2.Add(obj);
                    }
                }
            }

            var startCells = new ArrayList<PartitionCell>();
            var hashSet3 = new HashSet<PartitionCell>();
            // Start neighbors are recorded in hashSet3 here, so the main loop never enqueues them
            // again; the first of them becomes the start cell.
            EnqueueStartNeighbors(priorityQueue, partitionCell, hashSet3, startCells, forward);
            if (startCells.IsEmpty())
            {
                return true;
            }

            path.SetStartCell(startCells.Get(0));
            // Latches once any dequeued cell is free of crossings; from then on crossing neighbors
            // are still recorded and hit-tested but not enqueued, keeping the rest of the search
            // in crossing-free cells. Before the latch the search may pass through crossing cells.
            var flag = false;
            while (!priorityQueue.Empty)
            {
                var cellEntrance = priorityQueue.Jyy();
                if (!flag)
                {
                    flag = !HasCrossings(cellEntrance.Cell);
                }

                foreach (var partitionCell3 in partition.GetNeighbors(cellEntrance.Cell))
                {
                    // Cells of the side the search starts from are never entered.
                    if ((forward ? searchContext.IsSourceCell(partitionCell3) : searchContext.IsTargetCell(partitionCell3)))
                    {
                        continue;
                    }

                    visitedCellCount++;
                    if (!hashSet3.Add(partitionCell3))
                    {
                        continue;
                    }

                    startCells.Append(partitionCell3);
                    // Reaching any accepted target cell ends the search with true.
                    if (hashSet.Contains(partitionCell3))
                    {
                        if (forward && searchContext.GetPathSearch().CheckDebugStop(searchContext, true))
                        {
                            var cellEntrance2 = new CellEntrance(partitionCell3);
                            cellEntrance2.PreviousEntrance = cellEntrance;
                            cellEntrance2.EnterDirection =
                                new zaldaNia.Layout.Direction?(PathSearchEngine.GetEnterDirection(cellEntrance, cellEntrance2.Cell));
                        }

                        return true;
                    }

                    if (hashSet2 != null)
                    {
                        var obj2 = GetCellComponent(partitionCell3);
                        // The component check applies only when the gathered set is non-empty
                        // cells-with-component wise: cells without component are skipped when
                        // components exist, and vice versa, as decided by CollectionUtil.IsNullOrEmpty.
                        if ((obj2 == null && !W3.CollectionUtil.IsNullOrEmpty(hashSet2)) || (obj2 != null && W3.CollectionUtil.IsNullOrEmpty(hashSet2)))
                        {
                            continue;
                        }

                        // A cell whose component holds a target cell counts as a hit; a cell of
                        // any other component is not expanded.
                        if (obj2 != null)
                        {
                            if (!hashSet2.Contains(obj2))
                            {
                                continue;
                            }

                            return true;
                        }
                    }

                    if (flag && HasCrossings(partitionCell3))
                    {
                        continue;
                    }

                    var cellEntrance3 = new CellEntrance(partitionCell3);
                    cellEntrance3.PreviousEntrance = cellEntrance;
                    // Priority is the distance to the enclosing target rectangle, so cells nearer
                    // the targets are expanded first.
                    priorityQueue.i5z(cellEntrance3, GetDistance(partitionCell, partitionCell3));
                }
            }

            return false;
        }

        /// <summary>
        /// Seeds the queue once with each non-endpoint neighbor of the source cells (target cells
        /// when forward is false), giving each a previous entrance at its endpoint cell, and
        /// records them in handled and neighbors.
        /// </summary>
        private void EnqueueStartNeighbors(MappedMinQueue<CellEntrance> queue, PartitionCell partitionCell,
            HashSet<PartitionCell> handled, ArrayList<PartitionCell> neighbors, bool forward)
        {
            for (var i = 0; i < (forward ? searchContext.SourceCellCount() : searchContext.TargetCellCount()); i++)
            {
                var partitionCell2 = forward ? searchContext.GetSourceCell(i) : searchContext.GetTargetCell(i);
                foreach (var partitionCell3 in partition.GetNeighbors(partitionCell2))
                {
                    var flag = forward ? searchContext.IsSourceCell(partitionCell3) : searchContext.IsTargetCell(partitionCell3);
                    if (handled.Contains(partitionCell3) || flag)
                    {
                        continue;
                    }

                    var cellEntrance = new CellEntrance(partitionCell3);
                    cellEntrance.PreviousEntrance = new CellEntrance(partitionCell2);
                    queue.i5z(cellEntrance, GetDistance(partitionCell, partitionCell3));
                    handled.Add(partitionCell3);
                    neighbors.Append(partitionCell3);
                }
            }
        }

        /// <summary>
        /// Sums the three per-kind crossing costs of a cell, caching the array in dictionary; a
        /// null array, as for a crossing-free cell, gives 0. Example: [5, 0, 2] gives 7.
        /// </summary>
        private double GetCrossingCost(PartitionCell partitionCell, IDictionary<PartitionCell, double[]> dictionary)
        {
            double[] array;
            if (dictionary[partitionCell] != null)
            {
                array = dictionary[partitionCell];
            }
            else
            {
                array = ComputeCrossingCosts(partitionCell);
                dictionary[partitionCell] = array;
            }

            var num = 0.0;
            if (array != null)
            {
                for (var i = 0; i < array.Length; i++)
                {
                    num += array[i];
                }
            }

            return num;
        }

        /// <summary>
        /// Chooses target cells next to the endpoint cells being approached (targets when forward,
        /// sources otherwise). A neighbor is accepted directly when its crossing cost is zero and
        /// its shared border is allowed by the port candidates; such cells go into targetCells and
        /// possiblesuccessors. Others become fallback candidates. Only when nothing is accepted
        /// does pathFound[0] become false, and the fallback candidates are routed through the
        /// crossing graph, with the cells of the cheapest paths accepted and their costs and
        /// obstacles written into the result.
        /// </summary>
        private ArrayList<PartitionCell> FindTargetCells(bool forward, bool[] pathFound, HashSet<PartitionCell> possiblesuccessors)
        {
            var targetCells =
                new ArrayList<PartitionCell>();
            pathFound[0] = true;
            var list =
                new YList<PartitionCell>();
            var hashSet =
                new HashSet<PartitionCell>();
            var dictionary =
                new Myk<PartitionCell, double[]>();
            // Neighbors on a permitted port border, crossing or not; later decides which fallback
            // cells pay PortViolationCost.
            var hashSet2 =
                new HashSet<PartitionCell>();
            for (var i = 0; i < (forward ? searchContext.TargetCellCount() : searchContext.SourceCellCount()); i++)
            {
                var partitionCell = forward ? searchContext.GetTargetCell(i) : searchContext.GetSourceCell(i);
                foreach (var partitionCell2 in partition.GetNeighbors(partitionCell))
                {
                    var flag = forward ? searchContext.IsTargetCell(partitionCell2) : searchContext.IsSourceCell(partitionCell2);
                    // A cell already accepted, possibly for another endpoint cell, is not
                    // reconsidered.
                    if (possiblesuccessors.Contains(partitionCell2) || flag)
                    {
                        continue;
                    }

                    var flag2 = GetCrossingCost(partitionCell2, dictionary) > 0.0;
                    var flag3 = IsValidPortSide(partitionCell, partitionCell2, !forward);
                    if (flag3)
                    {
                        hashSet2.Add(partitionCell2);
                    }

                    if (flag2 || !flag3)
                    {
                        // Each fallback candidate is listed once even when it borders several
                        // endpoint cells.
                        if (hashSet.Contains(partitionCell2))
                        {
                            continue;
                        }

                        list.Add(partitionCell2);
                        hashSet.Add(partitionCell2);
                    }
                    else
                    {
                        possiblesuccessors.Add(partitionCell2);
                        targetCells.Append(partitionCell2);
                    }
                }
            }

            if (targetCells.IsEmpty())
            {
                pathFound[0] = false;
                var path = searchContext.GetPreRoutingResult();
                IMapper<PartitionCell, Node> imapper =
                    zaldaNia.Utils.Mappers.CreateMapper<PartitionCell, Node>();
                IMapper<Node, PartitionCell> imapper2 =
                    zaldaNia.Utils.Mappers.CreateMapper<Node, PartitionCell>();
                IMapper<Edge, double> imapper3 = zaldaNia.Utils.Mappers.CreateEdgeMapper<double>();
                var crossingGraph = LayoutGraph.CreateStructureGraph();

                // Returned node has an edge into every graph cell that borders a crossing-free
                // cell; paths are searched from it to each fallback cell.
                var crossingGraphSource =
                    BuildCrossingGraph(crossingGraph, list, imapper, imapper2, imapper3, dictionary, forward);
                var yList =
                    new YList<YList<Edge>>();
                var num =
                    double.MaxValue;
                var layoutGraphHider =
                    new LayoutGraphHider(crossingGraph);
                // For each fallback cell, up to 16 paths from ShortestPaths.VXkd are tried; after
                // each one its first edge is hidden so the next query has to leave the source node
                // through another edge. Hidden edges are restored before the next fallback cell.
                foreach (var partitionCell3 in list)
                {
                    var item = imapper[partitionCell3];
                    var num2 = 0;
                    YList<Edge> yList2 =
                        ShortestPaths.VXkd(crossingGraph, crossingGraphSource, item, true, imapper3);
                    while (num2 < 16)
                    {
                        if (yList2.tRP == 0)
                        {
                            break;
                        }

                        num2++;
                        var num3 = GetPathCost(yList2, imapper3);
                        // A fallback cell on a forbidden port border adds PortViolationCost to its
                        // path cost.
                        if (!hashSet2.Contains(partitionCell3))
                        {
                            num3 += costs.PortViolationCost;
                        }

                        // The best list is shared by all fallback cells: a strictly cheaper path
                        // replaces every kept path, an equal one is added, and a costlier one
                        // stops the queries for this fallback cell. Example: costs 4, 4, 6 keep
                        // two paths and stop at the third.
                        if (num3 < num)
                        {
                            num = num3;
                            yList.Clear();
                            yList.Add(yList2);
                        }
                        else
                        {
                            if (num3 != num)
                            {
                                break;
                            }

                            yList.Add(yList2);
                        }

                        layoutGraphHider.Hide(yList2.First);
                        yList2 = ShortestPaths.VXkd(crossingGraph, crossingGraphSource, item, true, imapper3);
                    }

                    layoutGraphHider.UnhideAll();
                }

                // Every cell along a kept path, including the fallback cell itself, becomes a
                // target cell once; the source node is never an edge target, so each target maps
                // back to a cell.
                foreach (var item2 in yList)
                {
                    foreach (var item3 in item2)
                    {
                        var target = item3.Target;
                        var partitionCell4 = imapper2[target];
                        if (!possiblesuccessors.Add(partitionCell4))
                        {
                            continue;
                        }

                        targetCells.Append(partitionCell4);
                        var array = dictionary[partitionCell4];
                        if (array != null)
                        {
                            // Raises the result's three values, read through lWhv, TWh9 and tWhK,
                            // to at least this cell's node, node-label and edge-label costs at
                            // indices 0, 1 and 2.
                            path.kWhU(Math.Max(path.lWhv(), array[0])) ;
                            path.sWht(Math.Max(path.TWh9(), array[1])) ;
                            path.zWhb(Math.Max(path.tWhK(), array[2])) ;
                        }

                        path.BWhL(partitionCell4);
                        // Passes add as false, so these cells' obstacles go to mWhu, whereas
                        // PreRoute adds intermediate component cells through aWh1.
                        UpdateObstacles(path, partitionCell4, false);
                    }
                }
            }

            return targetCells;
        }


        /// <summary>
        /// Sums the mapped cost of every edge on the path.
        /// </summary>
        private double GetPathCost(YList<Edge> path, IMapper<Edge, double> imapper)
        {
            var num = 0.0;
            foreach (var edge in path)
            {
                num += imapper[edge];
            }

            return num;
        }

        /// <summary>
        /// Builds a graph over crossing cells reachable from the fallback cells. Each fallback cell
        /// gets a node, then the worklist expands only into neighbors with non-zero crossing cost,
        /// linking each pair by two opposite edges; an edge is charged num, the neighbor's crossing
        /// cost, only when CrossesNewObstacle holds for its direction, and otherwise keeps the
        /// mapper default. A cell with at least one crossing-free, non-endpoint neighbor gets one
        /// edge from the returned source node, charged with its own crossing cost.
        /// </summary>
        private Node BuildCrossingGraph(LayoutGraph lg, IList<PartitionCell> targets, IMapper<PartitionCell, Node> cellToNode,
            IMapper<Node, PartitionCell> nodeToCell, IMapper<Edge, double> edgeCosts,
            Myk<PartitionCell, double[]> crossingsCache, bool forward)
        {
            var list = new YList<PartitionCell>();
            foreach (var item in targets)
            {
                if (cellToNode[item] == null)
                {
                    var node = lg.CreateNode();
                    cellToNode[item] = node;
                    nodeToCell[node] = item;
                    list.Add(item);
                }
            }

            var item2 = lg.CreateNode();
            while (list.tRP != 0)
            {
                var partitionCell = list.Pop();
                var node2 = cellToNode[partitionCell];
                // Ensures a single source edge per cell even when it has several crossing-free
                // neighbors.
                var isTarget = false;
                foreach (var item3 in partition.GetNeighbors(partitionCell))
                {
                    if (forward ? searchContext.IsTargetCell(item3) : searchContext.IsSourceCell(item3))
                    {
                        continue;
                    }

                    var num = GetCrossingCost(item3, crossingsCache);
                    if (num == 0.0)
                    {
                        if (isTarget)
                        {
                            continue;
                        }

                        var edge = lg.CreateEdge(item2, node2);
                        var num2 = GetCrossingCost(partitionCell, crossingsCache);
                        edgeCosts[edge] = num2;
                        isTarget = true;
                    }
                    else
                    {
                        var node3 = cellToNode[item3];
                        if (node3 == null)
                        {
                            node3 = lg.CreateNode();
                            cellToNode[item3] = node3;
                            nodeToCell[node3] = item3;
                            list.Add(item3);
                        }

                        // An edge from the neighbor back means the pair was already linked when
                        // the neighbor was expanded.
                        if (node3.GetEdgeTo(node2) != null)
                        {
                            continue;
                        }

                        var edge2 = lg.CreateEdge(node2, node3);
                        if (CrossesNewObstacle(partitionCell, item3))
                        {
                            edgeCosts[edge2] = num;
                        }

                        var edge3 = lg.CreateEdge(node3, node2);
                        if (CrossesNewObstacle(item3, partitionCell))
                        {
                            edgeCosts[edge3] = num;
                        }
                    }
                }
            }

            return item2;
        }

        /// <summary>
        /// Forwards each obstacle of a cell to the result: nodes as themselves, weighted node
        /// labels through n5wm() and label-crossing obstacles through GetEdgeLabel(), skipping null
        /// labels; add selects aWh1, otherwise mWhu. Unlike ComputeCrossingCosts it ignores the
        /// cost settings and group status.
        /// </summary>
        private void UpdateObstacles(PreRoutingResult upcomingLabels, PartitionCell partitionCell, bool add)
        {
            var obstacles = partition.GetObstacles(partitionCell);
            foreach (var routingObstacle in obstacles)
            {
                var data = routingObstacle.Data;
                if (data is Node)
                {
                    if (add)
                    {
                        upcomingLabels.aWh1(data);
                    }
                    else
                    {
                        upcomingLabels.mWhu(data);
                    }
                }
                else if (data is NodeLabelObstacleExtension.WeightedNodeLabel)
                {
                    var nodeLabel = ((NodeLabelObstacleExtension.WeightedNodeLabel) data).n5wm();
                    if (nodeLabel != null)
                    {
                        if (add)
                        {
                            upcomingLabels.aWh1(nodeLabel);
                        }
                        else
                        {
                            upcomingLabels.mWhu(nodeLabel);
                        }
                    }
                }
                else if (data is EdgeLabelCellDataProvider.LabelCrossingObstacle)
                {
                    var edgeLabel = ((EdgeLabelCellDataProvider.LabelCrossingObstacle) data).GetEdgeLabel();
                    if (edgeLabel != null)
                    {
                        if (add)
                        {
                            upcomingLabels.aWh1(edgeLabel);
                        }
                        else
                        {
                            upcomingLabels.mWhu(edgeLabel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the border shared by the two cells against the request's port candidates through
        /// cWqu; FindTargetCells passes reverse as the opposite of forward.
        /// </summary>
        private bool IsValidPortSide(PartitionCell cell, PartitionCell neighbor, bool reverse)
        {
            var request = searchContext.CurrentRequest;
            var candidateSet = request.GetPortCandidateInfo();
            var interval = PathSearchEngine.GetCommonBorder(cell, neighbor);
            return candidateSet.cWqu(interval, reverse);
        }

        /// <summary>
        /// Distance between the two cells' bounds, used as search priority.
        /// </summary>
        private static double GetDistance(PartitionCell partitionCell, PartitionCell partitionCell2)
        {
            return RectangleOps.DistanceBetween(partitionCell2.Bounds, partitionCell.Bounds);
        }

        /// <summary>
        /// Uses the cached obstacle set when present; otherwise computes the costs, which also
        /// caches the set unless all three crossing costs are zero.
        /// </summary>
        private bool HasCrossings(PartitionCell partitionCell)
        {
            if (crossedObstacles.ContainsKey(partitionCell))
            {
                return !CollectionUtil.K7e(crossedObstacles[partitionCell]);
            }

            return ComputeCrossingCosts(partitionCell) != null;
        }

        /// <summary>
        /// Returns per-kind costs [node, node label, edge label] for a cell, or null when all three
        /// configured costs are zero or no charged obstacle lies in it. Each slot holds the
        /// configured cost once, however many obstacles of that kind are present: with costs 5, 3,
        /// 2 and two nodes plus one edge label, the result is [5, 0, 2]. Group nodes and fake group
        /// nodes are not charged.
        /// </summary>
        private double[] ComputeCrossingCosts(PartitionCell partitionCell)
        {
            var nodeCrossingCost = costs.NodeCrossingCost;
            var nodeLabelCrossingCost = costs.NodeLabelCrossingCost;
            var edgeLabelCrossingCost = costs.EdgeLabelCrossingCost;
            if ((nodeCrossingCost == 0.0 && nodeLabelCrossingCost == 0.0) && edgeLabelCrossingCost == 0.0)
            {
                return null;
            }
            ISet<object> set;
            if (!crossedObstacles.ContainsKey(partitionCell))
            {
                set = new HashSet<object>();
                crossedObstacles[partitionCell] = set;
            }
            else
            {
                // Null set means the cell was cached earlier, so its obstacles are not recorded a
                // second time.
                set = null;
            }

            var array = new double[3];
            var flag = false;
            var obstacles = partition.GetObstacles(partitionCell);
            zaldaNia.Layout.Internal.EdgeRoutingData partitionGrid = searchConfiguration.GetLayoutDataProvider();
            foreach (var routingObstacle in obstacles)
            {
                var data = routingObstacle.Data;
                // A fake group node falls through to the else branch, where it matches neither
                // label type and is ignored.
                if ((nodeCrossingCost > 0.0 && data is Node) && !partitionGrid.IsFakeGroupNode((Node) data))
                {
                    var node = (Node) data;
                    if (searchConfiguration.Grouping.IsGroupNode(node))
                    {
                        continue;
                    }

                    array[0] = nodeCrossingCost;
                    flag = true;
                    if (set != null)
                    {
                        set.Add(node);
                    }
                }
                else
                {
                    if (nodeLabelCrossingCost > 0.0 && data is NodeLabelObstacleExtension.WeightedNodeLabel)
                    {
                        array[1] = nodeLabelCrossingCost;
                        flag = true;
                        if (set == null)
                        {
                            continue;
                        }

                        set.Add((NodeLabelObstacleExtension.WeightedNodeLabel) data);
                        continue;
                    }

                    if (edgeLabelCrossingCost > 0.0 && data is EdgeLabelCellDataProvider.LabelCrossingObstacle)
                    {
                        array[2] = edgeLabelCrossingCost;
                        flag = true;
                        if (set != null)
                        {
                            set.Add((EdgeLabelCellDataProvider.LabelCrossingObstacle) data);
                        }
                    }
                }
            }

            if (!flag)
            {
                return null;
            }

            return array;
        }
    }
}
