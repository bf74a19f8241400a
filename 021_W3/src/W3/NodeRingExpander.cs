/*
 * Replaces every node with out-degree 5 or more by a ring of nodes, one per out-edge, in a new
 * graph with its own PlanarizationInfo, and later maps that graph's layout back onto the original.
 * eNin must run first and store the input planarization. fNib then makes one copy per low-degree
 * node, one copy per out-edge of each high-degree node, and a copy of every edge between the
 * matching end copies. It joins consecutive copies in each node's out-edge order with ring edges,
 * carries over temporary flags and reverse pairs, computes faces and records each ring's face.
 * Merge runs after the expanded graph has been laid out and builds node boxes and edge routes from
 * the copies according to mode and spacing.
 */
using System;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Annotations;

namespace W3 {
    sealed class NodeRingExpander: O2hm {

        /// <summary>
        /// Set through ENiv; Merge pads node boxes by half of it in mode 0 and sizes nodes to half
        /// of it in mode 1.
        /// </summary>
        int spacing;
        /// <summary>
        /// 0 makes each node cover its copies, and 1 shrinks it to a spacing/2 square and routes
        /// edges through the copies; other values leave node boxes unchanged.
        /// </summary>
        short mode;
        LayoutGraph originalGraph;
        PlanarizationInfo expandedPlanarization;
        PlanarEmbedding originalPlanarization;
        LayoutGraph expandedGraph;
        /// <summary>
        /// Holds a Node for nodes with out-degree below 5. For the others it holds a ring Edge
        /// during fNib and that ring's Face afterwards, so every cast depends on the degree.
        /// </summary>
        IMapper<Node, object> nodeRepresentatives;
        /// <summary>
        /// The next three maps are keyed by original edge: its copy in the expanded graph, and the
        /// copies standing for its source and its target.
        /// </summary>
        IMapper<Edge, Edge> edgeCopies;
        IMapper<Edge, Node> sourceCopies;
        IMapper<Edge, Node> targetCopies;

        public NodeRingExpander() {
        }
        /// <summary>
        /// Result of fNib; null before fNib runs.
        /// </summary>
        public PlanarizationInfo dNiK() {
            return expandedPlanarization;
        }

