/*
 * Picks backbone segments (lanes) for a group of nodes given as a BusStructure. A plane sweep over
 * node, label and edge geometry, clipped to a padded box around the group, finds free rectangles
 * in two sweep directions. Each rectangle yields a wall segment wrapped in a BusLaneCandidate, and
 * the candidates are filtered, ranked by distance to the group's nodes and thinned. Calculate then
 * prices single lanes and pairs or triples of overlapping lanes and returns the cheapest set.
 * Fields such as boundingBoxWithThreshold, maximumNumberOfLaneCandidates and
 * considerOnlyOwnBoundingBox carry state between steps and into the nested sweep, so
 * CollectEdgesAndLabels must run before sweeping.
 */
namespace W3;

using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;

/// <summary>
/// Per-call state is kept in fields rather than passed along. Calculate raises
/// maximumNumberOfLaneCandidates by two and flips considerOnlyOwnBoundingBox between its passes.
/// PlaneSweep reads gridSpacing, angle, considerOnlyOwnBoundingBox and edgeRouter through its owner
/// reference.
/// </summary>
internal sealed class BusBackboneCalculator
{
    /// <summary>
    /// With a grid on the router, the grid origin is stored as originalEdgeLabelDirection and the
    /// grid spacing as angle. Without one, the direction stays null and angle is zero. That turns
    /// off grid snapping in getSourceObstacle and the threshold rounding in GetNodeThreshold, and
    /// selects the doubled padding in CollectEdgesAndLabels.
    /// </summary>
    internal BusBackboneCalculator(
        zaldaNia.Layout.Router.EdgeRouter edgeRouter,
        double edgeLabelOffsetLowerBound,
        int maximumNumberOfLaneCandidates,
        double gridSpacing)
    {
        this.edgeRouter = edgeRouter;
        this.edgeLabelOffsetLowerBound = edgeLabelOffsetLowerBound;
        this.gridSpacing = gridSpacing;
        this.maximumNumberOfLaneCandidates = maximumNumberOfLaneCandidates;
        var config = edgeRouter.Grid;
        if (config != null)
        {
            this.originalEdgeLabelDirection = new zaldaNia.Geometry.PointD(config.GetOriginX(), config.GetOriginY());
            this.angle = config.GetSpacing();
        }
        else
        {
            this.originalEdgeLabelDirection = null;
            this.angle = 0;
        }
    }

    /// <summary>
    /// Returns true if an original edge label direction has been specified.
    /// </summary>
    private bool HasOriginalEdgeLabelDirection()
    {
        return this.originalEdgeLabelDirection.HasValue;
    }


    /// <summary>
    /// Builds the ranked lane candidates for both sweep directions; index 0 of every array holds
    /// the horizontal sweep and index 1 the vertical one. If either direction yields no candidate,
    /// walls are rebuilt without grid snapping. If one is still empty, a short default wall at the
    /// box center is added before SelectObstacles filters and sorts the result.
    /// </summary>
    internal List<BusLaneCandidate> CreateLaneObstacles(
        zaldaNia.Layout.Graph.LayoutGraph graph,
        BusStructure @group)
    {
        // Sets boundingBoxOfNodes and boundingBoxWithThreshold, so it must precede
        // CollectObstacles, AddObstacles and the default wall below, which all read these boxes
        // through .Value.
        CollectEdgesAndLabels(@group.EWEd());


        bool[] order = { true, false };
        // Each list receives the free rectangles of one sweep; CollectObstacles appends to it.
        var rectList = new IList<zaldaNia.Geometry.RectD>[2] { new zaldaNia.Utils.YList<zaldaNia.Geometry.RectD>(), new zaldaNia.Utils.YList<zaldaNia.Geometry.RectD>() };

        this.CollectObstacles(graph, order[0], rectList[0]);
        this.CollectObstacles(graph, order[1], rectList[1]);

        IList<BusLaneCandidate>[] obstacleLists =
        [
            new zaldaNia.Utils.YList<BusLaneCandidate>(),
            new zaldaNia.Utils.YList<BusLaneCandidate>()
        ];

        // The first attempt snaps walls to the grid whenever a grid was present at construction;
        // rectangles whose snapped wall would be empty or inverted produce no candidate.
        AddObstacles(rectList[0], obstacleLists[0], order[0], HasOriginalEdgeLabelDirection());
        AddObstacles(rectList[1], obstacleLists[1], order[1], HasOriginalEdgeLabelDirection());

        // The retry runs only when a grid exists, since without one the first attempt was already
        // unsnapped. It appends to both lists, keeping any snapped candidates found before.
        if (AreObstaclesMissing(obstacleLists) && HasOriginalEdgeLabelDirection())
        {
            // we might have too tight ways to move the label, retry without edge label clearings
            AddObstacles(rectList[0], obstacleLists[0], order[0], false);
            AddObstacles(rectList[1], obstacleLists[1], order[1], false);
        }
        // Fallback: a 20-unit horizontal wall through the center of the padded box, e.g. center
        // (50, 30) gives (40,30)-(60,30). It is added to the horizontal list with flag true and
        // the padded box as its rectangle. The vertical list may remain empty, which
        // SelectObstacles tolerates by skipping empty lists.
        if (AreObstaclesMissing(obstacleLists))
        {
            // revert to safe, default solution
            var defaultObstacle = new zaldaNia.Geometry.LineSegment(
                RectangleOps.CenterX(this.boundingBoxWithThreshold.Value) - 10,
                RectangleOps.CenterY(this.boundingBoxWithThreshold.Value),
                RectangleOps.CenterX(this.boundingBoxWithThreshold.Value) + 10,
                RectangleOps.CenterY(this.boundingBoxWithThreshold.Value)
            );
            obstacleLists[0].Add(new(defaultObstacle, true, this.boundingBoxWithThreshold));
        }

        // The group's nodes serve as the controlled bends whose distances rank the candidates.
        return SelectObstacles(graph, obstacleLists, group.EWEd());
    }


    /// <summary>
    /// Turns caller-supplied segments, one list per index, into candidates without a rectangle.
    /// Each non-empty list is sorted in place by decreasing length. Its longest segment is always
    /// taken; later ones are taken only while their length is at least edgeLabelOffsetLowerBound
    /// and fewer than maximumNumberOfLaneCandidates came from that list. Example with bound 10 and
    /// maximum 2: lengths 30, 12, 8 give 30 and 12, while lengths 5 and 3 give only 5.
    /// </summary>
    internal List<BusLaneCandidate> CreateObstaclesFromSegments(
        zaldaNia.Layout.Graph.LayoutGraph graph,
        IList<zaldaNia.Geometry.LineSegment>[] obstacleLists)
    {
        List<BusLaneCandidate> result = new(2 * maximumNumberOfLaneCandidates);
        bool[] horizontal = { true, false };
        for (int i = 0; i < horizontal.Length; ++i)
        {
            if (!CollectionUtil.IsNullOrEmpty(obstacleLists[i]))
            {
                // Negating the comparison sorts longest first; the stable sort keeps caller order
                // among equal lengths.
                ListHelpers.StableSort(obstacleLists[i], static (o1, o2) => -OrthogonalSegmentUtil.Compare(o1.Length(), o2.Length()));
                int added = 0;

                using var oit = obstacleLists[i].GetEnumerator();
                while (oit.MoveNext())
                {
                    zaldaNia.Geometry.LineSegment os = oit.Current;
                    // The added > 0 guard lets the first segment through even when it is shorter
                    // than the bound or the maximum is zero.
                    if (added > 0 && (os.Length() < this.edgeLabelOffsetLowerBound
                        || added >= this.maximumNumberOfLaneCandidates))
                    {
                        break;
                    }
                    var first = os.FirstEndPoint;
                    var second = os.SecondEndPoint;
                    // Endpoints are copied into a fresh LineSegment. uWLZ is called with the graph
                    // before the candidate is returned, as CalculateDesiredDistance also does for
                    // swept candidates.
                    var obstacle = new BusLaneCandidate(
                        new zaldaNia.Geometry.LineSegment(first.X, first.Y, second.X, second.Y), false, null
                    );
                    obstacle.uWLZ(graph);
                    result.Add(obstacle);
                    ++added;
                }
            }
        }

        return result;
    }


    /// <summary>
    /// Removes from the graph the node that tWLs reports for each candidate. Null nodes and nodes
    /// no longer in the graph, such as those CreatePolys already removed, are skipped.
    /// </summary>
    private static void DisposeObsoleteBackboneNodes(IList<BusLaneCandidate> obstacles, zaldaNia.Layout.Graph.LayoutGraph graph)
    {
        foreach (var item in obstacles)
        {
            var node = item.tWLs();
            if (node != null && graph.Contains(node))
            {
                graph.Remove(node);
            }
        }
    }

