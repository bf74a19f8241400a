/*
 * Reroutes the edges flagged in a bool edge map as bundled curves that follow the tree formed by
 * the graph's other edges. ApplyLayout hides the flagged edges and gives every node a NodeData. It
 * assigns each node a parent from the remaining edges, adds offset dummy nodes, and links them
 * into three parallel parent chains. It then restores the hidden edges and, for each flagged edge,
 * walks the chains to a common node. The centres it passes become a contour that is blended toward
 * a straight line, smoothed, simplified and written as bends. SetReroutedEdges must be called
 * before ApplyLayout, otherwise ApplyLayout returns without changing anything.
 */
namespace W3
{
	using System;
	using System.Collections.Generic;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Geometry;
	using zaldaNia.Utils;
	using zaldaNia.Layout;
	using YList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;
	using Edge = zaldaNia.Layout.Graph.Edge;
	
	/// <summary> The fundamental Splines algorithm, standalone usage is possible, though. </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Not feasible for this class.")]
	internal class BundledSplineRouter : zaldaNia.Layout.ILayoutAlgorithm {
		public BundledSplineRouter() { }
		/// <summary>
		/// Context key from which ApplyLayout reads the EdgeBundling settings; if no value is
		/// registered, ApplyLayout throws InvalidOperationException.
		/// </summary>
		internal static readonly ValueDataKey<EdgeBundling> EdgeBundlingDataKey = bXdP.EXX8;
		/// <summary>
		/// Holds a NodeData for every original node (kind 1) and for every dummy node added during
		/// the run (kind 0); it is created and disposed within a single ApplyLayout call.
		/// </summary>
		private IMapper<zaldaNia.Layout.Graph.Node, BundledSplineRouter.NodeData> nodeData;  // Node -> NodeData
		private LayoutGraph graph;
		/// <summary>
		/// First holds the tree root found among the visible edges; CreateDummyNodes then replaces
		/// it with the dummy created for the parentless node, which is the node CalculateContour
		/// compares against.
		/// </summary>
		private zaldaNia.Layout.Graph.Node rootNode;
		protected EdgeBundling edgeBundling;
		/// <summary>
		/// Dummy nodes created by CreateDummyNodes; RemoveAddedNodes deletes them after the bends
		/// have been written.
		/// </summary>
		private YList addedNodes;  // list of nodes added to the graph
		/// <summary>
		/// Tree edges reachable from the root; CalculateContour uses them to switch the chain
		/// direction.
		/// </summary>
		private HashSet<Edge> rootEdges = null;
		/// <summary>
		/// Set through SetReroutedEdges; while it is null, GetReroutedEdges returns null and
		/// ApplyLayout does nothing.
		/// </summary>
		private IMapper<Edge, bool> reroutedEdgesMap;

		public void ApplyLayout(LayoutGraph layoutGraph) {
			graph = layoutGraph;
			edgeBundling = graph.Context.GetData(EdgeBundlingDataKey);
			if (edgeBundling == null)
				throw new System.InvalidOperationException("No DataProvider holding EdgeBundling instance registered");

			// Collected before anything else, so a run with no flagged edges returns without
			// creating the node map.
			YList<Edge> reroutedEdges = GetReroutedEdges(layoutGraph);
			
			if ((reroutedEdges == null) || (reroutedEdges.Count == 0))
				return;
			nodeData = layoutGraph.CreateNodeDataMap<NodeData>();  // Node -> NodeData
			LayoutGraphHider lgh = new LayoutGraphHider(layoutGraph);
			// The flagged edges are hidden so that the root search, the tree edges and
			// AssignParents only see the edges that stay fixed.
			for (IEnumerator<Edge> it = reroutedEdges.GetEnumerator(); it.MoveNext(); lgh.Hide(it.Current)) ;
			rootEdges = CollectRootEdges(graph);

			// The order matters: parents must exist before CreateDummyNodes decides between the
			// three-dummy case and the root case, and ConnectDummyNodes relies on the bundle nodes
			// that step assigns.
			InitNodeData();
			AssignParents();
			CreateDummyNodes();
			ConnectDummyNodes();
			// The edges are unhidden before routing so that the bends land on the real edges of
			// the graph.
			lgh.UnhideAll();
			RouteEdges(layoutGraph, reroutedEdges);
			RemoveAddedNodes();
			// Curve fitting runs after the dummies are removed, and it runs only on the rerouted
			// edges.
			ApplyCurveFitting(graph, reroutedEdges, 4);
			layoutGraph.DisposeDataMap(nodeData);
		}