        private void SetExpandedPlanarization(PlanarizationInfo planarization) {
            expandedPlanarization = planarization;
        }
        public void ENiv(int value) {
            spacing = value;
        }
        public void o2uT(short value) {
            mode = value;
        }
        public void jNiH(BusComponentAssigner value) {
        }
        public void eNin(PlanarizationInfo planarization) {
            originalGraph = planarization.GetGraph();
            originalPlanarization = planarization;
        }
        public void fNib() {
            ICursor<Edge> edgeCursor;
            ICursor<Node> nodeCursor;
            // Read before anything is built, so the outer face can be found again later through
            // this edge's copy.
            Edge firstFaceEdge = originalPlanarization.GetOuterFace().GetEdges().First;
            expandedGraph = new LayoutGraph();
            SetExpandedPlanarization(new PlanarizationInfo(expandedGraph));
            nodeRepresentatives = W3.ArrayMappers.CreateNodeMapper<object>(new object[originalGraph.Nodes.Count]);
            edgeCopies = W3.ArrayMappers.CreateEdgeMapper<Edge>(new Edge[originalGraph.Edges.Count]);
            foreach(Node node in originalGraph.Nodes) {
                // High-degree nodes get no node here; their per-edge copies are made in
                // AssignEndNodes.
                if(node.OutDegree < 5) {
                    nodeRepresentatives[node] = expandedGraph.CreateNode((Node)null, default(RectD?));
                    }
                }
            sourceCopies = W3.ArrayMappers.CreateEdgeMapper<Node>(new Node[originalGraph.Edges.Count]);
            targetCopies = W3.ArrayMappers.CreateEdgeMapper<Node>(new Node[originalGraph.Edges.Count]);
            AssignEndNodes(sourceCopies, targetCopies);
            nodeCursor = originalGraph.Create_Node_Cursor();
            while(nodeCursor.Ok) {
                Node node = nodeCursor.Current;
                // The walk starts after firstEdge and ends with firstEdge itself, so each out-edge
                // is copied once and every consecutive pair of copies is joined, including the
                // last back to the first.
                if(node.OutDegree != 0) {
                    edgeCursor = node.GetOutEdgeCursor(null);
                    Edge firstEdge = edgeCursor.Current;
                    Node previousCopy = sourceCopies[firstEdge];
                    mXNt.QXNq<Edge>(edgeCursor);
                    while(edgeCursor.Ok) {
                        Edge edge = edgeCursor.Current;
                        Node sourceCopy = sourceCopies[edge];
                        Node targetCopy = targetCopies[edge];
                        // For low-degree nodes both copies are the same node, so no ring edge is
                        // made. For high-degree nodes each connector overwrites the last, so the
                        // one into firstEdge's copy is what remains.
                        Edge connector = ConnectCopies(previousCopy, sourceCopy);
                        if(node.OutDegree > 4) {
                            nodeRepresentatives[node] = connector;
                            }
                        previousCopy = sourceCopies[edge];
                        // Each original edge is copied once, when its source is visited, between
                        // its source and target copies.
                        edgeCopies[edge] = expandedGraph.CreateEdge(sourceCopy, targetCopy, null, RelativePosition.After, null, RelativePosition.After);
                        if(edge == firstEdge) {
                            break;
                            }
                        mXNt.QXNq<Edge>(edgeCursor);
                        }
                    }
                nodeCursor.Next();
                }
            edgeCursor = originalGraph.Create_Edge_Cursor();
            while(edgeCursor.Ok) {
                Edge edge = edgeCursor.Current;
                if(originalPlanarization.IsTemporary(edge)) {
                    dNiK().MarkAsTemporary(edgeCopies[edge]);
                    }
                else {
                    dNiK().MarkOriginal(edgeCopies[edge]);
                    }
                // Reverse pairs carry over to the copies, which relies on every original edge
                // having a reverse.
                Edge reverse = originalPlanarization.GetReverse(edge);
                dNiK().SetReverse(edgeCopies[edge], edgeCopies[reverse]);
                edgeCursor.Next();
                }
            IMapper<Face, bool> isExpandedFace = dNiK().CreateFaceMap<bool>();
            // The face flags go into the expanded graph's context data under s2VQ.H2Vi, so they
            // can be read from that graph.
            expandedGraph.Context.AddData<IMapper<Face, bool>>(s2VQ.H2Vi, isExpandedFace);
            dNiK().CalculateFaces();
            Edge outerEdge = edgeCopies[firstFaceEdge];
            dNiK().SetOuterFace(dNiK().GetFace(outerEdge));
            foreach(Face face in dNiK().GetFaces()) {
                isExpandedFace[face] = false;
                }
            foreach(Node node in originalGraph.Nodes) {
                if(node.OutDegree > 4) {
                    Edge connector = (Edge)nodeRepresentatives[node];
                    Face face = dNiK().GetFace(connector);
                    // The face on the stored connector's side replaces the edge as the node's
                    // representative and is flagged as a ring face.
                    nodeRepresentatives[node] = face;
                    isExpandedFace[face] = true;
                    }
                }
            // In each ring face, every bounding edge is marked original and its reverse temporary.
            foreach(Face face in dNiK().GetFaces()) {
                if(isExpandedFace[face]) {
                    foreach(Edge edge in face.GetEdges()) {
                        dNiK().MarkAsTemporary(dNiK().GetReverse(edge));
                        dNiK().MarkOriginal(edge);
                        }
                    }
                }
            }