    /// <summary>
    /// Runs one or two candidate passes and returns the segments of the cheapest lane set. Pass one
    /// sweeps with considerOnlyOwnBoundingBox true and two extra candidates per direction. Pass two
    /// runs only when a crossing cost is positive and the graph has edges; it sweeps with the flag
    /// false, then counts overlaps of both passes' lanes with axis-parallel edge segments so
    /// CalculateCost can charge them. Each pass's lanes are scored separately and the cheaper set
    /// wins.
    /// </summary>
    internal zaldaNia.Utils.YList<zaldaNia.Geometry.LineSegment> Calculate(
        zaldaNia.Layout.Graph.LayoutGraph graph,
        BusStructure @group,
        zaldaNia.Layout.Router.EdgeRouterCosts costs,
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.SizeD> nodeSizes)
    {
        var takeEdgeCrossingCostIntoAccount = (costs.EdgeCrossingCost > 0.0 || costs.AdjacentEdgeCrossingCost > 0.0)
            && graph.Edges.Count > 0;

        // 1st pass: consider two additional lanes
        int origMax = this.maximumNumberOfLaneCandidates;
        // Example: origMax 3 lets SelectObstacles keep up to 5 candidates per direction during the
        // sweeps. The constructor value is restored before any scoring, and CalculateBestLane
        // receives origMax as level, which caps lane sets at one, two or, for any other value,
        // three lanes.
        this.maximumNumberOfLaneCandidates = origMax + 2;
        this.considerOnlyOwnBoundingBox = true;

        var obstacleList = this.CreateLaneObstacles(graph, group);
        // CreatePolys replaces candidates whose bWLf is below 4 by 4-unit walls and removes their
        // tWLs nodes. DisposeObsoleteBackboneNodes then removes the tWLs nodes of the remaining
        // candidates, so the graph holds none of them when the next pass sweeps it.
        CreatePolys(obstacleList, graph);
        DisposeObsoleteBackboneNodes(obstacleList, graph);
        // Wrapping happens once per pass; these wrappers carry the crossingCount that the second
        // pass adds to and that score2 reads.
        var firstPassBackbone = CreatePlaneBackboneObjects(obstacleList);

        // Alignment depends only on the group's node boxes, so one result serves every scoring.
        var alignment = this.nodeAlignment(group);
        if (takeEdgeCrossingCostIntoAccount)
        {
            // With the flag false, PlaneSweep.InsertEdges also turns edge segments whose endpoints
            // AreAligned accepts into obstacles, whatever the sweep direction.
            this.considerOnlyOwnBoundingBox = false;
            // 2nd pass: consider all lanes
            var secondPassObstacleList = this.CreateLaneObstacles(graph, group);
            CreatePolys(secondPassObstacleList, graph);
            DisposeObsoleteBackboneNodes(secondPassObstacleList, graph);
            // Restored only after the second sweep, so that both passes select from the same
            // enlarged pool.
            this.maximumNumberOfLaneCandidates = origMax;

            // First-pass lanes join the sweep so their crossingCount is also filled before score2
            // is computed from them.
            var obstacleCandidates = new zaldaNia.Utils.YList<zaldaNia.Geometry.IPlaneObject>();
            var backbone = CreatePlaneBackboneObjects(secondPassObstacleList);
            obstacleCandidates.AddAll(backbone);
            obstacleCandidates.AddAll(firstPassBackbone); // include pass one as well

            // Only segments within 1e-08 of horizontal or vertical are added. Each becomes a
            // LineSegmentObstacle without a candidate, which is what
            // LineSegmentNodeCrossingComparer counts against.
            foreach (var edge in graph.Edges)
            {
                foreach (var segment in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(edge)))
                {
                    // is horizontal or vertical (aligned with the swimlanes):
                    if (segment.IsHorizontal(1e-08) || segment.IsVertical(1e-08))
                    {
                        obstacleCandidates.Add(new LineSegmentObstacle(segment));
                    }
                }
            }
            // Each reported overlap in which at least one side is an edge segment raises both
            // crossingCounts by one; lane-to-lane overlaps add nothing.
            OverlapSweep.ReportOverlaps(obstacleCandidates, new LineSegmentNodeCrossingComparer());

            var cands1 = new zaldaNia.Utils.YList<zaldaNia.Geometry.LineSegment>();
            // score1 prices the second-pass lanes and score2 the first-pass lanes, each filling
            // its own list.
            var score1 = this.CalculateBestLane(
                cands1,
                backbone,
                origMax,
                group,
                graph,
                costs,
                alignment);

            var cands2 = new zaldaNia.Utils.YList<zaldaNia.Geometry.LineSegment>();
            var score2 = this.CalculateBestLane(
                cands2,
                firstPassBackbone,
                origMax,
                group,
                graph,
                costs,
                alignment);

            // The strict comparison returns cands1, the second pass, when both costs are equal.
            return score1 > score2 ? cands2 : cands1;
        }

        this.maximumNumberOfLaneCandidates = origMax;

        var candidates = new zaldaNia.Utils.YList<zaldaNia.Geometry.LineSegment>();
        // Without the second pass, the crossingCounts of these fresh wrappers remain zero, so
        // crossings add nothing to the cost; the returned cost is discarded.
        this.CalculateBestLane(
            candidates,
            firstPassBackbone,
            origMax,
            group,
            graph,
            costs,
            alignment);