		private YList<Edge> GetReroutedEdges(LayoutGraph layoutGraph) {
			if (reroutedEdgesMap == null)
				return null;
			YList<Edge> rerouteEdges = new YList<Edge>();
			// Returns an empty list, not null, when the graph has edges but none of them is
			// flagged true.
			foreach (Edge e in layoutGraph.Edges)
				if (reroutedEdgesMap[e])
					rerouteEdges.Add(e);
			return rerouteEdges;
		}

		private HashSet<Edge> CollectRootEdges(LayoutGraph layoutGraph) {
			// Also stores the root in rootNode, which AssignParents needs to clear the root's
			// parent.
			rootNode = TreeAlgorithms.GetRoot(layoutGraph);
			YList<Edge> edges = TreeAlgorithms.GetTreeEdges(layoutGraph, rootNode);
			rootEdges = new HashSet<Edge>(edges);
			return rootEdges;
		}


		private void RemoveAddedNodes() {
			for (int i = 0; i < addedNodes.Count; i++)
				graph.Remove(addedNodes[i]);
		}

		private void RouteEdges(LayoutGraph layoutGraph, YList<Edge> reroutedEdges) {
			for (IEnumerator<Edge> it = reroutedEdges.GetEnumerator(); it.MoveNext(); ) {
				Edge currentEdge = it.Current;
				// Self-loops are skipped and keep their existing bends.
				if (currentEdge.SelfLoop) continue;

				EdgeBundleDescriptor bundleDescriptor = GetBundleDescriptor(layoutGraph, currentEdge);
				// Old bends and port offsets are cleared, so the new path starts from the node
				// centres.
				currentEdge.ClearBends();
				currentEdge.SourcePortOffset = new PointD(0, 0);
				currentEdge.TargetPortOffset = new PointD(0, 0);
				List<PointD> pts = Interpolate(CalculateContour(currentEdge, edgeBundling.BundlingStrength, bundleDescriptor.ConsiderDirection));
				// The first and last interpolated points are left out, because they correspond to
				// the edge's end points; the inner points become the bends in order.
				for (int j = 1; j < pts.Count - 1; j++) {
					PointD p = pts[j];
					currentEdge.AddBend(p.X, p.Y, null, RelativePosition.After);
				}
			}
		}

