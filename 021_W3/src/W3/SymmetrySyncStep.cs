/*
 * Rewires a layout graph so that edges sharing a contour at one end of a node are bundled through
 * a small dummy node, then undoes that rewiring after layout. AddDummyStructures groups each
 * node's edges by the contour at that end and creates a dummy node with one connector edge per
 * qualifying group. It then swaps each grouped edge for a replacement edge to or from the dummy,
 * and records the pieces in an EdgeTrace. MarkSymmetricEdges reads the same contour maps and
 * contourEdgesMap to set directions on an F2Tn and to fill the caller's bend and prohibited maps.
 * RemoveDummyStructures reinserts the removed edges, rebuilds their bends from the traces and
 * removes the dummy nodes. DisposeMaps must come after it, because RestoreBends still reads
 * edgeTraces; registered IEdgeChangeListeners are told of each replacement and restoration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Helper class that synchronizes symmetrical edges in a symmetrical graph.<br/>
    /// </summary>
    internal class SymmetrySyncStep
    {
        /// <summary>
        /// Contour at the source end of each edge, copied from the caller's source map and later
        /// extended with entries for connector and replacement edges created here. It stays null
        /// until AddDummyStructures runs.
        /// </summary>
        private IMapper<Edge, p2Sz> sourceContours;

        /// <summary>
        /// Target-end counterpart of sourceContours, filled the same way from the caller's target
        /// map.
        /// </summary>
        private IMapper<Edge, p2Sz> targetContours;

        /// <summary>
        /// Original edges taken out of the graph by AddDummyStructures, in removal order.
        /// RemoveDummyStructures returns at once while this is null, that is, before
        /// AddDummyStructures has run.
        /// </summary>
        private YList<Edge> removedEdges;

        /// <summary>
        /// Connector edges created between a node and one of its dummy nodes, one per bundled
        /// group.
        /// </summary>
        private YList<Edge> dummyEdges;

        /// <summary>
        /// For each edge present when AddDummyStructures starts, the pieces that replace it; edges
        /// that were never replaced keep an empty trace.
        /// </summary>
        private IMapper<Edge, EdgeTrace> edgeTraces;

        /// <summary>
        /// Makes contourEdgesMap reachable through graph.Context under this key, which reuses the
        /// grouping manager's dummy-node group key from LayoutDataKeys.
        /// </summary>
        public static readonly NodeDataKey<ContourEdges> ContourEdgesKey = LayoutDataKeys.GroupingManagerDummyNodeGroupDataKey;

        /// <summary>
        /// Maps each dummy node created here to the ContourEdges group it bundles. Other nodes get
        /// no group set.
        /// </summary>
        private IMapper<Node, ContourEdges> contourEdgesMap;

        /// <summary>
        /// Size of every dummy node: 2 by 2 units.
        /// </summary>
        protected static readonly SizeD DummyNodeSize = new SizeD(2.0, 2.0);

        /// <summary>
        /// Listeners notified in registration order; duplicates are allowed.
        /// </summary>
        private readonly List<IEdgeChangeListener> listeners;

        /// <summary>
        /// True for the connector and replacement edges created in AddDummyStructures. Edges added
        /// by ConnectOverlappingSources are not recorded here.
        /// </summary>
        public IMapper<Edge, bool> CreatedEdgeMap { get; private set; }

        /// <summary>
        /// One node's edges that share the same contour object at that node, split by whether the
        /// node is their target (incoming) or source (outgoing).
        /// </summary>
        public sealed class ContourEdges
        {
            internal YList<Edge> incomingEdges;

            internal YList<Edge> outgoingEdges;

            internal p2Sz contour;

            internal Node owner;

            public p2Sz Contour
            {
                get { return contour; }
            }

            /// <summary>
            /// Builds a new list on each call, incoming edges first and then outgoing ones, so
            /// changing the result leaves the group untouched.
            /// </summary>
            public YList<Edge> AllEdges
            {
                get
                {
                    YList<Edge> list = new YList<Edge>();
                    list.AddAll(IncomingCursor);
                    list.AddAll(Outgoing);
                    return list;
                }
            }

            public Node Owner
            {
                get { return owner; }
            }

            /// <summary>
            /// Goes through AllEdges, so each call copies the edges into a fresh list before giving
            /// a cursor.
            /// </summary>
            public ICursor<Edge> AllEdgesCursor
            {
                get { return AllEdges.GetCursor(); }
            }

            public ICursor<Edge> IncomingCursor
            {
                get { return incomingEdges.GetCursor(); }
            }

            /// <summary>
            /// Unlike IncomingCursor, this exposes the group's own outgoing list rather than a
            /// cursor over it.
            /// </summary>
            public ILinkedItemEnumerable<Edge> Outgoing
            {
                get { return outgoingEdges; }
            }

            public ContourEdges(Node owner, p2Sz contour)
            {
                incomingEdges = new YList<Edge>();
                outgoingEdges = new YList<Edge>();
                this.contour = contour;
                this.owner = owner;
            }

            /// <summary>
            /// Sum of both directions; an edge is counted once for each list it was added to.
            /// </summary>
            public int EdgeCount()
            {
                return IncomingCount() + OutgoingCount();
            }

            public int IncomingCount()
            {
                return incomingEdges.Count;
            }

            public int OutgoingCount()
            {
                return outgoingEdges.Count;
            }

            /// <summary>
            /// No duplicate check: an edge added twice is counted twice.
            /// </summary>
            public void AddIncoming(Edge edge)
            {
                incomingEdges.Add(edge);
            }

            public void AddOutgoing(Edge edge)
            {
                outgoingEdges.Add(edge);
            }
        }

        /// <summary>
        /// Needed to correctly add/remove bends to the edges.
        /// </summary>
        internal class EdgeTrace
        {

            /// <summary>
            /// Connector between the original source node and a dummy node, set when the edge's
            /// source end was bundled.
            /// </summary>
            internal Edge sourceTrace;

            /// <summary>
            /// Connector between a dummy node and the original target node, set when the edge's
            /// target end was bundled.
            /// </summary>
            internal Edge targetTrace;

            /// <summary>
            /// Replacement edge that took the original edge's place in the graph; it is set for
            /// every edge that was removed.
            /// </summary>
            internal Edge originalTrace;

            /// <summary>
            /// Returns the non-null pieces in source, replacement, target order, so the array holds
            /// between zero and three edges.
            /// </summary>
            internal Edge[] GetTraceEdges()
            {
                YList<Edge> yList = new YList<Edge>();
                if (sourceTrace != null)
                {
                    yList.Add(sourceTrace);
                }
                if (originalTrace != null)
                {
                    yList.Add(originalTrace);
                }
                if (targetTrace != null)
                {
                    yList.Add(targetTrace);
                }
                return yList.ToArray();
            }

            public Edge SourceTrace
            {
                get { return sourceTrace; }
                set { sourceTrace = value; }
            }

            public Edge TargetTrace
            {
                get { return targetTrace; }
                set { targetTrace = value; }
            }

            public Edge OriginalTrace
            {
                get { return originalTrace; }
                set { originalTrace = value; }
            }

            /// <summary>
            /// Debug text with one line per piece; null pieces print as empty, because the
            /// null-conditional call yields null and string concatenation treats it as empty.
            /// </summary>
            public override string ToString()
            {
                return "\nedge contains:\n  source trace: " + this.sourceTrace?.ToString() + "\n  original trace: " + this.originalTrace?.ToString() + "\n  target trace: " + this.targetTrace?.ToString() + "\n";
            }
        }

        /// <summary>
        /// When true, only edges sharing their most common bend next to the node are bundled, the
        /// dummy sits at that bend, and bends are copied onto replacement edges. When false, every
        /// edge of the group is bundled and each dummy is centered at the origin.
        /// </summary>
        public bool RespectBends { get; set; }

        /// <summary>
        /// Every map stays null until AddDummyStructures creates it; only the listener list exists
        /// from the start.
        /// </summary>
        public SymmetrySyncStep()
        {
            sourceContours = null;
            targetContours = null;
            removedEdges = null;
            dummyEdges = null;
            edgeTraces = null;
            CreatedEdgeMap = null;
            contourEdgesMap = null;
            listeners = new List<IEdgeChangeListener>();
        }

        /// <summary>
        /// No duplicate check, so a listener added twice is notified twice.
        /// </summary>
        public void AddListener(IEdgeChangeListener synchronizationStepListener)
        {
            listeners.Add(synchronizationStepListener);
        }

        /// <summary>
        /// Removes only the first occurrence of the listener; an absent listener is ignored.
        /// </summary>
        public void RemoveListener(IEdgeChangeListener synchronizationStepListener)
        {
            int num = listeners.IndexOf(synchronizationStepListener);
            if (num >= 0)
            {
                listeners.RemoveAt(num);
            }
        }

        /// <summary>
        /// Calls ANik on each listener with the removed edge and its replacement pieces. The count
        /// is read once, so listeners added during notification are not called in this round.
        /// </summary>
        protected void FireEdgeReplaced(Edge destEdge, Edge[] srcEdges)
        {
            int i = 0;
            for (int count = listeners.Count; i < count; i++)
            {
                listeners[i].ANik(destEdge, srcEdges);
            }
        }

        /// <summary>
        /// Calls nNih on each listener with the trace pieces and the reinserted edge, using the
        /// same fixed count as FireEdgeReplaced.
        /// </summary>
        protected void FireEdgeRestored(Edge[] srcEdges, Edge destEdge)
        {
            int i = 0;
            for (int count = listeners.Count; i < count; i++)
            {
                listeners[i].nNih(srcEdges, destEdge);
            }
        }

        /// <summary>
        /// Both dummyNodeMap and groupsMap must accept writes for new nodes; each dummy gets true
        /// and 1. If sourceMap and targetMap are both null, every contour stays null, no group
        /// qualifies, and no edge is replaced.
        /// </summary>
        public void AddDummyStructures(LayoutGraph graph, IMapper<Node, bool> dummyNodeMap, IMapper<Edge, p2Sz> sourceMap, IMapper<Edge, p2Sz> targetMap, IMapper<Node, int> groupsMap)
        {
            // Created and published first, so the map exists in the context even if no dummy node
            // is made.
            contourEdgesMap = graph.CreateNodeDataMap<ContourEdges>();
            graph.Context.AddItemData<ContourEdges>(ContourEdgesKey, contourEdgesMap);
            // Copying into maps owned here lets entries be added for new edges without writing
            // into the caller's maps.
            sourceContours = graph.CreateEdgeDataMap<p2Sz>();
            if (sourceMap != null)
            {
                foreach (Edge edge in graph.Edges)
                {
                    sourceContours[edge] = sourceMap[edge];
                }
            }
            targetContours = graph.CreateEdgeDataMap<p2Sz>();
            if (targetMap != null)
            {
                foreach (Edge edge3 in graph.Edges)
                {
                    targetContours[edge3] = targetMap[edge3];
                }
            }
            // Snapshots taken before any change: the node loop never visits dummy nodes created
            // later, and the edge pass below sees only original edges.
            Node[] array = graph.Collect_All_Nodes();
            Edge[] array2 = graph.Collect_All_Edges();
            dummyEdges = new YList<Edge>();
            Myk<p2Sz, ContourEdges> contourGroups = new Myk<p2Sz, ContourEdges>();
            // mapper gives an original edge its new source (a dummy node), and mapper2 gives its
            // new target. Both are disposed at the end of this method.
            IMapper<Edge, Node> mapper = graph.CreateEdgeDataMap<Node>();
            IMapper<Edge, Node> mapper2 = graph.CreateEdgeDataMap<Node>();
            CreatedEdgeMap = graph.CreateEdgeDataMap<bool>();
            edgeTraces = graph.CreateEdgeDataMap<EdgeTrace>();

            // Traces exist only for edges present now, so connector and replacement edges created
            // later have none.
            foreach (Edge edge4 in graph.Edges)
            {
                edgeTraces[edge4] = new EdgeTrace();
            }
            int i = 0;
            for (int num = array.Length; i < num; i++)
            {
                Node node = array[i];
                // Groups are built per node, so the lookup is cleared each time. yList records
                // contours in first-seen order, which fixes the order in which groups are
                // processed.
                contourGroups.Clear();
                YList<p2Sz> yList = new YList<p2Sz>();
                foreach (Edge edge5 in node.Edges)
                {
                    // The contour is taken from the end that touches this node. A self-loop takes
                    // its source contour here but is filed as incoming by the check below.
                    p2Sz contour = ((edge5.Source == node) ? sourceContours[edge5] : targetContours[edge5]);
                    ContourEdges group = (contourGroups.ContainsKey(contour) ? contourGroups[contour] : null);
                    if (group == null)
                    {
                        group = new ContourEdges(node, contour);
                        contourGroups[contour] = group;
                        yList.Add(contour);
                    }
                    if (edge5.Target == node)
                    {
                        group.AddIncoming(edge5);
                    }
                    else
                    {
                        group.AddOutgoing(edge5);
                    }
                }
                foreach (p2Sz item in yList)
                {
                    ContourEdges group2 = contourGroups[item];
                    p2Sz groupContour = group2.Contour;
                    PointD pointD = PointD.Origin;
                    // Only groups whose contour is non-null and whose a2DE() is true are bundled.
                    // If y2Dd() is also true, incoming and outgoing edges get separate dummies;
                    // otherwise one dummy serves the whole group.
                    if (groupContour != null && groupContour.a2DE())
                    {
                        if (groupContour.y2Dd())
                        {
                            // Needs at least two incoming edges. With RespectBends, only the
                            // largest set sharing a last bend is kept. For example, if two edges
                            // end at bend (10,20) and one at (5,5), the dummy goes to (10,20) and
                            // only those two are rerouted.
                            if (group2.IncomingCount() > 1)
                            {
                                YList<Edge> yList2 = new YList<Edge>();
                                if (RespectBends)
                                {
                                    pointD = this.FindCommonBendLocation(graph, group2, yList2, false);
                                    // Runs on the group's incoming sources even if yList2 ends up
                                    // with fewer than two edges and no dummy is created. The
                                    // outgoing branch calls it again for the same group.
                                    this.ConnectOverlappingSources(graph, group2);
                                }
                                else
                                {
                                    // This points yList2 at the group's own incoming list rather
                                    // than copying it.
                                    yList2 = group2.incomingEdges;
                                }
                                // With RespectBends, this fails when no two edges share a last
                                // bend or none have bends, and then the group stays as it is.
                                if (yList2.Count > 1)
                                {
                                    // Creates the dummy with a connector from the dummy to the
                                    // node, whose target contour is the group's contour, so the
                                    // bundle enters the node at that contour.
                                    Node node2 = graph.CreateNode(DummyNodeSize.Width, DummyNodeSize.Height);
                                    groupsMap[node2] = 1;
                                    node2.Layout.SetCenter(pointD.X, pointD.Y);
                                    dummyNodeMap[node2] = true;
                                    contourEdgesMap[node2] = group2;
                                    Edge edge = graph.CreateEdge(node2, node, null, RelativePosition.After, null, RelativePosition.After);
                                    dummyEdges.Add(edge);
                                    CreatedEdgeMap[edge] = true;
                                    targetContours[edge] = groupContour;
                                    foreach (Edge item2 in yList2)
                                    {
                                        // Each bundled edge will be replaced by an edge ending at
                                        // the dummy, and its trace records the connector as the
                                        // target-side piece.
                                        EdgeTrace trace = edgeTraces[item2];
                                        mapper2[item2] = node2;
                                        trace.TargetTrace = edge;
                                    }
                                }
                            }
                            // Mirror of the incoming case for outgoing edges, using first bends;
                            // pointD stays at the origin unless RespectBends recomputes it.
                            if (group2.OutgoingCount() > 1)
                            {
                                YList<Edge> yList3 = new YList<Edge>();
                                if (RespectBends)
                                {
                                    pointD = this.FindCommonBendLocation(graph, group2, yList3, true);
                                    this.ConnectOverlappingSources(graph, group2);
                                }
                                else
                                {
                                    yList3 = group2.outgoingEdges;
                                }
                                if (yList3.Count > 1)
                                {
                                    Node node3 = graph.CreateNode(DummyNodeSize.Width, DummyNodeSize.Height);
                                    dummyNodeMap[node3] = true;
                                    contourEdgesMap[node3] = group2;
                                    groupsMap[node3] = 1;
                                    node3.Layout.SetCenter(pointD.X, pointD.Y);
                                    // Here the connector runs from the node to the dummy and
                                    // carries the group's contour as its source contour.
                                    Edge edge2 = graph.CreateEdge(node, node3, null, RelativePosition.After, null, RelativePosition.After);
                                    dummyEdges.Add(edge2);
                                    CreatedEdgeMap[edge2] = true;
                                    sourceContours[edge2] = groupContour;
                                    foreach (Edge item3 in yList3)
                                    {
                                        EdgeTrace trace2 = edgeTraces[item3];
                                        mapper[item3] = node3;
                                        trace2.SourceTrace = edge2;
                                    }
                                }
                            }
                        }
                        else if (group2.EdgeCount() > 1)
                        {
                            // The first allocation is discarded at once, because AllEdges already
                            // returns a fresh list.
                            YList<Edge> yList4 = new YList<Edge>();
                            yList4 = group2.AllEdges;
                            if (yList4.Count > 1)
                            {
                                Node node4 = graph.CreateNode(DummyNodeSize.Width, DummyNodeSize.Height);
                                groupsMap[node4] = 1;
                                node4.Layout.SetCenter(pointD.X, pointD.Y);
                                dummyNodeMap[node4] = true;
                                contourEdgesMap[node4] = group2;
                                // One connector from the dummy to the node serves both directions.
                                // Outgoing edges therefore get a source-side piece whose target,
                                // not source, is the original source node; AppendTraceBends
                                // handles this reversed case.
                                Edge edge3 = graph.CreateEdge(node4, node, null, RelativePosition.After, null, RelativePosition.After);
                                dummyEdges.Add(edge3);
                                CreatedEdgeMap[edge3] = true;
                                targetContours[edge3] = groupContour;
                                foreach (Edge item4 in yList4)
                                {
                                    EdgeTrace trace3 = edgeTraces[item4];
                                    if (item4.Target == node)
                                    {
                                        mapper2[item4] = node4;
                                        trace3.TargetTrace = edge3;
                                    }
                                    else
                                    {
                                        mapper[item4] = node4;
                                        trace3.SourceTrace = edge3;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            removedEdges = new YList<Edge>();
            // Label layouts registered in the context under this key. If none are registered,
            // replacement edges get no labels copied.
            IMapper<Edge, EQJ[]> mapper3 = graph.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorEdgeLabelLayoutDataKey);
            int j = 0;
            // Second pass over original edges only; a non-null entry in mapper or mapper2 means
            // that end was bundled.
            for (int num2 = array2.Length; j < num2; j++)
            {
                Edge edge6 = array2[j];
                p2Sz sourceContour = sourceContours[edge6];
                p2Sz targetContour = targetContours[edge6];
                Node newSource = mapper[edge6];
                Node newTarget = mapper2[edge6];
                // Edges with neither end bundled stay in the graph and never enter removedEdges.
                if (newSource == null && newTarget == null)
                {
                    continue;
                }

                Edge edge7 = null;
                EdgeTrace trace4;
                if (newSource != null && newTarget != null)
                {
                    // Both ends bundled: the replacement runs dummy to dummy and no bends are
                    // copied, even with RespectBends.
                    edge7 = graph.CreateEdge(newSource, newTarget, null, RelativePosition.After, null, RelativePosition.After);
                    sourceContours[edge7] = sourceContour;
                    targetContours[edge7] = targetContour;
                }
                else if (newSource != null)
                {
                    // Source bundled: the replacement runs from the dummy to the original target.
                    // Bends are walked from last to first, skipping the first bend and any repeat
                    // of the previous location. For bends A, B, B, C, it adds C, then B placed
                    // before C, and leaves A out.
                    edge7 = graph.CreateEdge(newSource, edge6.Target, null, RelativePosition.After, null, RelativePosition.After);
                    sourceContours[edge7] = sourceContour;
                    if (RespectBends)
                    {
                        PointD lastLocation = edge6.TargetPortLocation;
                        Bend bend = null;
                        foreach (Bend item5 in edge6.Bends.Reverse())
                        {
                            if (item5 != edge6.Bends.First)
                            {
                                PointD location = item5.Location;
                                if (!location.Equals(lastLocation))
                                {
                                    bend = edge7.AddBend(location.X, location.Y, bend, RelativePosition.Before);
                                    lastLocation = location;
                                }
                            }
                        }
                        // The target end keeps its exact port location, while the source port sits
                        // at the dummy's center.
                        edge7.TargetPortLocation = edge6.TargetPortLocation;
                        edge7.SourcePortOffset = PointD.Origin;
                        edge7.UpdatePath();
                    }
                }
                else if (newTarget != null)
                {
                    // Target bundled: the replacement runs from the original source to the dummy.
                    // Bends are walked forward, skipping the last bend and repeated locations, and
                    // appended in order.
                    edge7 = graph.CreateEdge(edge6.Source, newTarget, null, RelativePosition.After, null, RelativePosition.After);
                    targetContours[edge7] = targetContour;
                    if (RespectBends)
                    {
                        PointD lastLocation2 = edge6.SourcePortLocation;
                        foreach (Bend item6 in edge6.Bends)
                        {
                            if (item6 != edge6.Bends.Last)
                            {
                                PointD location2 = item6.Location;
                                if (!location2.Equals(lastLocation2))
                                {
                                    edge7.AddBend(location2.X, location2.Y, null, RelativePosition.After);
                                    lastLocation2 = location2;
                                }
                            }
                        }
                        // The source end keeps its exact port location, while the target port sits
                        // at the dummy's center.
                        edge7.SourcePortLocation = edge6.SourcePortLocation;
                        edge7.TargetPortOffset = PointD.Origin;
                        edge7.UpdatePath();
                    }
                }
                trace4 = edgeTraces[edge6];
                trace4.OriginalTrace = edge7;
                if (mapper3 != null)
                {
                    // The replacement takes over the original edge's label layouts.
                    mapper3[edge7] = mapper3[edge6];
                }
                CreatedEdgeMap[edge7] = true;
                // Listeners are notified while the original edge is still in the graph, and they
                // receive all non-null pieces.
                FireEdgeReplaced(edge6, trace4.GetTraceEdges());
                // The edge is kept in removedEdges so that RemoveDummyStructures can reinsert it
                // later.
                graph.Remove(edge6);
                removedEdges.Add(edge6);
            }
            // Only the two endpoint maps are freed here; contours, traces and CreatedEdgeMap stay
            // alive until DisposeMaps.
            graph.DisposeDataMap(mapper);
            graph.DisposeDataMap(mapper2);
        }

        /// <summary>
        /// Returns unless the contour's X2DN() is true and there are at least two incoming edges.
        /// It then links neighbouring source nodes whose bounds overlap: first in center-X order
        /// with vertical overlap, then in center-Y order with horizontal overlap. An edge is added
        /// only when the two nodes are not already connected.
        /// </summary>
        internal void ConnectOverlappingSources(LayoutGraph graph, ContourEdges info)
        {
            if (!info.Contour.X2DN() || info.IncomingCount() <= 1)
            {
                return;
            }
            // Sorting a copy leaves the order of the group's incoming list unchanged.
            YList<Edge> list = new YList<Edge>(info.IncomingCursor);
            list.Sort((first, second) => W3.IEnumerableExtensions.Compare(first.Source.Layout.CenterX, second.Source.Layout.CenterX));
            ICursor<Edge> iCursor = list.GetCursor();
            // The guard above ensures at least two entries, so the first cursor position is valid.
            Edge current = iCursor.Current;
            RectD boundsInternal = current.Source.Layout.Bounds;
            iCursor.Next();
            while (iCursor.Ok)
            {
                Edge current2 = iCursor.Current;
                Node source = current2.Source;
                RectD boundsInternal2 = source.Layout.Bounds;
                // Strict comparisons: sources spanning y 0..10 and 5..15 overlap and get linked,
                // while 0..10 and 10..20 only touch and do not.
                if (boundsInternal.Y < boundsInternal2.Y + boundsInternal2.Height && boundsInternal2.Y < boundsInternal.Y + boundsInternal.Height && current.Source.GetConnectingEdge(current2.Source) == null)
                {
                    // This edge is not recorded in CreatedEdgeMap, dummyEdges or any trace.
                    graph.CreateEdge(current.Source, current2.Source, null, RelativePosition.After, null, RelativePosition.After);
                }
                current = current2;
                boundsInternal = boundsInternal2;
                iCursor.Next();
            }
            // The same list is re-sorted by center Y; edges created in the first pass are not part
            // of it.
            list.Sort((first, second) => W3.IEnumerableExtensions.Compare(first.Source.Layout.CenterY, second.Source.Layout.CenterY));
            ICursor<Edge> iCursor2 = list.GetCursor();
            Edge current3 = iCursor2.Current;
            RectD boundsInternal3 = current3.Source.Layout.Bounds;
            iCursor2.Next();
            while (iCursor2.Ok)
            {
                Edge current4 = iCursor2.Current;
                Node source2 = current4.Source;
                RectD boundsInternal4 = source2.Layout.Bounds;
                if (boundsInternal3.X < boundsInternal4.X + boundsInternal4.Width && boundsInternal4.X < boundsInternal3.X + boundsInternal3.Width && current3.Source.GetConnectingEdge(current4.Source) == null)
                {
                    graph.CreateEdge(current3.Source, current4.Source, null, RelativePosition.After, null, RelativePosition.After);
                }
                current3 = current4;
                boundsInternal3 = boundsInternal4;
                iCursor2.Next();
            }
        }

        /// <summary>
        /// Groups the edges by their bend nearest the node: first bend for outgoing edges, last
        /// bend for incoming ones. Edges without bends are ignored. If no edge has bends, it
        /// returns the origin and leaves conflictingEdgesStack untouched.
        /// </summary>
        internal PointD FindCommonBendLocation(LayoutGraph graph, ContourEdges info, YList<Edge> conflictingEdgesStack, bool areSources)
        {
            PointD result = PointD.Origin;
            YList<PointD> yList = new YList<PointD>();
            Myk<object, List<Edge>> edgesByLocation = new Myk<object, List<Edge>>();
            foreach (Edge item in areSources ? info.outgoingEdges : info.incomingEdges)
            {
                if (item.Bends.Count > 0)
                {
                    PointD location = (areSources ? item.Bends.First.Location : item.Bends.Last.Location);
                    // A missing key yields null here, which starts a new group for this location.
                    List<Edge> list = edgesByLocation[(object)location];
                    if (list == null)
                    {
                        List<Edge> list2 = new List<Edge>();
                        list2.Add(item);
                        edgesByLocation[(object)location] = list2;
                        // yList keeps locations in first-seen order, and that order decides ties
                        // below.
                        yList.Add(location);
                    }
                    else
                    {
                        list.Add(item);
                    }
                }
            }
            // Example: e1 and e2 both end at (3,4) and e3 at (7,0). The result is (3,4) and the
            // stack holds e1 and e2.
            int num = 0;
            foreach (PointD item2 in yList)
            {
                List<Edge> list3 = edgesByLocation[(object)item2];
                int count = list3.Count;
                // Only a strictly larger group replaces the current best, so ties keep the
                // earliest location. Every new maximum replaces the stack's contents, so it holds
                // only the edges of the winning group.
                if (count > num)
                {
                    result = item2;
                    num = count;
                    conflictingEdgesStack.Clear();
                    conflictingEdgesStack.AddAll(list3);
                }
            }
            return result;
        }

        /// <summary>
        /// Call this after RemoveDummyStructures, which still reads edgeTraces. contourEdgesMap is
        /// freed in RemoveDummyStructures, and the endpoint maps in AddDummyStructures.
        /// </summary>
        public void DisposeMaps(LayoutGraph graph)
        {
            graph.DisposeDataMap(edgeTraces);
            graph.DisposeDataMap(CreatedEdgeMap);
            graph.DisposeDataMap(sourceContours);
            graph.DisposeDataMap(targetContours);
        }

        /// <summary>
        /// Does nothing if AddDummyStructures never ran. Removed edges are all reinserted before
        /// any bends are rebuilt, so listeners see each restored edge while its old bends are still
        /// present.
        /// </summary>
        public void RemoveDummyStructures(LayoutGraph graph, IMapper<Node, bool> dummyNodeMap)
        {
            if (removedEdges == null)
            {
                return;
            }
            foreach (Edge item in removedEdges)
            {
                graph.Reinsert(item);
                EdgeTrace trace = edgeTraces[item];
                this.FireEdgeRestored(trace.GetTraceEdges(), item);
            }
            // RestoreBends runs while dummy nodes still exist, because it reads their centers
            // through the trace pieces.
            this.RestoreBends();
            // Every node flagged in dummyNodeMap is removed, including any the caller flagged, not
            // only the dummies created here.
            foreach (Node node in graph.Nodes)
            {
                if (dummyNodeMap[node])
                {
                    graph.Remove(node);
                }
            }
            graph.Context.Remove<ContourEdges>(ContourEdgesKey);
            graph.DisposeDataMap(contourEdgesMap);
        }

        /// <summary>
        /// Appends one trace piece's route to edgeToFix, chosen by which end the piece shares with
        /// the edge: same source, same target, piece reversed at the target, or piece reversed at
        /// the source. Otherwise it falls back to piece source center, bends, piece target center.
        /// A null piece adds nothing.
        /// </summary>
        private void AppendTraceBends(Edge edgeToFix, Edge traceEdge)
        {
            if (traceEdge == null)
            {
                return;
            }
            ILinkedItemEnumerable<Bend> bends = traceEdge.Bends;
            if (traceEdge.Source == edgeToFix.Source)
            {
                // The piece leaves from the edge's source, so its port offset, its bends and then
                // the dummy's center (its target) start the route.
                edgeToFix.SourcePortOffset = traceEdge.SourcePortOffset;
                {
                    foreach (Bend item in bends)
                    {
                        edgeToFix.AddBend(item.X, item.Y, null, RelativePosition.After);
                    }
                    edgeToFix.AddBend(traceEdge.Target.Layout.CenterX, traceEdge.Target.Layout.CenterY, null, RelativePosition.After);
                    return;
                }
            }
            if (traceEdge.Target == edgeToFix.Target)
            {
                // This skips the dummy center when the previous piece already ended there.
                // Example: the source connector appended the dummy center, so the replacement
                // starting at that dummy does not add it twice.
                if (!edgeToFix.Bends.Last.Location.Equals(traceEdge.Source.Layout.Center))
                {
                    edgeToFix.AddBend(traceEdge.Source.Layout.CenterX, traceEdge.Source.Layout.CenterY, null, RelativePosition.After);
                }
                foreach (Bend item2 in bends)
                {
                    edgeToFix.AddBend(item2.X, item2.Y, null, RelativePosition.After);
                }
                edgeToFix.TargetPortOffset = traceEdge.TargetPortOffset;
                return;
            }
            if (traceEdge.Source == edgeToFix.Target)
            {
                if (!edgeToFix.Bends.First.Equals(traceEdge.Target.Layout.Center))
                {
                    edgeToFix.AddBend(traceEdge.Target.Layout.CenterX, traceEdge.Target.Layout.CenterY, null, RelativePosition.After);
                }
                // The piece points back toward the edge's target, so its bends are added in
                // reverse and its source port offset becomes the edge's target offset.
                foreach (Bend item3 in bends.Reverse())
                {
                    edgeToFix.AddBend(item3.X, item3.Y, null, RelativePosition.After);
                }
                edgeToFix.TargetPortOffset = traceEdge.SourcePortOffset;
                return;
            }
            if (traceEdge.Target == edgeToFix.Source)
            {
                // This is the reversed source case, such as the single shared connector that runs
                // from the dummy to the node. Bends are added in reverse, then the dummy's center.
                edgeToFix.SourcePortOffset = traceEdge.TargetPortOffset;
                {
                    foreach (Bend item4 in bends.Reverse())
                    {
                        edgeToFix.AddBend(item4.X, item4.Y, null, RelativePosition.After);
                    }
                    edgeToFix.AddBend(traceEdge.Source.Layout.CenterX, traceEdge.Source.Layout.CenterY, null, RelativePosition.After);
                    return;
                }
            }
            // Fallback used by a replacement that runs between two dummies: both dummy centers
            // frame that piece's bends.
            edgeToFix.AddBend(traceEdge.Source.Layout.CenterX, traceEdge.Source.Layout.CenterY, null, RelativePosition.After);
            foreach (Bend item5 in bends)
            {
                edgeToFix.AddBend(item5.X, item5.Y, null, RelativePosition.After);
            }
            edgeToFix.AddBend(traceEdge.Target.Layout.CenterX, traceEdge.Target.Layout.CenterY, null, RelativePosition.After);
        }

        /// <summary>
        /// Old bends are cleared, then the pieces are appended in path order: source piece,
        /// replacement, target piece. Each removed edge ends up with the combined route of its
        /// pieces.
        /// </summary>
        private void RestoreBends()
        {

            foreach (Edge item in removedEdges)
            {
                item.ClearBends();
                EdgeTrace trace = edgeTraces[item];
                this.AppendTraceBends(item, trace.SourceTrace);
                this.AppendTraceBends(item, trace.OriginalTrace);
                this.AppendTraceBends(item, trace.TargetTrace);
            }
        }

        /// <summary>
        /// Edges with a matching contour on either end get mark 1 and weight 0, and all others get
        /// weight 5. The edges that SpanningTrees.MinimumSpanningTree returns are then back-traced, and unmarked edges on a
        /// path that reaches a marked edge are marked too.
        /// </summary>
        public void MarkSymmetricEdges(LayoutGraph graph, F2Tn symSinkNodeAlg, IMapper<Edge, bool> removedBendsEdgeMap, IMapper<Node, bool> dummyNodeMap, IMapper<Edge, bool> prohibitedMap)
        {
            // Every edge starts at weight 5, and edges whose contour at either end has I2DY() true
            // drop to 0, so the spanning tree favours them.
            IMapper<Edge, double> weightMap = graph.CreateEdgeDataMap<double>();
            foreach (Edge edge in graph.Edges)
            {
                weightMap[edge] = 5.0;
                p2Sz sourceContour = sourceContours[edge];
                p2Sz targetContour = targetContours[edge];
                bool flag = sourceContour != null ? sourceContour.I2DY() : false;
                bool flag2 = targetContour != null ? targetContour.I2DY() : false;
                if (flag || flag2)
                {
                    // Direction 1 on symSinkNodeAlg serves as the mark and 0 as unmarked in the
                    // rest of this method.
                    symSinkNodeAlg.SetDirection(edge, 1);
                    weightMap[edge] = 0.0;
                }
                else
                {
                    symSinkNodeAlg.SetDirection(edge, 0);
                }
                // True only when the target contour exists and its X2DN() is true; edges with a
                // null target contour get false.
                if (targetContour != null && targetContour.X2DN())
                {
                    removedBendsEdgeMap[edge] = true;
                }
                else
                {
                    removedBendsEdgeMap[edge] = false;
                }
            }
            // The weights are needed only to build the tree, so they are freed right after.
            List<Edge> sortedEdges = SpanningTrees.MinimumSpanningTree(graph, weightMap);
            graph.DisposeDataMap(weightMap);
            // Arrays are indexed by edge.Index and sized by the edge count at this point. trace
            // flags tree edges, and backTrace flags edges already walked.
            bool[] trace = new bool[graph.Edges.Count];
            foreach (Edge item in sortedEdges)
            {
                trace[item.Index] = true;
            }
            bool[] backTrace = new bool[graph.Edges.Count];
            if (sortedEdges.Count > 0)
            {
                // Starts a walk from the source of each marked tree edge not yet walked.
                foreach (Edge item2 in sortedEdges)
                {
                    if (!backTrace[item2.Index] && symSinkNodeAlg.GetDirection(item2) != 0)
                    {
                        this.PropagateBackTrace(item2.Source, trace, backTrace, symSinkNodeAlg);
                    }
                }
                // Example: an unmarked tree edge between two marked ones keeps its trace flag and
                // becomes marked here. An unmarked branch that ends at a leaf without marks lost
                // its flag in PropagateBackTrace and stays unmarked.
                foreach (Edge item3 in sortedEdges)
                {
                    if (backTrace[item3.Index] && trace[item3.Index] && symSinkNodeAlg.GetDirection(item3) == 0)
                    {
                        symSinkNodeAlg.SetDirection(item3, 1);
                    }
                }
            }
            // For each dummy node whose group contour has I2DY() true, every unmarked incident
            // edge is marked and flagged in prohibitedMap. Edges that were already marked are left
            // out of prohibitedMap.
            foreach (Node node in graph.Nodes)
            {
                if (!dummyNodeMap[node])
                {
                    continue;
                }
                ILinkedItemEnumerable<Edge> edges = node.Edges;
                Edge first = edges.First;
                if (!contourEdgesMap[node].Contour.I2DY())
                {
                    continue;
                }

                foreach (Edge item4 in edges)
                {
                    first = item4;
                    if (symSinkNodeAlg.GetDirection(first) == 0)
                    {
                        symSinkNodeAlg.SetDirection(first, 1);
                        prohibitedMap[first] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk over tree edges not yet walked. It returns true if a marked edge lies
        /// at this node or beyond it. If none does, it clears the trace flag of the node's unmarked
        /// edges so the final pass skips them. Recursion depth grows with the length of tree paths.
        /// </summary>
        private bool PropagateBackTrace(Node node, bool[] trace, bool[] backTrace, F2Tn symSinkNodeAlg)
        {
            bool result = false;
            foreach (Edge edge in node.Edges)
            {
                if (trace[edge.Index] && !backTrace[edge.Index])
                {
                    backTrace[edge.Index] = true;
                    // The recursive call runs before the result is combined, so every branch is
                    // walked even after a mark has been found.
                    result = (this.PropagateBackTrace(edge.Opposite(node), trace, backTrace, symSinkNodeAlg) | result);
                    if (symSinkNodeAlg.GetDirection(edge) != 0)
                    {
                        result = true;
                    }
                }
            }
            // When nothing marked was reached, this clears every unmarked edge at the node, not
            // only the tree edges walked from it.
            if (!result)
            {
                foreach (Edge item in node.Edges)
                {
                    if (symSinkNodeAlg.GetDirection(item) == 0)
                    {
                        trace[item.Index] = false;
                    }
                }
            }
            return result;
        }
    }
}