        return candidates;
    }

    /// <summary>
    /// Classifies how the group's nodes line up. Copies of their boxes go into two scratch graphs.
    /// AlignmentStage runs with SnapY and the median height as snap distance on one, and with SnapX
    /// and the median width on the other. The highest index each run leaves in its mapper is then
    /// compared: Horizontal when numHoriz times 1.5 is below numVert, Vertical in the mirrored
    /// case, otherwise Mixed. A group without nodes makes ws[0] throw.
    /// </summary>
    private NodeAlignment nodeAlignment(BusStructure theGroup)
    {
        zaldaNia.Layout.Graph.LayoutGraph altGraphHoriz = new(),
            altGraphVert = new();
        List<double> hs = [], ws = [];
        foreach (var node in theGroup.EWEd())
        {
            var box = node.Layout.Bounds;
            altGraphHoriz.CreateNode(box);
            altGraphVert.CreateNode(box);
            hs.Add(box.Height);
            ws.Add(box.Width);
        }
        hs.Sort();
        ws.Sort();
        // Count / 2 picks the upper median for even counts: widths 10, 20, 30, 40 give 30.
        var grid_x = ws[ws.Count / 2];
        var grid_y = hs[hs.Count / 2];
        var horizClasses = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
        var vertClasses = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, int>();
        altGraphHoriz.Context.AddItemData(zaldaNia.Layout.AlignmentStage.PrimaryIndexDataKey, horizClasses);
        altGraphVert.Context.AddItemData(zaldaNia.Layout.AlignmentStage.SecondaryIndexDataKey, vertClasses);
        var aligner = new zaldaNia.Layout.AlignmentStage(null) {
            AlignmentPolicy = zaldaNia.Layout.AlignmentPolicy.SnapY,
            SnapDistance = grid_y
        };
        aligner.ApplyLayout(altGraphHoriz);
        aligner.AlignmentPolicy = zaldaNia.Layout.AlignmentPolicy.SnapX;
        aligner.SnapDistance = grid_x;
        aligner.ApplyLayout(altGraphVert);
        var numHoriz = -1;
        foreach (var node in altGraphHoriz.Nodes)
        {
            numHoriz = Math.Max(horizClasses[node], numHoriz);
        }
        var numVert = -1;
        foreach (var node in altGraphVert.Nodes)
        {
            numVert = Math.Max(vertClasses[node], numVert);
        }
        // The factor 1.5 means neither axis wins unless it has clearly more classes. Counts 2 and
        // 5 give Horizontal since 3 < 5, while 4 and 5 give Mixed because 6 and 7.5 both exceed
        // the other count.
        if (numHoriz * 1.5 < numVert)
        {
            return NodeAlignment.Horizontal;
        }
        if (numVert * 1.5 < numHoriz)
        {
            return NodeAlignment.Vertical;
        }
        return NodeAlignment.Mixed;
    }


    /// <summary>
    /// Replaces, in place, every candidate whose bWLf is below 4 with a 4-unit wall that keeps its
    /// RWLI flag and has no rectangle, and removes the old candidate's tWLs node from the graph.
    /// With bWLf above zero, zWLV picks the axis and the new wall covers four units from the
    /// endpoint with the smaller coordinate on that axis. Otherwise it runs 4 units along X from
    /// the first endpoint.
    /// </summary>
    private static void CreatePolys(
        IList<BusLaneCandidate> obstacles,
        zaldaNia.Layout.Graph.LayoutGraph graph)
    {
        for (var i = 0; i < obstacles.Count; ++i)
        {
            var o = obstacles[i];
            if (o.bWLf() < 4.0)
            {
                var first = o.xWLp().FirstEndPoint;
                var second = o.xWLp().SecondEndPoint;
                zaldaNia.Geometry.PointD begin;
                zaldaNia.Geometry.PointD end;
                if (o.bWLf() > 0)
                {
                    if (o.zWLV())
                    {
                        // Example with zWLV true: first (10,5) and second (12,5) give
                        // (10,5)-(14,5); swapped endpoints give (14,5)-(10,5), the same span.
                        begin = first.X < second.X ? first : new zaldaNia.Geometry.PointD(second.X + 4, first.Y);
                        end = first.X < second.X ? new zaldaNia.Geometry.PointD(first.X + 4, second.Y) : second;
                    }
                    else
                    {
                        begin = first.Y < second.Y ? first : new zaldaNia.Geometry.PointD(first.X, second.Y + 4);
                        end = first.Y < second.Y ? new zaldaNia.Geometry.PointD(second.X, first.Y + 4) : second;
                    }
                }
                else
                {
                    begin = first;
                    end = new zaldaNia.Geometry.PointD(first.X + 4, first.Y);
                }
                var replacement = new BusLaneCandidate(new zaldaNia.Geometry.LineSegment(begin, end), o.RWLI(), null);
                // The index is reused, so the list keeps the length and order SelectObstacles gave
                // it.
                obstacles[i] = replacement;
                if (o.tWLs() != null && graph.Contains(o.tWLs()))
                {
                    graph.Remove(o.tWLs());
                }
            }
        }
    }


    /// <summary>
    /// Enumerates lane sets, fills selected with the cheapest one and returns its cost. Singles are
    /// tried first, then pairs of overlapping lanes, then triples made of one lane and two of its
    /// overlapping neighbors. Level 1 stops after singles, level 2 after pairs, and any other value
    /// includes triples. Strict comparisons keep the earliest set on ties, so a larger set replaces
    /// a smaller one only when it is strictly cheaper. selected is cleared on every improvement, so
    /// it ends holding the winner.
    /// </summary>
    private double CalculateBestLane(
        IList<zaldaNia.Geometry.LineSegment> selected,
        zaldaNia.Utils.YList<LineSegmentObstacle> obstacleList,
        int level,
        BusStructure @group,
        zaldaNia.Layout.Graph.LayoutGraph graph,
        zaldaNia.Layout.Router.EdgeRouterCosts costs,
        NodeAlignment nodeAlignment)
    {
        if (obstacleList.tRP == 0)
        {
            throw new InvalidOperationException("Plane backbone objects list is empty.");
        }
        var allNodeslayout = LayoutGeometry.GetNodeBounds(graph.Nodes);
        // Width plus height of all nodes' bounds normalizes the distance term in CalculateCost;
        // e.g. bounds of 300 by 200 give 500.
        var scalingFactor = allNodeslayout.Width + allNodeslayout.Height;

        var foundOptimalLane = double.MaxValue;

        // find optimal single lane candidate...
        foreach (var o in obstacleList)
        {
            // A one-element list lets the single-lane case share CalculateCost with the pair and
            // triple cases.
            var obstacles = new List<LineSegmentObstacle> { o };

            var candidateCost =
                this.CalculateCost(@group, obstacles, @group.EWEd(), costs,
                    scalingFactor, nodeAlignment);
            if (candidateCost < foundOptimalLane)
            {
                selected.Clear(); // ... optimum!
                selected.Add(o.lineSegment);
                foundOptimalLane = candidateCost;
            }
        }

        if (level == 1)
        {
            return foundOptimalLane;
        }

        // ... or find optimal TWO-lane candidate (if the first loop
        // did not deliver the optimum)
        var nodesGraph = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
        // Each lane becomes a node of a scratch structure graph so overlaps can be stored as
        // edges. graphNode is reassigned on each call, so values from earlier calls are not read.
        var obstacleMap = nodesGraph.CreateNodeDataMap<LineSegmentObstacle>();
        foreach (var o in obstacleList)
        {
            o.graphNode = nodesGraph.CreateNode();
            obstacleMap[o.graphNode] = o;
        }
        // intersecting candidates are connected by an edge
        OverlapSweep.ReportOverlaps(obstacleList, new IntersectingCandidateLinker(nodesGraph));
        foreach (var edge in nodesGraph.Edges)
        {
            var cand1 = obstacleMap[edge.Source];
            var cand2 = obstacleMap[edge.Target];
            var obs = new List<LineSegmentObstacle> { cand1, cand2 };
            var candidateCost = this.CalculateCost(@group, obs, @group.EWEd(), costs, scalingFactor, nodeAlignment);
            if (candidateCost < foundOptimalLane)
            {
                selected.Clear();
                selected.Add(cand1.lineSegment);
                selected.Add(cand2.lineSegment);
                foundOptimalLane = candidateCost;
            }
        }
        if (level == 2)
        {
            nodesGraph.DisposeDataMap(obstacleMap);
            return foundOptimalLane;
        }


        // ... or find optimal THREE-lane candidate
        // (if the previous loops did not deliver the optimum)
        foreach (var node in nodesGraph.Nodes)
        {
            // With fewer than two neighbors, no triple can be centered on this lane.
            if (node.Degree < 2)
            {
                continue;
            }
            var cand1 = obstacleMap[node];
            // Pairs with a < b visit each unordered neighbor pair once, so a lane with three
            // neighbors yields three triples. The two neighbors need not overlap each other.
            var neighbors = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>(node.GetNeighborCursor()).ToArray();
            for (int a = 0; a < neighbors.Length - 1; ++a)
            {
                var cand2 = obstacleMap[neighbors[a]];
                for (var b = a + 1; b < neighbors.Length; ++b)
                {
                    var cand3 = obstacleMap[neighbors[b]];
                    var obs = new List<LineSegmentObstacle>() { cand1, cand2, cand3 };
                    var candidateCost = this.CalculateCost(@group, obs, @group.EWEd(), costs, scalingFactor, nodeAlignment);
                    if (candidateCost < foundOptimalLane)
                    {
                        selected.Clear();
                        foreach (var lsObstacle in obs)
                        {
                            selected.Add(lsObstacle.lineSegment);
                        }
                        foundOptimalLane = candidateCost;
                    }
                }
            }
        }
        // Both exits taken after building the scratch graph release obstacleMap.
        nodesGraph.DisposeDataMap(obstacleMap);
        return foundOptimalLane;
    }

    /// <summary>
    /// Fresh wrappers start with crossingCount zero and no graphNode, so counts from one pass do
    /// not carry into another.
    /// </summary>
    private static zaldaNia.Utils.YList<LineSegmentObstacle> CreatePlaneBackboneObjects(
        IList<BusLaneCandidate> obstacleList)
    {
        var planeBackBone = new zaldaNia.Utils.YList<LineSegmentObstacle>();

        foreach (var o in obstacleList)
        {
            planeBackBone.Add(new LineSegmentObstacle(o));
        }
        return planeBackBone;
    }

    /// <summary>
    /// Sums the cost of one lane set. Each lane adds crossingCount times the smaller of the two
    /// crossing costs. The set pays 3 when its majority orientation, counted by zWLV, opposes the
    /// nodes' alignment. Each controlled node contributes its distance to the nearest lane's
    /// bounds, normalized by scalingFactor and weighted by EdgeLengthCost. When QWEj holds,
    /// considerAvoidPortCost adds port-side penalties per lane.
    /// </summary>
    private double CalculateCost(
        BusStructure group,
        IList<LineSegmentObstacle> obstacles,
        List<zaldaNia.Layout.Graph.Node> controlledBends,
        zaldaNia.Layout.Router.EdgeRouterCosts costs,
        double scalingFactor,
        NodeAlignment nodeAlignment)
    {
        var cost = 0.0;
        var distanceToAllControlledBends = 0.0;
        var considered = new List<zaldaNia.Geometry.RectD>();
        // Taking the minimum prices every crossing at the cheaper of the two crossing kinds, e.g.
        // costs 5 and 2 give 2 per crossing.
        var edgeCrossingCost = Math.Min(costs.EdgeCrossingCost, costs.AdjacentEdgeCrossingCost);

        // count horizontal versus vertical candidates
        var horiz = 0;
        // horiz ends as the number of lanes with zWLV true minus the others; equal counts leave it
        // zero, which avoids the orientation penalty.
        foreach (var lso in obstacles)
        {
            if (lso.obstacle.zWLV())
            {
                horiz++;
            }
            else
            {
                horiz--;
            }

            var cand = lso.obstacle;
            var d = cand.bWLf();
            if (d < edgeLabelOffsetLowerBound)
            {
                cost = 5.0 + edgeLabelOffsetLowerBound - d;

            }
            cost += lso.crossingCount * edgeCrossingCost;
            considered.Add(lso.Bounds);
        }

        // Mixed alignment never triggers the 3.0 penalty.
        if (horiz > 0 && nodeAlignment == NodeAlignment.Vertical
            || horiz < 0 && nodeAlignment == NodeAlignment.Horizontal)
        {
            cost += 3.0;
        }

        // penalize candidates that are far away from the nodes
        foreach (var v in controlledBends)
        {
            var node = v.Layout.Bounds;
            var dist = double.MaxValue;
            foreach (var rectangle in considered)
            {
                dist = Math.Min(dist, RectangleOps.DistanceBetween(node, rectangle));
            }
            distanceToAllControlledBends += dist;
        }
        // Example: two nodes 10 and 30 away from their nearest lane, with scalingFactor 400 and
        // EdgeLengthCost 1, add 40 / 400 = 0.1.
        cost += distanceToAllControlledBends / scalingFactor * costs.EdgeLengthCost;
        if (group.QWEj())
        {
            foreach (var lso in obstacles)
            {
                cost += this.considerAvoidPortCost(group, lso.obstacle);
            }
        }
        return cost;
    }

    /// <summary>
    /// Charges a lane for sitting where an edge end cannot attach. This check runs only when the
    /// planner reports modified port candidates. Each edge from TWAz is checked at its source
    /// (candidates fetched with true) and at its target (false). For every direction that no
    /// candidate covers, by its absolute side or its in-flow side, 3 is added if that end node lies
    /// wholly beyond the lane in that direction. If no uncovered direction was seen at all, 2 is
    /// added when the lane's PWLF rectangle misses the bounds of the group's nodes.
    /// </summary>
    private double considerAvoidPortCost(BusStructure grp, BusLaneCandidate edgeSegmentOuterTunnelWall)
    {
        var portCandidatePlanner = this.edgeRouter.GetRoutingData();

        var edgeIndependentPortCandidateFound = false;
        double cost = 0;
        if (portCandidatePlanner.PortCandidatesModified())
        {
            foreach (var edge in grp.TWAz())
            {
                var candidates = portCandidatePlanner.GetPortCandidates(edge, true)?.ToArray();
                if (candidates != null && candidates.Length > 0)
                {
                    // Example: source candidates only on the top side leave Left, Right and Down
                    // uncovered, so this end can add up to 9.
                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Left, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(
                                zaldaNia.Layout.Direction.Left, edgeSegmentOuterTunnelWall, edge.Source)) cost += 3.0;
                    }

                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Right, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(
                                zaldaNia.Layout.Direction.Right, edgeSegmentOuterTunnelWall, edge.Source)) cost += 3.0;
                    }

                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Up, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(zaldaNia.Layout.Direction.Up, edgeSegmentOuterTunnelWall, edge.Source)) cost += 3.0;
                    }

                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Down, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(zaldaNia.Layout.Direction.Down, edgeSegmentOuterTunnelWall, edge.Source)) cost += 3.0;
                    }
                }
                // The same four checks run for the target end, measured against edge.Target.
                candidates = portCandidatePlanner.GetPortCandidates(edge, false)?.ToArray();
                if (candidates != null && candidates.Length > 0)
                {
                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Left, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(
                                zaldaNia.Layout.Direction.Left, edgeSegmentOuterTunnelWall, edge.Target)) cost += 3.0;
                    }

                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Right, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(
                                zaldaNia.Layout.Direction.Right, edgeSegmentOuterTunnelWall, edge.Target)) cost += 3.0;
                    }

                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Up, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(zaldaNia.Layout.Direction.Up, edgeSegmentOuterTunnelWall, edge.Target)) cost += 3.0;
                    }

                    if (!candidates.Any(candidate => IsOnDirectionSide(zaldaNia.Layout.Direction.Down, candidate)))
                    {
                        edgeIndependentPortCandidateFound = true;
                        if (IsOnTheRightSide(zaldaNia.Layout.Direction.Down, edgeSegmentOuterTunnelWall, edge.Target)) cost += 3.0;
                    }
                }
            }
        }

        // The flag also stays false when no candidates were modified or when every side of every
        // end is covered.
        if (!edgeIndependentPortCandidateFound)
        {
            var bbox = LayoutGeometry.GetNodeBounds(grp.EWEd());
            if (!bbox.Intersects(edgeSegmentOuterTunnelWall.PWLF()))
            {
                cost += 2.0;
            }
        }

        return cost;
    }

    /// <summary>
    /// A direction counts as covered when the candidate lies on the matching absolute side or on
    /// the in-flow side that GetInFlowPortSide pairs with it.
    /// </summary>
    private static bool IsOnDirectionSide(zaldaNia.Layout.Direction direction, zaldaNia.Layout.LayoutPortCandidate candidate) => candidate.IsOnSide(GetPortSide(direction)) || candidate.IsOnSide(GetInFlowPortSide(direction));

    private static zaldaNia.Layout.PortSides GetPortSide(zaldaNia.Layout.Direction direction)
    {
        switch (direction)
        {
            case zaldaNia.Layout.Direction.Up:
                return zaldaNia.Layout.PortSides.Top;
            case zaldaNia.Layout.Direction.Right:
                return zaldaNia.Layout.PortSides.Right;
            case zaldaNia.Layout.Direction.Down:
                return zaldaNia.Layout.PortSides.Bottom;
            case zaldaNia.Layout.Direction.Left:
                return zaldaNia.Layout.PortSides.Left;
            default:
                throw new ArgumentOutOfRangeException("direction", direction, null);
        }
    }
    private static zaldaNia.Layout.PortSides GetInFlowPortSide(zaldaNia.Layout.Direction direction)
    {
        switch (direction)
        {
            case zaldaNia.Layout.Direction.Up:
                return zaldaNia.Layout.PortSides.StartInFlow;
            case zaldaNia.Layout.Direction.Right:
                return zaldaNia.Layout.PortSides.LeftInFlow;
            case zaldaNia.Layout.Direction.Down:
                return zaldaNia.Layout.PortSides.EndInFlow;
            case zaldaNia.Layout.Direction.Left:
                return zaldaNia.Layout.PortSides.RightInFlow;
            default:
                throw new ArgumentOutOfRangeException("direction", direction, null);
        }
    }

    /// <summary>
    /// Determines whether the node lies completely on that side of the wall which is opposite to the given direction.
    /// </summary>
    /// <param name="direction">the direction to check</param>
    /// <param name="outerTunnelWall">the wall</param>
    /// <param name="node">the node to check</param>
    /// <returns>true, if the node lies completely beyond the wall</returns>
    private static bool IsOnTheRightSide(
      zaldaNia.Layout.Direction direction,
      BusLaneCandidate outerTunnelWall, zaldaNia.Layout.Graph.Node node)
    {
        // Comparisons are strict, so a node touching the wall's extreme coordinate does not count.
        // Example for Up: with a wall at Y 50, a node at Y 60 returns true and a node at Y 50
        // returns false.
        var lineSegment = outerTunnelWall.xWLp();
        switch (direction)
        {
            case zaldaNia.Layout.Direction.Up:
                var max = Math.Max(lineSegment.FirstEndPoint.Y, lineSegment.SecondEndPoint.Y);
                return node.Layout.Y > max;
            case zaldaNia.Layout.Direction.Down:
                var min = Math.Min(lineSegment.FirstEndPoint.Y, lineSegment.SecondEndPoint.Y);
                return node.Layout.Y + node.Layout.Height < min;
            case zaldaNia.Layout.Direction.Left:
                var maxX = Math.Max(lineSegment.FirstEndPoint.X, lineSegment.SecondEndPoint.X);
                return node.Layout.X > maxX;
            case zaldaNia.Layout.Direction.Right:

                var minX = Math.Min(lineSegment.FirstEndPoint.X, lineSegment.SecondEndPoint.X);

                return node.Layout.X + node.Layout.Width < minX;
            default:
                throw new ArgumentOutOfRangeException("direction", direction, null);
        }
    }

    /// <summary>
    /// Chooses up to three segments from the horizontal and vertical lists. With a limit above one,
    /// segments at least edgeLabelOffsetLowerBound long become nodes of a scratch graph, and each
    /// overlapping pair of different orientation is linked by an edge weighted with their summed
    /// lengths. Each node then takes its heaviest edge's neighbor and, for a limit above two, its
    /// next heaviest; the set with the largest total length wins. If the limit is one, no segment
    /// qualifies or no pair overlaps, the single longest segment is returned.
    /// </summary>
    internal zaldaNia.Utils.YList<zaldaNia.Geometry.LineSegment> calculateLabelPos(IList<zaldaNia.Geometry.LineSegment>[] horizVert)
    {
        var number = this.maximumNumberOfLaneCandidates;
        var graph = zaldaNia.Layout.Graph.LayoutGraph.CreateStructureGraph();
        var t2l = graph.CreateNodeDataMap<zaldaNia.Geometry.LineSegment>();
        var max = -1.0;
        zaldaNia.Geometry.LineSegment best = null;
        var obstacles = new zaldaNia.Utils.YList<zaldaNia.Geometry.IPlaneObject>();
        foreach (var segments in horizVert)
        {
            foreach (var segment in segments)
            {
                var length = segment.Length();
                // best tracks the longest segment over both lists regardless of the bound; ties
                // keep the first one met.
                if (length > max)
                {
                    max = length;
                    best = segment;
                }
                // Segments are registered as nodes only when more than one may be chosen, so with
                // a limit of one the graph stays empty and the first exit below is taken.
                if (number > 1 && length >= this.edgeLabelOffsetLowerBound)
                {
                    var segmentNode = graph.CreateNode();
                    t2l[segmentNode] = segment;
                    obstacles.Add(new LineSegmentPlaneLineSegment(segment, segmentNode));
                }
            }
        }

        var result = new zaldaNia.Utils.YList<zaldaNia.Geometry.LineSegment>();
        if (graph.IsEmpty || number == 1)
        {
            result.Add(best);
            graph.DisposeDataMap(t2l);
            return result;
        }
        var t2d = graph.CreateEdgeDataMap<double>();
        OverlapSweep.ReportOverlaps(obstacles, new PlaneLineSegmentComparer(graph, t2d));
        if (graph.Edges.Count == 0)
        {
            result.Add(best);
            graph.DisposeDataMap(t2l);
            graph.DisposeDataMap(t2d);
            return result;
        }

        // Example with limit 3: a horizontal segment of 50 overlapping verticals of 40 and 30
        // totals 120 from its node, while the 40 reaches only 90, so 50, 40 and 30 are returned.
        var bestLength = 0.0;
        foreach (var p in graph.Nodes)
        {
            var x = t2l[p];
            var candidate = new zaldaNia.Utils.YList<zaldaNia.Geometry.LineSegment> { x };
            var xLength = x.Length();
            // Edge weights are sums of both lengths and this node's own length is fixed, so the
            // heaviest edge leads to the longest overlapping neighbor.
            var edge = FindLongestEdge(p, null, t2d);
            if (edge != null)
            {
                var opposite = edge.Opposite(p);
                var o = t2l[opposite];
                xLength += o.Length();
                candidate.Add(o);
                if (number > 2)
                {
                    var edge2 = FindLongestEdge(p, edge, t2d);
                    if (edge2 != null)
                    {
                        var opposite2 = edge2.Opposite(p);
                        var o2 = t2l[opposite2];
                        xLength += o2.Length();
                        candidate.Add(o2);
                    }
                }
            }
            // Strict > keeps the earliest node's set on ties; after the clear, result is filled
            // from candidate.
            if (xLength > bestLength)
            {
                result.Clear();
                result.Splice(candidate);
                bestLength = xLength;
            }
        }
        graph.DisposeDataMap(t2l);
        graph.DisposeDataMap(t2d);
        return result;
    }

    /// <summary>
    /// Returns the incident edge other than ignore with the largest mapped value, or null when
    /// there is none. max starts at -1, so any nonnegative value is accepted, and ties keep the
    /// first edge met.
    /// </summary>
    private static zaldaNia.Layout.Graph.Edge FindLongestEdge(
      zaldaNia.Layout.Graph.Node node,
      zaldaNia.Layout.Graph.Edge ignore,
      zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> edgeToLength)
    {
        zaldaNia.Layout.Graph.Edge result = null;
        var max = -1.0;
        foreach (var edge in node.Edges)
        {
            if (edge != ignore)
            {
                var length = edgeToLength[edge];
                if (length > max)
                {
                    result = edge;
                    max = length;
                }
            }
        }
        return result;
    }


    /// <summary>
    /// Sets boundingBoxOfNodes to the nodes' bounds and boundingBoxWithThreshold to that box padded
    /// on every side. The padding is nodeThreshold plus angle when a grid exists, otherwise twice
    /// nodeThreshold. nodeThreshold is the larger of the truncated MinimumNodeToEdgeDistance and
    /// gridSpacing. Example without a grid: distance 10.7 and spacing 5 give 10, so a 100 by 50 box
    /// at (0,0) becomes a 140 by 90 box at (-20,-20).
    /// </summary>
    private void CollectEdgesAndLabels(List<zaldaNia.Layout.Graph.Node> nodes)
    {
        this.boundingBoxOfNodes = LayoutGeometry.GetNodeBounds(nodes);

        // Respect minimum edge to node distance, but also edge label offset if applicable
        var nodeThreshold = Math.Max((int)this.edgeRouter.MinimumNodeToEdgeDistance, (int)this.gridSpacing);
        var boundThreshold = HasOriginalEdgeLabelDirection() ? nodeThreshold + this.angle : nodeThreshold * 2;
        this.boundingBoxWithThreshold = new zaldaNia.Geometry.RectD(
            boundingBoxOfNodes.Value.X - boundThreshold,
            boundingBoxOfNodes.Value.Y - boundThreshold,
            boundingBoxOfNodes.Value.Width + 2 * boundThreshold,
            boundingBoxOfNodes.Value.Height + 2 * boundThreshold);
    }

    /// <summary>
    /// A new PlaneSweep appends free rectangles to the given list, sweeping all nodes and edges of
    /// the graph clipped to boundingBoxWithThreshold.
    /// </summary>
    private void CollectObstacles(zaldaNia.Layout.Graph.LayoutGraph graph, bool horizontal, IList<zaldaNia.Geometry.RectD> obstacleRectancles)
    {
        var worker = new PlaneSweep(this, obstacleRectancles);
        worker.Collect(graph, horizontal, boundingBoxWithThreshold.Value, graph.Nodes, graph.Edges);
    }

    // creates a lane obstacle for each free rectangle
    private void AddObstacles(ICollection<zaldaNia.Geometry.RectD> obstacleRectancles,
                              IList<BusLaneCandidate> obstacles,
                              bool horizontal,
                              bool edgeLabelFree)
    {
        foreach (var rect in obstacleRectancles)
        {
            // Walls are centered in each rectangle (fWL9) across the sweep axis; a null wall,
            // returned when snapping fails, is dropped.
            var sourceObstacle = getSourceObstacle(rect, MWLa.fWL9, horizontal, edgeLabelFree, this.originalEdgeLabelDirection, this.angle);
            if (sourceObstacle != null)
            {
                // The flag handed to the candidate is true when the free rectangle lies clear of
                // the unpadded node bounds; this local hides the field of the same name.
                var considerOnlyOwnBoundingBox = !this.boundingBoxOfNodes.Value.Intersects(rect);
                obstacles.Add(new BusLaneCandidate(sourceObstacle, considerOnlyOwnBoundingBox, rect));
            }
        }
    }

    // calculates 'size' cheapest existing positions for a label
    private List<BusLaneCandidate> SelectObstacles(
        zaldaNia.Layout.Graph.LayoutGraph graph,
        IList<BusLaneCandidate>[] obstacleLists,
        List<zaldaNia.Layout.Graph.Node> controlledBends)
    {
        // For each direction, candidates pass virtualMinDistanceFilter and are scored and sorted
        // by CalculateDesiredDistance. They are then taken greedily up to
        // maximumNumberOfLaneCandidates, skipping any within 2 * gridSpacing of an already taken
        // candidate of the same orientation; skipped candidates lose their tWLs node. The distance
        // map is shared by both directions and must outlive the final sort, so it is disposed only
        // afterwards.
        var nodeToPreferredDistance = graph.CreateNodeDataMap<double>();
        var obstacles = new List<BusLaneCandidate>(2 * this.maximumNumberOfLaneCandidates);
        for (int i = 0; i < obstacleLists.Length; ++i)
        {
            var sourceObstacles = obstacleLists[i];
            if (sourceObstacles.Count != 0)
            {
                var obsList = virtualMinDistanceFilter(sourceObstacles);

                CalculateDesiredDistance(graph, obsList, controlledBends, nodeToPreferredDistance);

                int added = 0;
                for (int pos = 0; pos < obsList.Count; ++pos)
                {
                    var os = obsList[pos];

                    // The cap counts per direction through added, while noInviolableRegion checks
                    // against everything taken so far, including the other direction's candidates.
                    if (added < this.maximumNumberOfLaneCandidates && noInviolableRegion(obstacles, os))
                    {
                        obstacles.Add(os);
                        ++added;
                    }
                    else
                    {
                        graph.Remove(os.tWLs());
                    }
                }

                // prevent early cleanup, ensure proper initialized object
                if (added == 0)
                {
                    // If every candidate of a non-empty direction was skipped, its first one is
                    // still returned, so each non-empty direction contributes at least one
                    // candidate even when the maximum is zero.
                    obstacles.Add(obsList[0]);
                }
            }
        }

        // The final order merges both directions' candidates by distance score, then RWLI false
        // before true, then larger bWLf first.
        ListHelpers.StableSort(obstacles, obstacleComparator(nodeToPreferredDistance));
        graph.DisposeDataMap(nodeToPreferredDistance);

        return obstacles;
    }

    /// <summary>
    /// Sorts the list in place by decreasing bWLf and keeps the leading run whose values exceed
    /// edgeLabelOffsetLowerBound; the first entry is always kept. Example with bound 5: values 9,
    /// 7, 5, 3 keep 9 and 7, since 5 is not strictly greater, and values 4, 3 keep 4.
    /// </summary>
    private List<BusLaneCandidate> virtualMinDistanceFilter(IList<BusLaneCandidate> obstacles)
    {
        ListHelpers.StableSort(obstacles, static (b1, b2) => -OrthogonalSegmentUtil.Compare(b1.bWLf(), b2.bWLf()));

        var obsList = new List<BusLaneCandidate>(obstacles.Count);
        foreach (var nextObstacle in obstacles)
        {
            var obstacle = nextObstacle;
            if (!(obstacle.bWLf() > this.edgeLabelOffsetLowerBound) && !CollectionOps.IsNullOrEmpty(obsList))
            {
                break;
            }

            obsList.Add(obstacle);
        }
        return obsList;
    }

    /// <summary>
    /// Scores each candidate. For every controlled node, the horizontal and vertical gaps between
    /// the candidate's PWLF rectangle and the node's box are added, each capped at 40 percent of
    /// the padded box's width or height. The sum is rounded and stored under the candidate's tWLs
    /// node, then the list is stable sorted by score. Empty input leaves the map untouched.
    /// </summary>
    private void CalculateDesiredDistance(
        zaldaNia.Layout.Graph.LayoutGraph graph,
        IList<BusLaneCandidate> obstacles,
        List<zaldaNia.Layout.Graph.Node> controlledBends,
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> nodeToDistance)
    {
        // nothing to do if no obstacles are given
        if (CollectionUtil.IsNullOrEmpty(obstacles))
        {
            return;
        }
        zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Geometry.RectD> nodeToRect = graph.CreateNodeDataMap<zaldaNia.Geometry.RectD>();
        foreach (var node in controlledBends)
        {
            nodeToRect[node] = GetNodeRectangle(node.Layout);
        }

        // Capping keeps one distant node from dominating: with a padded box 200 wide, a horizontal
        // gap of 100 adds only 80.
        var considerableHorizDistance = 0.4 * this.boundingBoxWithThreshold.Value.Width;
        var considerableVertDistance = 0.4 * this.boundingBoxWithThreshold.Value.Height;

        foreach (var obstacle in obstacles)
        {
            // uWLZ runs before tWLs is used as the map key below.
            obstacle.uWLZ(graph);

            double distanceSum = 0;
            foreach (var node in controlledBends)
            {
                var nodeRect = nodeToRect[node];

                distanceSum += Math.Min(
                              Math.Abs(CalculateOffset(obstacle.PWLF(), nodeRect, true)),
                              considerableHorizDistance);
                distanceSum += Math.Min(
                              Math.Abs(CalculateOffset(obstacle.PWLF(), nodeRect, false)),
                              considerableVertDistance);
            }

            // Math.Floor(x + 0.5) rounds to the nearest whole number with halves going up, e.g.
            // 12.5 gives 13 and 12.4 gives 12. Near-equal distances therefore tie, and the
            // comparator's later keys decide between them.
            nodeToDistance[obstacle.tWLs()] = Math.Floor(distanceSum + 0.5);
        }

        graph.DisposeDataMap(nodeToRect);
        ListHelpers.StableSort(obstacles, obstacleComparator(nodeToDistance));
    }

    // check whether there is already a better label candidate "here"
    private bool noInviolableRegion(ICollection<BusLaneCandidate> obstacles, BusLaneCandidate obstacle)
    {

        // Rejects a candidate when an already chosen one of the same zWLV orientation has a BWL0
        // value strictly within 2 * gridSpacing of its own. Example with spacing 10: a chosen 100
        // blocks 115 but not 120 or 80.
        foreach (var o2 in obstacles)
        {
            if (((o2.zWLV() == obstacle.zWLV()) && (o2.BWL0() - 2.0 * this.gridSpacing) < obstacle.BWL0())
              && (obstacle.BWL0() < (o2.BWL0() + 2.0 * this.gridSpacing)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Orders candidates by ascending distance score, then those with RWLI false before those with
    /// true, then by decreasing bWLf.
    /// </summary>
    private static IComparer<BusLaneCandidate> obstacleComparator(zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, double> nodeToDistance)
    {
        return W3.IEnumerableExtensions.CreateComparer<BusLaneCandidate>((b1, b2) =>
        {
            var comp = OrthogonalSegmentUtil.Compare(nodeToDistance[b1.tWLs()], nodeToDistance[b2.tWLs()]);
            if (comp != 0)
            {
                return comp;
            }
            if (b1.RWLI() != b2.RWLI())
            {
                if (b2.RWLI() == false)
                {
                    return 1;
                }

                return -1;
            }

            return -OrthogonalSegmentUtil.Compare(b1.bWLf(), b2.bWLf());

        });
    }

    /// <summary>
    /// Calculates the gap between two rectangles along the x-axis or the y-axis.
    /// The result is negative if the second rectangle lies before the first one, positive if it lies
    /// after the first one and zero if their projections overlap.
    /// </summary>
    /// <param name="box">The first rectangle.</param>
    /// <param name="rr">The second rectangle.</param>
    /// <param name="horizontal">True to measure along the x-axis, false to measure along the y-axis.</param>
    /// <returns>The gap between the two rectangles.</returns>
    private static double CalculateOffset(zaldaNia.Geometry.RectD box, zaldaNia.Geometry.RectD rr, bool horizontal)
    {
        var begin = horizontal ? box.X : box.Y;
        var end = horizontal ? box.X + box.Width : box.Y + box.Height;
        var rectBegin = horizontal ? rr.X : rr.Y;
        var rectEnd = horizontal ? rr.X + rr.Width : rr.Y + rr.Height;

        return CalculateIntervalOffset(begin, end, rectBegin, rectEnd);
    }

    /// <summary>
    /// Returns the signed gap between [begin, end] and [rectBegin, rectEnd]; touching or
    /// overlapping intervals give zero. Example with [10, 20]: [25, 30] gives 5, [0, 4] gives -6
    /// and [20, 30] gives 0.
    /// </summary>
    private static double CalculateIntervalOffset(double begin, double end, double rectBegin, double rectEnd)
    {
        if (rectEnd < begin)
        {
            //negative
            return rectEnd - begin;
        }

        if (end < rectBegin)
        {
            //positive
            return rectBegin - end;
        }

        return 0.0;
    }

    /// <summary>
    /// Calculates the tunnel wall of the given rectangle, i.e., the line segment inside the free
    /// rectangle along which an edge or an edge label can be placed.
    /// </summary>
    /// <param name="rect">The rectangle to calculate the tunnel wall of.</param>
    /// <param name="startPosition">The position of the wall within the rectangle.</param>
    /// <param name="horizontal">The sweep direction, used if the wall is centered in the rectangle.</param>
    /// <param name="edgeLabelFree">true if edge label clearings are respected</param>
    /// <param name="orignalEdgeLabelDirection">the direction in which the edge label
    /// shall be placed</param>
    /// <param name="angle">the edge label value that is applied when adjusting the wall</param>
    /// <returns>The line segment that expresses the tunnel wall or null if there is none</returns>
    internal static zaldaNia.Geometry.LineSegment getSourceObstacle(
        zaldaNia.Geometry.RectD rect,
        MWLa startPosition,
        bool horizontal,
        bool edgeLabelFree,
        zaldaNia.Geometry.PointD? orignalEdgeLabelDirection,
        double angle)
    {
        // project sweep position to rectangle, so sweeping line will stop there
        double pos;
        bool horizontalWall;
        // Each named start position puts the wall on a rectangle edge, rounded inward (floor on
        // the maximum side, ceiling on the minimum side), and fixes its orientation. fWL9 instead
        // places the wall at the rounded-up center, center Y for a horizontal sweep and center X
        // otherwise, with orientation following the sweep. Any other value returns null.
        switch (startPosition)
        {
            case MWLa.JWLc:
                pos = Math.Floor(RectangleOps.MaxX(rect));
                horizontalWall = false;
                break;
            case MWLa.yWLt:
                pos = Math.Floor(RectangleOps.MaxY(rect));
                horizontalWall = true;
                break;
            case MWLa.aWLq:
                pos = Math.Ceiling(rect.X);
                horizontalWall = false;
                break;
            case MWLa.pWLk:
                pos = Math.Ceiling(rect.Y);
                horizontalWall = true;
                break;
            case MWLa.fWL9:
                horizontalWall = horizontal;
                pos = horizontal ? Math.Ceiling(RectangleOps.CenterY(rect)) : Math.Ceiling(RectangleOps.CenterX(rect));
                break;
            default:
                return null;
        }

        // The wall spans the rectangle along its own axis, trimmed inward to whole numbers: X from
        // 10.3 to 50.7 gives 11 to 50.
        var rectBegin = horizontalWall ? Math.Ceiling(rect.X) : Math.Ceiling(rect.Y);
        var rectEnd = horizontalWall
                          ? Math.Floor(RectangleOps.MaxX(rect))
                          : Math.Floor(RectangleOps.MaxY(rect));

        // orignalEdgeLabelDirection must have a value here, since .Value is read; callers pass
        // true only when a grid direction was stored. Position and ends are snapped with the
        // truncated X or Y of that point as sign and angle as step. The position is kept within
        // the rectangle's span across the wall.
        if (edgeLabelFree)
        {
            // edge label clearings have been respected, so at this point they have to be restored
            var sign = (int)(horizontalWall ? orignalEdgeLabelDirection.Value.X : orignalEdgeLabelDirection.Value.Y);
            var boundStart = horizontalWall ? rect.Y : rect.X;
            var boundEnd = horizontalWall ? RectangleOps.MaxY(rect) : RectangleOps.MaxX(rect);

            pos = OrthogonalSegmentUtil.SnapToGridInRange(pos, sign, angle, boundStart, boundEnd);
            rectBegin = OrthogonalSegmentUtil.SnapToGridDirected(rectBegin, sign, angle, true);
            rectEnd = OrthogonalSegmentUtil.SnapToGridDirected(rectEnd, sign, angle, false);

            // A NaN from any snap, or ends that end up crossed, yields no wall.
            if (double.IsNaN(pos) ||
                double.IsNaN(rectBegin) ||
                double.IsNaN(rectEnd) ||
                rectEnd < rectBegin)
            {
                return null;
            }
        }

        // A vertical wall keeps X at pos and runs from rectBegin to rectEnd in Y; a horizontal one
        // swaps the axes.
        if (!horizontalWall)
        {
            return new zaldaNia.Geometry.LineSegment(pos, rectBegin, pos, rectEnd);
        }
        else
        {
            return new zaldaNia.Geometry.LineSegment(rectBegin, pos, rectEnd, pos);
        }
    }

    /// <summary>
    /// Returns the rectangle that belongs to the given node taking into consideration its layout.
    /// </summary>
    /// <param name="layout">the node layout from which to retrieve the bounding rectangle</param>
    /// <returns>the rectangle that belongs to the given node taking into consideration its layout</returns>
    internal static zaldaNia.Geometry.RectD GetNodeRectangle(zaldaNia.Layout.Graph.NodeLayout layout)
    {
        return new zaldaNia.Geometry.RectD(layout.X, layout.Y, layout.Width, layout.Height);
    }

    /// <summary>
    /// Checks if the given array of lists is null
    /// or at least one of the lists is empty.
    /// </summary>
    /// <param name="obstacleLists">an array of lists.</param>
    /// <returns>true if the array is null or at least one list is empty, false otherwise.</returns>
    internal static bool AreObstaclesMissing<T>(IList<T>[] obstacleLists)
    {
        if (obstacleLists == null)
        {
            return true;
        }
        foreach (var miscellaneousObstacles in obstacleLists)
        {
            if (CollectionUtil.IsNullOrEmpty(miscellaneousObstacles))
            {
                return true;
            }
        }
        return false;
    }

    // Enums

    private enum NodeAlignment { Horizontal = 0, Vertical = 1, Mixed = 2 };

    // Classes

    private sealed class LineSegmentNodeCrossingComparer : OverlapSweep.IOverlapHandler
    {
        /// <summary>
        /// Only pairs in which at least one object wraps an edge segment (no candidate) are
        /// counted, and both sides are incremented. A lane's crossingCount is therefore the number
        /// of reported overlaps with edge segments.
        /// </summary>
        public void OnOverlap(object obj1, object obj2)
        {
            var o1 = (LineSegmentObstacle)obj1; var o2 = (LineSegmentObstacle)obj2;
            if (!o1.HasObstacle() || !o2.HasObstacle())
            {
                o1.crossingCount++;
                o2.crossingCount++;
            }
        }
    }

    private sealed class IntersectingCandidateLinker : OverlapSweep.IOverlapHandler
    {
        private readonly zaldaNia.Layout.Graph.LayoutGraph graph;

        internal IntersectingCandidateLinker(zaldaNia.Layout.Graph.LayoutGraph graph)
        {
            this.graph = graph;
        }

        /// <summary>
        /// Both graphNode fields must already be set; checking for an existing edge first keeps at
        /// most one edge per pair.
        /// </summary>
        public void OnOverlap(object obj1, object obj2)
        {
            var o1 = (LineSegmentObstacle)obj1; var o2 = (LineSegmentObstacle)obj2;
            if (o1.graphNode.GetConnectingEdge(o2.graphNode) == null)
            {
                this.graph.CreateEdge(o1.graphNode, o2.graphNode);
            }
        }
    }

    /// <summary>
    /// Adapter that lets OverlapSweep handle lanes and edge segments alike by their segment bounds.
    /// obstacle is null for edge segments, which is how HasObstacle tells the two apart.
    /// crossingCount is filled by the crossing sweep in Calculate, and graphNode is set by
    /// CalculateBestLane.
    /// </summary>
    private sealed class LineSegmentObstacle : zaldaNia.Geometry.IPlaneObject
    {

        internal readonly BusLaneCandidate obstacle;
        internal readonly zaldaNia.Geometry.LineSegment lineSegment;
        internal int crossingCount;
        internal zaldaNia.Layout.Graph.Node graphNode;

        internal LineSegmentObstacle(BusLaneCandidate obstacle)
        {
            this.obstacle = obstacle;
            var obs = obstacle.xWLp();
            // A new segment is built from the candidate's endpoints, so the segments handed out as
            // backbone are separate objects from the one xWLp returns.
            this.lineSegment = new(obs.FirstEndPoint, obs.SecondEndPoint);
        }

        internal LineSegmentObstacle(zaldaNia.Geometry.LineSegment line)
        {
            // Edge-segment wrappers keep the given segment object and have no candidate.
            this.lineSegment = line;
            this.obstacle = null;
        }

        public zaldaNia.Geometry.RectD Bounds => this.lineSegment.Bounds;

        internal bool HasObstacle() { return this.obstacle != null; }
    }

    /// <summary>
    /// Adapter for calculateLabelPos that carries a segment's scratch-graph node and caches its
    /// length for the edge weights.
    /// </summary>
    private sealed class LineSegmentPlaneLineSegment : zaldaNia.Geometry.IPlaneObject
    {
        private readonly double segmentLength;
        private readonly zaldaNia.Geometry.LineSegment lineSegment;
        private readonly zaldaNia.Layout.Graph.Node node;

        internal LineSegmentPlaneLineSegment(zaldaNia.Geometry.LineSegment lineSegment, zaldaNia.Layout.Graph.Node node)
        {
            this.lineSegment = lineSegment;
            this.segmentLength = lineSegment.Length();
            this.node = node;
        }

        public zaldaNia.Geometry.RectD Bounds => this.lineSegment.Bounds;

        internal double length() { return this.segmentLength; }

        internal zaldaNia.Layout.Graph.Node getNode() { return this.node; }

        internal bool isVertical() { return this.lineSegment.IsVertical(1e-08); }

    }

    private sealed class PlaneLineSegmentComparer : OverlapSweep.IOverlapHandler
    {
        private readonly zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> edgeToLength;
        private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
        public PlaneLineSegmentComparer(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, double> edgeToLength)
        {
            this.graph = graph;
            this.edgeToLength = edgeToLength;
        }

        public void OnOverlap(object obj1, object obj2)
        {
            var o1 = (LineSegmentPlaneLineSegment)obj1; var o2 = (LineSegmentPlaneLineSegment)obj2;
            // Links only segments of different orientation, judged with a 1e-08 vertical
            // tolerance, and stores their summed lengths as the edge weight, e.g. 50 and 40 give
            // 90. An existing edge between the two nodes is kept as is.
            if ((o1.isVertical() != o2.isVertical()) && o1.getNode().GetConnectingEdge(o2.getNode()) == null)
            {
                var edge = this.graph.CreateEdge(o1.getNode(), o2.getNode());
                this.edgeToLength[edge] = o1.length() + o2.length();
            }
        }
    }

    // Sweeping

    private sealed class PlaneSweep
    {
        /// <summary>
        /// The owner gives access to gridSpacing, angle, considerOnlyOwnBoundingBox,
        /// addWallsOnAllSides and the edge router settings.
        /// </summary>
        private readonly BusBackboneCalculator owner;
        /// <summary>
        /// Receives every free rectangle found; the list belongs to the caller.
        /// </summary>
        private readonly IList<zaldaNia.Geometry.RectD> obstacleRectangles;

        public PlaneSweep(BusBackboneCalculator owner, IList<zaldaNia.Geometry.RectD> obstacleRectangles)
        {
            this.owner = owner;
            this.obstacleRectangles = obstacleRectangles;
        }

        private void AddRectangle(double x, double y, double width, double height)
        {
            this.obstacleRectangles.Add(new zaldaNia.Geometry.RectD(x, y, width, height));
        }

        /// <summary>
        /// Clipping region for every obstacle, set at the start of Collect; AddObstacle reads
        /// .Value, so it may run only after Collect has set it.
        /// </summary>
        private zaldaNia.Geometry.RectD? validRegion;

        /// <summary>
        /// Collects all free rectangles of the specified graph for a given sweep direction.
        /// </summary>
        /// <param name="graph">The graph to examine for positions.</param>
        /// <param name="horizontal">label placement above or below the level of an edge (horizontally) (TRUE) or left/right (vertically) (FALSE)?</param>
        /// <param name="boundingBox">the bounding box.</param>
        /// <param name="nodes">the nodes.</param>
        /// <param name="edges">the edges.</param>
        internal void Collect(
            zaldaNia.Layout.Graph.LayoutGraph graph,
            bool horizontal,
            zaldaNia.Geometry.RectD boundingBox,
            zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Node> nodes,
            zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Edge> edges)
        {

            // With neither nodes nor edges, the list stays untouched and no event list is built.
            if (nodes.Count == 0 && edges.Count == 0)
            {
                return;
            }

            // Each obstacle rectangle yields an open event at its near side along the sweep axis
            // and a close event at its far side, both carrying its span across the axis. The sweep
            // status maps cross-axis ranges, keyed by start coordinate, to value: the sweep
            // position where that range last became free. At an open event, every status range it
            // overlaps yields free rectangles from that value up to the event, minus spans still
            // open. At a close event, its span is reset to the close position.
            this.horizontal = horizontal;
            this.validRegion = boundingBox;
            this.events = new List<SweepEvent>((2 * nodes.Count + edges.Count + 2) * 2);

            this.InsertNodes(graph, nodes);
            this.InsertEdges(edges);

            // Two boundary events sit one unit outside the padded box. A close event before its
            // start sets the whole box span free from there, and an open event past its end
            // flushes the remaining free space. Example for a horizontal sweep over X 0..100:
            // close at -1, open at 101.
            var moreR = 1.0;
            if (horizontal)
            {
                var r = new SweepEvent(
                    RectangleOps.MaxX(boundingBox) + moreR, boundingBox.Y, RectangleOps.MaxY(boundingBox));
                this.events.Add(r);
                this.events.Add(new SweepEvent(boundingBox.X - moreR, r));
            }
            else
            {
                var r = new SweepEvent(
                    RectangleOps.MaxY(boundingBox) + moreR, boundingBox.X, RectangleOps.MaxX(boundingBox));
                this.events.Add(r);
                this.events.Add(new SweepEvent(boundingBox.Y - moreR, r));
            }
            // SweepEvent.CompareTo orders by constant coordinate, with close events first at equal
            // coordinates. A rectangle that ends where another starts thus frees its span before
            // the next one looks for space, and the zero-depth gap is dropped by the epsilon
            // tests.
            ListHelpers.StableSort(this.events);

            var sweepStatus = new SkipList<SweepEntry>(W3.IEnumerableExtensions.CreateComparer<SweepEntry>(static (e1, e2) => e1.CompareTo(e2)));
            // Entries at the extreme coordinates give FindLower and GetNext a neighbor on both
            // sides of any range inside the box.
            sweepStatus.Insert(new SweepEntry(double.MinValue, double.MinValue));
            sweepStatus.Insert(new SweepEntry(double.MaxValue, double.MinValue));
            // Holds the obstacles whose open event was processed and whose close event was not;
            // FindFreeRanges cuts their spans out of each free range.
            var obstacles = new HashSet<SweepEvent>();
            // Checked once per event so a long sweep can be stopped through the layout's abort
            // controller.
            var abortController = graph.Context.LayoutAbortController;
            for (int i = 0, l = this.events.Count; i < l; ++i)
            {
                abortController.Check();
                var sweepEvent = this.events[i];
                var entry = new SweepEntry(sweepEvent.min, sweepEvent.constant);
                // The status entry found by FindLower for the event's start; the open branch walks
                // forward from it over every range that begins before the event's end.
                var oldPos = sweepStatus.FindLower(entry);
                var nextPos = oldPos;
                if (sweepEvent.IsOpen())
                {
                    // open event: look for free ranges in front of the obstacle
                    while (nextPos != null && nextPos.GetItem().coordinate < sweepEvent.max)
                    {
                        var o = nextPos.GetItem();
                        // The range handed on ends at the next entry's start or at the event's
                        // end, whichever is smaller.
                        this.FindFreeRanges(obstacles, sweepEvent, o, Math.Min(sweepEvent.max, nextPos.GetNext().GetItem().coordinate));
                        nextPos = nextPos.GetNext();
                    }
                    // Added after the walk, so the event's own span is not cut out of the ranges
                    // it just examined.
                    obstacles.Add(sweepEvent);
                }
                else
                {
                    // close event: update the sweep status
                    obstacles.Remove(sweepEvent.openEvent);
                    // Saves the value of the range covering the event's end, so the part of that
                    // range past the end keeps its old free-since position.
                    nextPos = sweepStatus.FindLower(new SweepEntry(sweepEvent.max, double.NaN));
                    var value = nextPos.GetItem().value;
                    // Inserts the entry for the event's start, with the close position as its
                    // value.
                    var rangeToRemove = sweepStatus.InsertAfter(oldPos, entry);
                    // When start and end fall in the same range, the restoring entry must follow
                    // the one just inserted, not precede it.
                    if (oldPos.Equals(nextPos))
                    {
                        nextPos = rangeToRemove;
                    }

                    var rangeToInsert = sweepStatus.InsertAfter(nextPos, new SweepEntry(sweepEvent.max, value));
                    // Entries strictly between the two new ones lay inside the closed span and are
                    // dropped; adjacent entries leave nothing to remove.
                    if (!rangeToRemove.GetNext().Equals(rangeToInsert))
                    {
                        sweepStatus.RemoveRange(rangeToRemove.GetNext(), rangeToInsert.GetPrevious());
                    }

                }
            }
        }

        // the real search for free ranges
        private void FindFreeRanges(HashSet<SweepEvent> obstacles, SweepEvent sweepEvent, SweepEntry sweepLine, double end)
        {

            // is there enough space?
            var start = Math.Max(sweepEvent.min, sweepLine.coordinate);
            // availableSpace is the free depth along the sweep axis, from where the range last
            // became free up to this event, and availableRange is its width across the axis; both
            // must exceed Epsilon.
            var availableSpace = sweepEvent.constant - sweepLine.value;
            var availableRange = end - start;
            if (!(availableSpace > OrthogonalSegmentUtil.Epsilon))
            {
                return;
            }

            if (!(availableRange > OrthogonalSegmentUtil.Epsilon))
            {
                return;
            }

            // note positions of all obstacles and sort them
            var postitionsList = new List<PositionEvent>();
            // Markers a and b bound the range. They are added before the obstacle positions, so
            // the stable sort keeps them ahead of obstacle positions at the same coordinate, and
            // Equals identifies them by reference.
            var a = new PositionEvent(start, true);
            postitionsList.Add(a);
            var b = new PositionEvent(end, false);
            postitionsList.Add(b);
            var it = W3.CollectionUtil.CreateIterator(obstacles);
            while (it.HasNext)
            {
                var obstacle = it.Next();
                postitionsList.Add(new PositionEvent(obstacle.min, true));
                postitionsList.Add(new PositionEvent(obstacle.max, false));
            }
            ListHelpers.StableSort(postitionsList);

            // openRanges counts obstacle spans covering the walk position. After a is reached,
            // each opening position ends a free piece that began at bestRangeBegin, and each
            // position where openRanges returns to zero starts one; b emits the last piece if
            // nothing covers it. Example: range 0..100 with an open obstacle spanning 30..50 emits
            // 0..30 and 50..100.
            bool reachedA = false;
            var bestRangeBegin = double.NaN;
            var openRanges = 0;
            for (int i = 0, l = postitionsList.Count; i < l; ++i)
            {
                var position = postitionsList[i];
                // Resets the begin to start; an obstacle still open here moves it later when it
                // closes.
                if (position.Equals(a))
                {
                    reachedA = true;
                    bestRangeBegin = start;
                }
                else if (position.Equals(b))
                {
                    // bestRangeBegin is valid if reachedA is true and openRanges is 0
                    if (openRanges == 0)
                    {
                        this.AddFreeRange(sweepLine.value, bestRangeBegin, availableSpace, end - bestRangeBegin);
                        return;
                    }
                    // When an obstacle still covers b, the tail is blocked and nothing more is
                    // emitted.
                    break;
                }
                else if (position.opening)
                {
                    if (openRanges == 0 && reachedA)
                    {
                        this.AddFreeRange(sweepLine.value, bestRangeBegin, availableSpace, position.coordinate - bestRangeBegin);
                    }

                    openRanges++;
                }
                else
                {
                    openRanges--;
                    if (openRanges == 0)
                    {
                        bestRangeBegin = position.coordinate;
                    }

                }
            }
        }

        /// <summary>
        /// Each edge path, after its points are rounded, is split into segments. Only segments
        /// parallel to the sweep line become obstacles, grown by gridSpacing on every side. The
        /// exception: with considerOnlyOwnBoundingBox false, any segment whose endpoints AreAligned
        /// accepts is added whatever its direction.
        /// </summary>
        private void InsertEdges(zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Edge> edges)
        {
            foreach (var edge in edges)
            {
                var points = OrthogonalSegmentUtil.RoundPoints(GraphPathHelpers.GetPathPoints(edge));

                for (int j = 1; j < points.Length; ++j)
                {
                    var ls = new zaldaNia.Geometry.LineSegment(points[j - 1], points[j]);
                    if (!owner.considerOnlyOwnBoundingBox && OrthogonalPathHelper.AreAligned(ls.FirstEndPoint, ls.SecondEndPoint, OrthogonalSegmentUtil.Epsilon))
                    {
                        // degenerated segment: block its surrounding
                        this.AddObstacle(inflatePath(ls, owner.gridSpacing));
                        continue;
                    }

                    // only segments parallel to the sweep line are obstacles
                    if (!(this.horizontal && OrthogonalSegmentUtil.AreEqual(ls.FirstEndPoint.Y, ls.SecondEndPoint.Y)
                        || !this.horizontal && OrthogonalSegmentUtil.AreEqual(ls.FirstEndPoint.X, ls.SecondEndPoint.X)))
                    {
                        continue;
                    }

                    this.AddObstacle(inflatePath(ls, owner.gridSpacing));
                }
            }
        }

        /// <summary>
        /// Uses gridSpacing, rounded up to a multiple of angle when a grid exists and angle exceeds
        /// 1; e.g. spacing 7 and angle 5 give 10.
        /// </summary>
        private double GetNodeThreshold()
        {
            var threshold = owner.gridSpacing;
            var labelPlacementPositionThreshold = owner.angle;
            if (owner.HasOriginalEdgeLabelDirection() && labelPlacementPositionThreshold > 1)
            {
                threshold = Math.Ceiling(threshold / labelPlacementPositionThreshold) * labelPlacementPositionThreshold;
            }
            return threshold;
        }
        /// <summary>
        /// Segment bounds grown by offset on each side: (0,0)-(10,0) with offset 5 gives X -5, Y
        /// -5, width 20, height 10.
        /// </summary>
        private static zaldaNia.Geometry.RectD inflatePath(zaldaNia.Geometry.LineSegment l, double offset)
        {
            return new zaldaNia.Geometry.RectD(
                Math.Min(l.FirstEndPoint.X, l.SecondEndPoint.X) - offset,
                Math.Min(l.FirstEndPoint.Y, l.SecondEndPoint.Y) - offset,
                Math.Abs(l.SecondEndPoint.X - l.FirstEndPoint.X) + 2.0 * offset,
                Math.Abs(l.SecondEndPoint.Y - l.FirstEndPoint.Y) + 2.0 * offset);
        }

        /// <summary>
        /// Builds the obstacle for one node side. The side chosen by getIndex is grown by grid on
        /// every side, then by the node's margins on all sides except the one facing into the node.
        /// For example, the Up side skips the bottom margin and the Right side skips the left one.
        /// </summary>
        private static zaldaNia.Geometry.RectD CreateWallBounds(zaldaNia.Geometry.LineSegment[] lines, double grid, zaldaNia.Geometry.InsetsD insets, zaldaNia.Layout.Direction direction)
        {
            var line = lines[getIndex(direction)];
            var left = Math.Min(line.FirstEndPoint.X, line.SecondEndPoint.X) - grid;
            var top = Math.Min(line.FirstEndPoint.Y, line.SecondEndPoint.Y) - grid;
            var width = Math.Abs(line.SecondEndPoint.X - line.FirstEndPoint.X) + 2.0 * grid;
            var height = Math.Abs(line.SecondEndPoint.Y - line.FirstEndPoint.Y) + 2.0 * grid;
            if (direction != zaldaNia.Layout.Direction.Right)
            {
                left -= insets.Left;
                width += insets.Left;
            }
            if (direction != zaldaNia.Layout.Direction.Left)
            {
                width += insets.Right;
            }
            if (direction != zaldaNia.Layout.Direction.Down)
            {
                top -= insets.Top;
                height += insets.Top;
            }
            if (direction != zaldaNia.Layout.Direction.Up)
            {
                height += insets.Bottom;
            }
            return new zaldaNia.Geometry.RectD(left, top, width, height);
        }

        /// <summary>
        /// Indexes follow the order of GetSides: top, right, bottom, left.
        /// </summary>
        private static int getIndex(zaldaNia.Layout.Direction direction)
        {
            switch (direction)
            {
                case zaldaNia.Layout.Direction.Up:
                    return 0;
                case zaldaNia.Layout.Direction.Right:
                    return 1;
                case zaldaNia.Layout.Direction.Down:
                    return 2;
                case zaldaNia.Layout.Direction.Left:
                    return 3;
                default:
                    throw new ArgumentOutOfRangeException("direction", direction, null);
            }
        }

        private static zaldaNia.Geometry.RectD Inflate(double xLeft, double yTop, double xSize, double ySize, double threshold)
        {
            return new(
                xLeft - threshold,
                yTop - threshold,
                xSize + 2 * threshold,
                ySize + 2 * threshold);
        }

        /// <summary>
        /// CreateWallBounds reads these sides through getIndex, so the order top, right, bottom,
        /// left must stay in step with it.
        /// </summary>
        private static zaldaNia.Geometry.LineSegment[] GetSides(zaldaNia.Layout.Graph.NodeLayout nodeLayout)
        {
            var topLeft = new zaldaNia.Geometry.PointD(nodeLayout.X, nodeLayout.Y);
            var topRight = new zaldaNia.Geometry.PointD(nodeLayout.X + nodeLayout.Width, nodeLayout.Y);
            var bottomRight = new zaldaNia.Geometry.PointD(nodeLayout.X + nodeLayout.Width, nodeLayout.Y + nodeLayout.Height);
            var bottomLeft = new zaldaNia.Geometry.PointD(nodeLayout.X, nodeLayout.Y + nodeLayout.Height);
            return
            [
                new zaldaNia.Geometry.LineSegment(topLeft, topRight),
                new zaldaNia.Geometry.LineSegment(topRight, bottomRight),
                new zaldaNia.Geometry.LineSegment(bottomLeft, bottomRight),
                new zaldaNia.Geometry.LineSegment(topLeft, bottomLeft),
            ];
        }

        /// <summary>
        /// An ordinary node blocks its box plus margins, grown by the threshold. When the router
        /// considers node labels, each label box not already inside that obstacle is blocked too. A
        /// group node blocks only its walls, either all four or just the two matching the sweep
        /// direction, plus its label boxes when label placement is Consider.
        /// </summary>
        private void InsertNodes(zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Node> nodes)
        {
            var threshold = GetNodeThreshold();
            var repositionMode = owner.edgeRouter.NodeLabelPlacement;
            var considerLabelBoundsForRerouting = owner.edgeRouter.IsNodeLabelConsidered();
            var considerOriginalLabelPositions = repositionMode == zaldaNia.Layout.Router.EdgeRouterNodeLabelPlacement.Consider;
            var nodeMargins = graph.Context.GetItemData(zaldaNia.Layout.LayoutKeys.NodeMarginDataKey);
            foreach (var node in nodes)
            {
                var box = node.Layout;
                // Nodes without a margin entry, and graphs without a margin map, use empty insets.
                var insets = nodeMargins?[node] ?? zaldaNia.Geometry.InsetsD.Empty;
                if (!graph.IsGroupNode(node) || !graph.IsGroupNode(node))
                {
                    // node is not a group node
                    var left = box.X - insets.Left;
                    var top = box.Y - insets.Top;
                    var width = box.Width + insets.Left + insets.Right;
                    var height = box.Height + insets.Top + insets.Bottom;
                    var bounds = Inflate(left, top, width, height, threshold);
                    this.AddObstacle(bounds);
                    if (considerLabelBoundsForRerouting)
                    {
                        foreach (var label in node.Labels)
                        {
                            var labelBounds = label.Layout.GetBounds();
                            // A label lying within the node obstacle, with zero tolerance, would
                            // add nothing new.
                            if (!bounds.Contains(labelBounds, 0))
                            {
                                this.AddObstacle(Inflate(labelBounds.X, labelBounds.Y, labelBounds.Width, labelBounds.Height, threshold));
                            }
                        }
                    }
                }
                else
                {
                    // node is a group node
                    // --> add only its walls as obstacles
                    if (owner.addWallsOnAllSides)
                    {
                        var lineSegments = GetSides(box);
                        AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Up));
                        AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Right));
                        AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Down));
                        AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Left));
                    }
                    else
                    {
                        var lineSegments = GetSides(box);
                        // As with edges, a horizontal sweep takes only the top and bottom walls
                        // and a vertical one only the right and left walls.
                        if (this.horizontal)
                        {
                            AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Up));
                            AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Down));
                        }
                        else
                        {
                            AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Right));
                            AddObstacle(CreateWallBounds(lineSegments, owner.gridSpacing, insets, zaldaNia.Layout.Direction.Left));
                        }
                    }

                    if (considerOriginalLabelPositions)
                    {
                        foreach (var label in node.Labels)
                        {
                            var labelBounds = label.Layout.GetBounds();
                            this.AddObstacle(Inflate(labelBounds.X, labelBounds.Y, labelBounds.Width, labelBounds.Height, threshold));
                        }
                    }
                }
            }
        }

        private void AddObstacle(zaldaNia.Geometry.RectD box)
        {
            var region = this.validRegion.Value;
            // Boxes outside the valid region are ignored and the others are clipped to it, e.g.
            // region X 0..100 and box X 90..110 give 90..100. In a horizontal sweep the open event
            // sits at the left with the Y span and the close event at the right; a vertical sweep
            // swaps the axes.
            if (region.Intersects(box))
            {
                var newLeft = Math.Max(region.X, box.X);
                var newTop = Math.Max(region.Y, box.Y);
                var newRight = Math.Min(RectangleOps.MaxX(region), RectangleOps.MaxX(box));
                var newBottom = Math.Min(RectangleOps.MaxY(region), RectangleOps.MaxY(box));
                var o = this.horizontal ? new SweepEvent(newLeft, newTop, newBottom) : new SweepEvent(newTop, newLeft, newRight);
                events.Add(o);
                events.Add(new SweepEvent(this.horizontal ? newRight : newBottom, o));
            }
        }

        /// <summary>
        /// Drops pieces below Epsilon in either direction, then maps depth and range back to X and
        /// Y. A horizontal sweep gives X from coordinate with width space, and Y from rangeBegin
        /// with height range.
        /// </summary>
        private void AddFreeRange(double coordinate, double rangeBegin, double space, double range)
        {
            if (space >= OrthogonalSegmentUtil.Epsilon && range >= OrthogonalSegmentUtil.Epsilon)
            {
                if (this.horizontal)
                {
                    this.AddRectangle(coordinate, rangeBegin, space, range);
                }
                else
                {
                    this.AddRectangle(rangeBegin, coordinate, range, space);
                }
            }
        }

        /// <summary>
        /// Set by Collect; true means the sweep advances along X.
        /// </summary>
        private bool horizontal;
        /// <summary>
        /// Rebuilt by each Collect and filled by InsertNodes, InsertEdges and the two boundary
        /// events.
        /// </summary>
        private List<SweepEvent> events;
    }

    /// <summary>
    /// Position mark used by FindFreeRanges; ordering uses the coordinate alone, so ties fall back
    /// to insertion order through the stable sort.
    /// </summary>
    private sealed class PositionEvent : System.IComparable
    {
        internal readonly bool opening;
        internal readonly double coordinate;
        internal PositionEvent(double coord, bool opening)
        {
            this.coordinate = coord;
            this.opening = opening;
        }

        public int CompareTo(object o)
        {
            return W3.IEnumerableExtensions.Compare(this.coordinate, ((PositionEvent)o).coordinate);
        }

    }

    /// <summary>
    /// Sweep status entry: coordinate is where a cross-axis range begins, and value is the sweep
    /// position since which that range is free; ordering uses coordinate only.
    /// </summary>
    private sealed class SweepEntry : System.IComparable
    {
        internal readonly double coordinate;
        internal readonly double value;

        internal SweepEntry(double coordinate, double value)
        {
            this.coordinate = coordinate; this.value = value;
        }

        public int CompareTo(object other)
        {
            return W3.IEnumerableExtensions.Compare(this.coordinate, ((SweepEntry)other).coordinate);
        }

        public override string ToString()
        {
            return "SweepEntry{coordinate=" + coordinate + ", value=" + value + "}";
        }
    }

    /// <summary>
    /// Open or close event of one obstacle. A close event points at its open event and copies its
    /// span, which lets the close branch remove the open event from the active set.
    /// </summary>
    private sealed class SweepEvent : System.IComparable
    {
        internal readonly double constant; // constant coordinate
        internal readonly double max; // end of interval
        internal readonly double min; // start of interval
        internal readonly SweepEvent openEvent; // matching "open" sweep event

        internal SweepEvent(double constant, SweepEvent openEvent)
        {
            this.openEvent = openEvent; this.constant = constant; this.min = openEvent.min;
            this.max = openEvent.max;
        }

        internal SweepEvent(double constant, double begin, double end)
        {
            this.openEvent = null; this.constant = constant; this.min = begin; this.max = end;
        }

        public int CompareTo(object arg)
        {
            var other = (SweepEvent)arg;
            var compD = OrthogonalSegmentUtil.Compare(this.constant, other.constant);
            if (compD != 0)
            {
                return compD;
            }

            if (this.IsOpen() != other.IsOpen())
            {
                if (this.IsOpen() == false)
                {
                    return -1;
                }

                return 1;
            }

            return 0; // they are equal...
        }

        internal bool IsOpen()
        {
            return this.openEvent == null;
        }

        public override string ToString()
        {
            return "SweepEvent{" +
                "open=" + IsOpen() +
                ", c=" + this.constant +
                ", min=" + this.min +
                ", max=" + this.max +
                "}";
        }
    }

    // Fields

    private readonly double gridSpacing;

    /// <summary>
    /// Supplies the grid, minimum node distance, node label settings and port routing data that
    /// candidates and costs depend on.
    /// </summary>
    private readonly zaldaNia.Layout.Router.EdgeRouter edgeRouter;

    /// <summary>
    /// Gets the original edge label direction.
    /// </summary>
    private readonly zaldaNia.Geometry.PointD? originalEdgeLabelDirection;

    /// <summary>
    /// Threshold below which segments, candidates and lanes are filtered out or penalized.
    /// </summary>
    private readonly double edgeLabelOffsetLowerBound;
    private readonly bool addWallsOnAllSides;
    /// <summary>
    /// Read by PlaneSweep.InsertEdges; Calculate sets it true for pass one and false for pass two
    /// and does not reset it.
    /// </summary>
    private bool considerOnlyOwnBoundingBox = true;
    /// <summary>
    /// Null until CollectEdgesAndLabels runs; AddObstacles compares free rectangles with it.
    /// </summary>
    private zaldaNia.Geometry.RectD? boundingBoxOfNodes;
    /// <summary>
    /// Raised by two during Calculate's sweeps and restored afterwards; SelectObstacles,
    /// CreateObstaclesFromSegments and calculateLabelPos read it.
    /// </summary>
    private int maximumNumberOfLaneCandidates;
    /// <summary>
    /// Padded box from CollectEdgesAndLabels. It serves as the sweep's clipping region, the source
    /// of the fallback wall and the base of the distance caps.
    /// </summary>
    private zaldaNia.Geometry.RectD? boundingBoxWithThreshold;



    /// <summary>
    /// Grid spacing taken from the router's grid, or zero without one; used as the snapping step
    /// and in the padding and node threshold.
    /// </summary>
    private readonly double angle;
}