		/// <summary>
		/// Builds the chain of dummy-node centres from the source's bundle node up to a common
		/// ancestor and back down to the target's. Dummies of one original node sit 5 units apart,
		/// so different chain directions give parallel tracks. When considerDirection is set the
		/// direction starts as bx6, otherwise as VxC. A root edge turns bx6 into OxB. The chosen
		/// direction decides which sibling dummy each end starts from: bx6 starts the target from
		/// its up dummy; OxB starts the source from its up dummy; VxC starts both from their down
		/// dummies.
		/// </summary>
		private PointD[] CalculateContour(Edge rerouted, double bundlingStrength, bool considerDirection) {
			zaldaNia.Layout.Graph.Node s = rerouted.Source;
			zaldaNia.Layout.Graph.Node t = rerouted.Target;
			zaldaNia.Layout.Graph.Node S = GetData(s).GetBundleNode();
			zaldaNia.Layout.Graph.Node T = GetData(t).GetBundleNode();
			ChainDirection dir = (considerDirection ? ChainDirection.bx6 : ChainDirection.VxC);
			if (rootEdges.Contains(rerouted)) {
				if (dir == ChainDirection.bx6) dir = ChainDirection.OxB;
				else dir = ChainDirection.VxC;
			}

			if (dir == ChainDirection.bx6) {
				T = GetData(T).GetUp();
			} else if (dir == ChainDirection.OxB) {
				S = GetData(S).GetUp();
			} else {
				T = GetData(T).GetDown();
				S = GetData(S).GetDown();
			}

			// P is the node where the walks from S and T meet; GetSequence depends on P being
			// reachable from both S and T along the chosen directions.
			zaldaNia.Layout.Graph.Node P = FindCommonNode(S, T, dir);
			YList seq1 = GetSequence(S, P, ((dir == ChainDirection.bx6) ? ChainDirection.bx6 : ChainDirection.VxC));
			// In the bx6 case, T's walk runs along the up chain, so it has to stop at P's up
			// sibling unless P is the root dummy, whose up link points back to itself.
			YList seq2 = GetSequence(T, ((dir == ChainDirection.bx6 && !object.ReferenceEquals(P, rootNode)) ? GetData(P).GetUp() : P), ((dir == ChainDirection.bx6) ? ChainDirection.OxB : ChainDirection.VxC));

			HashSet<zaldaNia.Layout.Graph.Node> set = new HashSet<zaldaNia.Layout.Graph.Node>(seq1);
			zaldaNia.Layout.Graph.Node[] seq2Nodes = seq2.ToArray();
			// Walks seq2 backwards from the meeting end toward T and appends its nodes. A node is
			// skipped when its up sibling is already in seq1, which avoids retracing a node that
			// seq1 passed through on its sibling chain.
			for (int i = seq2Nodes.Length - 1; i >= 0; i--) {
				zaldaNia.Layout.Graph.Node nd = seq2Nodes[i];
				BundledSplineRouter.NodeData data = GetData(nd);
				if (!set.Contains(data.GetUp())) seq1.Add(nd);
			}


			var pointSeq = new List<PointD>();
			for (int i = 0; i < seq1.Count; i++) {
				zaldaNia.Layout.Graph.Node node = seq1[i];
				pointSeq.Add(node.Layout.Center);
			}

			// The resulting point list runs from the source end to the target end.
			return Straighten(pointSeq, bundlingStrength);
		}

		private void InitNodeData() {
			for (IEnumerator<zaldaNia.Layout.Graph.Node> it = graph.Nodes.GetEnumerator(); it.MoveNext();) {
				zaldaNia.Layout.Graph.Node nd = it.Current;
				// Kind 1 marks an original node; the dummies are created later with kind 0, which
				// IsDummy relies on.
				BundledSplineRouter.NodeData data = new BundledSplineRouter.NodeData(1);
				nodeData[nd] = data;
			}
		}

		private BundledSplineRouter.NodeData GetData(zaldaNia.Layout.Graph.Node n) {
			return nodeData[n];
		}

		private void SetData(zaldaNia.Layout.Graph.Node n, BundledSplineRouter.NodeData data) {
			nodeData[n] = data;
		}

		/// <summary>
		/// Interpolates a curve through the specified points using the specified tension node positions to
		/// control the precise shape of the resulting curve.
		/// </summary>
		/// <param name="contour">the list of positions to interpolate</param>
		/// <returns>
		/// the contour specified by the nodes whose positions represent the interpolation of the specified contour</returns>
		private static List<PointD> Interpolate(PointD[] contour) {
			return InterpolatePoints(contour, true);
		}

