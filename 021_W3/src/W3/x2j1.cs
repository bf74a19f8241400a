/*
 * Computes an orthogonal shape code for every edge of the graph held by an
 * OrthogonalRepresentation. PNic first writes initial turn codes and bend flags (AssignEdgeShapes)
 * and edge weights (AssignEdgeWeights). It then runs V2jg to build per-node angle lists and passes
 * all of these to a StairBundleShapeFlowSolver, whose edge labels AssignShapes applies from a
 * chosen start edge. The representation, its graph, the side assignment and the edge and node flag
 * maps are shared state read directly by PNic, so eNiT, f2j9 and the mapper setters must be called
 * first. dNi9 returns the solver's result only after PNic has run.
 */
namespace W3
{
    internal class x2j1 : IOrthogonalizer, k2hL
    {
        /// <summary>
        /// Graph of D2wd, set together with it in eNiT; every temporary data map PNic creates is
        /// allocated on and disposed from this graph.
        /// </summary>
        protected zaldaNia.Layout.Graph.LayoutGraph p2jz;
        protected OrthogonalRepresentation D2wd;
        /// <summary>
        /// Edges flagged here, or whose GetReverseEdge partner is flagged, get the low weight 5 in
        /// AssignEdgeWeights unless a priority or top/bottom rule matches first.
        /// </summary>
        protected zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> p2wW;
        /// <summary>
        /// Passed unchanged to the solver through v2Us.
        /// </summary>
        protected bool S2w2;
        /// <summary>
        /// GetDirection value 1 marks a top edge and 2 a bottom edge, while 0 makes IsRoutedEdge
        /// false; GetFirstOutgoing and GetFirstIncoming give the edge where a node's fan of top or
        /// bottom edges starts.
        /// </summary>
        private F2Tn sideAssignment;
        /// <summary>
        /// Read for both an edge and its reverse partner; a hit raises the edge to weight 700 and
        /// lets it take the center position on a weight tie.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> priorityEdges;
        /// <summary>
        /// Edges flagged here are never counted as routed by IsRoutedEdge; the map is also handed
        /// to the E2D6 listener.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> ignoredEdges;
        /// <summary>
        /// Consulted only when no side edge at a node has weight above the running maximum, in
        /// which case the middle flagged candidate becomes the center.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> centerEdges;
        /// <summary>
        /// For flagged nodes the fanned-out codes drop the trailing side character, and an even fan
        /// has no straight center edge.
        /// </summary>
        private zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> compactNodes;
        private OrthogonalDirection orientation;
        /// <summary>
        /// Copied from the solver's dNi9 at the end of PNic; it stays 0 until PNic has run.
        /// </summary>
        private int result;
        internal zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> K2wA;
        /// <summary>
        /// If the graph context holds a bool edge map under this key, PNic fills it with
        /// IsRoutedEdge for every edge.
        /// </summary>
        internal static readonly zaldaNia.Layout.Graph.EdgeDataKey<bool> H2j4 = bXdP.BXgC;
        /// <summary>
        /// Defaults to a SharedCapacityMinCostFlowSolver, can be replaced with w2jB, and is passed
        /// to the shape solver through v2aM.
        /// </summary>
        protected IMinCostFlowSolver J2wE;
        /// <summary>
        /// Forwarded to the solver through RNi6; the constructor starts it at long.MaxValue.
        /// </summary>
        private long timeLimit;
        /// <summary>
        /// Forwarded to the solver through G2au.
        /// </summary>
        private bool option;

        public x2j1()
        {
            // 9223372036854775807 is long.MaxValue, the default used until RNi6 sets another
            // limit.
            timeLimit = 9223372036854775807L;
            orientation = OrthogonalDirection.Up;
            K2wA = null;
            J2wE = new SharedCapacityMinCostFlowSolver();
        }

