/*
 * Runs a multi-phase pass over the planar embedding held in a PlanarizationInfo, driven by oNiB
 * once the setters have supplied the embedding, the F2Tn edge data and the flag maps. oNiB removes
 * self-loops and handles edgeless and tree graphs on short paths. Otherwise it hides chains of
 * leaf nodes, runs UpwardEdgeOrienter on the embedding, and inserts the solver's weighted edges
 * one by one with FacePathFinder. It then re-adds the hidden leaves and self-loops and routes the
 * zero-weight edges with DualEdgeRouter under the time left from Y2w9. U2wK and ResetEdgeTypes
 * recompute each node's first incoming and first outgoing edges in F2Tn after edges or direction
 * values change, and Dispose later undoes the embedding's edge changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3;

internal sealed class J2wJ : y2wj, g2x0, k2hL
{
    /// <summary>
    /// Must be set through eNin before oNiB runs, otherwise oNiB throws; every phase reads and
    /// edits this embedding.
    /// </summary>
    private PlanarizationInfo planarInformation;
    /// <summary>
    /// Holds a direction value (0, 1 or 2) per edge and a first incoming and first outgoing edge
    /// per node; oNiB binds it to the embedding with SetEmbedding, so it has to be set through vNSK
    /// first.
    /// </summary>
    private F2Tn edgeInfo;
    /// <summary>
    /// These edge maps are not read here directly; they are handed to EdgeMarkTransfer,
    /// NeighborConnector, ParallelEdgeMerger, the solver and FacePathFinder.
    /// </summary>
    private IMapper<Edge, bool> edgeFlagsA;
    private IMapper<Edge, bool> edgeFlagsB;
    private IMapper<Edge, bool> edgeFlagsC;
    private IMapper<Node, bool> nodeFlags;
    private IMapper<Edge, bool> edgeFlagsD;
    /// <summary>
    /// Edges returned by InsertConnectingEdges; Dispose removes any of them still present in the
    /// graph.
    /// </summary>
    private YList<Edge> addedEdges;
    private bool postProcessingEnabled;
    /// <summary>
    /// Restarted at the start of each phase, so each phase time covers only its own phase.
    /// </summary>
    private readonly LayoutStopwatch timer = new LayoutStopwatch();
    /// <summary>
    /// Set at the start of oNiB; HasTimeLeft and the DualEdgeRouter budget both measure elapsed
    /// time from here.
    /// </summary>
    private DateTime startTime;
    private LayoutAbortController abortController;
    private bool extendedSearch;
    /// <summary>
    /// Limit in milliseconds compared with TimeLimitClock.ElapsedMilliseconds; long.MaxValue makes
    /// HasTimeLeft ignore elapsed time.
    /// </summary>
    private long maximumDuration = long.MaxValue;
    /// <summary>
    /// Passed unchanged to DualEdgeRouter.ReduceCrossings.
    /// </summary>
    private int postProcessingParameter = -1;
    private int firstPhaseTime;
    private int secondPhaseTime;
    private int thirdPhaseTime;
    private int insertedEdgeCount;
    /// <summary>
    /// Passed to the solver through k2MY, but only when HasTimeLeft holds at solver setup.
    /// </summary>
    private int searchParameter = 50;
    private int directEdgeCount;

    public long Y2w9()
    {
        return maximumDuration;
    }

    public void RNi6(long a)
    {
        maximumDuration = a;
    }

    public void eNin(PlanarizationInfo a)
    {
        planarInformation = a;
    }

    public void J2wc(bool a)
    {
        postProcessingEnabled = a;
    }

    public int A2wq()
    {
        return postProcessingParameter;
    }

    public void E2wk(int a)
    {
        postProcessingParameter = a;
    }

    public bool g2wV()
    {
        return extendedSearch;
    }

    public void h2wp(bool a)
    {
        extendedSearch = a;
    }

    public int P2w0()
    {
        return searchParameter;
    }

    public void j2wI(int a)
    {
        searchParameter = a;
    }

    public void vNSK(F2Tn a)
    {
        edgeInfo = a;
    }

    public void b2ws(IMapper<Edge, bool> a)
    {
        edgeFlagsB = a;
    }

    public void y2wB(IMapper<Node, bool> a)
    {
        nodeFlags = a;
    }

    public void t2w4(IMapper<Edge, bool> a)
    {
        edgeFlagsA = a;
    }

    public void z2Jd(IMapper<Edge, bool> a)
    {
        edgeFlagsC = a;
    }

    public void T2J2(IMapper<Edge, bool> a)
    {
        edgeFlagsD = a;
    }

    public int P2J7()
    {
        return firstPhaseTime;
    }

    private void SetFirstPhaseTime(int a)
    {
        firstPhaseTime = a;
    }

    public int c2Jy()
    {
        return secondPhaseTime;
    }

    private void SetSecondPhaseTime(int a)
    {
        secondPhaseTime = a;
    }

    public int u2Jm()
    {
        return thirdPhaseTime;
    }

    private void SetThirdPhaseTime(int a)
    {
        thirdPhaseTime = a;
    }

    public int r2JY()
    {
        return insertedEdgeCount;
    }

    private void SetInsertedEdgeCount(int a)
    {
        insertedEdgeCount = a;
    }

    public int q2Ju()
    {
        return directEdgeCount;
    }

    private void SetDirectEdgeCount(int a)
    {
        directEdgeCount = a;
    }

    public void oNiB()
    {
        if (planarInformation == null)
        {
            throw new Exception("Forgot to set PlanarInformation!");
        }

        // SetEmbedding runs before the graph is read, so every later F2Tn call refers to this
        // embedding.
        edgeInfo.SetEmbedding(planarInformation);
        LayoutGraph layoutGraph = planarInformation.GetGraph();
        // The clock starts before any work, so the budget also covers self-loop removal and leaf
        // hiding.
        startTime = TimeLimitClock.Start();
        abortController = layoutGraph.Context.LayoutAbortController;
        // Temporary graph data map; every return path disposes it.
        IMapper<Edge, bool> originalEdges = layoutGraph.CreateEdgeDataMap<bool>();
        IMapper<Edge, int> edgeWeights = edgeInfo.GetDirectionMapper();
        // Self-loops are removed here, and each exit path calls ReinsertSelfLoops before
        // returning.
        SelfLoopReinserter embeddingGuard = new SelfLoopReinserter(planarInformation);
        embeddingGuard.RemoveSelfLoops();
        // Direction-0 edges are captured before any phase changes direction values;
        // ReduceCrossings later receives this list.
        IEnumerator<Edge> enumerator = layoutGraph.Edges.GetEnumerator();
        YList<Edge> freeEdges = new YList<Edge>();
        while (enumerator.MoveNext())
        {
            Edge current = enumerator.Current;
            if (edgeInfo.GetDirection(current) == 0)
            {
                freeEdges.Add(current);
            }
        }

        // A graph with no edges gets its embedding restored and the first item of GetFaces selected,
        // and nothing else runs. Counts and phase times keep their earlier values.
        if (layoutGraph.Edges.Count == 0)
        {
            embeddingGuard.ReinsertSelfLoops();
            planarInformation.SetOuterFace(planarInformation.GetFaces().First);
            layoutGraph.DisposeDataMap(originalEdges);
            return;
        }

        // When TreeAlgorithms.IsTree holds, the cheap path in HandleTrivialGraph handles the graph and all later
        // phases are skipped.
        if (TreeAlgorithms.IsTree(layoutGraph, false))
        {
            HandleTrivialGraph(layoutGraph, edgeInfo);
            embeddingGuard.ReinsertSelfLoops();
            layoutGraph.DisposeDataMap(originalEdges);
            return;
        }

        // Leaf peeling pops a degree-1 node and hides it only when its single edge has direction
        // 1; a neighbour left with degree 1 is queued in turn. Example: a path a-b-c hanging from
        // a cycle at d, all with direction 1, hides c, then b, then a, and stops at d, whose
        // degree stays above 1.
        LayoutGraphHider layoutGraphHider = new LayoutGraphHider(layoutGraph);
        YList<Node> leafNodes = CollectLeafNodes(layoutGraph);
        YList<Node> hiddenNodes = new YList<Node>();
        while (leafNodes.Count > 0)
        {
            Node node = leafNodes.Pop();
            Edge edge = node.FirstEdge;
            if (edgeInfo.GetDirection(edge) == 1)
            {
                hiddenNodes.Add(node);
                Node node2 = edge.Opposite(node);
                layoutGraphHider.Hide(node);
                if (node2.Degree == 1)
                {
                    leafNodes.Add(node2);
                }
            }
        }

        // q2TX runs on the full weight map before the solver; j2TN and o2Ty run after it with the
        // split edge lists.
        ParallelEdgeMerger edgeRouter = new ParallelEdgeMerger(layoutGraph, edgeWeights, edgeFlagsB);
        edgeRouter.q2TX();
        timer.Restart();
        O2ww solver = new UpwardEdgeOrienter();
        // When no time is left, extended search is switched off and k2MY is not called, so the
        // solver keeps its own default for that value.
        if (HasTimeLeft(layoutGraph))
        {
            ((UpwardEdgeOrienter)solver).d2MA(g2wV());
            ((UpwardEdgeOrienter)solver).k2MY(P2w0());
        }
        else
        {
            ((UpwardEdgeOrienter)solver).d2MA(false);
        }

        solver.vNSK(edgeInfo);
        solver.JNS9(edgeFlagsB);
        solver.cNit(planarInformation);
        // The first phase time spans solver configuration through cNit.
        SetFirstPhaseTime((int)timer.ElapsedMilliseconds());
        YList<Edge> directEdges = new YList<Edge>();
        YList<Edge> remainingEdges = new YList<Edge>();
        // Edges of vNiq with weight 0 go to directEdges for DualEdgeRouter; all others go to
        // remainingEdges for FacePathFinder.
        enumerator = solver.vNiq().GetEnumerator();
        while (enumerator.MoveNext())
        {
            Edge current2 = enumerator.Current;
            if (edgeWeights[current2] == 0)
            {
                directEdges.Add(current2);
            }
            else
            {
                remainingEdges.Add(current2);
            }
        }

        edgeRouter.j2TN(planarInformation, directEdges, remainingEdges);
        edgeRouter.o2Ty();
        YList<Edge> markedEdges = solver.vNSb();
        // Each marked edge and its GetReverse counterpart are flagged, so later steps treat both as
        // original.
        foreach (Edge item in markedEdges)
        {
            originalEdges[item] = true;
            originalEdges[planarInformation.GetReverse(item)] = true;
        }

        // The listener is registered before path insertion, so edge changes made from here on
        // reach EdgeMarkTransfer until it is removed at the end.
        IEdgeChangeListener component = new EdgeMarkTransfer(planarInformation, edgeFlagsB, edgeFlagsC, originalEdges, edgeFlagsA, edgeFlagsD);
        planarInformation.AddListener(component);
        // Start and end nodes come from the solver; U2wK skips its first-edge scan for exactly
        // these two nodes.
        Node endNode = solver.TNSd();
        Node startNode = solver.rNiz();
        timer.Restart();
        FacePathFinder edgeInserter = new FacePathFinder(planarInformation, edgeInfo, startNode, endNode);
        edgeInserter.ForbiddenEdges = edgeFlagsB;
        edgeInserter.RequiredEdges = originalEdges;
        // The count is taken before the loop pops from the list. FindPath receives the same list and
        // may change it while the loop drains it.
        SetInsertedEdgeCount(remainingEdges.Count);
        while (remainingEdges.Count > 0)
        {
            // Checking once per edge lets a long insertion loop be aborted between edges.
            abortController.Check();
            Edge e = remainingEdges.Pop();
            edgeInserter.FindPath(e, remainingEdges, markedEdges);
        }

        // U2wK runs before hidden nodes come back, so re-inserted leaves are not part of its
        // first-edge scan.
        U2wK(edgeInfo, originalEdges, startNode, endNode);
        ReinsertHiddenNodes(hiddenNodes, layoutGraphHider);
        // Triples are collected before self-loops return and before ResetEdgeTypes, but connecting
        // edges are inserted only after both.
        NeighborConnector postProcessor = new NeighborConnector(nodeFlags, edgeInfo, edgeFlagsA);
        postProcessor.CollectTriples(planarInformation);
        embeddingGuard.ReinsertSelfLoops();
        ResetEdgeTypes(solver.nNSa());
        addedEdges = postProcessor.InsertConnectingEdges(planarInformation);
        // Example: with Y2w9 at 5000 and 3200 ms already elapsed, DualEdgeRouter gets 1800 ms;
        // with the default long.MaxValue the budget stays very large.
        long remainingTime = Y2w9() - TimeLimitClock.ElapsedMilliseconds(startTime);
        DualEdgeRouter optimizer = new DualEdgeRouter(planarInformation, remainingTime);
        // Marked edges cost 1 and all others cost their secondary weight plus 10, so an edge with
        // secondary weight 3 costs 13.
        optimizer.SetEdgeCosts(Mappers.FromDelegate(new DataGetter<Edge, int>(edge => originalEdges[edge] ? 1 : planarInformation.GetSecondaryWeight(edge) + 10), null));
        optimizer.RouteEdges(directEdges);
        // The count is read after RouteEdges has used the list.
        SetDirectEdgeCount(directEdges.Count);
        SetSecondPhaseTime((int)timer.ElapsedMilliseconds());
        timer.Restart();
        // Crossing reduction runs only if time is left and post-processing was enabled through
        // J2wc; otherwise the third phase time covers almost nothing.
        if (HasTimeLeft(layoutGraph) && postProcessingEnabled)
        {
            optimizer.ReduceCrossings(A2wq(), freeEdges);
        }

        SetThirdPhaseTime((int)timer.ElapsedMilliseconds());
        planarInformation.NormalizeFaces();
        // Marked edges are removed only after NormalizeFaces, and the component is unregistered last.
        RemoveMarkedEdges(markedEdges, originalEdges);
        layoutGraph.DisposeDataMap(originalEdges);
        planarInformation.RemoveListener(component);
    }

    /// <summary>
    /// Reverse order re-inserts the last hidden node first, so each node's neighbour is already
    /// back in the embedding when the node's edge is unhidden.
    /// </summary>
    private void ReinsertHiddenNodes(YList<Node> hiddenNodes, LayoutGraphHider hider)
    {
        hiddenNodes.Reverse();
        IEnumerator<Node> enumerator = hiddenNodes.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Node current = enumerator.Current;
            hider.Unhide(current, unhideAdjacentEdges: true);
            Edge firstEdge = current.FirstEdge;
            // Each hidden node has one edge; this tells whether the node is its source, and the
            // neighbour sits at the other end.
            bool flag = firstEdge.Source == current;
            Node node = (flag ? firstEdge.Target : firstEdge.Source);
            if (flag)
            {
                edgeInfo.SetFirstOutgoing(current, firstEdge);
                // The new edge is anchored at the neighbour's first incoming edge if any, else
                // beside the edge cyclically before its first outgoing edge, else inserted
                // unanchored; in the latter two cases the reverse of the new edge becomes the
                // neighbour's first incoming edge.
                Edge edge = edgeInfo.GetFirstIncoming(node);
                Edge edge2 = edgeInfo.GetFirstOutgoing(node);
                if (edge != null)
                {
                    planarInformation.InsertBridgeEdge(firstEdge, null, planarInformation.GetReverse(edge));
                }
                else if (edge2 != null)
                {
                    Edge reversed = planarInformation.GetCyclicPreviousOutEdge(edge2);
                    planarInformation.InsertBridgeEdge(firstEdge, null, planarInformation.GetReverse(reversed));
                    edgeInfo.SetFirstIncoming(node, planarInformation.GetReverse(firstEdge));
                }
                else
                {
                    planarInformation.InsertBridgeEdge(firstEdge);
                    edgeInfo.SetFirstIncoming(node, planarInformation.GetReverse(firstEdge));
                }
            }
            else
            {
                // Mirror of the source case: the anchor comes from the neighbour's first outgoing
                // edge, and the new edge itself becomes the neighbour's first outgoing edge when
                // none was set.
                Edge edge3 = edgeInfo.GetFirstOutgoing(node);
                Edge edge4 = edgeInfo.GetFirstIncoming(node);
                if (edge3 != null)
                {
                    planarInformation.InsertBridgeEdge(firstEdge, planarInformation.GetReverse(edge3), null);
                }
                else if (edge4 != null)
                {
                    Edge reversed = planarInformation.GetCyclicPreviousOutEdge(edge4);
                    planarInformation.InsertBridgeEdge(firstEdge, planarInformation.GetReverse(reversed), null);
                    edgeInfo.SetFirstOutgoing(node, firstEdge);
                }
                else
                {
                    planarInformation.InsertBridgeEdge(firstEdge);
                    edgeInfo.SetFirstOutgoing(node, firstEdge);
                }

                edgeInfo.SetFirstIncoming(current, planarInformation.GetReverse(firstEdge));
            }

            // A re-inserted leaf edge always gets type 2 on its GetReverse counterpart, whichever way
            // the edge points.
            edgeInfo.SetDirection(planarInformation.GetReverse(firstEdge), 2);
        }
    }

    /// <summary>
    /// Returns only the nodes that have degree 1 at call time; oNiB queues further leaves itself
    /// while peeling.
    /// </summary>
    private static YList<Node> CollectLeafNodes(LayoutGraph graph)
    {
        YList<Node> yList = new YList<Node>();
        foreach (Node node in graph.Nodes)
        {
            if (node.Degree == 1)
            {
                yList.Add(node);
            }
        }

        return yList;
    }

    /// <summary>
    /// An abort request always yields false; otherwise graphs with fewer than 20 edges, or no limit
    /// set, always have time. Example: with Y2w9 at 1000 and exactly 1000 ms elapsed, the strict
    /// comparison returns false.
    /// </summary>
    private bool HasTimeLeft(LayoutGraph graph)
    {
        if (abortController.Check())
        {
            return false;
        }

        if (graph.Edges.Count < 20)
        {
            return true;
        }

        if (Y2w9() == long.MaxValue)
        {
            return true;
        }

        return Y2w9() > TimeLimitClock.ElapsedMilliseconds(startTime);
    }

    /// <summary>
    /// Maps direction 1 to 0, direction 0 to 1 and any other value to 2, so sorting puts
    /// direction-1 edges first and the rest last.
    /// </summary>
    private static int GetSortKey(Edge edge, F2Tn info)
    {
        int num = info.GetDirection(edge);
        if (num == 0)
        {
            return 1;
        }

        if (num == 1)
        {
            return 0;
        }

        return 2;
    }

    /// <summary>
    /// Each edge gets a reverse edge carrying F2Tn.ReverseDirection of its direction. Out edges are
    /// then sorted by GetSortKey, and the first key-0 edge becomes the first outgoing edge. The
    /// first key-2 edge becomes the first incoming edge, after which the scan stops. Example:
    /// directions [2,1,0,1] give keys [2,0,1,0], sorted to [0,0,1,2], so the first direction-1 edge
    /// is first outgoing and the direction-2 edge is first incoming.
    /// </summary>
    private void HandleTrivialGraph(LayoutGraph graph, F2Tn info)
    {
        PlanarizationInfo p28S = info.GetEmbedding();
        foreach (Edge item in graph.Collect_All_Edges())
        {
            Edge edge = p28S.CreateReverseEdge(item);
            int i = info.GetDirection(item);
            info.SetDirection(edge, F2Tn.ReverseDirection(i));
        }

        IMapper<Edge, int> sortKeys = zaldaNia.Utils.Mappers.CreateMapper<Edge, int>();
        foreach (Node node in graph.Nodes)
        {
            foreach (Edge outEdge in node.OutEdges)
            {
                sortKeys[outEdge] = GetSortKey(outEdge, info);
            }

            node.SortOutEdges((o1, o2) => sortKeys[o1].CompareTo(sortKeys[o2]));
            bool flag = false;
            foreach (Edge outEdge2 in node.OutEdges)
            {
                if (sortKeys[outEdge2] == 0 && !flag)
                {
                    info.SetFirstOutgoing(node, outEdge2);
                    flag = true;
                }
                else if (sortKeys[outEdge2] == 2)
                {
                    info.SetFirstIncoming(node, outEdge2);
                    break;
                }
            }
        }

        p28S.CalculateFaces();
        p28S.SetOuterFace(p28S.GetFaces().First);
    }

    /// <summary>
    /// For every node except start and end, the cursor skips direction-0 edges, notes the first
    /// nonzero direction, and steps with mXNt.QXNq to the first edge of the other value. That edge
    /// is recorded, then the next edge of the noted value. Example: out edges [0,2,2,1] give the
    /// noted value 2, and the direction-1 edge becomes first outgoing.
    /// </summary>
    public void U2wK(F2Tn info, IMapper<Edge, bool> originalEdges, Node startNode, Node endNode)
    {
        LayoutGraph layoutGraph = planarInformation.GetGraph();
        foreach (Node node in layoutGraph.Nodes)
        {
            if (!startNode.Equals(node) && !endNode.Equals(node))
            {
                ICursor<Edge> cursor = node.GetOutEdgeCursor(null);
                while (cursor.Ok && info.GetDirection(cursor.Current) == 0)
                {
                    mXNt.QXNq<Edge>(cursor);
                }

                int num = info.GetDirection(cursor.Current);
                int num2 = ((num == 2) ? 1 : 2);
                while (cursor.Ok && info.GetDirection(cursor.Current) != num2)
                {
                    mXNt.QXNq<Edge>(cursor);
                }

                if (info.GetDirection(cursor.Current) == 2)
                {
                    info.SetFirstIncoming(node, cursor.Current);
                }
                else
                {
                    info.SetFirstOutgoing(node, cursor.Current);
                }

                while (cursor.Ok && info.GetDirection(cursor.Current) != num)
                {
                    mXNt.QXNq<Edge>(cursor);
                }

                if (info.GetDirection(cursor.Current) == 2)
                {
                    info.SetFirstIncoming(node, cursor.Current);
                }
                else
                {
                    info.SetFirstOutgoing(node, cursor.Current);
                }
            }

            // For all nodes, the first outgoing edge is cleared and then set to the first edge not
            // in originalEdges found walking cyclically from the old one. The walk stops at any
            // edge whose direction is not 1, leaving it null.
            Edge edge = edgeInfo.GetFirstOutgoing(node);
            if (edge != null)
            {
                edgeInfo.SetFirstOutgoing(node, null);
                ICursor<Edge> outEdgeCycle = node.GetOutEdgeCursor(edge);
                do
                {
                    Edge current = outEdgeCycle.Current;
                    if (edgeInfo.GetDirection(current) != 1)
                    {
                        break;
                    }

                    if (!originalEdges[current])
                    {
                        edgeInfo.SetFirstOutgoing(node, current);
                        break;
                    }

                    mXNt.QXNq<Edge>(outEdgeCycle);
                }
                while (outEdgeCycle.Current != edge);
            }

            // Same walk for the first incoming edge, which is restricted to direction-2 edges.
            Edge edge2 = edgeInfo.GetFirstIncoming(node);
            if (edge2 != null)
            {
                edgeInfo.SetFirstIncoming(node, null);
                ICursor<Edge> inEdgeCycle = node.GetOutEdgeCursor(edge2);
                do
                {
                    Edge current2 = inEdgeCycle.Current;
                    if (edgeInfo.GetDirection(current2) != 2)
                    {
                        break;
                    }

                    if (!originalEdges[current2])
                    {
                        edgeInfo.SetFirstIncoming(node, current2);
                        break;
                    }

                    mXNt.QXNq<Edge>(inEdgeCycle);
                }
                while (inEdgeCycle.Current != edge2);
            }
        }

        // Direction values of original edges are zeroed only after both walks, so the walks still
        // see their old values.
        IEnumerator<Edge> enumerator = layoutGraph.Edges.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Edge current3 = enumerator.Current;
            if (originalEdges[current3])
            {
                edgeInfo.SetDirection(current3, 0);
            }
        }
    }

    /// <summary>
    /// Nothing happens for an empty list. Otherwise, after removal the flag is cleared on every
    /// remaining edge and faces are normalized again.
    /// </summary>
    private void RemoveMarkedEdges(YList<Edge> markedEdges, IMapper<Edge, bool> originalEdges)
    {
        if (markedEdges.Count > 0)
        {
            planarInformation.RemoveEdges(markedEdges);
            IEnumerator<Edge> enumerator = planarInformation.GetGraph().Edges.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Edge current = enumerator.Current;
                originalEdges[current] = false;
            }

            planarInformation.NormalizeFaces();
        }
    }

    /// <summary>
    /// Edges from the solver and their segments, in both directions, get direction 0. Each node's
    /// first incoming and first outgoing edges are then replaced by the first edge of direction 2,
    /// respectively 1, found walking cyclically from the old one, or null if the cycle has none.
    /// </summary>
    private void ResetEdgeTypes(ILinkedItemEnumerable<Edge> edges)
    {
        foreach (Edge item in edges)
        {
            edgeInfo.SetDirection(item, 0);
            // Type 0 is also set on every edge in K28C of the item and on each of their GetReverse
            // counterparts.
            foreach (Edge current in planarInformation.GetSegments(item))
            {
                edgeInfo.SetDirection(current, 0);
                edgeInfo.SetDirection(planarInformation.GetReverse(current), 0);
            }
        }

        IEnumerator<Node> enumerator = planarInformation.GetGraph().Nodes.GetEnumerator();
        while (enumerator.MoveNext())
        {
            Node node = enumerator.Current;
            Edge edge = edgeInfo.GetFirstIncoming(node);
            Edge edge2 = null;
            if (edge != null)
            {
                ICursor<Edge> inEdgeCycle = node.GetOutEdgeCursor(edge);
                do
                {
                    Edge current2 = inEdgeCycle.Current;
                    if (edgeInfo.GetDirection(current2) == 2)
                    {
                        edge2 = current2;
                    }

                    mXNt.QXNq<Edge>(inEdgeCycle);
                }
                while (inEdgeCycle.Current != edge && edge2 == null);
            }

            edgeInfo.SetFirstIncoming(node, edge2);
            Edge edge3 = edgeInfo.GetFirstOutgoing(node);
            Edge edge4 = null;
            if (edge3 != null)
            {
                ICursor<Edge> outEdgeCycle = node.GetOutEdgeCursor(edge3);
                do
                {
                    Edge current3 = outEdgeCycle.Current;
                    if (edgeInfo.GetDirection(current3) == 1)
                    {
                        edge4 = current3;
                    }

                    mXNt.QXNq<Edge>(outEdgeCycle);
                }
                while (outEdgeCycle.Current != edge3 && edge4 == null);
            }

            edgeInfo.SetFirstOutgoing(node, edge4);
        }
    }

    /// <summary>
    /// Restores the embedding's original edges and disposes it, then removes the connecting edges
    /// added by oNiB; the Contains check skips any already gone from the graph.
    /// </summary>
    public void Dispose()
    {
        planarInformation.RestoreOriginalEdges();
        planarInformation.Dispose();
        LayoutGraph layoutGraph = planarInformation.GetGraph();
        if (layoutGraph != null && addedEdges != null)
        {
            foreach (Edge item in addedEdges)
            {
                if (layoutGraph.Contains(item))
                {
                    layoutGraph.Remove(item);
                }
            }
        }
    }
}