		/// <summary>
		/// Returns an empty list for a connected contour of fewer than 3 points, so RouteEdges then
		/// adds no bends. Exactly 3 points are sampled as a quadratic Bezier curve in steps of
		/// 0.01. Longer contours use a uniform cubic B-spline over a sliding window of 4 control
		/// points. The start point appears three times and the end point is repeated, which pins
		/// the curve to the first and last points.
		/// </summary>
		internal static List<PointD> InterpolatePoints(PointD[] contour, bool connected) {
			List<PointD> v = new List<PointD>();

			if (connected && contour.Length < 3) return v;

			int max = contour.Length;
			if (max == 3) {
				PointD p = CalculateBezierPoint(contour, 0);
				v.Add(p);
				for (double t = .01; t <= 1; t += .01) {
					p = CalculateBezierPoint(contour, t);
					v.Add(p);
				}
			} else {
				PointD[] points = new PointD[4];
				for (int j = 0; j < points.Length - 1; j++) {
					points[j] = contour[0];
				}
				PointD cache = points[0];
				PointD? match = null;
				// Produces max + 1 windows, each contributing the previous sample plus 10 samples
				// at t = 0.1 to 1.0. For example, a 4-point contour gives 5 × 11 = 55 points
				// before thinning.
				for (int j = 1; j < contour.Length + 2; j++) {
					if (j < max) {
						points[3] = contour[j];
					} else {
						points[3] = contour[max - 1];
					}
					v.Add(cache);

					for (double t = 1; t <= 10; t++) {
						match = CalculateBSplinePoint(points, t / 10);
						v.Add((PointD)match);
					}
					// The last sample of each window is also the first point added for the next
					// window.
					cache = (PointD) match;
					points[0] = points[1];
					points[1] = points[2];
					points[2] = points[3];
				}
			}

			// Thinning with a distance of 5 is followed by Ramer-Douglas-Peucker simplification
			// with a tolerance of 1 over the whole list.
			v = LayoutGeometry.ThinPoints(v, 5);
			v = Simplify(v, 0, v.Count - 1, 1f);
			return v;
		}

		/// <summary>
		/// Calculates a point on the underlying approximation curve for a  given t in [0,1].
		/// </summary>
		/// <param name="points">the control points for the curve</param>
		/// <param name="t">the t value in [0,1]</param>
		private static PointD CalculateBSplinePoint(PointD[] points, double t) {
			// Computes [t³ t² t 1] · M · P / 6 for the uniform cubic B-spline. At t = 1 the
			// weights are (0, 1, 4, 1), giving (P1 + 4·P2 + P3) / 6. So the first window, with
			// three copies of c0 and then c1, ends at (5·c0 + c1) / 6.
			double[][] tMatrix = new double[][] { new double[] { Math.Pow(t, 3), Math.Pow(t, 2), t, 1 } };
			double[][] mMatrix = new double[][] {
				new double[] {-1, 3, -3, 1},
				new double[] {3, -6, 3, 0},
				new double[] {-3, 0, 3, 0},
				new double[] {1, 4, 1, 0}
			};
			mMatrix = Multiply(tMatrix, mMatrix);

			double[][] xMatrix = new double[][] { new double[] { points[0].X }, new double[] { points[1].X }, new double[] { points[2].X }, new double[] { points[3].X } };
			double[][] yMatrix = new double[][] { new double[] { points[0].Y }, new double[] { points[1].Y }, new double[] { points[2].Y }, new double[] { points[3].Y } };

			double xA = Multiply(mMatrix, xMatrix)[0][0] / 6;
			double yA = Multiply(mMatrix, yMatrix)[0][0] / 6;
			// The coordinates are cast to int, so every spline point is truncated toward zero to
			// whole units.
			return new PointD((int) xA, (int) yA);
		}

		/// <summary>
		/// Used to calculate points of a quadratic Bezier curve.
		/// </summary>
		private static PointD CalculateBezierPoint(PointD[] points, double t) {
			double x = (((1 - t) * (1 - t)) * points[0].X)+ (2 * (1 - t) * t * points[1].X) + ((t * t) * points[2].X);
			double y = (((1 - t) * (1 - t)) * points[0].Y) + (2 * (1 - t) * t * points[1].Y) + ((t * t) * points[2].Y);
			return new PointD(x, y);
		}