        /// <summary>
        /// Creates a reverse pair between two copies and returns the to→from half, whose face fNib
        /// later takes as the ring face. Returns null when both copies are the same node.
        /// </summary>
        Edge ConnectCopies(Node from, Node to) {
            if(from.Equals(to)) {
                return null;
                }
            Edge forward = expandedGraph.CreateEdge(from, to, null, RelativePosition.After, null, RelativePosition.After);
            ICursor<Edge> cursor = to.GetOutEdgeCursor(null);
            Edge backward;
            if(!cursor.Ok) {
                backward = expandedGraph.CreateEdge(to, from, null, RelativePosition.After, null, RelativePosition.After);
                }
            else {
                // When to already has out-edges, backward goes in before the edge one cursor step
                // past the first, not at the end.
                cursor.Next();
                Edge reference = cursor.Current;
                backward = expandedGraph.CreateEdge(to, from, reference, RelativePosition.Before, null, RelativePosition.After);
                }
            dNiK().SetReverse(forward, backward);
            return backward;
            }
        /// <summary>
        /// Every out-edge gets a source copy first. An edge's target copy is then the source copy
        /// of its reverse, so every edge needs a reverse in the input planarization.
        /// </summary>
        void AssignEndNodes(IMapper<Edge, Node> sources, IMapper<Edge, Node> targets) {
            foreach(Node node in originalGraph.Nodes) {
                foreach(Edge edge in node.OutEdges) {
                    Node copy = GetSourceCopy(edge);
                    sources[edge] = copy;
                    }
                }
            foreach(Edge edge in originalGraph.Edges) {
                Edge reverse = originalPlanarization.GetReverse(edge);
                targets[edge] = sources[reverse];
                targets[reverse] = sources[edge];
                }
            }
        /// <summary>
        /// Low-degree sources share their single copy. A high-degree source gets a new node on each
        /// call, so this must run exactly once per out-edge.
        /// </summary>
        Node GetSourceCopy(Edge edge) {
            if(edge.Source.OutDegree < 5) {
                return (Node)nodeRepresentatives[edge.Source];
                }
            else {
                return expandedGraph.CreateNode((Node)null, default(RectD?));
                }
            }
        public void Merge() {
            // Per original node, the centers of its copies: every ring copy for a high-degree
            // node, a single center otherwise.
            IMapper<Node, YList<PointD>> centers = originalGraph.CreateNodeDataMap<YList<PointD>>();
            foreach(Node node in originalGraph.Nodes) {
                YList<PointD> points = new YList<PointD>();
                if(node.OutDegree > 4) {
                    foreach(Edge edge in ((Face)nodeRepresentatives[node]).GetEdges()) {
                        points.Add(edge.Source.Layout.Center);
                        }
                    }
                else {
                    Node representative = (Node)nodeRepresentatives[node];
                    points.Add(representative.Layout.Center);
                    }
                centers[node] = points;
                }
            foreach(Node node in originalGraph.Nodes) {
                // Integer bounding box of those centers; the casts truncate toward zero.
                int minX = int.MaxValue;
                int maxX = int.MinValue;
                int minY = int.MaxValue;
                int maxY = int.MinValue;
                foreach(PointD point in centers[node]) {
                    if(point.X < minX) {
                        minX = (int)point.X;
                        }
                    if(point.Y < minY) {
                        minY = (int)point.Y;
                        }
                    if(point.X > maxX) {
                        maxX = (int)point.X;
                        }
                    if(point.Y > maxY) {
                        maxY = (int)point.Y;
                        }
                    }
                // The node becomes a spacing/2 square. A high-degree node takes x from copies
                // strictly inside the top and bottom sides and y from copies strictly inside the
                // left and right sides. A low-degree node has one point, so (minX, minY) is that
                // point.
                if(mode == 1) {
                    double halfSize = spacing * 0.5;
                    node.Layout.SetSize(spacing * 0.5, halfSize);
                    YList<int> topXs = new YList<int>();
                    YList<int> bottomXs = new YList<int>();
                    YList<int> leftYs = new YList<int>();
                    YList<int> rightYs = new YList<int>();
                    if(node.OutDegree > 4) {
                        foreach(Edge edge in ((Face)nodeRepresentatives[node]).GetEdges()) {
                            PointD center = edge.Source.Layout.Center;
                            if(center.X > minX && center.X < maxX) {
                                if(center.Y == minY) {
                                    topXs.Add((int)center.X);
                                    }
                                if(center.Y == maxY) {
                                    bottomXs.Add((int)center.X);
                                    }
                                }
                            if(center.Y > minY && center.Y < maxY) {
                                if(center.X == minX) {
                                    leftYs.Add((int)center.Y);
                                    }
                                if(center.X == maxX) {
                                    rightYs.Add((int)center.Y);
                                    }
                                }
                            }
                        int x = GetCenterCoordinate(topXs, bottomXs, minX, maxX);
                        int y = GetCenterCoordinate(leftYs, rightYs, minY, maxY);
                        node.Layout.SetCenter(x, y);
                        }
                    else {
                        node.Layout.SetCenter(minX, minY);
                        }
                    }
                // The box grows by spacing/4 on every side, e.g. copies spanning x 0 to 40 with
                // spacing 20 give width 50, from -5 to 45.
                if(mode == 0) {
                    node.Layout.SetSize(maxX - minX + spacing * 0.5, maxY - minY + spacing * 0.5);
                    node.Layout.SetLocation(minX - spacing * 0.25, minY - spacing * 0.25);
                    }
                }
            dNiK().RestoreOriginalEdges();
            // Routes run through the source ring copy's center, then the copy's bends, then the
            // target ring copy's center, with both port offsets reset to zero. Ends at low-degree
            // nodes add no extra bend.
            if(mode == 1) {
                foreach(Edge edge in originalGraph.Edges) {
                    edge.ClearBends();
                    if(edge.Source.OutDegree > 4) {
                        PointD sourceCenter = sourceCopies[edge].Layout.Center;
                        edge.AddBend(sourceCenter.X, sourceCenter.Y, null, RelativePosition.After);
                        }
                    foreach(Bend bend in edgeCopies[edge].Bends) {
                        edge.AddBend(bend.X, bend.Y, null, RelativePosition.After);
                        }
                    if(edge.Target.OutDegree > 4) {
                        PointD targetCenter = targetCopies[edge].Layout.Center;
                        edge.AddBend(targetCenter.X, targetCenter.Y, null, RelativePosition.After);
                        }
                    edge.SourcePortOffset = (new PointD(0, 0));
                    edge.TargetPortOffset = (new PointD(0, 0));
                    }
                }
            // Ports go to the end copies' centers inside the enlarged box, and the copy's bends
            // are taken over unchanged.
            if(mode == 0) {
                foreach(Edge edge in originalGraph.Edges) {
                    edge.SourcePortLocation = sourceCopies[edge].Layout.Center;
                    edge.TargetPortLocation = targetCopies[edge].Layout.Center;
                    edge.SetBends(edgeCopies[edge].GetBendLocations());
                    }
                }
            originalGraph.DisposeDataMap<YList<PointD>>(centers);
            }

        /// <summary>
        /// No values gives the midpoint of the range, one side only gives that side's median, and
        /// both give the median of the combined values.
        /// </summary>
        int GetCenterCoordinate(YList<int> first, YList<int> second, int min, int max) {
            YList<int> all = new YList<int>();
            if(first.Count == 0 && second.Count == 0) {
                return (max + min) / 2;
                }
            if(first.Count > 0 && second.Count == 0) {
                return Median(first);
                }
            if(first.Count == 0 && second.Count > 0) {
                return Median(second);
                }
            foreach(int value in first) {
                all.Add(value);
                }
            foreach(int value in second) {
                all.Add(value);
                }
            return Median(all);
            }

        /// <summary>
        /// Sorts values in place and steps Count/2 times, giving the middle element, or the upper
        /// of the two middle ones for an even count: [5, 1, 9] gives 5 and [10, 30] gives 30.
        /// GetCenterCoordinate never passes an empty list.
        /// </summary>
        int Median(YList<int> values) {
            values.Sort(new Comparison<int>(W3.IEnumerableExtensions.Compare));
            ICursor<int> cursor = values.GetCursor();
            for(int i = 0; i < values.Count / 2; i++) {
                cursor.Next();
                }
            return cursor.Current;
            }
        }
    }