        [System.Runtime.CompilerServices.SpecialName]
        public long G2jU()
        {
            return this.timeLimit;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void RNi6(long a)
        {
            this.timeLimit = a;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void t2jn(OrthogonalDirection a)
        {
            orientation = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public bool x2jK()
        {
            return option;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void Y2jb(bool a)
        {
            option = a;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void eNiT(OrthogonalRepresentation a)
        {
            // The graph is taken from the representation here, so this call must come before PNic,
            // which allocates all of its maps on p2jz.
            D2wd = a;
            p2jz = a.GetGraph();
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void f2j9(F2Tn a)
        {
            sideAssignment = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void Q2jt(
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> a)
        {
            priorityEdges = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void S2jk(
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, bool> a)
        {
            compactNodes = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public int dNi9()
        {
            return result;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void x2jV(
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> a)
        {
            p2wW = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void z2jF(
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> a)
        {
            ignoredEdges = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void K2j0(
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> a)
        {
            centerEdges = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public void K2jZ(bool a)
        {
            S2w2 = a;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public IMinCostFlowSolver J2j6()
        {
            return J2wE;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public void w2jB(IMinCostFlowSolver a)
        {
            J2wE = a;
        }

        public void PNic()
        {
            // True marks edges that AssignEdgeShapes gives a side bend; the map goes to the E2D6
            // listener and later to the solver through C2Up.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> bendFlags = p2jz.CreateEdgeDataMap<bool>();
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgeWeights = p2jz.CreateEdgeDataMap<int>();
            // The cast succeeds only if the representation's planar information is a
            // PlanarizationInfo; otherwise an InvalidCastException is thrown.
            PlanarizationInfo network = (PlanarizationInfo)(object)this.D2wd.GetPlanarInformation();
            IEdgeChangeListener listener = new E2D6(network, priorityEdges, ignoredEdges, bendFlags, edgeWeights);
            // The listener is attached before any shape or weight is written and is removed only
            // after the solver has finished, so it is present for the whole run.
            network.AddListener(listener);
            // Shapes are assigned before the solver is set up, because the solver reads the
            // bendFlags this step fills.
            AssignEdgeShapes(bendFlags);
            AssignEdgeWeights(edgeWeights);
            // V2jg reads the representation and side assignment and fills nodeData with a
            // NodeAngle list per node, which the solver receives through N2UI.
            V2jg portAssigner = new V2jg();
            portAssigner.x2jN(D2wd);
            portAssigner.x2jm(sideAssignment);
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Node, zaldaNia.Utils.YList<NodeAngle>> nodeData = p2jz.CreateNodeDataMap<zaldaNia.Utils.YList<NodeAngle>>();
            portAssigner.f2j7(nodeData);
            StairBundleShapeFlowSolver solver = new StairBundleShapeFlowSolver();
            solver.G2au(x2jK());
            solver.eNiT(D2wd);
            solver.v2Uf(edgeWeights);
            solver.N2UI(nodeData);
            solver.C2Up(bendFlags);
            solver.v2Us(S2w2);
            solver.v2aM(J2wE);
            solver.RNi6(G2jU());
            // This map is handed to the solver before it runs and then passed to AssignShapes, so
            // the solver has to run first.
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, string> edgeLabels = p2jz.CreateEdgeDataMap<string>();
            solver.E2Uh(edgeLabels);
            solver.PNic();
            // The start edge defaults to the first edge of the graph; the loop replaces it with
            // the first routed edge whose current shape is exactly "^".
            zaldaNia.Layout.Graph.Edge startEdge = p2jz.Edges.First;
            foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
            {
                string shape = this.D2wd.GetShape(edge);
                if (this.IsRoutedEdge(edge) && shape != null && shape.Equals("^"))
                {
                    startEdge = edge;
                    break;
                }
            }
            this.D2wd.AssignShapes(edgeLabels, startEdge, this.orientation);
            // Remove180DegreeBends runs only after AssignShapes has applied the solver's labels.
            this.D2wd.Remove180DegreeBends(null);
            this.result = solver.dNi9();
            zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> markedEdges = null;
            // The context map is written only when the caller supplied one, so this output is
            // opt-in.
            if (p2jz.Context.GetItemData<bool>(H2j4) != null)
            {
                markedEdges = p2jz.Context.GetItemData<bool>(H2j4);
                foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
                {
                    markedEdges[edge] = this.IsRoutedEdge(edge);
                }
            }
            // The listener is removed before the four temporary maps are disposed, and none of the
            // maps is used after this point.
            network.RemoveListener(listener);
            p2jz.DisposeDataMap<string>(edgeLabels);
            p2jz.DisposeDataMap<int>(edgeWeights);
            p2jz.DisposeDataMap<bool>(bendFlags);
            p2jz.DisposeDataMap<zaldaNia.Utils.YList<NodeAngle>>(nodeData);
        }

        private bool IsRoutedEdge(
          zaldaNia.Layout.Graph.Edge what)
        {
            // An edge counts as routed only if it is not ignored and has a side direction; a
            // direction of 0 excludes it even when it is not in ignoredEdges.
            return !ignoredEdges[what] && sideAssignment.GetDirection(what) != 0;
        }

        private bool IsTopEdge(
          zaldaNia.Layout.Graph.Edge what)
        {
            return sideAssignment.GetDirection(what) == 1;
        }

        private bool IsBottomEdge(
          zaldaNia.Layout.Graph.Edge what)
        {
            return sideAssignment.GetDirection(what) == 2;
        }

        private bool IsTopOrBottomEdge(
          zaldaNia.Layout.Graph.Edge what)
        {
            // Accepts exactly the two side directions 1 and 2 and no other value.
            return sideAssignment.GetDirection(what) == 1 || sideAssignment.GetDirection(what) == 2;
        }

        private bool IsPriorityEdge(
          zaldaNia.Layout.Graph.Edge what)
        {
            // An edge is treated as priority if either it or its GetReverseEdge partner is flagged. This
            // keeps both directions of the same connection consistent.
            return priorityEdges[what] || priorityEdges[this.D2wd.GetReverseEdge(what)];
        }

        private bool IsCenterEdge(
          zaldaNia.Layout.Graph.Edge what)
        {
            // Checks the reverse partner as IsPriorityEdge does, so both directions of a
            // connection agree on whether they are a center edge.
            return centerEdges[what] || centerEdges[D2wd.GetReverseEdge(what)];
        }

        /// <summary>
        /// The weight tiers are checked in order, and the first match wins. Priority edges get 700,
        /// top or bottom edges get 500, p2wW edges get 5, and all other edges get the network
        /// weight GetPrimaryWeight. Only the last group is rescaled, so the fixed tiers always stay far above
        /// or below it.
        /// </summary>
        private void AssignEdgeWeights(
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, int> edgeWeights)
        {
            // Weights are read from the same planar information object that AssignEdgeShapes uses.
            PlanarizationInfo network = (PlanarizationInfo)(object)this.D2wd.GetPlanarInformation();
            zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> regularEdges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
            // maxWeight starts at 0, so negative or zero primary weights never trigger rescaling.
            int maxWeight = 0;
            foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
            {
                if (this.IsPriorityEdge(edge))
                {
                    edgeWeights[edge] = 700;
                }
                else if (this.IsTopOrBottomEdge(edge))
                {
                    edgeWeights[edge] = 500;
                }
                else if (p2wW[edge] || p2wW[this.D2wd.GetReverseEdge(edge)])
                {
                    edgeWeights[edge] = 5;
                }
                else
                {
                    int weight = network.GetPrimaryWeight(edge);
                    edgeWeights[edge] = weight;
                    maxWeight = System.Math.Max(maxWeight, weight);
                    // Only edges that fell through to the primary weight are remembered, so only
                    // they can be rescaled below.
                    regularEdges.Add(edge);
                }
            }
            // Rescaling maps the largest regular weight to 10. With a maximum of 40 the scale is
            // 0.25: weight 40 becomes 10, weight 7 becomes floor(1.75)=1, and weight 3 becomes
            // floor(0.75)=0, which is raised to 1. Weights of 0 or less are left as they are, and
            // nothing changes when the maximum is 10 or less.
            if ((double)maxWeight > 10.0)
            {
                double scale = 10.0 / (double)maxWeight;
                foreach (zaldaNia.Layout.Graph.Edge edge in regularEdges)
                {
                    int weight = edgeWeights[edge];
                    if (weight > 0)
                    {
                        int scaledWeight = (int)System.Math.Floor(weight * scale);
                        edgeWeights[edge] = System.Math.Max(1, scaledWeight);
                    }
                }
            }
        }

        /// <summary>
        /// Works in phases. Every non-original node first fans its top and bottom edges around a
        /// center edge. Nodes marked original, which must have four out-edges, then get fixed
        /// codes. The forward and reverse halves are merged and checked, and every shape is then
        /// simplified in turn: repeats are collapsed, four matching turns are trimmed, shapes are
        /// shortened at free ends, and flag-aware shortening with bend-flag updates runs last.
        /// </summary>
        private void AssignEdgeShapes(
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> bendFlags)
        {
            // Both arrays are indexed by edge.Index and sized by the edge count. forwardShapes
            // holds a code written for an edge at its source node, and reverseShapes holds
            // ReverseShape of that code at the reverse partner's index.
            string[] forwardShapes = new string[p2jz.Edges.Count];
            string[] reverseShapes = new string[p2jz.Edges.Count];
            PlanarizationInfo network = (PlanarizationInfo)(object)this.D2wd.GetPlanarInformation();
            foreach (zaldaNia.Layout.Graph.Node node in p2jz.Nodes)
            {
                if (!D2wd.IsOriginal(node))
                {
                    // The fan starts at this edge, and a node with no top edge skips the whole top
                    // pass.
                    zaldaNia.Layout.Graph.Edge firstTopEdge = sideAssignment.GetFirstOutgoing(node);
                    if (firstTopEdge != null)
                    {
                        int centerIndex = -1;
                        // Starting the maximum at 1 means an edge becomes center only with weight
                        // above 1, or as a priority edge matching the current maximum. With
                        // weights 1,1,3,1 the center is index 2. If all weights are 1 and priority
                        // edges sit at indices 1 and 3, the later one wins and the center is 3.
                        int maxWeight = 1;
                        System.Collections.Generic.List<int> centerCandidates = new System.Collections.Generic.List<int>();
                        // lastIndex records the position of the last top edge. The fan then covers
                        // every position up to it, including non-top edges in between, which get
                        // the '+' variants.
                        int lastIndex = 0;
                        zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(firstTopEdge);
                        for (int index = 0; index < cursor.Count; ++index)
                        {
                            zaldaNia.Layout.Graph.Edge edge = cursor.Current;
                            int weight = network.GetPrimaryWeight(edge);
                            if (this.IsTopEdge(edge))
                            {
                                lastIndex = index;
                                if (weight > maxWeight)
                                {
                                    centerIndex = index;
                                    maxWeight = weight;
                                }
                                else if (this.IsPriorityEdge(edge) && weight >= maxWeight)
                                {
                                    centerIndex = index;
                                    maxWeight = weight;
                                }
                                if (this.IsCenterEdge(edge))
                                    centerCandidates.Add(index);
                            }
                            mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                        }
                        // With no top edge found, lastIndex stays 0 and count is 1, so only the
                        // first position is shaped.
                        int count = lastIndex + 1;
                        // When no edge won by weight, the middle center candidate is used; for
                        // candidates at 0, 2, 4 and 5 that is (4-1)/2 = 1, which gives index 2.
                        // Without candidates the center is count/2, so count 4 gives 2 and count 5
                        // gives 2.
                        if (centerIndex < 0)
                        {
                            if (centerCandidates.Count > 0)
                            {
                                int middle = (centerCandidates.Count - 1) / 2;
                                centerIndex = centerCandidates[middle];
                            }
                            else
                                centerIndex = count / 2;
                        }
                        // A fresh cursor from the same start edge walks the positions a second
                        // time, now that the center is known.
                        zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> shapeCursor = node.GetOutEdgeCursor(firstTopEdge);
                        for (int index = 0; index < count; ++index)
                        {
                            zaldaNia.Layout.Graph.Edge edge = shapeCursor.Current;
                            string shape = (string)null;
                            // On the top side, edges before the center get '<' codes and edges
                            // after it get '>' codes; all of them are flagged as bending.
                            if (index < centerIndex)
                            {
                                if (!compactNodes[node])
                                    shape = !IsTopEdge(edge) ? "^<+" : "^<^";
                                else
                                    shape = "<^";
                                bendFlags[edge] = true;
                            }
                            if (index == centerIndex)
                            {
                                // The center edge stays straight and unflagged, except at a
                                // compact node with an even count, where no middle position exists
                                // and it bends like its left neighbours with "<^".
                                if (!compactNodes[node] || count % 2 == 1)
                                {
                                    shape = !IsTopEdge(edge) ? "^+" : "^";
                                    bendFlags[edge] = false;
                                }
                                else
                                {
                                    shape = "<^";
                                    bendFlags[edge] = true;
                                }
                            }
                            if (index > centerIndex)
                            {
                                if (!compactNodes[node])
                                    shape = !IsTopEdge(edge) ? "^>+" : "^>^";
                                else
                                    shape = ">^";
                                bendFlags[edge] = true;
                            }
                            forwardShapes[edge.Index] = shape;
                            // The reverse edge always receives ReverseShape of the forward code. The
                            // consistency check further down depends on this pairing.
                            reverseShapes[D2wd.GetReverseEdge(edge).Index] = OrthogonalRepresentation.ReverseShape(shape);
                            mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(shapeCursor);
                        }
                    }
                    zaldaNia.Layout.Graph.Edge firstBottomEdge = sideAssignment.GetFirstIncoming(node);
                    if (firstBottomEdge != null)
                    {
                        int centerIndex = -1;
                        int maxWeight = 1;
                        System.Collections.Generic.List<int> centerCandidates = new System.Collections.Generic.List<int>();
                        int lastIndex = 0;
                        // tieCount counts priority edges that took the center on a tie without
                        // raising maxWeight; the top pass has no such counter.
                        int tieCount = 0;
                        zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(firstBottomEdge);
                        for (int index = 0; index < cursor.Count; ++index)
                        {
                            zaldaNia.Layout.Graph.Edge edge = cursor.Current;
                            int weight = network.GetPrimaryWeight(edge);
                            if (this.IsBottomEdge(edge))
                            {
                                lastIndex = index;
                                if (weight > maxWeight)
                                {
                                    centerIndex = index;
                                    maxWeight = weight;
                                }
                                else if (this.IsPriorityEdge(edge) && weight >= maxWeight)
                                {
                                    ++tieCount;
                                    centerIndex = index;
                                }
                                if (this.IsCenterEdge(edge))
                                    centerCandidates.Add(index);
                            }
                            mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                        }
                        int count = lastIndex + 1;
                        // Without a weight winner the default center is (count-1)/2, so count 4
                        // gives 1 and count 5 gives 2, and a middle center candidate overrides it.
                        // If the center came only from priority ties at weight 1 and more than one
                        // tie occurred, it is reset to (count-1)/2; for example, priority edges at
                        // 1 and 3 among five weight-1 edges give center 2.
                        if (centerIndex < 0)
                        {
                            centerIndex = (count - 1) / 2;
                            if (centerCandidates.Count > 0)
                            {
                                int middle = (centerCandidates.Count - 1) / 2;
                                centerIndex = centerCandidates[middle];
                            }
                        }
                        else if (maxWeight <= 1 && tieCount > 1)
                            centerIndex = (count - 1) / 2;
                        zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> shapeCursor = node.GetOutEdgeCursor(firstBottomEdge);
                        for (int index = 0; index < count; ++index)
                        {
                            zaldaNia.Layout.Graph.Edge edge = shapeCursor.Current;
                            string shape = (string)null;
                            // The bottom side mirrors the top: edges before the center get '>'
                            // codes and edges after it get '<' codes, with '_' in place of '^'.
                            if (index < centerIndex)
                            {
                                if (!compactNodes[node])
                                    shape = !IsBottomEdge(edge) ? "_>+" : "_>_";
                                else
                                    shape = ">_";
                                bendFlags[edge] = true;
                            }
                            else if (index == centerIndex)
                            {
                                // The same even-count rule as the top side applies, with ">_" as
                                // the bent center code.
                                if (!compactNodes[node] || count % 2 == 1)
                                {
                                    shape = !IsBottomEdge(edge) ? "_+" : "_";
                                    bendFlags[edge] = false;
                                }
                                else
                                {
                                    shape = ">_";
                                    bendFlags[edge] = true;
                                }
                            }
                            else if (index > centerIndex)
                            {
                                if (!compactNodes[node])
                                    shape = !IsBottomEdge(edge) ? "_<+" : "_<_";
                                else
                                    shape = "<_";
                                bendFlags[edge] = true;
                            }
                            forwardShapes[edge.Index] = shape;
                            reverseShapes[D2wd.GetReverseEdge(edge).Index] = OrthogonalRepresentation.ReverseShape(shape);
                            mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(shapeCursor);
                        }
                    }
                }
            }
            // Nodes marked original that have a first outgoing side edge must have exactly four
            // out-edges in cursor order; any other count throws. All four bend flags are cleared.
            foreach (zaldaNia.Layout.Graph.Node node in p2jz.Nodes)
            {
                zaldaNia.Layout.Graph.Edge firstEdge = sideAssignment.GetFirstOutgoing(node);
                if (D2wd.IsOriginal(node) && firstEdge != null)
                {
                    zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(firstEdge);
                    if (cursor.Count != 4)
                    {
                        throw new System.Exception("Node " + node + " is not a crossing!!");
                    }
                    zaldaNia.Layout.Graph.Edge first = cursor.Current;
                    bendFlags[first] = false;
                    mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                    zaldaNia.Layout.Graph.Edge second = cursor.Current;
                    bendFlags[second] = false;
                    mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                    zaldaNia.Layout.Graph.Edge third = cursor.Current;
                    bendFlags[third] = false;
                    mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                    zaldaNia.Layout.Graph.Edge fourth = cursor.Current;
                    bendFlags[fourth] = false;
                    // When the second edge is a top edge, the codes depend on priority. A priority
                    // second edge stays straight as "^" and the first and third edges bend;
                    // otherwise the first stays "^" and the second and fourth bend. Every one of
                    // the four codes is mirrored into reverseShapes.
                    if (IsTopEdge(second))
                    {
                        if (IsPriorityEdge(second))
                        {
                            forwardShapes[first.Index] = "<^";
                            forwardShapes[second.Index] = "^";
                            forwardShapes[third.Index] = ">_";
                            forwardShapes[fourth.Index] = "_";
                        }
                        else
                        {
                            forwardShapes[first.Index] = "^";
                            forwardShapes[second.Index] = ">^";
                            forwardShapes[third.Index] = "_";
                            forwardShapes[fourth.Index] = "<_";
                        }
                        reverseShapes[D2wd.GetReverseEdge(first).Index] = OrthogonalRepresentation.ReverseShape(forwardShapes[first.Index]);
                        reverseShapes[D2wd.GetReverseEdge(second).Index] = OrthogonalRepresentation.ReverseShape(forwardShapes[second.Index]);
                        reverseShapes[D2wd.GetReverseEdge(third).Index] = OrthogonalRepresentation.ReverseShape(forwardShapes[third.Index]);
                        reverseShapes[D2wd.GetReverseEdge(fourth).Index] = OrthogonalRepresentation.ReverseShape(forwardShapes[fourth.Index]);
                    }
                    else
                    {
                        // If the second edge is not a top edge, only the first and third edges get
                        // the straight codes "^" and "_". The second and fourth keep whatever was
                        // written for them earlier, which may be nothing.
                        forwardShapes[first.Index] = "^";
                        forwardShapes[third.Index] = "_";
                        reverseShapes[D2wd.GetReverseEdge(first).Index] = OrthogonalRepresentation.ReverseShape("^");
                        reverseShapes[D2wd.GetReverseEdge(third).Index] = OrthogonalRepresentation.ReverseShape("_");
                    }
                }
            }
            // The final shape is the edge's own source code followed by the reverse code mirrored
            // from its partner's source, or whichever half exists. Edges with neither half keep
            // their current shape untouched.
            foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
            {
                int index;
                if (forwardShapes[index = edge.Index] != null && reverseShapes[index] != null)
                    D2wd.SetShape(edge, forwardShapes[index] + reverseShapes[index]);
                else if (forwardShapes[index] != null)
                    D2wd.SetShape(edge, forwardShapes[index]);
                else if (reverseShapes[index] != null)
                    D2wd.SetShape(edge, reverseShapes[index]);
            }
            // Every shaped edge must have a shaped GetReverseEdge partner, and its shape must equal ReverseShape of
            // that partner's shape. A mismatch means the forward and reverse arrays drifted apart,
            // and the method throws.
            foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
            {
                // The check covers only edges that already carry a shape, and it compares each one
                // with ReverseShape of its partner's shape.
                if (D2wd.GetShape(edge) != null)
                {
                    if (D2wd.GetShape(D2wd.GetReverseEdge(edge)) == null)
                    {
                        throw new System.Exception("Reverse shape of " + edge + " is null !");
                    }
                    if (!D2wd.GetShape(edge).Equals(OrthogonalRepresentation.ReverseShape(D2wd.GetShape(D2wd.GetReverseEdge(edge)))))
                    {
                        throw new System.Exception("Reverse shape of " + edge + " shape: " + D2wd.GetShape(edge) + " = " + D2wd.GetShape(D2wd.GetReverseEdge(edge)));
                    }
                }
            }
            foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
            {
                string shape = D2wd.GetShape(edge);
                if (shape != null)
                {
                    // Each shape is stored again and UpdateReverseShape is called right after, presumably so the
                    // partner edge stays consistent with it.
                    shape = CollapseRepeats(shape);
                    // CollapseRepeats removes a character equal to the one before it unless that
                    // character is '<' or '>'. For example, "^^<" becomes "^<", while "<<" is
                    // kept.
                    D2wd.SetShape(edge, shape);
                    D2wd.UpdateReverseShape(edge);
                }
            }
            // Each original node is scanned again from its default first out-edge, and four
            // consecutive out-edges are read.
            foreach (zaldaNia.Layout.Graph.Node node in p2jz.Nodes)
            {
                if (D2wd.IsOriginal(node))
                {
                    zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor = node.GetOutEdgeCursor(null);
                    zaldaNia.Layout.Graph.Edge first = cursor.Current;
                    string firstShape = D2wd.GetShape(first);
                    mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                    zaldaNia.Layout.Graph.Edge second = cursor.Current;
                    string secondShape = D2wd.GetShape(second);
                    mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                    zaldaNia.Layout.Graph.Edge third = cursor.Current;
                    string thirdShape = D2wd.GetShape(third);
                    mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
                    zaldaNia.Layout.Graph.Edge fourth = cursor.Current;
                    string fourthShape = D2wd.GetShape(fourth);
                    // Mode 1 requires each shape's second character to follow the first by one
                    // step in the cycle "^>_<", and mode 0 requires three steps. If all four
                    // shapes turn the same way, the leading character of each is dropped. For
                    // example, "^>", ">_", "_<" and "<^" all match mode 1 and become ">", "_", "<"
                    // and "^".
                    if (AllTurnsMatch(1, firstShape, secondShape, thirdShape, fourthShape) || AllTurnsMatch(0, firstShape, secondShape, thirdShape, fourthShape))
                    {
                        // Substring(1) is valid here because TurnMatches rejects shapes shorter
                        // than two characters.
                        D2wd.SetShape(first, firstShape.Substring(1, firstShape.Length - 1));
                        D2wd.UpdateReverseShape(first);
                        bendFlags[first] = false;
                        D2wd.SetShape(second, secondShape.Substring(1, secondShape.Length - 1));
                        D2wd.UpdateReverseShape(second);
                        bendFlags[second] = false;
                        D2wd.SetShape(third, thirdShape.Substring(1, thirdShape.Length - 1));
                        D2wd.UpdateReverseShape(third);
                        bendFlags[third] = false;
                        D2wd.SetShape(fourth, fourthShape.Substring(1, fourthShape.Length - 1));
                        D2wd.UpdateReverseShape(fourth);
                        bendFlags[fourth] = false;
                    }
                }
            }
            // Only shapes longer than two characters can be shortened here, and the shortening
            // depends on whether the edge's ends are free according to IsEndFree.
            foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
            {
                string shape = D2wd.GetShape(edge);
                int length = shape == null ? 0 : shape.Length;
                if (length > 2)
                {
                    bool sourceFree = IsEndFree(edge, true);
                    bool targetFree = IsEndFree(edge, false);
                    // Both k2jw calls compare against the same unchanged shape, so at most one of
                    // each pair rewrites the edge. For example, "<_<" becomes "<" only when both
                    // ends are free.
                    if (length == 3 & sourceFree & targetFree)
                    {
                        k2jw(edge, shape, "<_<", "<");
                        k2jw(edge, shape, ">_>", ">");
                    }
                    else if (length == 4 & sourceFree)
                    {
                        // A four-character shape is trimmed at its tail when the source is free,
                        // for example "<_<_" to "<_". The target-side patterns are tried only when
                        // the source is not free.
                        k2jw(edge, shape, "<_<_", "<_");
                        k2jw(edge, shape, ">_>_", ">_");
                    }
                    else if (length == 4 & targetFree)
                    {
                        k2jw(edge, shape, "_<_<", "_<");
                        k2jw(edge, shape, "_>_>", "_>");
                    }
                    else if (length == 5)
                    {
                        // Five-character shapes are trimmed at both ends without any freedom test,
                        // for example "_<_<_" to "_<_".
                        k2jw(edge, shape, "_<_<_", "_<_");
                        k2jw(edge, shape, "_>_>_", "_>_");
                    }
                }
            }
            // This final pass works on shapes longer than three characters and lets the bend flags
            // decide whether the edge's source side or its reverse side may drop a turn.
            foreach (zaldaNia.Layout.Graph.Edge edge in p2jz.Edges)
            {
                string shape = D2wd.GetShape(edge);
                if ((shape == null ? 0 : shape.Length) > 3)
                {
                    // The edge itself and its reverse partner are both tested, each at its own
                    // source.
                    bool canShorten = CanShorten(edge, shape, bendFlags);
                    bool canShortenReverse = CanShortenReverse(edge, bendFlags);
                    if (canShorten | canShortenReverse)
                    {
                        // The four repeating patterns shortened here can be handled from either
                        // side. When the reverse side allows it, the flag update is applied to the
                        // reverse edge; otherwise it is applied to the edge itself.
                        if ("_<_<".Equals(shape))
                            ReplaceShape(edge, "_<", !canShortenReverse, bendFlags);
                        else if ("_>_>".Equals(shape))
                            ReplaceShape(edge, "_>", !canShortenReverse, bendFlags);
                        else if ("^<^<".Equals(shape))
                            ReplaceShape(edge, "^<", !canShortenReverse, bendFlags);
                        else if ("^>^>".Equals(shape))
                            ReplaceShape(edge, "^>", !canShortenReverse, bendFlags);
                        else if (canShorten)
                        {
                            // The mixed patterns are shortened only when the edge's own side
                            // allows it, for example "^>^<" to "^<", and the flag update always
                            // targets the edge itself.
                            if ("^>^<".Equals(shape))
                                ReplaceShape(edge, "^<", true, bendFlags);
                            else if ("^>^<^".Equals(shape))
                                ReplaceShape(edge, "^<^", true, bendFlags);
                            else if ("^<^>".Equals(shape))
                                ReplaceShape(edge, "^>", true, bendFlags);
                            else if ("^<^>^".Equals(shape))
                                ReplaceShape(edge, "^>^", true, bendFlags);
                            else if ("_>_<".Equals(shape))
                                ReplaceShape(edge, "_<", true, bendFlags);
                            else if ("_>_<_".Equals(shape))
                                ReplaceShape(edge, "_<_", true, bendFlags);
                            else if ("_<_>".Equals(shape))
                                ReplaceShape(edge, "_>", true, bendFlags);
                            else if ("_<_>_".Equals(shape))
                                ReplaceShape(edge, "_>_", true, bendFlags);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// UpdateBendFlags reads the new shape's first character, so it has to run after SetShape
        /// and UpdateReverseShape.
        /// </summary>
        private void ReplaceShape(
          zaldaNia.Layout.Graph.Edge what,
          string str,
          bool left,
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> leftMap)
        {
            this.D2wd.SetShape(what, str);
            this.D2wd.UpdateReverseShape(what);
            this.UpdateBendFlags(what, left, leftMap);
        }

        /// <summary>
        /// An end counts as free when its node is marked original, or when no other out-edge there
        /// starts with the same direction character as the edge at that end.
        /// </summary>
        private bool IsEndFree(
          zaldaNia.Layout.Graph.Edge edge,
          bool forward)
        {
            zaldaNia.Layout.Graph.Node node = forward ? edge.Source : edge.Target;
            return this.D2wd.IsOriginal(node) || this.HasUniqueDirection(edge, forward);
        }

        /// <summary>
        /// This clears the bend flag for the edge or its GetReverseEdge partner, whichever is chosen by
        /// forward. It then flags the embedding neighbours of the edge whose shape starts with the
        /// same direction as the updated code, because they now share that side and must bend.
        /// </summary>
        private void UpdateBendFlags(
          zaldaNia.Layout.Graph.Edge edge,
          bool forward,
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> leftMap)
        {
            // edge1 is the edge itself or its reverse partner, but the neighbours examined below
            // are always the cyclic neighbours of edge, not of edge1.
            zaldaNia.Layout.Graph.Edge edge1 = forward ? edge : D2wd.GetReverseEdge(edge);
            leftMap[edge1] = false;
            // The first character is stored as its integer code and compared with the neighbours'
            // first characters; edge1 must carry a non-empty shape.
            int index = D2wd.GetShape(edge1)[0];
            PlanarEmbedding embedding = this.D2wd.GetPlanarInformation();
            zaldaNia.Layout.Graph.Edge pred = embedding.GetCyclicPreviousOutEdge(edge);
            string str = this.D2wd.GetShape(pred);
            if (str != null && index == (int)str[0])
                leftMap[pred] = true;
            zaldaNia.Layout.Graph.Edge next = embedding.GetCyclicNextOutEdge(edge);
            string shapeNext = this.D2wd.GetShape(next);
            if (shapeNext != null && index == (int)shapeNext[0])
                leftMap[next] = true;
        }

        private bool CanShortenReverse(
          zaldaNia.Layout.Graph.Edge edge,
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> leftMap)
        {
            zaldaNia.Layout.Graph.Edge rev = this.D2wd.GetReverseEdge(edge);
            string revStr = this.D2wd.GetShape(rev);
            return this.CanShorten(rev, revStr, leftMap);
        }

        private bool CanShorten(
          zaldaNia.Layout.Graph.Edge edge,
          string str,
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> leftMap)
        {
            // Shortening is allowed immediately when the edge is not flagged as bending or when
            // its source has only one out-edge.
            if (!leftMap[edge] || edge.Source.OutDegree == 1)
                return true;
            PlanarEmbedding embedding = this.D2wd.GetPlanarInformation();
            zaldaNia.Layout.Graph.Edge pred = embedding.GetCyclicPreviousOutEdge(edge);
            zaldaNia.Layout.Graph.Edge next = embedding.GetCyclicNextOutEdge(edge);
            // When the previous and next out-edges are the same edge, as with exactly two
            // out-edges at the source, only one side is checked.
            if ((object)pred == (object)next)
            {
                zaldaNia.Layout.Graph.Edge firstBottomEdge = this.sideAssignment.GetFirstIncoming(edge.Source);
                zaldaNia.Layout.Graph.Edge firstTopEdge = this.sideAssignment.GetFirstOutgoing(edge.Source);
                // If the edge begins the source's top or bottom fan, only the next neighbour is
                // checked; otherwise only the previous one is.
                return (object)firstBottomEdge == (object)edge || (object)firstTopEdge == (object)edge ? this.NeighborsAllowShortening(str, (zaldaNia.Layout.Graph.Edge)null, next, leftMap) : this.NeighborsAllowShortening(str, pred, (zaldaNia.Layout.Graph.Edge)null, leftMap);
            }
            return this.NeighborsAllowShortening(str, pred, next, leftMap);
        }

        private bool NeighborsAllowShortening(
          string edgeShape,
          zaldaNia.Layout.Graph.Edge prev,
          zaldaNia.Layout.Graph.Edge next,
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> leftMap)
        {
            // A missing or empty shape never allows shortening.
            if (edgeShape == null || edgeShape.Length == 0)
                return false;
            // The numeric codes are ASCII: 94 is '^', 95 is '_', 60 is '<' and 62 is '>'.
            int directon = (int)edgeShape[0];
            if (prev != null)
            {
                string str1 = this.D2wd.GetShape(prev);
                // A neighbour blocks shortening only if it starts with the same direction
                // character. A one-character neighbour always blocks.
                if (str1 != null && str1.Length > 0 && directon == (int)str1[0])
                {
                    if (str1.Length == 1)
                        return false;
                    int preDirection = (int)str1[1];
                    // On the previous side the neighbour's second character must follow the shared
                    // first one: '^' needs '<', '_' needs '>', '<' needs '_' and '>' needs '^'. So
                    // a previous neighbour "^<" next to "^<^<" passes this test.
                    if (directon == 94 && preDirection != 60 || directon == 95 && preDirection != 62 || (directon == 60 && preDirection != 95 || directon == 62 && preDirection != 94))
                        return false;
                    // A two-character neighbour must also be free at its reverse end, as judged by
                    // IsNeighborFree.
                    if (str1.Length == 2 && !this.IsNeighborFree(prev, false, leftMap))
                        return false;
                }
            }
            if (next != null)
            {
                string str1 = this.D2wd.GetShape(next);
                if (str1 != null && str1.Length > 0 && directon == (int)str1[0])
                {
                    if (str1.Length == 1)
                        return false;
                    int nextDir = (int)str1[1];
                    // The next side uses the opposite pairings: '^' needs '>', '_' needs '<', '<'
                    // needs '^' and '>' needs '_'.
                    if (directon == 94 && nextDir != 62 || directon == 95 && nextDir != 60 || (directon == 60 && nextDir != 94 || directon == 62 && nextDir != 95))
                        return false;
                    if (str1.Length == 2 && !this.IsNeighborFree(next, false, leftMap))
                        return false;
                }
            }
            return true;
        }

        private static bool IsLeftTurnStart(
          string pre)
        {
            if (pre.Length < 2)
                return false;
            int preFirDir = (int)pre[0];
            int preSecDir = (int)pre[1];
            // The accepted pairs are "^<", "_>", "<_" and ">^", which are the same pairings
            // required of a previous neighbour.
            return preFirDir == 94 && preSecDir == 60 || (preFirDir == 95 && preSecDir == 62 || preFirDir == 60 && preSecDir == 95) || preFirDir == 62 && preSecDir == 94;
        }

        private bool IsNeighborFree(
          zaldaNia.Layout.Graph.Edge what,
          bool forward,
          zaldaNia.Utils.IMapper<zaldaNia.Layout.Graph.Edge, bool> leftMap)
        {
            zaldaNia.Layout.Graph.Edge edge = forward ? what : this.D2wd.GetReverseEdge(what);
            // With forward false the reverse edge is tested. It is free if its source has a single
            // out-edge or it is not flagged as bending.
            if (edge.Source.OutDegree == 1 || !leftMap[edge])
                return true;
            string k = this.D2wd.GetShape(edge);
            // At sources with more than two out-edges, a shape whose IsLeftTurnStart is true is
            // compared with the cyclic next neighbour and any other shape with the previous one.
            // The edge is free when that neighbour is unshaped or starts with a different
            // character.
            if (k != null && k.Length > 1 && edge.Source.OutDegree > 2)
            {
                int direction = (int)k[0];
                if (IsLeftTurnStart(k))
                {
                    zaldaNia.Layout.Graph.Edge next = this.D2wd.GetPlanarInformation().GetCyclicNextOutEdge(edge);
                    string shape = this.D2wd.GetShape(next);
                    return shape == null || shape[0] != direction;
                }
                zaldaNia.Layout.Graph.Edge pred = this.D2wd.GetPlanarInformation().GetCyclicPreviousOutEdge(edge);
                string shape1 = this.D2wd.GetShape(pred);
                return shape1 == null || shape1[0] != direction;
            }
            // In every other case the answer comes from HasUniqueDirection on the original
            // argument and direction.
            return this.HasUniqueDirection(what, forward);
        }

        /// <summary>
        /// This is true if no other out-edge at the chosen end, other than this edge and its GetReverseEdge
        /// partner, starts with the same direction. Reading [0] throws if the relevant shape is
        /// null or empty, so callers must pass only shaped edges.
        /// </summary>
        private bool HasUniqueDirection(
          zaldaNia.Layout.Graph.Edge edge,
          bool forward)
        {
            zaldaNia.Layout.Graph.Node node = forward ? edge.Source : edge.Target;
            // A single out-edge cannot conflict with anything.
            if (node.OutDegree == 1)
                return true;
            zaldaNia.Layout.Graph.Edge reverse = this.D2wd.GetReverseEdge(edge);
            // The direction is taken from the edge's shape at its source or from the reverse
            // partner's shape at its target, matching the node chosen above.
            char direction = (forward ? this.D2wd.GetShape(edge) : this.D2wd.GetShape(reverse))[0];
            foreach (zaldaNia.Layout.Graph.Edge other in node.OutEdges)
            {
                if ((object)other != (object)edge && (object)other != (object)reverse)
                {
                    string str = this.D2wd.GetShape(other);
                    if (str != null && str.Length > 0 && direction == str[0])
                        return false;
                }
            }
            return true;
        }

        protected void k2jw(
          zaldaNia.Layout.Graph.Edge edge,
          string shape,
          string pattern,
          string replacement)
        {
            // The shape is replaced only when it equals the pattern exactly. UpdateReverseShape is then called,
            // as in the other places that rewrite a shape.
            if (shape.Equals(pattern))
            {
                this.D2wd.SetShape(edge, replacement);
                this.D2wd.UpdateReverseShape(edge);
            }
        }

        private bool AllTurnsMatch(
          int mode,
          string first,
          string second,
          string third,
          string fourth)
        {
            // Any null or too-short shape among the four makes the whole test fail.
            return this.TurnMatches(mode, first) && this.TurnMatches(mode, second) && (this.TurnMatches(mode, third) && this.TurnMatches(mode, fourth));
        }

        private bool TurnMatches(
          int mode,
          string shape)
        {
            if (shape == null || shape.Length < 2)
                return false;
            int firstDirection = (int)shape[0];
            int secondDirection = (int)shape[1];
            // A leading '+' never matches, whatever the mode.
            if (firstDirection == 43)
                return false;
            // The cycle is written twice so that the search for the second character, which starts
            // at the first character's position, can wrap around.
            string str = "^>_<^>_<";
            int start = str.IndexOf((char)firstDirection);
            // For example, "<^" gives start 3 and finds '^' at 4, a distance of 1, which matches
            // mode 1. "_^" gives a distance of 2 and matches neither mode, and a missing second
            // character gives -1, which also fails.
            int num1 = str.IndexOf((char)secondDirection, start);
            int num2 = mode == 1 ? 1 : 3;
            return num1 - start == num2;
        }

        private string CollapseRepeats(string shape)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // previous starts as a space, so a shape whose first character is a direction or '+'
            // always keeps that first character.
            char previous = '\x0020';
            for (int index = 0; index < shape.Length; ++index)
            {
                char current = shape[index];
                // '<' and '>' are always kept, even when repeated; any other character is dropped
                // when it equals the one before it.
                if (current == '>' || current == '<' || current != previous)
                    builder.Append(current);
                previous = current;
            }
            return builder.ToString();
        }
    }
}