		/// <summary>
		/// Multiplies the two matrices - matrices have to be compatible.
		/// </summary>
		/// <param name="left">the left matrix</param>
		/// <param name="right">the right matrix</param>
		/// <returns>the product of the two matrices</returns>
		private static double[][] Multiply(double[][] left, double[][] right) {
			// The result has as many rows as left and as many columns as right; here that is 1×4
			// times 4×4, then 1×4 times 4×1.
			double[][] result = ArrayOps.NewJaggedArray<double>(left.Length, right[0].Length);
			for (int i = 0; i < left.Length; i++) {
				for (int j = 0; j < right[0].Length; j++) {
					result[i][j] = 0;
					for (int k = 0; k < left[0].Length; k++) {
						result[i][j] += left[i][k] * right[k][j];
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Used by the Ramer-Douglas-Peucker algorithm which uses recursion.
		/// </summary>
		private static List<PointD> Simplify(List<PointD> pointList, int first, int last, float epsilon) {
			float dmax = 0;

			int index = first;
			List<PointD> resultList = new List<PointD>();

			for (int i = index + 1; i < last; ++i) {
				PointD p = pointList[i];
				PointD fst = pointList[first];
				PointD lst = pointList[last];
				float d = (float) p.DistanceToSegment(fst, lst);
				if (d > dmax) {
					index = i;
					dmax = d;
				}
			}

			if (dmax > epsilon) {
				List<PointD> recResults1 = Simplify(pointList, first, index, epsilon);
				List<PointD> recResults2 = Simplify(pointList, index, last, epsilon);
				CollectionOps.AddAll(resultList, recResults1);
				// Removes the split point that ends the first half, because the second half starts
				// with the same point.
				CollectionOps.RemoveLast(resultList);
				CollectionOps.AddAll(resultList, recResults2);

			} else {
				resultList.Add(pointList[first]);
				resultList.Add(pointList[last]);
			}

			return resultList;
		}

		/// <summary>
		/// A node with a parent gets three dummies: out at (−5, −5), middle at (+5, +5) and in at
		/// the node's centre. The out dummy becomes its bundle node, with the middle dummy as up
		/// and the in dummy as down. Each dummy points back to the original node through its bundle
		/// node.
		/// </summary>
		private void CreateDummyNodes() {
			addedNodes = new YList();
			for (IEnumerator<zaldaNia.Layout.Graph.Node> it = ((IEnumerable<zaldaNia.Layout.Graph.Node>)graph.Collect_All_Nodes()).GetEnumerator(); it.MoveNext();) {
				zaldaNia.Layout.Graph.Node rrp = it.Current;
				double cx = rrp.Layout.CenterX;
				double cy = rrp.Layout.CenterY;
				BundledSplineRouter.NodeData data = GetData(rrp);
				if (data.GetParent() != null) // if the node has a parent
				{
					zaldaNia.Layout.Graph.Node fictOut = graph.CreateNode();
					zaldaNia.Layout.Graph.Node fictM = graph.CreateNode();
					zaldaNia.Layout.Graph.Node fictIn = graph.CreateNode();
					addedNodes.Add(fictOut);
					addedNodes.Add(fictM);
					addedNodes.Add(fictIn);

					BundledSplineRouter.NodeData gdOut = new BundledSplineRouter.NodeData(0);
					gdOut.SetUp(fictM);
					gdOut.SetDown(fictIn);
					gdOut.SetBundleNode(rrp);
					data.SetBundleNode(fictOut);
					BundledSplineRouter.NodeData gdM = new BundledSplineRouter.NodeData(0);
					gdM.SetUp(fictOut);
					gdM.SetDown(fictIn);
					gdM.SetBundleNode(rrp);
					BundledSplineRouter.NodeData gdIn = new BundledSplineRouter.NodeData(0);
					gdIn.SetUp(fictIn);
					gdIn.SetDown(fictIn);
					gdIn.SetBundleNode(rrp);
					SetData(fictOut, gdOut);
					SetData(fictM, gdM);
					SetData(fictIn, gdIn);

					double dummySep = 5;
					fictIn.Layout.SetCenter(cx, cy);
					fictOut.Layout.SetCenter(cx - dummySep, cy - dummySep);
					fictM.Layout.SetCenter(cx + dummySep, cy + dummySep);
				} else
				{
					rootNode = graph.CreateNode();
					addedNodes.Add(rootNode);
					BundledSplineRouter.NodeData gdM = new BundledSplineRouter.NodeData(0);
					gdM.SetUp(rootNode);
					gdM.SetDown(rootNode);
					gdM.SetBundleNode(rrp);
					data.SetBundleNode(rootNode);
					SetData(rootNode, gdM);
					rootNode.Layout.SetCenter(cx, cy);
				}
			}
		}

		/// <summary>
		/// Only visible edges are iterated, so the flagged edges do not count here. A target with
		/// several incoming edges keeps the source of the last edge visited.
		/// </summary>
		private void AssignParents() {
			for (IEnumerator<Edge> it = graph.Edges.GetEnumerator(); it.MoveNext(); ) {
				Edge e = it.Current;
				zaldaNia.Layout.Graph.Node s = e.Source;
				zaldaNia.Layout.Graph.Node t = e.Target;
				GetData(t).SetParent(s);
			}

			BundledSplineRouter.NodeData dmData = GetData(rootNode);
			// Clears the parent of the tree root, so CreateDummyNodes gives it the single-dummy
			// treatment even if an edge leads into it.
			dmData.SetParent(null);
		}

		/// <summary>
		/// For every original node with a parent, links its out, middle and in dummies to the
		/// parent's matching dummies. Through the parent links these form three chains: bx6 follows
		/// the middle parent, OxB the up parent and VxC the down parent. Dummies of a parentless
		/// node have no parents set, so every chain ends there. Edges are also created between the
		/// dummies: child to parent on the out and in levels, parent to child on the up level.
		/// </summary>
		private void ConnectDummyNodes() {
			for (IEnumerator<zaldaNia.Layout.Graph.Node> it = graph.Nodes.GetEnumerator(); it.MoveNext();) {
				zaldaNia.Layout.Graph.Node n = it.Current;

				// The node list now includes the dummies, which have no parent of their own and
				// must not be linked.
				if (IsDummy(n)) continue;
				BundledSplineRouter.NodeData data = GetData(n);
				zaldaNia.Layout.Graph.Node f = data.GetParent();
				if (f != null) // if the node has a parent
				{
					zaldaNia.Layout.Graph.Node bmbp = GetData(f).GetBundleNode();
					zaldaNia.Layout.Graph.Node bmbpUp = GetData(bmbp).GetUp();
					zaldaNia.Layout.Graph.Node bmbpDown = GetData(bmbp).GetDown();
					zaldaNia.Layout.Graph.Node bmnd = data.GetBundleNode();
					BundledSplineRouter.NodeData bmndData = GetData(bmnd);
					zaldaNia.Layout.Graph.Node bmndUp = bmndData.GetUp();
					zaldaNia.Layout.Graph.Node bmndDown = bmndData.GetDown();
					bmndData.SetMiddleParent(bmbp);
					GetData(bmndUp).SetUpParent(bmbpUp);
					GetData(bmndDown).SetDownParent(bmbpDown);
					graph.CreateEdge(bmnd, bmbp, null, RelativePosition.After, null, RelativePosition.After);
					graph.CreateEdge(bmbpUp, bmndUp, null, RelativePosition.After,null, RelativePosition.After);
					graph.CreateEdge(bmndDown, bmbpDown, null, RelativePosition.After,  null, RelativePosition.After);
				}
			}
		}

		/// <summary>
		/// For bx6, the start node's middle chain is compared with the end node's up chain; for any
		/// other direction, both down chains are compared. A chain of length 1 means that end is
		/// already a chain end, so it is returned directly. Otherwise the first node of the first
		/// chain that lies on the second chain is returned, or, for bx6, the first node whose up
		/// sibling lies on it. If neither matches, the result is null.
		/// </summary>
		private zaldaNia.Layout.Graph.Node FindCommonNode(zaldaNia.Layout.Graph.Node s, zaldaNia.Layout.Graph.Node t, ChainDirection d) {
			zaldaNia.Layout.Graph.Node p = null;
			YList seq1, seq2;

			if (d == ChainDirection.bx6) {
				seq1 = GetChain(s, ChainDirection.bx6);
				seq2 = GetChain(t, ChainDirection.OxB);
			} else {
				seq1 = GetChain(s, ChainDirection.VxC);
				seq2 = GetChain(t, ChainDirection.VxC);
			}

			HashSet<zaldaNia.Layout.Graph.Node> set = new HashSet<zaldaNia.Layout.Graph.Node>(seq2);

			if (seq1.Count == 1)
				p = s;
			else if (seq2.Count == 1)
				p = t;
			else {
				for (IEnumerator<zaldaNia.Layout.Graph.Node> it = seq1.GetEnumerator(); it.MoveNext();) {
					zaldaNia.Layout.Graph.Node node = it.Current;
					if (d == ChainDirection.bx6) {
						if (set.Contains(GetData(node).GetUp()) || set.Contains(node)) {
							p = node;
							break;
						}
					} else {
						if (set.Contains(node)) {
							p = node;
							break;
						}
					}
				}
			}

			return p;
		}

		private YList GetChain(zaldaNia.Layout.Graph.Node n, ChainDirection d) {
			YList sequence = new YList();
			sequence.Add(n);
			// Follows parent links until a node has none; every chain ends at a dummy whose parent
			// for this direction is unset.
			for (zaldaNia.Layout.Graph.Node predOrSucc = GetNext(n, d); predOrSucc != null; predOrSucc = GetNext(predOrSucc, d))
				sequence.Add(predOrSucc);
			return sequence;
		}

		private zaldaNia.Layout.Graph.Node GetNext(zaldaNia.Layout.Graph.Node n, ChainDirection d) {
			BundledSplineRouter.NodeData data = GetData(n);
			if (d == ChainDirection.bx6) return data.GetMiddleParent();
			else if (d == ChainDirection.OxB) return data.GetUpParent();
			else
				return data.GetDownParent();
		}

		/// <summary>
		/// Collects the nodes from s to t inclusive. It relies on t being reachable from s in
		/// direction d, because the loop only stops once t is reached.
		/// </summary>
		private YList GetSequence(zaldaNia.Layout.Graph.Node s, zaldaNia.Layout.Graph.Node t, ChainDirection d) {
			YList seq = new YList();
			bool found = false;
			zaldaNia.Layout.Graph.Node tmp = s;
			while (!found) {
				seq.Add(tmp);
				if (!tmp.Equals(t))
					tmp = GetNext(tmp, d);
				else
					found = true;
			}
			return seq;
		}

		/// <summary>
		/// Marks the edges whose descriptor asks for Bezier fitting and runs CurveFittingStage once
		/// with that mapping. maxEffort is passed as its maximum error, and the stage is skipped
		/// when no edge asks for fitting.
		/// </summary>
		protected void ApplyCurveFitting(LayoutGraph layoutGraph, ILinkedItemEnumerable<Edge> edges, double maxEffort) {
			IMapper<Edge, bool> edgeIdMap = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
			bool anyBezierFitting = false;
			CurveFittingStage curveFitting = new CurveFittingStage(null);
			curveFitting.MaximumError = maxEffort;
			for (IEnumerator<Edge> it = edges.GetEnumerator(); it.MoveNext();) {
				Edge edge = it.Current;
				if (GetBundleDescriptor(layoutGraph, edge).BezierFitting) {
					edgeIdMap[edge] = true;
					anyBezierFitting = true;
				}
			}
			if (anyBezierFitting) {
				// The mapping is registered only for the duration of this call and is disposed
				// afterwards.
				using (layoutGraph.Context.MapItemData(LayoutKeys.RouteEdgesDataKey, edgeIdMap))
					curveFitting.ApplyLayout(layoutGraph);
			}
		}

		private EdgeBundleDescriptor GetBundleDescriptor(LayoutGraph layoutGraph, Edge e) {
			EdgeBundleDescriptor ebdp = layoutGraph.Context.GetItemData<EdgeBundleDescriptor>(EdgeBundling.EdgeBundleDescriptorDataKey)?[e];
			// Edges without their own descriptor, or graphs without the descriptor map, fall back
			// to a new descriptor built from the default one.
			return ebdp ?? new EdgeBundleDescriptor(edgeBundling.DefaultBundleDescriptor);
		}

		/// <summary> Blends each inner point of a contour with the straight line between its end points.
		/// </summary>
		/// <param name="contour">the list of positions to blend</param>
		/// <param name="bundlingStrength">the weighting between a straighter line
		/// and the interpolated shape<br />
		/// A value between 0.0 and 1.0, which determines the bundlingStrength for each segment.
		/// A value of 0.0 would result in a straight line. The value of 1.0 results in a maximal
		/// bundling desired by the curveTensions.
		/// </param> 
		internal static PointD[] Straighten(List<PointD> contour, double bundlingStrength) {
			PointD[] newpoints = new PointD[contour.Count];

			int lastIndex = contour.Count - 1;
			newpoints[0] = contour[0];
			newpoints[lastIndex] = contour[lastIndex]; //to preserve the original port position
			for (int j = 1; j < lastIndex; j++) {
				PointD p = contour[j];

				// Calculate arc-length parameterized 't' value for current point.
				double x = (bundlingStrength * p.X) + ((1 - bundlingStrength) * (newpoints[0].X + ((double) j / lastIndex) * (newpoints[lastIndex].X - newpoints[0].X)));
				double y = (bundlingStrength * p.Y) + ((1 - bundlingStrength) * (newpoints[0].Y + ((double) j / lastIndex) * (newpoints[lastIndex].Y - newpoints[0].Y)));
				newpoints[j] = new PointD(x, y);
			}
			return newpoints;
		}

		private bool IsDummy(zaldaNia.Layout.Graph.Node n) {
			// Kind 0 is only given to the dummies created during the run; original nodes are
			// created with kind 1.
			return GetData(n) != null && GetData(n).GetKind() == 0;
		}

		internal void SetReroutedEdges(IMapper<Edge, bool> value) {
			reroutedEdgesMap = value;
		}

		/// <summary>
		/// Per-node state for one run. For an original node, the bundle node is its out dummy (or
		/// the root dummy); for a dummy, it is the original node. The up and down fields link a
		/// dummy to its siblings, and the three parent fields form the chains.
		/// </summary>
		internal sealed class NodeData {
			public NodeData(int type) {
				kind = type;
			}

			internal zaldaNia.Layout.Graph.Node GetUp() {
				return up;
			}

			internal void SetUp(zaldaNia.Layout.Graph.Node value) {
				up = value;
			}

			internal void SetDown(zaldaNia.Layout.Graph.Node value) {
				down = value;
			}

			internal zaldaNia.Layout.Graph.Node GetDown() {
				return down;
			}

			internal zaldaNia.Layout.Graph.Node GetDownParent() {
				return downParent;
			}

			internal void SetDownParent(zaldaNia.Layout.Graph.Node value) {
				downParent = value;
			}

			internal zaldaNia.Layout.Graph.Node GetUpParent() {
				return upParent;
			}

			internal void SetUpParent(zaldaNia.Layout.Graph.Node value) {
				upParent = value;
			}

			internal zaldaNia.Layout.Graph.Node GetMiddleParent() {
				return middleParent;
			}

			internal void SetMiddleParent(zaldaNia.Layout.Graph.Node value) {
				middleParent = value;
			}

			internal zaldaNia.Layout.Graph.Node GetParent() {
				return parent;
			}

			internal void SetParent(zaldaNia.Layout.Graph.Node value) {
				parent = value;
			}

			internal zaldaNia.Layout.Graph.Node GetBundleNode() {
				return bundleNode;
			}

			internal void SetBundleNode(zaldaNia.Layout.Graph.Node value) {
				bundleNode = value;
			}

			internal int GetMark() {
				return mark;
			}

			internal void SetMark(int value) {
				mark = value;
			}

			internal int GetKind() {
				return kind;
			}

			private readonly int kind;
			private int mark;
			private zaldaNia.Layout.Graph.Node bundleNode;
			private zaldaNia.Layout.Graph.Node up;
			private zaldaNia.Layout.Graph.Node down;
			private zaldaNia.Layout.Graph.Node middleParent;
			private zaldaNia.Layout.Graph.Node upParent;
			private zaldaNia.Layout.Graph.Node downParent;
			private zaldaNia.Layout.Graph.Node parent;
		}
	}
}
