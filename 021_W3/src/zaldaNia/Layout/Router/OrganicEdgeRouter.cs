/*
 * Routes edges as chains of movable points that are pulled toward their neighbours and pushed away
 * from circular node obstacles, then writes the inner points back as bends. ApplyLayoutImpl runs
 * the whole pass: it can enlarge nodes, merge nodes that share a center, build the obstacle grid,
 * and route each selected edge with RouteEdge. Routes that turn too sharply are reset, merged
 * nodes are split apart again, self-loops get rounded routes, and node sizes are restored.
 * RouteEdge subdivides a chain, then repeats force steps (CalcBendrepulsions, BendTarget,
 * moveBend, BendInc) while the spacing halves, and DeleteStraightBends thins the result. The grid,
 * the chain, the point pool, the current end-node indices and a temporarily scaled
 * minimumNodeDistance are shared fields, so InitObstacles must run before any RouteEdge call, and
 * FinalizeMIS only after the last one.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Algorithms;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using Vector2d = W3.Vector2D;

namespace zaldaNia.Layout.Router
{
	/// <summary>
	/// Edge router that produces organically routed edges.
	/// </summary>
	public partial class OrganicEdgeRouter : LayoutStageBase
	{
		#region Attributes

		/// <summary>
		/// Padding added to every obstacle radius and the base spacing for subdivision; RouteEdge
		/// scales it temporarily and restores it before returning.
		/// </summary>
		double minimumNodeDistance = 10;

		/// <summary>
		/// When true, nodes with identical centers are merged before routing, crowded obstacles are
		/// shrunk, and existing bends close to the previously kept point are dropped.
		/// </summary>
		bool allowEdgeNodeOverlaps = true;

		/// <summary>
		/// Created without a core layout; ApplyLayoutImpl links it in front of this router at run
		/// time.
		/// </summary>
		readonly PortPlacementStage portPlacementStage = new PortPlacementStage(null);

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new instance of <see cref="OrganicEdgeRouter"/>.
		/// </summary>
		/// <param name="coreLayout">The layout algorithm to be executed before this stage.</param>
		public OrganicEdgeRouter([CanBeNull] ILayoutAlgorithm coreLayout = null) : base(coreLayout) {}

		/// <summary>
		/// Gets or sets whether edges might overlap nodes.
		/// </summary>
		public bool AllowEdgeNodeOverlaps {
			get { return allowEdgeNodeOverlaps; }
			set { allowEdgeNodeOverlaps = value; }
		}

		/// <summary>
		/// When true, ApplyLayoutImpl enlarges and separates nodes before routing and restores
		/// their sizes afterwards, so the nodes keep their new centers.
		/// </summary>
		bool allowMovingNodes;

		/// <summary>
		/// Gets or sets whether this stage is allowed to slightly move the layouts of nodes to improve the routing.
		/// </summary>
		public bool AllowMovingNodes {
			get { return allowMovingNodes; }
			set { allowMovingNodes = value; }
		}

		/// <summary>
		/// Gets the port placement stage used by this router.
		/// </summary>
		[NotNull]
		public PortPlacementStage PortPlacementStage {
			get { return portPlacementStage; }
		}

		/// <summary>
		/// Tells the first entry of ApplyLayoutImpl apart from the later entry that does the
		/// routing; the flag is cleared again before any routing starts.
		/// </summary>
		bool isCreatingCore;

		/// <summary>
		///  Template method that calculates and applies an organic routing for the edges of the given graph.
		/// </summary>
		protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) {
			// On the first entry the method passes itself to LayoutStageStack together with the
			// port placement stage and returns; only an entry with the flag already set goes on to
			// route.
			if (!isCreatingCore) {
				isCreatingCore = true;
				LayoutStageStack.LinkCoreLayouts(new[] {PortPlacementStage}, ApplyLayoutImpl).ApplyLayout(graph);
				return;
			}
			isCreatingCore = false;
			PreparePortPlacementStage(graph);
			// A null mapper means no selection was registered, and every edge is routed.
			var routeEdges = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
			if (!ShouldRoute(graph, routeEdges)) {
				return;
			}

			// Stored in a field because the obstacle setup and force loops poll it for aborts
			// through checkAbortTime.
			cancelable = graph.Context.LayoutAbortController;
			// Returns the original sizes, or null when nodes may not move; the final loop uses
			// null to skip restoring.
			IMapper<Node, SizeD> sizes = AllowMovingNodes ? MakeSelfLoopNodesBigger(graph, MinimumDistance) : null;

			// Prepare and Restore enclose the whole routing, so any graph change made by the
			// substitution stage is present while edges are routed.
			var bsub = new BendSubstitutionStageImpl();
			if (KeepExistingBends) {
				bsub.AdoptAffectedEdges = true;
				bsub.PrepareGraph(graph);
			}
			LayoutGraphHider hider = new LayoutGraphHider(graph);
			IMapper<Edge, Edge> edgesToHiddenEdges = graph.CreateEdgeDataMap<Edge>();
			YList<Node> newNodes = null;
			// Merging has to happen before InitObstacles, so nodes stacked on the same center
			// become a single obstacle and a single edge end.
			if (AllowEdgeNodeOverlaps) {
				newNodes = MergeParallelEdgeGroups(graph, edgesToHiddenEdges, hider);
			}

			obstacles = new List<obstacle>(graph.Nodes.Count);

			InitObstacles(graph);

			// phase 1: route all edges
			foreach (Edge edge in graph.Edges) {
				// Without ConsiderExistingBends, old bends are cleared so the chain starts
				// straight from port to port; with it, RouteEdge seeds the chain with them.
				if (routeEdges == null || routeEdges[edge]) {
					if (!ConsiderExistingBends) {
						edge.ResetPath(true);
					}
					RouteEdge(edge);

					// The route is dropped if two consecutive segments turn by more than 90
					// degrees; see HasNonPlanarSegments.
					if (HasNonPlanarSegments(LayoutGraphHelper.GetPointsInclPorts(edge))) {
						edge.ResetPath(true);
					}
				}
			}

			// Frees the grid and point lists, which no later step reads.
			FinalizeMIS();

			// phase 1.5: undo parallel edge group merging and remove the substitute nodes
			if (AllowEdgeNodeOverlaps) {
				// Runs before the self-loop phase, so self-loops see the original nodes again
				// rather than the helpers.
				SplitUpMerged(newNodes, graph, edgesToHiddenEdges, hider);
			}

			// Safe only after SplitUpMerged, which is the last reader of the map.
			graph.DisposeDataMap(edgesToHiddenEdges);

			// phase 2: handle self-loops
			SelfLoopRouter selfLoopRouter = new SelfLoopRouter(null);
			// Self-loops are not routed by the force method, because their source and target
			// obstacles are skipped; this router handles them.
			selfLoopRouter.RoutingStyle = SelfLoopRoutingStyle.Rounded;
			// Passes the same edge selection to the self-loop router and removes the key
			// afterwards, so it does not reach later stages.
			if (routeEdges != null) {
				graph.Context.AddItemData(SelfLoopRouter.SelfLoopScopeDataKey, routeEdges);
			}
			((ILayoutAlgorithm) selfLoopRouter).ApplyLayout(graph);
			if (routeEdges != null) {
				graph.Context.Remove<bool>(SelfLoopRouter.SelfLoopScopeDataKey);
			}

			if (KeepExistingBends) {
				bsub.RestoreGraph(graph);
			}

			// Puts back the original size while keeping the center, which the overlap removal may
			// have moved.
			if (sizes != null) {
				foreach (Node node in graph.Nodes) {
					PointD center = node.Layout.Center;
					node.Layout.Size = sizes[node];
					node.Layout.Center = center;
				}
			}
		}

		/// <summary>
		/// False on an empty graph or when the mapper selects no edge, so no obstacle setup happens
		/// in those cases.
		/// </summary>
		private bool ShouldRoute(LayoutGraph layoutGraph, IMapper<Edge, bool> routeEdges) {
			if (layoutGraph.Edges.Count == 0) {
				return false;
			}
			if (routeEdges == null) {
				return true;
			}
			foreach (Edge e in layoutGraph.Edges) {
				if (routeEdges[e]) {
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Checks each run of three consecutive points. Example: (0,0),(10,0),(0,0) gives opposite
		/// vectors, an angle of 180, and returns true. A polyline of two points or fewer returns
		/// false.
		/// </summary>
		private bool HasNonPlanarSegments(PointD[] poly) {
			const double oSLACK = 90;
			bool result = false;

			if (poly.Length > 2) {
				for (int i = 0; i < poly.Length - 2; i++) {
					PointD p = poly[i];
					PointD pn = poly[i + 1];
					PointD pnn = poly[i + 2];

					Vector2d v1 = new Vector2d(p, pn);
					Vector2d v2 = new Vector2d(pn, pnn);

					double angle = Vector2d.Angle(v1, v2)*
					               180/Math.PI;

					// Flags any turn strictly between 90 and 270 degrees; a straight continuation
					// has angle 0 and passes.
					if (angle > oSLACK && angle < 360 - oSLACK) {
						result = true;
						break;
					}
				}
			}
			return result;
		}


		/// <summary>
		/// Replaces groups of nodes that share the same center by an additional node and
		/// redirects the edges of these nodes to the additional node instead.
		/// </summary>
		/// <returns>The created helper nodes.</returns>
		private YList<Node> MergeParallelEdgeGroups(LayoutGraph layoutGraph, IMapper<Edge, Edge> edgesToHiddenEdges, LayoutGraphHider hider) {
			// Sorting by center X, then Y, puts nodes with equal centers next to each other, so
			// one linear pass finds every group.
			YList<Node> newNodes = new YList<Node>();
			if (layoutGraph.Nodes.Count < 2) {
				return newNodes;
			}
			Node[] nodesArray = layoutGraph.Nodes.ToArray();
			// sort
			W3.ArrayHelper.Sort(nodesArray, (o1, o2) => {
				PointD p1 = o1.Layout.Center;
				PointD p2 = o2.Layout.Center;
				if (p1.X < p2.X) {
					return -1;
				}
				if (p1.X > p2.X) {
					return 1;
				}
				if (p1.Y < p2.Y) {
					return -1;
				}
				if (p1.Y > p2.Y) {
					return 1;
				}
				return 0;
			});
			// iterate and replace
			PointD lastLocation = nodesArray[0].Layout.Center;
			YList<Node> sameLocationNodes = new YList<Node>(nodesArray[0]);
			for (int i = 1; i < nodesArray.Length; i++) {
				Node currentNode = nodesArray[i];
				PointD currentLocation = currentNode.Layout.Center;
				// Exact equality is used, so centers that differ by any amount are not merged.
				if (lastLocation.Equals(currentLocation)) {
					sameLocationNodes.Add(currentNode);
				} else {
					// A run ends when the location changes; only runs of two or more nodes get a
					// helper, and the loop after it closes the final run.
					if (sameLocationNodes.Count > 1) {
						Node newNode = CreateHelperNode(sameLocationNodes, layoutGraph, edgesToHiddenEdges, hider);
						newNodes.Add(newNode);
					}
					lastLocation = currentLocation;
					sameLocationNodes.Clear();
					sameLocationNodes.Add(currentNode);
				}
			}
			if (sameLocationNodes.Count > 1) {
				newNodes.Add(CreateHelperNode(sameLocationNodes, layoutGraph, edgesToHiddenEdges, hider));
			}
			return newNodes;
		}

		/// <summary>
		/// The helper takes the largest width and the largest height in the group and the shared
		/// center. Each incident edge is copied onto it with the same points and recorded in
		/// edgesToHiddenEdges; the original edge and node are then hidden.
		/// </summary>
		private Node CreateHelperNode(YList<Node> nodes, LayoutGraph layoutGraph, IMapper<Edge, Edge> edgesToHiddenEdges, LayoutGraphHider hider) {
			// Callers only pass groups larger than one, so null is not reached from
			// MergeParallelEdgeGroups.
			if (nodes.Count < 2) {
				return null;
			}
			Node labelNode = layoutGraph.CreateNode(null, null);

			double w = 0, h = 0;
			foreach (Node node in nodes) {
				w = Math.Max(w, node.Layout.Width);
				h = Math.Max(h, node.Layout.Height);
			}
			labelNode.Layout.SetSize(w, h);
			PointD nodePos = nodes.First.Layout.Center;
			labelNode.Layout.SetCenter(nodePos.X, nodePos.Y);
			foreach (Node parent in nodes) {
				foreach (Edge edge in parent.Edges) {
					PointD[] points = LayoutGraphHelper.GetPointsInclPorts(edge);
					Edge newEdge;
					if (edge.Source == parent) {
						newEdge = layoutGraph.CreateEdge(labelNode, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
					} else {
						newEdge = layoutGraph.CreateEdge(edge.Source, labelNode, null, RelativePosition.After, null, RelativePosition.After);
					}
					// Copying the points keeps existing bends, which RouteEdge may use to seed the
					// chain.
					LayoutGraphHelper.SetPointsInclPorts(newEdge, points);
					// The map goes from the new edge to the hidden original; SplitUpMerged reads
					// it to copy the route back.
					edgesToHiddenEdges[newEdge] = edge;
					hider.Hide(edge);
				}
				hider.Hide(parent);
			}
			return labelNode;
		}


		/// <summary>
		/// Unhiding comes first so the original edges exist again when the routed points are copied
		/// onto them, and only then is each helper node removed.
		/// </summary>
		private void SplitUpMerged([CanBeNull] YList<Node> substituteNodes, LayoutGraph layoutGraph, IMapper<Edge, Edge> edgesToHiddenEdges, LayoutGraphHider hider) {
			if (substituteNodes == null) {
				return;
			}
			hider.UnhideAll();

			foreach (Node newNode in substituteNodes) {
				foreach (Edge newEdge in newNode.Edges) {
					PointD[] points = LayoutGraphHelper.GetPointsInclPorts(newEdge);

					var originalEdge = edgesToHiddenEdges[newEdge];
					LayoutGraphHelper.SetPointsInclPorts(originalEdge, points);
				}
				// remove the helper node
				layoutGraph.Remove(newNode);
			}
		}

		#endregion

		#region Obstacle Attributes

		private RectD nodesBB;
		private double avgmoveBend;
		private List<obstacle>[][] grid;
		private YList<CreateBend> bends;
		private YList<CreateBend> freeBends;
		private double gridstepX;
		private double gridstepY;
		private int gridCountX;
		private int gridCountY;
		private int markCounter;
		private RandomGenerator random;
		private double initialMove;
		private double maxMove;
		private double stopMove;
		private double BendShrinking;
		private LayoutAbortController cancelable;
		private List<obstacle> obstacles;
		private bool keepExistingBends;
		private bool considerExistingBends;
		private bool routeAllEdges;

		#endregion

		#region Attributes initialization methods

		/// <summary>
		/// Builds the uniform grid over the bounds of nodes and edges. Example: 8 nodes give n = 9,
		/// and bounds of 300x100 give ceil(3*3) = 9 columns and ceil(9/9) = 1 row. The cells are
		/// about 33.3 by 100, and each list starts with capacity 5 + 8/36 = 5.
		/// </summary>
		private void InitObstacles(LayoutGraph layout) {
			bends = new YList<CreateBend>();
			freeBends = new YList<CreateBend>();
			nodesBB = LayoutGraphUtilities.GetBounds(layout, layout.Nodes, layout.Edges);
			// Fixed seed for the random jitter in BendTarget.
			random = new RandomGenerator(42L);
			int n = 1 + layout.Nodes.Count;
			gridCountX = Math.Max(1, (int) Math.Ceiling(Math.Sqrt(n)*nodesBB.Width/nodesBB.Height));
			gridCountY = Math.Max(1, (int) Math.Ceiling(n/(double) gridCountX));

			gridstepX = nodesBB.Width/gridCountX;
			gridstepY = nodesBB.Height/gridCountY;

			// Indexed as grid[row][column], with rows along Y and columns along X; the other
			// methods rely on this order.
			grid = W3.ArrayHelper.CreateJaggedArray<List<obstacle>>(gridCountY, gridCountX);
			int capacity = 5 + layout.Nodes.Count/(4*gridCountY*gridCountX);
			for (int j = gridCountY - 1; j >= 0; j--) {
				List<obstacle>[] cols = grid[j];
				for (int h = gridCountX - 1; h >= 0; h--) {
					cols[h] = new List<obstacle>(capacity);
				}
			}

			foreach (var node in layout.Nodes) {
				var nlayout = node.Layout;
				AddObstacle(node.Index, nlayout.X, nlayout.Y, nlayout.Width, nlayout.Height, minimumNodeDistance);
			}

			// Shrinking reads only oldRadius, so pairs are not shrunk further because of earlier
			// pairs, and a radius only ever decreases.
			if (AllowEdgeNodeOverlaps) {
				ResizeObstaclesAccordingToDensity();
			}

			// Run here so BendShrinking and the move limits exist for any query before RouteEdge
			// sets them per level.
			setForceParameters(minimumNodeDistance);

			markCounter = 0;
		}

		/// <summary>
		/// Compares every pair of obstacles, so the cost grows with the square of the node count.
		/// Two obstacles closer than the sum of their original radii plus 3 each get a radius
		/// scaled by distance/maxDist. Example: radii 35 and 35 at distance 50 give maxDist 73, a
		/// ratio of about 0.685, and new radii of about 24.
		/// </summary>
		void ResizeObstaclesAccordingToDensity() {
			for (int i = 0; i < obstacles.Count; i++) {
				cancelable.checkAbortTime();
				obstacle ei = obstacles[i];
				for (int j = i + 1; j < obstacles.Count; j++) {
					obstacle ej = obstacles[j];

					double distance = PointD.Distance(ei.x, ei.y, ej.x, ej.y);
					double maxDist = ei.oldRadius + ej.oldRadius + 3;
					if (distance < maxDist) {
						double temp = distance/maxDist;
						double idist = ei.oldRadius*temp;
						double jdist = ej.oldRadius*temp;
						ei.radius = Math.Min(ei.radius, idist);
						ej.radius = Math.Min(ej.radius, jdist);
					}
				}
			}
		}

		/// <summary>
		/// A node seen as a circle: the center, the current radius, the original radius, a force
		/// strength, the node index used to skip the edge's own ends, and lastN as a visit mark.
		/// </summary>
		internal sealed class obstacle {
			public double x;
			public double y;
			public int lastN;
			public double radius;
			public double oldRadius;
			public double magnetize;
			public int index;

			public obstacle(int index, double x, double y, double r, double magn) {
				this.x = x;
				this.y = y;
				this.index = index;
				this.radius = r;
				this.oldRadius = r;
				this.magnetize = magn;
				this.lastN = - 1;
			}
		}

		private void AddObstacle(int index, double x, double y, double w, double h, double d) {
			// The radius is half the node diagonal plus the padding d. Example: a 30x40 node with
			// d = 10 gets r = 25 + 10 = 35, centered at (x+15, y+20).
			double r = Math.Sqrt(w*w + h*h)*0.5 + d;
			obstacle a = new obstacle(index, x + w/2.0, y + h/2.0, r, 2.0);
			obstacles.Add(a);
			AddObstacleToGrid(a);
		}

		private void AddObstacleToGrid(obstacle e) {
			// Registers the obstacle in every cell that its bounding square touches, clamped to
			// the grid, so a query on any of those cells finds it.
			int r = Math.Max(0, (int) ((e.x - e.radius - nodesBB.X)/gridstepX));
			int s = Math.Max(0, (int) ((e.y - e.radius - nodesBB.Y)/gridstepY));
			int r2 = Math.Min(gridCountX - 1, (int) ((e.x + e.radius - nodesBB.X)/gridstepX));
			int s2 = Math.Min(gridCountY - 1, (int) ((e.y + e.radius - nodesBB.Y)/gridstepY));
			for (int j = s; j <= s2; j++) {
				List<obstacle>[] cols = grid[j];
				for (int h = r; h <= r2; h++) {
					cols[h].Add(e);
				}
			}
		}

		/// <summary>
		/// Tests the segment against obstacles in the cells around it, widened by BendShrinking,
		/// and ignores the obstacles of the two given node indices. Returns true if an endpoint
		/// lies inside an obstacle, or if the perpendicular foot falls within the segment closer
		/// than the radius.
		/// </summary>
		private bool CalcIntersection(double x1, double y1, double x2, double y2, int index1, int index2) {
			double lx = x2 - x1;
			double ly = y2 - y1;

			double l2 = Math.Sqrt(lx*lx + ly*ly);

			int mr = (int) Math.Floor((Math.Min(x1, x2) - nodesBB.X - BendShrinking)/gridstepX);
			int mr1 = (int) Math.Floor((Math.Min(y1, y2) - nodesBB.Y - BendShrinking)/gridstepY);
			int mr2 = (int) Math.Floor((Math.Max(x1, x2) - nodesBB.X + BendShrinking)/gridstepX) + 1;
			int mr3 = (int) Math.Floor((Math.Max(y1, y2) - nodesBB.Y + BendShrinking)/gridstepY) + 1;
			mr = Math.Max(0, mr);
			mr1 = Math.Max(0, mr1);
			mr2 = Math.Min(mr2, grid[0].Length);
			mr3 = Math.Min(mr3, grid.Length);

			// A new mark per query lets an obstacle stored in several cells be tested only once.
			markCounter++;

			for (int j = mr1; j < mr3; j++) {
				var cg = grid[j];
				for (int n = mr; n < mr2; n++) {
					var h = cg[n];
					for (int k = h.Count - 1; k >= 0; k--) {
						obstacle o = h[k];
						if (o.lastN != markCounter) {
							o.lastN = markCounter;

							if (o.index != index1 && o.index != index2) {
								double qx = o.x - x1;
								double qy = o.y - y1;

								// dist is the scalar projection of the obstacle center onto the
								// segment, measured from (x1,y1); dx and dy are the perpendicular
								// offset from the line to the center.
								double dist = (qx*lx + qy*ly)/l2;

								double per = -dist/l2;

								double dx = qx + per*lx;
								double dy = qy + per*ly;
								double fabs = Math.Sqrt(dx*dx + dy*dy);

								// Obstacles whose center lies farther from the infinite line than
								// their radius cannot touch the segment and are skipped.
								if (!(fabs > o.radius)) {
									if (Math.Sqrt(qx*qx + qy*qy) < o.radius) {
										return true;
									}
									double ex = o.x - x2;
									double ey = o.y - y2;
									if (Math.Sqrt(ex*ex + ey*ey) < o.radius) {
										return true;
									}
									if (dist >= 0 && dist < l2 && fabs < o.radius) {
										return true;
									}
								}
							}
						}
					}
				}
			}

			return false;
		}

		#endregion

		#region Attributes setup methods

		/// <summary>
		/// Also writes minimumNodeDistance, so callers that change the spacing must restore it.
		/// Example: distance 10 gives initialMove 2, maxMove 6, stopMove 0.1 and BendShrinking 120.
		/// </summary>
		private void setForceParameters(double distance) {
			initialMove = 1.5 + distance*0.05;
			minimumNodeDistance = distance;
			maxMove = distance*0.6;
			stopMove = 0.1;
			BendShrinking = 2*distance + 100;
		}

		private void FinalizeMIS() {
			bends = null;
			grid = null;
			freeBends = null;
		}

		#endregion

		#region Router method

		/// <summary>
		/// Node indices of the edge being routed; CalcBendrepulsions excludes their obstacles so
		/// the chain is not pushed away from its own ends.
		/// </summary>
		int sourceindex;
		int targetindex;

		/// <summary>
		/// Builds a chain from the source port, through any kept bends, to the target port. If a
		/// segment hits an obstacle, or RouteAllEdges is set, the chain is refined at halving
		/// spacings and relaxed by force steps. The inner points become the edge's bends.
		/// </summary>
		private void RouteEdge(Edge ed) {
			Node source = ed.Source;
			Node target = ed.Target;

			sourceindex = source.Index;
			targetindex = target.Index;

			bends.Clear();

			// Chain endpoints are node centers shifted by the port offsets.
			PointD targetPortLocation = ed.TargetPortOffset;
			NodeLayout layout = target.Layout;
			PointD targetNodeCenterpoint = new PointD(layout.X + layout.Width*0.5 + targetPortLocation.X,
			                                          layout.Y + layout.Height*0.5 + targetPortLocation.Y);

			PointD sourcePortLocation = ed.SourcePortOffset;
			layout = source.Layout;
			PointD sourceNodeCenterpoint = new PointD(layout.X + layout.Width*0.5 + sourcePortLocation.X,
			                                          layout.Y + layout.Height*0.5 + sourcePortLocation.Y);

			// start with the coarsest granularity
			int six = 6;

			double mySave = minimumNodeDistance;
			// The spacing starts at 64 times the minimum distance; mySave keeps the original,
			// which is restored at the end.
			minimumNodeDistance = mySave*(1 << six);

			setForceParameters(minimumNodeDistance);

			avgmoveBend = 0;

			// The chain is built from the target backwards with AddFirst, so existing bends are
			// walked from last to first and end up in path order.
			CreateBend createBend = GetBend(targetNodeCenterpoint.X, targetNodeCenterpoint.Y);
			createBend.bnd = bends.AddLast(createBend);
			if (ed.Bends.Count > 0) {
				var assistantTargetPoint = new PointD(targetNodeCenterpoint.X, targetNodeCenterpoint.Y);

				Bend end = ed.Bends.Last;
				while (end != null) {
					PointD location = end.Location;
					// With overlaps allowed, a bend closer than mySave + 20 to the last kept point
					// is skipped.
					if (!AllowEdgeNodeOverlaps || PointD.Distance(assistantTargetPoint, location) >= mySave + 20) {
						createBend = GetBend(location.X, location.Y);
						createBend.bnd = bends.AddFirst(createBend);
						assistantTargetPoint = location;
					}
					end = end.PreviousItem as Bend;
				}
			}
			createBend = GetBend(sourceNodeCenterpoint.X, sourceNodeCenterpoint.Y);
			createBend.bnd = bends.AddFirst(createBend);


			bool routeSten = false;
			if (RouteAllEdges) {
				routeSten = true;
			} else {
				// Tests consecutive pairs until the first segment that hits a foreign obstacle.
				for (ListCell<CreateBend> akt = bends.LastCell, vor = bends.FirstCell; akt != vor; vor = vor.Next) {
					CreateBend create = vor.Info;
					CreateBend next = vor.Next.Info;

					routeSten = CalcIntersection(create.x, create.y, next.x, next.y, sourceindex, targetindex);
					if (routeSten) {
						break;
					}
				}
			}
			// the straight route crosses an obstacle
			if (routeSten) {
				// Halves the spacing until the chain has at least 8 points or the spacing reaches
				// mySave. Example: mySave 10 and a straight length of 200 give no split at 320,
				// then 3 points at 160, 5 at 80 and 9 at 40, where the loop stops with six = 2.
				while (bends.Count < 8 && six > 0) {
					six--;
					minimumNodeDistance = mySave*(1 << six); //((1 << x))==2^x
					setForceParameters(minimumNodeDistance);
					subdivideSegments(minimumNodeDistance);
				}

				MutablePoint localA = new MutablePoint();

				// Resets the force state of the inner points and sets their step size; the two
				// endpoints are never moved.
				setupMove(initialMove);


				// Continuing the example, maxMl = 2 and val = 10: relax at spacing 40, then
				// subdivide and relax at 20, and stop because 10 > 10 is false.
				int maxMl = Math.Max(six, 1);
				bool firstIteration = true;
				double val = Math.Max(10, mySave*0.2);


				while (mySave*(1 << maxMl) > val && maxMl >= 0) {
					cancelable.checkAbortTime();
					if (!firstIteration) {
						minimumNodeDistance = mySave*(1 << maxMl);
						setForceParameters(minimumNodeDistance);
						subdivideSegments(minimumNodeDistance);

						setupMove(initialMove);
					}
					firstIteration = false;


					maxMl--;
					// The extra steps grow as the spacing gets finer: 130 when maxMl is 1, 150
					// when it is 0.
					int catchme = 150 - maxMl*20;

					int oMySteps2 = 30;
					// Always runs 30 steps, then up to catchme more while the summed squared step
					// sizes per point stay at least 1.2*(maxMl+2).
					while (oMySteps2-- > 0 || (catchme-- > 0 && avgmoveBend/bends.Count >= 1.2*(maxMl + 2))) {
						if (bends.Count > 2) {
							ListCell<CreateBend> akt = bends.LastCell;

							CreateBend b = bends.FirstCell.Info;
							// The first point only receives += from the segment after it, so it
							// must start at zero. Every later point is overwritten by its own
							// segment and then gets the next segment's force added.
							b.ogrRepulsion = b.repulsion = 0.0;

							//force on bends by nodes
							for (ListCell<CreateBend> bAkt1 = bends.FirstCell.Next; bAkt1 != null; bAkt1 = bAkt1.Next) {
								CreateBend b1 = bAkt1.Info;
								CalcBendrepulsions(b1);
							}

							// All targets are computed before any point moves, so every force in a
							// step uses the same positions.
							for (ListCell<CreateBend> bAkt1 = bends.FirstCell.Next; akt != bAkt1; bAkt1 = bAkt1.Next) {
								CreateBend b1 = bAkt1.Info;
								double absch = BendTarget(b1, localA);
								moveBend(b1, localA, absch);
							}

							for (ListCell<CreateBend> bAkt1 = bends.FirstCell.Next; akt != bAkt1; bAkt1 = bAkt1.Next) {
								CreateBend b1 = bAkt1.Info;
								BendInc(b1);
							}
						}
						// With no inner points there is nothing to relax, so the extra steps are
						// cut off; the 30 base steps still run.
						if (bends.Count < 3) {
							catchme = 0;
						}
					}
				}
			}

			// Old bends are replaced in every case; an edge whose chain stays at two points ends
			// up straight.
			ed.ClearBends();

			if (bends.Count > 2) {
				DeleteStraightBends();
				// Skips the first and last points, which are the port locations.
				for (ListCell<CreateBend> akt = bends.LastCell, vor = bends.FirstCell.Next; vor != akt; vor = vor.Next) {
					CreateBend create = vor.Info;
					ed.AddBend(create.x, create.y, null, RelativePosition.After);
				}
			}
			// Moves the chain's points into the pool for the next edge.
			releaseAllBends();

			minimumNodeDistance = mySave;
		}


		/// <summary>
		/// Removes a middle point when the next point lies within the tolerance of the line through
		/// the last kept point and the middle point. The anchor stays at the last kept point, so a
		/// collinear run collapses to its two ends.
		/// </summary>
		private void DeleteStraightBends() {
			double toleranceDistToLine = .25;

			if (bends.Count < 3) {
				return;
			}
			ListCell<CreateBend> vor = bends.FirstCell;
			CreateBend create = vor.Info;
			double x1 = create.x;
			double y1 = create.y;
			vor = vor.Next;
			CreateBend pred = vor.Info;
			double vecx = pred.x;
			double vecy = pred.y;
			vor = vor.Next;
			while (vor != null) {
				pred = vor.Info;
				double dirx = vecx - x1;
				double diry = vecy - y1;
				double x3 = pred.x;
				double y3 = pred.y;
				double fx = x3 - x1;
				double fy = y3 - y1;
				double m = -(fx*dirx + fy*diry)/(dirx*dirx + diry*diry);
				double dvx = fx + m*dirx;
				double dvy = fy + m*diry;
				// dist is a squared distance, so 0.25 means a perpendicular offset under 0.5.
				double dist = dvx*dvx + dvy*dvy;
				// The removed cell is the one before vor; vor stays valid, and its point becomes
				// the new middle point.
				if (dist < toleranceDistToLine) {
					/*delete*/
					releaseBend(bends.RemoveCell(vor.Previous));
					vecx = x3;
					vecy = y3;
				} else {
					x1 = vecx;
					y1 = vecy;
					vecx = x3;
					vecy = y3;
				}
				vor = vor.Next;
			}
		}

		#endregion

		#region Force-based method main functions

		/// <summary>
		/// State of one chain point: position, current and previous force (aX, aY, a and the old
		/// values), adaptive step size avgmove, the previous direction cosine in system, and its
		/// list cell bnd.
		/// </summary>
		internal sealed class CreateBend {
			public double avgmove;
			public double x;
			public double y;
			public double aX;
			public double aY;
			public double a;
			public double last_a;
			public double system;
			/// <summary>
			/// Cell in the chain list, used to reach neighbours and to insert new points before
			/// this one.
			/// </summary>
			public ListCell<CreateBend> bnd;
			public double oldAX;
			public double oldAY;
			public double ogrRepulsion;
			public double repulsion;

			public CreateBend(double x, double y) {
				Reset();
				this.x = x;
				this.y = y;
			}

			/// <summary>
			/// The tiny nonzero start values keep the first cosine in moveBend from dividing by
			/// zero.
			/// </summary>
			public void Reset() {
				last_a = 0.000001;
				system = 0.1;
				a = 0.000001;
				repulsion = ogrRepulsion = 0.0;
				aX = 0.0;
				aY = 0.000001;
				avgmove = 0.0;
				oldAX = 0.0;
				oldAY = 0.000001;
			}
		}

		/// <summary>
		/// Reuses pooled points when available; Reset clears any force state left from an earlier
		/// edge.
		/// </summary>
		private CreateBend GetBend(double x, double y) {
			if (freeBends.Count > 0) {
				CreateBend bend = freeBends.Pop();
				bend.Reset();
				bend.x = x;
				bend.y = y;
				return bend;
			}
			return new CreateBend(x, y);
		}

		private void releaseBend(CreateBend bend) {
			freeBends.Push(bend);
		}

		private void releaseAllBends() {
			freeBends.Splice(bends);
		}

		private void setupMove(double move) {
			for (ListCell<CreateBend> last = bends.LastCell, akt = bends.FirstCell.Next; akt != last; akt = akt.Next) {
				CreateBend bend = akt.Info;
				bend.Reset();
				bend.avgmove = move;
			}
			// Running sum used by the stop test: 2.4 plus the squared step size of each inner
			// point. Example: 9 points and move 2 give 2.4 + 7*4 = 30.4.
			avgmoveBend = 2.4 + (bends.Count - 2)*(move*move);
		}

		private void subdivideSegments(double minDistMove) {
			for (ListCell<CreateBend> akt = bends.FirstCell.Next; akt != null; akt = akt.Next) {
				// New points are inserted before akt, and akt then advances to the next original
				// point, so new segments are not split again in the same pass.
				subdivideSegment(akt.Previous.Info, akt.Info, minDistMove);
			}
		}

		private void subdivideSegment(CreateBend bend, CreateBend targetBend, double minDistMove) {
			double eVector1 = targetBend.x - bend.x;
			double eVector2 = targetBend.y - bend.y;
			double d3 = Math.Sqrt(eVector1*eVector1 + eVector2*eVector2);
			if (d3 > minDistMove) {
				// The number of inserted points is ceil(d/min) - 1, capped at 10, spaced evenly.
				// Example: d = 100 and min = 40 add 2 points at 33.3 and 66.7 along the segment.
				int howMany = Math.Min(10, (int) Math.Ceiling(d3/minDistMove) - 1);
				double xx1A = eVector1/(howMany + 1);
				double xx2A = eVector2/(howMany + 1);
				double newBendX = bend.x + xx1A;
				double newBendY = bend.y + xx2A;
				for (int i = 0; i < howMany; i++) {
					CreateBend newBend = GetBend(newBendX, newBendY);
					newBend.bnd = bends.InsertBefore(newBend, targetBend.bnd);
					newBendX += xx1A;
					newBendY += xx2A;
				}
			}
		}

		/// <summary>
		/// Sums the push of nearby obstacles on the segment from the previous point to b and adds
		/// it to both ends.
		/// </summary>
		private void CalcBendrepulsions(CreateBend b) {
			markCounter++;
			CreateBend pred = b.bnd.Previous.Info;
			double xOut, yOut;
			xOut = yOut = 0.0;

			double xOfEf = b.x - pred.x;
			double yOfEf = b.y - pred.y;
			double dst = Math.Sqrt(xOfEf*xOfEf + yOfEf*yOfEf);

			// A segment of near-zero length exerts no force; b then gets zero.
			if (dst > 0.000001) {
				double xOfTe, yOfTe;
				double norHilf = 1.0/dst;
				xOfTe = xOfEf*norHilf;
				yOfTe = yOfEf*norHilf;
				int j, k, o, p;
				// Cells are widened by BendShrinking, as in CalcIntersection, and the upper bounds
				// are exclusive.
				j = (int) Math.Floor((Math.Min(b.x, pred.x) - nodesBB.X - BendShrinking)/gridstepX);
				k = (int) Math.Floor((Math.Min(b.y, pred.y) - nodesBB.Y - BendShrinking)/gridstepY);
				o = (int) Math.Floor((Math.Max(b.x, pred.x) - nodesBB.X + BendShrinking)/gridstepX) + 1;
				p = (int) Math.Floor((Math.Max(b.y, pred.y) - nodesBB.Y + BendShrinking)/gridstepY) + 1;
				j = Math.Max(0, j);
				k = Math.Max(0, k);
				o = Math.Min(o, grid[0].Length);
				p = Math.Min(p, grid.Length);
				//for all areas of the grid from where obstacles might get close to the edge
				for (int row = k; row < p; row++) {
					var gridRow = grid[row];
					for (int col = j; col < o; col++) {
						var gridCol = gridRow[col];
						for (int lst = gridCol.Count - 1; lst >= 0; lst--) {
							obstacle obst = gridCol[lst];
							if (obst.lastN != markCounter) {
								obst.lastN = markCounter;
								if (obst.index != sourceindex && obst.index != targetindex) {
									double xToPred = obst.x - pred.x;
									double yToPred = obst.y - pred.y;
									double distPred = Math.Sqrt(xToPred*xToPred + yToPred*yToPred);
									double xToBend = obst.x - b.x;
									double yToBend = obst.y - b.y;
									double distBend = Math.Sqrt(xToBend*xToBend + yToBend*yToBend);

									// An obstacle is skipped only when the segment is shorter than
									// BendShrinking and both ends are farther than BendShrinking
									// plus the radius from its center.
									if (!(dst < BendShrinking) || !(distPred > BendShrinking + obst.radius) ||
									    !(distBend > BendShrinking + obst.radius)) {
										// param is the projection of the obstacle center onto the
										// segment from pred. perp runs from the foot point to the
										// center, so fPn points away from the obstacle, and fPs is
										// the perpendicular distance.
										double param = (xToPred*xOfEf + yToPred*yOfEf)/dst;

										double per = -param/dst;
										double perpX = xToPred + per*xOfEf;
										double perpY = yToPred + per*yOfEf;
										double fPs = Math.Sqrt(perpX*perpX + perpY*perpY);

										double fPnx;
										double fPny;
										// If the segment passes through the center, the normal is
										// taken perpendicular to the segment direction, and a tiny
										// distance makes the push very large.
										if (fPs == 0) {
											// the segment runs through the center of the obstacle
											fPnx = yOfTe;
											fPny = -xOfTe;
											fPs = 0.00001;
										} else {
											double fPh = -1/fPs;
											fPnx = perpX*fPh;
											fPny = perpY*fPh;
										}

										double decToShow = 0.999999;

										double LengthOfPerpen;
										if (fPs > 0) {
											// When the foot lies before pred or after b, both
											// coordinates are scaled by 1 - radius/distance to the
											// nearer end. Example: distance 50 and radius 35 scale
											// by 0.3. An end inside the circle scales by 0.000001.
											if (param < 0) {
												if (obst.radius < distPred) {
													LengthOfPerpen = -param + param*obst.radius/distPred;
													fPs *= (1.0 - obst.radius/distPred);
												} else {
													LengthOfPerpen = -param + param*decToShow;
													fPs *= (1.0 - decToShow);
												}
											} else if (param > dst) {
												if (obst.radius < distBend) {
													LengthOfPerpen = -param + (param - dst)*obst.radius/distBend;
													fPs *= (1.0 - obst.radius/distBend);
												} else {
													LengthOfPerpen = -param + (param - dst)*decToShow;
													fPs *= (1.0 - decToShow);
												}
											} else {
												// With the foot inside the segment, the radius is
												// subtracted from the perpendicular distance; if the
												// line enters the circle, the distance becomes
												// nearly zero instead.
												LengthOfPerpen = -param;
												if (obst.radius < fPs) {
													fPs -= obst.radius;
												} else {
													fPs *= (1.0 - decToShow);
												}
											}
										} else {
											fPs = 0.0000001*(fPs + obst.radius);
											LengthOfPerpen = -param;
										}
										double lmpst = LengthOfPerpen + dst;
										double pst2 = fPs*fPs;
										double litet = LengthOfPerpen*LengthOfPerpen;
										double lpst2 = lmpst*lmpst;
										double val1, val2;

										// Q20 and Q21 are the distances from the obstacle to the
										// two segment ends in the shifted coordinates.
										double Q20 = Math.Sqrt(litet + pst2);
										double Q21 = Math.Sqrt(lpst2 + pst2);

										// Closed-form integrals of an inverse-square force along
										// the segment, scaled by magnetize: val2 along the segment
										// and val1 along the normal. Since val1 is positive, the
										// normal part pushes the segment away from the obstacle.
										val2 = obst.magnetize*(1.0/Q20 - 1.0/Q21);
										val1 = obst.magnetize*(fPs*(lmpst/(pst2*Q21) - LengthOfPerpen/(pst2*Q20)));
										xOut += xOfTe*val2 + fPnx*val1;
										yOut += yOfTe*val2 + fPny*val1;
									}
								}
							}
						}
					}
				}
				// The previous point takes the same segment force, so each inner point is affected
				// by both adjacent segments.
				pred.ogrRepulsion += xOut;
				pred.repulsion += yOut;
			}
			b.ogrRepulsion = xOut;
			b.repulsion = yOut;
		}

		/// <summary>
		/// The net force is 3 times the vectors to both neighbours, plus the obstacle push, plus
		/// jitter in [-0.5, 0.5] per axis. It is stored in a and its length is returned.
		/// </summary>
		private double BendTarget(CreateBend b, MutablePoint a) {
			CreateBend pred = b.bnd.Previous.Info;
			double att1, att2;
			double drvx = pred.x - b.x;
			double drvy = pred.y - b.y;
			double drvFak = 3.0;
			att1 = drvx*drvFak;
			att2 = drvy*drvFak;
			CreateBend next = b.bnd.Next.Info;
			double sEdgeX = next.x - b.x;
			double sEdgeY = next.y - b.y;
			double attFak = 3.0;
			att1 += sEdgeX*attFak;
			att2 += sEdgeY*attFak;

			att1 += b.ogrRepulsion;
			att2 += b.repulsion;
			att1 += random.NextDouble(-0.5, 0.5);
			att2 += random.NextDouble(-0.5, 0.5);
			a.X = att1;
			a.Y = att2;
			return Math.Sqrt(att1*att1 + att2*att2);
		}

		/// <summary>
		/// Adapts the step size from the cosine between the new and previous force. A turn in the
		/// same sense as the last one adds 0.45*cos, otherwise 0.15*cos, so a steady direction
		/// speeds up and oscillation slows down. The result is clamped to [stopMove, maxMove], and
		/// avgmoveBend is updated with the new square.
		/// </summary>
		private void moveBend(CreateBend b, MutablePoint a, double absch) {
			// Near-zero forces leave the point's state and the running sum untouched.
			if (absch > 0.00001) {
				b.last_a = b.a;
				b.oldAX = b.aX;
				b.oldAY = b.aY;
				b.aX = a.X;
				b.aY = a.Y;
				b.a = absch;

				double absch2 = (b.aX*b.oldAX + b.aY*b.oldAY)/(b.a*b.last_a);

				avgmoveBend -= b.avgmove*b.avgmove;

				if (b.system*absch2 > 0) {
					b.avgmove += absch2*0.45;
				} else {
					b.avgmove += absch2*0.15;
				}

				if (b.avgmove > maxMove) {
					b.avgmove = maxMove;
				} else if (b.avgmove < stopMove) {
					b.avgmove = stopMove;
				}

				avgmoveBend += b.avgmove*b.avgmove;
				b.system = absch2;
			}
		}

		/// <summary>
		/// Moves the point by exactly avgmove along the unit force direction. Example: force (3,4),
		/// a = 5 and avgmove 2 move it by (1.2, 1.6).
		/// </summary>
		private void BendInc(CreateBend b) {
			if (b.a > 0) {
				double change = b.avgmove/b.a;
				if (change > 0) {
					b.x += change*b.aX;
					b.y += change*b.aY;
				}
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the minimum distance this layout tries to keep between nodes and edge bends, and edges.
		/// </summary>
		/// <value>The default value is <c>10</c>.</value>
		/// <exception cref="ArgumentException">If a negative value is assigned.</exception>
		public double MinimumDistance {
			// Read as obstacle padding and as the base spacing; a value of zero gives RouteEdge no
			// spacing to halve from.
			get { return minimumNodeDistance; }
			set {
				if (value < 0) {
					throw new ArgumentException("Negative minimum distance: " + value);
				}
				minimumNodeDistance = value;
			}
		}

		/// <summary>
		/// Gets or sets whether to keep the existing bends of edges.
		/// </summary>
		/// <value>The default value is <see langword="false"/>.</value>
		public bool KeepExistingBends {
			get { return keepExistingBends; }
			set { keepExistingBends = value; }
		}

		/// <summary>
		/// Gets or sets whether existing bends are considered in the
		/// routing process.
		/// </summary>
		/// <value>The default value is <see langword="false"/>.</value>
		public bool ConsiderExistingBends {
			get { return considerExistingBends; }
			set { considerExistingBends = value; }
		}

		/// <summary>
		/// Gets or sets whether all edges should be routed, including edges whose
		/// current route does not cross any node.
		/// </summary>
		/// <value>The default value is <see langword="false"/>.</value>
		public bool RouteAllEdges {
			get { return routeAllEdges; }
			set { routeAllEdges = value; }
		}

		#endregion

		#region HelperMethods

		/// <summary>
		/// Temporarily enlarges the nodes to allow for a small amount of movement.
		/// </summary>
		private static IMapper<Node, SizeD> MakeSelfLoopNodesBigger(LayoutGraph graph, double minimumDistance) {
			IMapper<Node, SizeD> mapper = zaldaNia.Utils.Mappers.CreateMapper<zaldaNia.Layout.Graph.Node, SizeD>();
			foreach (Node node in graph.Nodes) {
				mapper[node] = node.Layout.Size;
				// Each node becomes a square whose side is its diagonal plus 2.5 times the
				// distance. Example: a 30x40 node with distance 10 becomes 75x75 around the same
				// center.
				double maxDim = Math.Sqrt(node.Layout.Width*node.Layout.Width + node.Layout.Height*node.Layout.Height) +
				                minimumDistance*2.5;
				PointD center = node.Layout.Center;
				node.Layout.Size = new SizeD(maxDim, maxDim);
				node.Layout.Center = center;
			}

			// Pushes the enlarged squares apart so they no longer overlap, which moves node
			// centers; the caller restores the sizes, leaving space around each node.
			new RemoveOverlapsStage {MinimumNodeDistance = 0}.ApplyLayout(graph);
			return mapper;
		}

		/// <summary>
		/// Runs inside the port placement stage, before its corrections: organic routes have no main
		/// direction, so the stage corrects ports without a layout orientation.
		/// </summary>
		private void PreparePortPlacementStage(LayoutGraph graph) {
			portPlacementStage.LayoutOrientation = null;
		}

		/// <summary>
		/// Makes the protected Prepare and Restore of the base stage callable from ApplyLayoutImpl.
		/// </summary>
		private sealed class BendSubstitutionStageImpl : BendSubstitutionStage {
			public BendSubstitutionStageImpl() : base(1d, null) {}

			internal void PrepareGraph(LayoutGraph graph) {
				Prepare(graph);
			}

			internal void RestoreGraph(LayoutGraph graph) {
				Restore(graph);
			}
		}

		#endregion
	}
}
