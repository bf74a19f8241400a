/*
 * Routes each edge of a radially laid out tree as a curve bent along the tree hierarchy.
 * ApplyLayout reads every node's parent from the context and gives each node that has a parent
 * three helper nodes near its center: a counterpart, its twin and a center. The root gets a single
 * shared helper. The helpers are then linked into three parallel parent chains with helper edges.
 * Each edge that was in the graph is routed along those chains through their first common node,
 * pulled toward a straight line by the bundling strength, smoothed into a polyline and written as
 * bends. The helpers are removed afterwards, and edges whose descriptor asks for it get curve
 * fitting; the steps share the per-node data map and helper fields, so they must run in this
 * order.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using zaldaNia.Algorithms;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Radial;
using zaldaNia.Layout.Tree;
using zaldaNia.Geometry;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Routes the edges of a radial tree as bundled curves that follow the paths of the tree hierarchy.
    /// 
    /// 
    /// This routing can be configured to consider the direction of the edges, i.e. ingoing and outgoing edges are bundled separately.
    /// 
    /// </summary>
    internal sealed class RadialEdgeBundler : ILayoutAlgorithm
    {
        /// <summary>The Key to get the used layoutData from the context.</summary>
        internal static readonly ValueDataKey<EdgeBundling> EdgeBundlingDataKey = bXdP.PX7x;
        /// <summary>
        /// Holds a NodeData for every original node (type 1) and every helper node (type 0). It is
        /// read and written only through GetData and SetData, and ApplyLayout disposes it at the
        /// end.
        /// </summary>
        private IMapper<Node, NodeData> nodeData;
        private LayoutGraph layoutGraph;
        /// <summary>
        /// The one helper created for the node without a parent. Its data has no chain parents set,
        /// so every upward walk stops here.
        /// </summary>
        private Node rootDummy;
        private EdgeBundling edgeBundling;
        /// <summary>
        /// Every helper created by CreateDummyNodes, kept so RemoveDummyNodes can take them out
        /// after routing.
        /// </summary>
        private YList<Node> dummyNodes;

        /// <summary>
        /// Applies the layout to the given graph by adding bends to its edges.
        /// 
        /// </summary>
        /// <param name="graph">The graph to which this layout algorithm is applied.</param>
        public void ApplyLayout(LayoutGraph graph)
        {
            layoutGraph = graph;
            edgeBundling = layoutGraph.Context.GetData(EdgeBundlingDataKey);
            // Without the bundling settings there is no strength and no default descriptor, so the
            // method fails before changing the graph.
            if (edgeBundling == null)
            {
                throw new System.InvalidOperationException("No DataProvider holding EdgeBundling instance registered");
            }
            nodeData = graph.CreateNodeDataMap<NodeData>();
            var hider = new LayoutGraphHider(graph);

            // Parents must be stored before helpers are created, and helpers must carry their data
            // before ConnectDummyNodes reads their twin and center links.
            InitNodeData();
            AssignParents();
            CreateDummyNodes();
            ConnectDummyNodes();
            hider.UnhideAll();

            // Routing runs while the helpers still exist, because the control points are helper
            // centers. GetEdgesToRoute leaves out the helper edges.
            RouteEdges(graph, GetEdgesToRoute());
            RemoveDummyNodes();

            // Fitting runs after the helpers are gone, over the remaining edges, with a maximum
            // error of 4.
            ApplyCurveFitting(layoutGraph, graph.Edges, 4);
            graph.DisposeDataMap(nodeData);
        }

        private YList<Edge> GetEdgesToRoute()
        {
            var allEdges = new YList<Edge>();
            foreach (var edge in layoutGraph.Edges)
            {
                // Every helper edge created in ConnectDummyNodes starts at a helper, so this test
                // keeps only the edges that connect original nodes.
                if (!HasDummySource(edge))
                {
                    allEdges.Add(edge);
                }
            }
            return allEdges;
        }

        private bool HasDummySource(Edge e)
        {
            return IsDummy(e.Source);
        }

        private void RemoveDummyNodes()
        {
            for (int i = 0; i < dummyNodes.Count; i++)
            {
                layoutGraph.Remove(dummyNodes[i]);
            }
        }

        private void ApplyCurveFitting(LayoutGraph lg, ILinkedItemEnumerable<Edge> edges, double cfMaximumError)
        {
            var fittingStage = new CurveFittingStage() { MaximumError = cfMaximumError };
            var routingDataMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
            bool needsFitting = false;
            foreach (var edge in edges)
            {
                // Only edges whose descriptor enables Bezier fitting are marked. The stage is
                // skipped when none are marked, and the marks stay registered under
                // RouteEdgesDataKey only while it runs.
                if (GetDescriptor(lg, edge).BezierFitting)
                {
                    routingDataMap[edge] = true;
                    needsFitting = true;
                }
            }
            if (needsFitting)
            {
                using (lg.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, routingDataMap))
                {
                    fittingStage.ApplyLayout(lg);
                }
            }
        }

        private void RouteEdges(LayoutGraph lg, YList<Edge> allEdges)
        {
            foreach (var edge in allEdges)
            {
                var descriptor = GetDescriptor(lg, edge);
                
                edge.ResetPath(true);
                var points = CreateCurvePoints(CalculateControlPoints(edge, edgeBundling.BundlingStrength, descriptor.ConsiderDirection));

                // Only interior curve points become bends, because the first and last are skipped.
                // A curve of two points or fewer adds no bends.
                for (int ind = 1; ind < points.Count - 1; ++ind)
                {
                    var p = points[ind];
                    edge.AddBend(p.X, p.Y);
                }
            }
        }

        /// <summary>
        /// Turns the control polygon into a polyline. Fewer than three control points give an empty
        /// list, and exactly three are sampled as one quadratic Bezier in t steps of 0.01. Four or
        /// more are sampled as a uniform cubic B-spline. The result then goes through
        /// LayoutGeometry.ThinPoints with 5 and ClosenessCut with tolerance 1.
        /// </summary>
        private static List<PointD> CreateCurvePoints(PointD[] Bezier)
        {
            List<PointD> fittedbeziers = new List<PointD>();
            PointD temp;
            int n = Bezier.Length;
            if(Bezier.Length < 3)
            {
                return fittedbeziers;
            }
            if (n == 3)
            {
                temp = EvaluateQuadraticBezier(Bezier, 0);
                fittedbeziers.Add(temp);
                for (double t = 0.01; t <= 1; t += 0.01)
                {
                    temp = EvaluateQuadraticBezier(Bezier, t);
                    fittedbeziers.Add(temp);
                }
            }

            else
            {
                // The four-point window starts with the first control point three times. At t = 0
                // the weights 1, 4, 1 over 6 then give exactly that point, so the curve begins on
                // it.
                PointD[] diag = new PointD[4];
                for (int i = 0; i < diag.Length - 1; i++)
                {
                    diag[i] = Bezier[0];
                }
                PointD last_point = diag[0];
                PointD? new_point = null;
                // The window slides n + 1 times, and once i reaches n the last control point is
                // repeated. At t = 1 the weights are 0, 1, 4, 1 over 6, so the final window
                // P(n-2), P(n-1), P(n-1), P(n-1) ends exactly on the last point. For n = 4 the
                // windows are P0P0P0P1, P0P0P1P2, P0P1P2P3, P1P2P3P3 and P2P3P3P3.
                for (int i = 1; i < Bezier.Length + 2; i++)
                {
                    if (i < n)
                        diag[3] = Bezier[i];
                    else
                        diag[3] = Bezier[n - 1];
                    fittedbeziers.Add(last_point);
                    for (double t = 1; t <= 10; t += 1)
                    {
                        new_point = EvaluateBSpline(diag, t / 10);
                        fittedbeziers.Add((PointD)new_point);
                    }
                    last_point = (PointD)new_point;
                    diag[0] = diag[1];
                    diag[1] = diag[2];
                    diag[2] = diag[3];
                }
            }
            fittedbeziers = LayoutGeometry.ThinPoints(fittedbeziers, 5);
            return ClosenessCut(fittedbeziers, 0, fittedbeziers.Count - 1, (float)1);
        }
        /// <summary>
        /// Evaluates one uniform cubic B-spline segment. The row [t³, t², t, 1] times the basis
        /// matrix gives four weights, which are applied to the x and y columns and divided by 6.
        /// The coordinates are truncated to whole numbers, so 12.9 becomes 12.
        /// </summary>
        private static PointD EvaluateBSpline(PointD[] Bezier, double t)
        {
            var T = new double[][] { new double[] { Math.Pow(t, 3), Math.Pow(t, 2), t, 1 } };
            var Mb = new double[][]{
                new double[]{-1,3,-3,1},
                new double[]{3,-6,3,0},
                new double[]{-3,0,3,0},
                new double[]{1,4,1,0}
            };
            Mb = Multiply(T, Mb);
            double[][] x = new double[][]{
                new double[]{Bezier[0].X},
                new double[]{Bezier[1].X},
                new double[]{Bezier[2].X},
                new double[]{Bezier[3].X}
            };
            double[][] y = new double[][]{
                new double[]{Bezier[0].Y},
                new double[]{Bezier[1].Y},
                new double[]{Bezier[2].Y},
                new double[]{Bezier[3].Y}
            };
            double X, Y;
            X = Multiply(Mb, x)[0][0] / 6;

            Y = Multiply(Mb, y)[0][0] / 6;
            return new PointD((int)X, (int)Y);
        }
        /// <summary>
        /// Returns Bezier[0] at t = 0 and Bezier[2] at t = 1. The middle point pulls the curve
        /// toward itself but does not lie on it.
        /// </summary>
        private static PointD EvaluateQuadraticBezier(PointD[] Bezier, double t)
        {
            double x = Math.Pow(1 - t, 2) * Bezier[0].X + 2 * (1 - t) * t * Bezier[1].X + Math.Pow(t, 2) * Bezier[2].X;
            double y = Math.Pow(1 - t, 2) * Bezier[0].Y + 2 * (1 - t) * t * Bezier[1].Y + Math.Pow(t, 2) * Bezier[2].Y;
            return new PointD(x, y);
        }
        /// <summary>
        /// Plain matrix product with A.Length rows and B[0].Length columns, using A's row length as
        /// the inner size. Here a 1x4 row times a 4x4 matrix gives 1x4, and 1x4 times 4x1 gives
        /// 1x1.
        /// </summary>
        private static double[][] Multiply(double[][] A, double[][] B)
        {
            double[][] result = ArrayOps.NewJaggedArray<double>(A.Length, B[0].Length);
            for (int i = 0; i < A.Length; i++)
            {
                for (int j = 0; j < B[0].Length; j++)
                {
                    result[i][j] = 0;
                    for (int k = 0; k < A[0].Length; k++)
                    {
                        result[i][j] += A[i][k] * B[k][j];
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Ramer–Douglas–Peucker simplification between the indices first and last. The point
        /// farthest from the segment joining them is kept, and both halves are simplified
        /// recursively when its distance exceeds d; otherwise only the two ends remain. With d = 1,
        /// the points (0,0), (5,0.5), (10,0) reduce to the two ends, while (5,3) in the middle
        /// would be kept.
        /// </summary>
        private static List<PointD> ClosenessCut(List<PointD> fittedbeziers, int first, int last, float d)
        {
            float max_d = 0;
            int maxi = first;
            List<PointD> result = new List<PointD>();
            for (int i = maxi + 1; i < last; i++)
            {
                PointD p = fittedbeziers[i];
                PointD p1 = fittedbeziers[first];
                PointD p2 = fittedbeziers[last];

                float distance = (float)p.DistanceToSegment(p1, p2);

                // Only a strictly larger distance replaces maxi, so on ties the earlier point
                // splits the range.
                if (distance > max_d)
                {

                    maxi = i;

                    max_d = distance;

                }
            }
            if (max_d > d)
            {
                List<PointD> list1 = ClosenessCut(fittedbeziers, first, maxi, d);
                List<PointD> list2 = ClosenessCut(fittedbeziers, maxi, last, d);
                CollectionOps.AddAll(result, list1);
                // The split point ends list1 and also starts list2, so one copy is dropped before
                // the lists are joined.
                CollectionOps.RemoveLast(result);
                CollectionOps.AddAll(result, list2);
            }
            else
            {
                result.Add(fittedbeziers[first]);
                result.Add(fittedbeziers[last]);
            }
            return result;
        }

        /// <summary>
        /// Builds one edge's control polygon from helper centers along a path through the
        /// hierarchy. With direction, the path climbs the source's counterpart chain through out
        /// parents and comes down the target's twin chain through in parents. Without direction,
        /// both ends use center helpers and center parents. zoom is the bundling strength applied
        /// at the end.
        /// </summary>
        private PointD[] CalculateControlPoints(Edge e, double zoom, bool considerDirection)
        {
            var sourceNode = e.Source;
            var targetNode = e.Target;

            var fromNode = GetData(sourceNode).GetCounterpart();
            var toNode = GetData(targetNode).GetCounterpart();

            var ocl = considerDirection ? ChainDirection.bx6 : ChainDirection.VxC;
            if (ocl == ChainDirection.bx6)
            {
                // In directed mode the target end is the twin of the target's counterpart, so
                // incoming routes run along the twin chain instead of the counterpart chain.
                toNode = GetData(toNode).GetTwin();
            }
            else
            {
                toNode = GetData(toNode).GetCenter();
                fromNode = GetData(fromNode).GetCenter();
            }
            var commonSection = FindCommonAncestor(fromNode, toNode, ocl);

            YList<Node> path = null;
            if (commonSection == null)
            {
                // With no common node, the path is the source's whole chain followed by the
                // target's whole chain in reverse, ending at the target end.
                path = GetPathToRoot(fromNode, ocl == ChainDirection.bx6 ? ChainDirection.bx6 : ChainDirection.VxC);
                var reversePath = GetPathToRoot(toNode, ocl == ChainDirection.bx6 ? ChainDirection.OxB : ChainDirection.VxC).ToArray();
                for (int ind = reversePath.Length - 1; ind >= 0; --ind)
                {
                    path.Add(reversePath[ind]);
                }
            }
            else
            {
                if (commonSection != toNode && commonSection != GetData(toNode).GetTwin())
                {
                    // Source side: from the source end up to the common node, inclusive.
                    path = GetPath(fromNode, commonSection,
                        ocl == ChainDirection.bx6 ? ChainDirection.bx6 : ChainDirection.VxC);
                }
                if (commonSection != fromNode && commonSection != GetData(fromNode).GetTwin())
                {
                    // Target side: in directed mode the target climbs the twin chain, so it stops
                    // at the common node's twin. The shared root helper is the exception, because
                    // it is its own twin.
                    var path2 = GetPath(toNode, (ocl == ChainDirection.bx6 && commonSection != rootDummy) ? nodeData[commonSection].GetTwin() : commonSection,
                            ocl == ChainDirection.bx6 ? ChainDirection.OxB : ChainDirection.VxC);
                    if (path == null)
                    {
                        path = new YList<Node>();
                    }
                    var set = new System.Collections.Generic.HashSet<Node>(path);
                    var reversepath2 = path2.ToArray();
                    for (int ind = reversepath2.Length - 1; ind >= 0; --ind)
                    {
                        Node current = reversepath2[ind];
                        var data = GetData(current);
                        // A node is skipped when its twin is already on the path. The target
                        // side's top node is the twin of the source side's top node, or the same
                        // node without direction, so the turning point appears once. For example,
                        // A-B-C with C common plus reversed C'-E-F gives A-B-C-E-F.
                        if (!set.Contains(data.GetTwin()))
                        {
                            path.Add(current);
                        }
                    }
                }
            }
            var routePointList = new List<PointD>();

            for (int i = 0; i < path.Count; i++)
            {
                Node g = path[i];
                routePointList.Add(g.Layout.Center);
            }
            return ApplyBundlingStrength(routePointList, zoom);
        }

        /// <summary>
        /// Returns the first node, walking up from the source, that the target's chain also
        /// reaches. In directed mode a node also matches when its twin is on the target chain. A
        /// chain of length one means that end has no parent, and that end is returned directly. The
        /// result is null when the chains share no node.
        /// </summary>
        private Node FindCommonAncestor(Node source, Node target, ChainDirection bundleType)
        {
            Node result = null;
            YList<Node> sourcePath;
            YList<Node> targetPath;
            if (bundleType == ChainDirection.bx6)
            {
                sourcePath = GetPathToRoot(source, ChainDirection.bx6);
                targetPath = GetPathToRoot(target, ChainDirection.OxB);
            }
            else
            {
                sourcePath = GetPathToRoot(source, ChainDirection.VxC);
                targetPath = GetPathToRoot(target, ChainDirection.VxC);
            }

            var targetSet = new System.Collections.Generic.HashSet<Node>(targetPath);
            if (sourcePath.Count == 1)
            {
                result = source;
            }
            else if (targetPath.Count == 1)
            {
                result = target;
            }
            else
            {
                foreach (var current in sourcePath)
                {
                    if (bundleType == ChainDirection.bx6)
                    {
                        if (!targetSet.Contains(GetData(current).GetTwin()) && !targetSet.Contains(current))
                        {
                            continue;
                        }

                        result = current;
                        break;
                    }

                    if (targetSet.Contains(current))
                    {
                        result = current;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns n followed by its ancestors of the chosen kind. It stops at the first node whose
        /// parent of that kind is null, such as the root helper.
        /// </summary>
        private YList<Node> GetPathToRoot(Node n, ChainDirection ocl)
        {
            var result = new YList<Node>();
            result.Add(n);
            for (Node na = GetBundleParent(n, ocl); na != null; na = GetBundleParent(na, ocl))
            {
                result.Add(na);
            }
            return result;
        }

        /// <summary>
        /// The same upward walk, stopping at ta inclusive. ta must lie on the chain of sa for the
        /// loop to end.
        /// </summary>
        private YList<Node> GetPath(Node sa, Node ta, ChainDirection ocl)
        {
            var result = new YList<Node>();
            bool goal = false;
            var current = sa;
            while (!goal)
            {
                result.Add(current);
                if (!current.Equals(ta))
                {
                    current = GetBundleParent(current, ocl);
                }
                else
                {
                    goal = true;
                }
            }
            return result;
        }

        private Node GetBundleParent(Node n, ChainDirection ocl)
        {
            // bx6 follows out parents along the counterpart chain, OxB follows in parents along
            // the twin chain, and any other value follows center parents.
            NodeData nd = this.GetData(n);
            if (ocl == ChainDirection.bx6)
            {
                return nd.GetOutParent();
            }
            if (ocl == ChainDirection.OxB)
            {
                return nd.GetInParent();
            }
            return nd.GetCenterParent();
        }

        private EdgeBundleDescriptor GetDescriptor(LayoutGraph lg, Edge edge)
        {
            // Uses the per-edge descriptor when a map is registered and holds one for the edge.
            // Otherwise a new descriptor is built from the default, so the default instance itself
            // is never handed out.
            var descriptor = lg.Context.GetItemData(EdgeBundling.EdgeBundleDescriptorDataKey)?[edge];
            return descriptor ?? new EdgeBundleDescriptor(edgeBundling.DefaultBundleDescriptor);
        }

        /// <summary>
        /// Keeps both end points and blends each interior point with the straight-line point at
        /// fraction i/k: z = 1 keeps the tree path and z = 0 flattens it. For example, from (0,0)
        /// to (100,0) with k = 2 and z = 0.5, the point (50,40) becomes (50,20).
        /// </summary>
        private static PointD[] ApplyBundlingStrength(List<PointD> NodePos_List, double z)
        {
            var result = new PointD[NodePos_List.Count];

            int k = NodePos_List.Count - 1;

            result[0] = NodePos_List[0];
            result[k] = NodePos_List[k];

            for (int i = 1; i < k; i++)
            {
                var c = NodePos_List[i];
                double x = (z) * c.X + (1 - z) * (result[0].X + (double)i / k * (result[k].X - result[0].X));
                double y = (z) * c.Y + (1 - z) * (result[0].Y + (double)i / k * (result[k].Y - result[0].Y));
                result[i] = new PointD(x, y);
            }

            return result;
        }

        private bool IsDummy(Node v)
        {
            // Helpers are created with type 0 and original nodes with type 1. A node with no data
            // counts as original.
            return GetData(v) != null && GetData(v).GetNodeType() == 0;
        }

        /// <summary>
        /// For each original node with a parent, links its helpers to the parent's matching
        /// helpers. The counterpart gets the parent's counterpart as out parent, the twin gets the
        /// parent's twin as in parent, and the center gets the parent's center as center parent.
        /// The helper edges run child to parent on the counterpart and center chains and parent to
        /// child on the twin chain. Under the root, all three parent links lead to the one root
        /// helper.
        /// </summary>
        private void ConnectDummyNodes()
        {
            foreach (Node node in layoutGraph.Nodes)
            {
                if (!IsDummy(node))
                {
                    var data = GetData(node);
                    var data_model = data.GetParent();
                    if (data_model != null)
                    {
                        var parent = GetData(data_model).GetCounterpart();
                        var pp = GetData(parent).GetTwin();
                        var pn = GetData(parent).GetCenter();
                        var leaf = data.GetCounterpart();
                        var data_leaf = GetData(leaf);
                        var p_leaf = data_leaf.GetTwin();
                        var n_leaf = data_leaf.GetCenter();
                        data_leaf.SetOutParent(parent);
                        GetData(p_leaf).SetInParent(pp);
                        GetData(n_leaf).SetCenterParent(pn);
                        layoutGraph.CreateEdge(leaf, parent);
                        layoutGraph.CreateEdge(pp, p_leaf);
                        layoutGraph.CreateEdge(n_leaf, pn);
                    }
                }
            }
        }

        /// <summary>
        /// A node with a parent gets three helpers: h at (cx − 5, cy − 5), n2 at (cx + 5, cy + 5)
        /// and m at the node's center. h and n2 are twins of each other and m is its own twin; all
        /// three have m as center and point back to the original, whose counterpart becomes h. For
        /// example, a node centered at (100, 50) gets helpers at (95, 45), (105, 55) and (100, 50).
        /// A node without a parent gets one helper at its center that is its own twin and center.
        /// </summary>
        private void CreateDummyNodes()
        {
            dummyNodes = new YList<Node>();
            foreach (Node n in layoutGraph.Collect_All_Nodes())
            {
                var cx = n.Layout.CenterX;
                var cy = n.Layout.CenterY;

                var nData = GetData(n);
                if (nData.GetParent() != null)
                {
                    var h = layoutGraph.CreateNode();
                    var n2 = layoutGraph.CreateNode();
                    var m = layoutGraph.CreateNode();
                    dummyNodes.Add(h);
                    dummyNodes.Add(n2);
                    dummyNodes.Add(m);
                    var h_data = new NodeData(0);
                    h_data.SetTwin(n2);
                    h_data.SetCenter(m);
                    h_data.SetCounterpart(n);
                    nData.SetCounterpart(h);
                    var m_data = new NodeData(0);
                    m_data.SetTwin(h);
                    m_data.SetCenter(m);
                    m_data.SetCounterpart(n);

                    var n_data = new NodeData(0);
                    n_data.SetTwin(m);
                    n_data.SetCenter(m);
                    n_data.SetCounterpart(n);

                    SetData(h, h_data);
                    SetData(n2, m_data);
                    SetData(m, n_data);
                    double r = 5;

                    m.Layout.SetCenter(cx, cy);
                    h.Layout.SetCenter(cx - r, cy - r);
                    n2.Layout.SetCenter(cx + r, cy + r);
                }
                else
                {
                    rootDummy = layoutGraph.CreateNode();
                    dummyNodes.Add(rootDummy);
                    var data = new NodeData(0);
                    data.SetTwin(rootDummy);
                    data.SetCenter(rootDummy);
                    data.SetCounterpart(n);
                    nData.SetCounterpart(rootDummy);

                    SetData(rootDummy, data);
                    rootDummy.Layout.SetCenter(cx, cy);
                }
            }
        }

        private void InitNodeData()
        {
            foreach (Node n in layoutGraph.Nodes)
            {
                var nd = new NodeData(1);
                nodeData[n] = nd;
            }
        }

        private void AssignParents()
        {
            // Takes each node's parent from the map registered under RadialLayout.wWB7. A null
            // entry makes CreateDummyNodes treat that node as the root.
            IMapper<Node, Node> par = layoutGraph.Context.GetItemData(RadialLayout.wWB7);
            foreach (Node n in layoutGraph.Nodes)
            {
                GetData(n).SetParent(par[n]);
            }
        }

        private NodeData GetData(Node v)
        {
            return nodeData[v];
        }

        private void SetData(Node v, NodeData data)
        {
            nodeData[v] = data;
        }

        /// <summary>
        /// Per-node record that links an original node to its helpers, and each helper to its
        /// partners and to its parents in the three chains. Fields that are never set stay null.
        /// </summary>
        internal sealed class NodeData
        {
            private readonly int nodeType;
            private int mark;
            /// <summary>
            /// For an original node this is its counterpart helper or the root helper; for a helper
            /// it is the original node.
            /// </summary>
            private Node counterpart;
            /// <summary>
            /// Pairs the counterpart and the twin helper with each other; center helpers and the
            /// root helper point to themselves.
            /// </summary>
            private Node twin;
            private Node center;
            private Node outParent;
            private Node inParent;
            private Node centerParent;
            /// <summary>
            /// The original tree parent, set only for original nodes by AssignParents.
            /// </summary>
            private Node parent;

            public NodeData(int nodeType)
            {
                this.nodeType = nodeType;
            }

            internal Node GetTwin()
            {
                return twin;
            }

            internal void SetTwin(Node v)
            {
                twin = v;
            }

            internal void SetCenter(Node v)
            {
                center = v;
            }

            internal Node GetCenter()
            {
                return center;
            }

            internal Node GetCenterParent()
            {
                return centerParent;
            }

            internal void SetCenterParent(Node v)
            {
                centerParent = v;
            }

            internal Node GetInParent()
            {
                return inParent;
            }

            internal void SetInParent(Node v)
            {
                inParent = v;
            }

            internal Node GetOutParent()
            {
                return outParent;
            }

            internal void SetOutParent(Node v)
            {
                outParent = v;
            }

            internal Node GetParent()
            {
                return parent;
            }

            internal void SetParent(Node v)
            {
                parent = v;
            }

            internal Node GetCounterpart()
            {
                return counterpart;
            }

            internal void SetCounterpart(Node v)
            {
                counterpart = v;
            }

            internal int GetMark()
            {
                return mark;
            }

            internal void SetMark(int value)
            {
                mark = value;
            }

            internal int GetNodeType()
            {
                return nodeType;
            }
        }
    }
}
