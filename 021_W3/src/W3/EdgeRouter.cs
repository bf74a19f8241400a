/*
 * Routes edges as axis-parallel polylines: for each pair of source and target port candidates it
 * builds one path from each end and keeps the cheapest. CreatePath turns both node boxes so the
 * start port faces up, chooses a shape from the boxes' relative position and the turned target
 * side, then turns the points back. CalculateCosts adds length, bend, port and monotony terms to
 * crossing costs looked up in two sorted event stores, one swept along x and one along y with
 * coordinates swapped. The stores start with nodes and unrouted edges and gain each chosen path,
 * so later edges pay for crossing earlier ones.
 */
namespace W3 {
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using zaldaNia.Annotations;
	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Layout.Router;
	using zaldaNia.Utils;

	/// <summary>
	/// Routes edges orthogonally by evaluating predefined path shapes for all combinations
	/// of source and target port candidates and choosing the cheapest one.
	/// </summary>
	sealed class EdgeRouter:LayoutStageBase {
		/// <summary>
		/// Grid origin in layout coordinates; CreatePath derives rotatedGridOrigin from it for each
		/// path, while GetGridOffset reads it directly.
		/// </summary>
		private PointD gridOrigin = new PointD(0, 0);
		/// <summary>
		/// Grid origin in the turned frame of the path being built; every CreatePath call sets it
		/// in its rotation switch before any line is drawn, so RoundToGrid gives meaningful results
		/// only during a CreatePath call.
		/// </summary>
		private PointD rotatedGridOrigin;

		/// <summary>
		/// Clearance that detour legs keep from node borders; it is also the corner inset of
		/// self-loop ports and the margin FitsBetween demands on both sides.
		/// </summary>
		private double minDist = 10;

		/// <summary>
		/// Charged once for each stored edge segment that a new segment crosses, as found by
		/// LineObject.GetIntersectionCost.
		/// </summary>
		private double edgeCrossingCost = 5;

		/// <summary>
		/// Charged for each other node a segment passes through; at the default of 50 one node
		/// crossing outweighs ten edge crossings at the default of 5.
		/// </summary>
		private double nodeCrossingCost = 50;
		/// <summary>
		/// Left at zero unless set, so collinear overlaps with stored edges cost nothing by
		/// default.
		/// </summary>
		private double edgeOverlapCost;

		/// <summary>
		/// Charged per interior path point by CalculateBendCost and reused as the base of the
		/// same-side self-loop penalty.
		/// </summary>
		private double bendCost = 1;
		private double gridSpacing = 10;
		private bool gridRouting;
		/// <summary>
		/// Threshold for the running load in PrepareStore; once it is exceeded, long-open objects
		/// are closed and reopened at the next new sweep coordinate.
		/// </summary>
		private readonly int MIN_INTERVALSTORE_SIZE = 50;
		/// <summary>
		/// Number of events after its opening beyond which PrepareStore treats an object as
		/// long-open.
		/// </summary>
		private readonly int MAX_INTERVAL_DIFF = 20;

		/// <summary>
		/// Per-edge flag read from the graph context; edges mapped to false keep their current path
		/// and act as obstacles, and when the mapper is null every edge is routed.
		/// </summary>
		private IMapper<Edge, bool> routeEdges;
		/// <summary>
		/// The candidate mappers are re-read on each run; GetPortCandidates consults the edge
		/// mappers first and the node mapper only when the edge gives nothing.
		/// </summary>
		private IMapper<Edge, EdgePortCandidates> sourcePortCandidates;
		private IMapper<Edge, EdgePortCandidates> targetPortCandidates;
		private IMapper<Node, NodePortCandidates> nodePortCandidates;

		/// <summary>
		/// Creates the edge router.
		/// </summary>
		public EdgeRouter() : base(null) {
			// One free candidate per side; these are the defaults for edges without other
			// candidates and the fallback SplitPortCandidates returns.
			freePortCandidates.Add(LayoutPortCandidate.CreateFree(PortSides.Top));
			freePortCandidates.Add(LayoutPortCandidate.CreateFree(PortSides.Right));
			freePortCandidates.Add(LayoutPortCandidate.CreateFree(PortSides.Bottom));
			freePortCandidates.Add(LayoutPortCandidate.CreateFree(PortSides.Left));
			// The stores live as long as the router; CreateObstacleStores clears and refills them
			// on each run.
			hLineStore = new ArrayList<Event>();
			vLineStore = new ArrayList<Event>();
		}

		/// <summary>
		/// The events of all obstacles and edge paths, sorted along the y-axis.
		/// </summary>
		readonly ArrayList<Event> hLineStore;
		/// <summary>
		/// The events of all obstacles and edge paths, sorted along the x-axis.
		/// </summary>
		readonly ArrayList<Event> vLineStore;
		/// <summary>
		/// A counter that is passed to every Event object to determine
		/// if it has already been processed during sweeping.
		/// </summary>
		int eventCount = 0;
		/// <summary>
		/// Default port candidates that are used if no other port candidates are given for an edge.
		/// </summary>
		readonly List<LayoutPortCandidate> freePortCandidates = new List<LayoutPortCandidate>();

		/// <summary>
		/// The directions in which the edge paths have to be monotonic.
		/// </summary>
		public MonotonicPathRestrictions MonotonicRestrictions {
			get;
			set;
		} = MonotonicPathRestrictions.None;

		/// <summary>
		/// True for Vertical or Both; CalculateCosts checks it before the horizontal test, so under
		/// Both the vertical requirement is tested first.
		/// </summary>
		bool MonotonousVertical =>
			MonotonicRestrictions==MonotonicPathRestrictions.Vertical ||
			MonotonicRestrictions==MonotonicPathRestrictions.Both;

		bool MonotonousHorizontal =>
			MonotonicRestrictions==MonotonicPathRestrictions.Horizontal ||
			MonotonicRestrictions==MonotonicPathRestrictions.Both;

		/// <summary>
		/// The minimum distance between edge segments and nodes.
		/// </summary>
		public double MinimumDistance {
			get {
				return minDist;
			}
			set {
				// Zero is accepted and makes detour legs run flush with node borders.
				if(value<0) {
					throw new ArgumentException("Minimum distance must not be negative: " + value);
				}
				minDist = value;
			}
		}

		/// <summary>
		/// The spacing of the grid the edge segments are placed on.
		/// </summary>
		public double GridSpacing {
			get {
				return gridSpacing;
			}
			set {
				// Values below 2 are rejected; the spacing is a divisor in RoundToGrid and
				// GetGridOffset.
				if(value<2) {
					throw new ArgumentException("Grid spacing may not be less than 2 but is " + value + ".");
				}
				gridSpacing = value;
			}
		}

		/// <summary>
		/// The origin of the grid.
		/// </summary>
		[NotNull]
		public PointD GridOrigin {
			get {
				return gridOrigin;
			}
			set {
				gridOrigin = value;
			}
		}

		/// <summary>
		/// Whether the edge segments are placed on the grid.
		/// </summary>
		public bool GridRouting {
			get {
				return gridRouting;
			}
			set {
				gridRouting = value;
			}
		}

		/// <summary>
		/// The cost of an edge crossing.
		/// </summary>
		public double EdgeCrossingCost {
			get {
				return edgeCrossingCost;
			}
			set {
				if(value<0) {
					throw new ArgumentException("Negative edge crossing cost: " + value);
				}
				edgeCrossingCost = value;
			}
		}

		/// <summary>
		/// The cost of an edge crossing a node.
		/// </summary>
		public double NodeCrossingCost {
			get {
				return nodeCrossingCost;
			}
			set {
				if(value<0) {
					throw new ArgumentException("Negative node crossing cost: " + value);
				}
				nodeCrossingCost = value;
			}
		}

		/// <summary>
		/// The cost of a bend.
		/// </summary>
		public double BendCost {
			get {
				return bendCost;
			}
			set {
				if(value<0) {
					throw new ArgumentException("Negative bend cost: " + value);
				}
				bendCost = value;
			}
		}

		/// <summary>
		/// The cost of an edge overlapping another edge.
		/// </summary>
		public double EdgeOverlapCost {
			get {
				return edgeOverlapCost;
			}
			set {
				if(value<0) {
					throw new ArgumentException("Negative edge overlap cost: " + value);
				}
				edgeOverlapCost = value;
			}
		}

		/// <inheritdoc />
		protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph) {
			// The core layout is applied before routing, and all node geometry below is read after
			// it returns.
			ApplyCoreLayout(graph);
			if(graph.Edges.Count>0) {
				foreach(var edge in graph.Edges) {
					// Both ends of every edge are normalized before the obstacle stores read the
					// existing edge paths.
					FixPortsIfNodesHaveNotMovedMuchLayoutStage.NormalizeEndpoint(edge, true);
					FixPortsIfNodesHaveNotMovedMuchLayoutStage.NormalizeEndpoint(edge, false);
				}

				// Each mapper may come back null when the context holds no data for its key, and
				// every later use checks for that.
				routeEdges = graph.Context.GetItemData<bool>(LayoutKeys.RouteEdgesDataKey);
				sourcePortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
				targetPortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
				nodePortCandidates = graph.Context.GetItemData<NodePortCandidates>(NodePortCandidates.NodePortCandidatesDataKey);

				// Tells whether the current best path was built from the target end and must be
				// reversed before it is stored.
				var switched = false;
				// Stores are built before the first path is costed; routed edges are added one at
				// a time through AddEdgePath as they are chosen.
				CreateObstacleStores(graph);
				var abortController = graph.Context.LayoutAbortController;
				var path = new YList<PointD>();
				// Pass 0 routes ordinary edges and pass 1 self loops, so every self loop is costed
				// against all routed ordinary edges.
				for(var pass = 0; pass < 2; ++pass) {
					foreach(var edge in graph.Edges) {
						abortController.Check();
						// Reset per edge so the first candidate pair always becomes the initial
						// best; only strictly cheaper pairs replace it, so ties keep the earlier
						// pair and a forward path beats an equally cheap backward one.
						var minCosts = double.MaxValue;
						path.Clear();
						var edge1 = edge;
						if(pass==0 && edge1.SelfLoop) {
							continue;
						}
						// Only do self loops in the second pass
						if(pass==1 && !edge1.SelfLoop) {
							continue;
						}
						// Excluded edges are skipped here because CreateObstacleStores already
						// stored their existing paths as obstacles.
						if(routeEdges!=null && !routeEdges[edge1]) {
							continue;
						}
						var source = edge1.Source;
						var target = edge1.Target;
						var sourcePortCandidates = GetPortCandidates(edge1, true);
						var targetPortCandidates = GetPortCandidates(edge1, false);
						var abort = false;
						// TakeWhile ends the outer loop once the inner loop has seen an abort
						// request and set the flag.
						foreach(var spc in sourcePortCandidates.TakeWhile(_ => !abort)) {
							foreach(var tpc in targetPortCandidates) {
								// Create the path
								var path1 = CreatePath(source, target, spc, tpc);
								// Calculate its costs
								var costs1 = CalculateCosts(edge1, path1, spc, tpc);
								// Determine if the costs are lower than other calculated paths
								if(costs1 < minCosts) {
									path = path1;
									minCosts = costs1;
									switched = false;
								}

								// Create the path backwards
								var path2 = CreatePath(target, source, tpc, spc);
								// Calculate its costs
								var costs2 = CalculateCosts(edge1, path2, spc, tpc);
								// Determine if the costs are lower than other calculated paths
								if(costs2 < minCosts) {
									// The backward path starts at the target's candidate, so that
									// end is turned to face up and the shape catalogue is applied
									// from the other side of the edge.
									path = path2;
									minCosts = costs2;
									switched = true;
								}
								// Checked after each candidate pair, so a long candidate list can
								// be interrupted between pairs.
								if(abortController.Check()) {
									abort = true;
									break;
								}
							}
						}
						// If at least 1 realized path is found, do something
						if(path.Count > 1) {
							// In the backwards path case, reverse the path
							if(switched) {
								// A backward path runs from target to source, so it is reversed to
								// match the edge direction before it is set and stored.
								path.Reverse();
							}

							// Set the path to the edge
							GraphPathHelpers.SetPath(edge1, path);
							// Add the path to the store of used edge paths
							AddEdgePath(path);
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates fixed port candidates near the corners of a node, used for self loops.
		/// </summary>
		private List<LayoutPortCandidate> CreateSelfLoopPortCandidates(NodeLayout layout) {
			// Eight fixed candidates, two per side, each minDist in from a corner and given as
			// offsets from the node center. For width 100, height 40 and minDist 10 the top pair
			// sits at (-40, -20) and (40, -20), and the right pair at (50, -10) and (50, 10).
			// Every one carries the cost 0.1.
			var cost = 0.1;
			var candidates = new List<LayoutPortCandidate>();
			var height = layout.Height;
			var width = layout.Width;
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, new PointD(-width*0.5+minDist, -height*0.5), cost));
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Top, new PointD(width*0.5-minDist, -height*0.5), cost));
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, new PointD(width*0.5, minDist-height*0.5), cost));
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Right, new PointD(width*0.5, height*0.5-minDist), cost));
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, new PointD(width*0.5-minDist, height*0.5), cost));
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Bottom, new PointD(-width*0.5+minDist, height*0.5), cost));
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, new PointD(-width*0.5, height*0.5-minDist), cost));
			candidates.Add(LayoutPortCandidate.CreateFixed(PortSides.Left, new PointD(-width*0.5, -height*0.5+minDist), cost));
			return candidates;
		}

		/// <summary>
		/// Fills the interval stores with the nodes and the paths of the edges that are not routed.
		/// </summary>
		private void CreateObstacleStores(LayoutGraph graph) {
			// Both stores persist between runs, so they are emptied before refilling.
			hLineStore.ClearAll();
			vLineStore.ClearAll();
			foreach(var node in graph.Nodes) {
				var layout = node.Layout;
				var x = layout.X;
				var y = layout.Y;
				var width = layout.Width;
				var height = layout.Height;
				var nodeObject = new NodeObject(node, x, y, width, height);
				// In the vertical store a node is a sweep interval from its left x to its right x
				// that carries its y extent.
				vLineStore.Append(new Event(true, x, y, y+height, nodeObject));
				vLineStore.Append(new Event(false, x+width, y, y+height, nodeObject));
				// The horizontal store works on transposed coordinates, so the node is rebuilt
				// with x and y, width and height swapped; its intersection test then reads y
				// values where it names x.
				var rotatedNodeObject = new NodeObject(node, y, x, height, width);
				hLineStore.Append(new Event(true, y, x, x+width, rotatedNodeObject));
				hLineStore.Append(new Event(false, y+height, x, x+width, rotatedNodeObject));
				// Only outgoing edges are visited, so each edge is handled once, from its source
				// node.
				foreach(var edge in node.OutEdges) {
					// Only edges excluded from routing enter the stores here, as fixed obstacles;
					// edges that will be routed enter later with their new paths.
					if(routeEdges!=null && !routeEdges[edge]) {
						PointD? old = null;
						foreach(var point in GraphPathHelpers.GetPathPoints(edge)) {
							if(old.HasValue) {
								PointD left, right, top, bottom;
								var previous = old.Value;
								// Endpoints are ordered per axis so each stored line opens at its
								// smaller sweep coordinate, as AddLine expects.
								if(point.X<=previous.X) {
									left = point;
									right = previous;
								} else {
									left = previous;
									right = point;
								}
								if(point.Y<=previous.Y) {
									top = point;
									bottom = previous;
								} else {
									top = previous;
									bottom = point;
								}
								// The vertical store gets the segment from its left end, the
								// horizontal store gets it transposed from its top end, so a
								// horizontal segment becomes a zero-width line in the horizontal
								// store and a sloped-free interval in the vertical one.
								AddLine(vLineStore, left.X, left.Y, right.X, right.Y);
								AddLine(hLineStore, top.Y, top.X, bottom.Y, bottom.X);
							}
							old = point;
						}
					}
				}
			}
			// Events were appended unsorted; PrepareStore sorts them and fills in the open counts
			// that SumUpIntersectionCosts relies on.
			PrepareStore(vLineStore);
			PrepareStore(hLineStore);
		}

		/// <summary>
		/// True when the y extents of source and target overlap or touch; for a source at y 0 to 30
		/// and a target at 30 to 60 neither strict test holds, so the result is true.
		/// </summary>
		private static bool OverlapsVertically(Edge edge) {
			var source = edge.Source;
			var target = edge.Target;
			var sourceY = source.Layout.Y;
			var targetY = target.Layout.Y;
			return !(sourceY+source.Layout.Height<targetY) && !(targetY+target.Layout.Height<sourceY);
		}

		/// <summary>
		/// The same overlap-or-touch test on the x extents.
		/// </summary>
		private static bool OverlapsHorizontally(Edge edge) {
			var source = edge.Source;
			var target = edge.Target;
			var sourceX = source.Layout.X;
			var targetX = target.Layout.X;
			return !(sourceX+source.Layout.Width<targetX) && !(targetX+target.Layout.Width<sourceX);
		}

		/// <summary>
		/// Determines the port candidates of the source or target end of an edge.
		/// </summary>
		private ICollection<LayoutPortCandidate> GetPortCandidates(Edge edge, bool source) {
			// Edge-level candidates come first; a null entry for this edge falls through to the
			// node-level ones.
			var mapper = source ? sourcePortCandidates : targetPortCandidates;
			List<LayoutPortCandidate> candidates = null;
			if(mapper!=null) {
				var edgeCandidates = mapper[edge];
				candidates = edgeCandidates==null
					? null
					: ((IEnumerable<LayoutPortCandidate>) edgeCandidates.portCandidates).ToList();
			}
			var sourceNode = edge.Source;
			var targetNode = edge.Target;
			// Node-level candidates are copied from HTB of the end node's entry.
			if(candidates==null && nodePortCandidates!=null) {
				var node = source ? sourceNode : targetNode;
				var nodeCandidates = nodePortCandidates[node];
				if(nodeCandidates!=null) {
					candidates = new List<LayoutPortCandidate>();
					foreach(var candidate in nodeCandidates.HTB) {
						candidates.Add(candidate);
					}
				}
			}
			// Only a single-axis restriction forces a side; with Both or None the defaults below
			// apply.
			if(candidates==null && (MonotonicRestrictions==MonotonicPathRestrictions.Horizontal ||
			                        MonotonicRestrictions==MonotonicPathRestrictions.Vertical)) {
				candidates = new List<LayoutPortCandidate>();
				// When the two nodes overlap along the restricted axis no side is added, and the
				// empty list goes on to SplitPortCandidates.
				if(MonotonicRestrictions==MonotonicPathRestrictions.Vertical && !OverlapsVertically(edge)) {
					// Source leaves toward the target and target is entered from the side facing
					// the source: with the target center above, the source gets Top and the target
					// Bottom; below or level gives source Bottom and target Top.
					var targetAbove = targetNode.Layout.CenterY<sourceNode.Layout.CenterY;
					if(source && targetAbove || !source && !targetAbove) {
						candidates.Add(LayoutPortCandidate.CreateFree(PortSides.Top));
					} else {
						candidates.Add(LayoutPortCandidate.CreateFree(PortSides.Bottom));
					}
				} else if(MonotonicRestrictions==MonotonicPathRestrictions.Horizontal && !OverlapsHorizontally(edge)) {
					// With the source center right of the target, the source gets Left and the
					// target Right; otherwise the source gets Right and the target Left.
					var sourceRight = sourceNode.Layout.CenterX>targetNode.Layout.CenterX;
					if(source && sourceRight || !source && !sourceRight) {
						candidates.Add(LayoutPortCandidate.CreateFree(PortSides.Left));
					} else {
						candidates.Add(LayoutPortCandidate.CreateFree(PortSides.Right));
					}
				}
			}
			// Defaults are copied so the self-loop candidates can be appended without touching
			// freePortCandidates.
			if(candidates==null) {
				candidates = new List<LayoutPortCandidate>(freePortCandidates);
				// A self loop thus gets twelve candidates per end, the four free sides plus the
				// eight fixed corner-adjacent ones.
				if(edge.SelfLoop) {
					CollectionUtil.AddAll(candidates, CreateSelfLoopPortCandidates(source ? sourceNode.Layout : targetNode.Layout));
				}
			}
			// Every path of candidates ends here, so CreatePath always receives single-side
			// candidates.
			return SplitPortCandidates(candidates);
		}

		/// <summary>
		/// Splits port candidates with several sides into one candidate per side.
		/// </summary>
		private ICollection<LayoutPortCandidate> SplitPortCandidates(ICollection<LayoutPortCandidate> candidates) {
			// A candidate's Side is a set of flags; each of the four side flags it holds yields
			// its own candidate with the same cost, and concrete ones keep their offset. A
			// candidate holding none of the four flags yields nothing.
			ICollection<LayoutPortCandidate> result = new List<LayoutPortCandidate>();
			if(candidates==null) {
				// The shared field list itself is returned, not a copy, so callers only enumerate
				// the result.
				result = freePortCandidates;
			} else {
				var sides = new[] {PortSides.Top, PortSides.Right, PortSides.Bottom, PortSides.Left};
				foreach(var candidate in candidates) {
					foreach(var side in sides) {
						if((candidate.Side & side)==side) {
							if(candidate.IsConcrete) {
								result.Add(LayoutPortCandidate.CreateFixed(side, candidate.Offset, candidate.Cost));
							} else {
								result.Add(LayoutPortCandidate.CreateFree(side, candidate.Cost));
							}
						}
					}
				}
			}
			// When CollectionUtil.K7e holds for the split list, the four free candidates replace
			// it.
			if(CollectionUtil.K7e(result)) {
				result = freePortCandidates;
			}
			return result;
		}

		/// <summary>
		/// Builds one orthogonal path from source to target that starts at spc. The work is done in
		/// a frame turned so spc lies on the top side of the source, the shape is picked from the
		/// Configuration of the turned boxes and the turned target side, and the points are turned
		/// back at the end. The first point is always the source port, and each leg is added by the
		/// Line helpers, which only move along one axis.
		/// </summary>
		private YList<PointD> CreatePath(Node source, Node target, 
			LayoutPortCandidate spc, LayoutPortCandidate tpc) {

			// Copy source and target PortCandidates
			var lspc = spc;
			var ltpc = tpc;

			// Path that is being returned at the end of this function
			var path = new YList<PointD>();

			// Node layout of source and target
			var sourcelayout = source.Layout;
			var targetlayout = target.Layout;

			// targetside is rewritten by the rotation below, while sourceside keeps the unturned
			// side.
			var sourceside = lspc.Side;
			var targetside = ltpc.Side;

			// Represents the path's orthogonal transformation
			var transfPoints = new[] {1d, 0d, 0d, 1d};

			// Rotate the layouts so that the source port lies on the top side
			switch(sourceside) {
				// A right-side start is turned a quarter so it faces up: a point (x, y) maps to
				// (y, -x), and a box at X 10, Y 0, W 20, H 40 becomes X 0, Y -30, W 40, H 20.
				// Offsets later use the same map and the final loop applies the transpose to map
				// back.
				case PortSides.Right:
					transfPoints[0] = 0;
					transfPoints[1] = -1;
					transfPoints[2] = 1;
					transfPoints[3] = 0;

					sourcelayout = new NodeLayout(sourcelayout.Y, -(sourcelayout.X + sourcelayout.Width),
						sourcelayout.Height, sourcelayout.Width);
					targetlayout = new NodeLayout(targetlayout.Y, -(targetlayout.X + targetlayout.Width),
						targetlayout.Height, targetlayout.Width);

					rotatedGridOrigin = new PointD(gridOrigin.Y, -gridOrigin.X);
					// The target side gets the same turn; angle 2 moves its index in Top, Right,
					// Bottom, Left order three places forward, so Right becomes Top and Left
					// becomes Bottom.
					targetside = (PortSides) RotatePortSide(targetside, 2);
					break;
				// A bottom start is turned half a turn, mapping (x, y) to (-x, -y); the side index
				// moves two places, so Bottom becomes Top and Top becomes Bottom.
				case PortSides.Bottom:
					transfPoints[0] = -1;
					transfPoints[1] = 0;
					transfPoints[2] = 0;
					transfPoints[3] = -1;

					sourcelayout = new NodeLayout(-(sourcelayout.X + sourcelayout.Width),
						-(sourcelayout.Y + sourcelayout.Height), sourcelayout.Width, sourcelayout.Height);
					targetlayout = new NodeLayout(-(targetlayout.X + targetlayout.Width),
						-(targetlayout.Y + targetlayout.Height), targetlayout.Width, targetlayout.Height);

					rotatedGridOrigin = new PointD(-gridOrigin.X, -gridOrigin.Y);
					targetside = (PortSides) RotatePortSide(targetside, 1);
					break;
				// A left start maps (x, y) to (-y, x); the side index moves one place, so Left
				// becomes Top and Top becomes Right.
				case PortSides.Left:
					transfPoints[0] = 0;
					transfPoints[1] = 1;
					transfPoints[2] = -1;
					transfPoints[3] = 0;

					sourcelayout = new NodeLayout(-(sourcelayout.Y + sourcelayout.Height), sourcelayout.X,
						sourcelayout.Height, sourcelayout.Width);
					targetlayout = new NodeLayout(-(targetlayout.Y + targetlayout.Height), targetlayout.X,
						targetlayout.Height, targetlayout.Width);

					rotatedGridOrigin = new PointD(-gridOrigin.Y, gridOrigin.X);
					targetside = (PortSides) RotatePortSide(targetside, 0);
					break;
				// A Top start keeps the identity frame, as does any side value not matched above.
				default:
					rotatedGridOrigin = gridOrigin;
					break;
			}

			// Forced to have fixed port candidate for node sides; thus, translate them if free port candidate for that node side
			if(!lspc.IsConcrete) {
				// A free start port becomes fixed at the middle of the turned top side, moved
				// along it to the nearest grid line when grid routing is on.
				lspc = CreateFixedPortCandidate(lspc, sourcelayout, PortSides.Top);
			} else {
				// As the original PortCandidate is fixed, the translation attributes have to be fixed, too
				var x = lspc.Offset.X*transfPoints[0] + lspc.Offset.Y*transfPoints[2];
				var y = lspc.Offset.X*transfPoints[1] + lspc.Offset.Y*transfPoints[3];
				var offs = new PointD(x, y);
				// Only the offset is carried into the turned frame and the Side stays unturned; a
				// right-side offset of (20, 0) becomes (0, -20).
				lspc = LayoutPortCandidate.CreateFixed(lspc.Side, offs, lspc.Cost);
			}

			if(!ltpc.IsConcrete) {
				// A free target port is fixed at the middle of its turned side, while a fixed one
				// has its offset turned like the source's.
				ltpc = CreateFixedPortCandidate(ltpc, targetlayout, targetside);
			} else {
				var x = ltpc.Offset.X*transfPoints[0] + ltpc.Offset.Y*transfPoints[2];
				var y = ltpc.Offset.X*transfPoints[1] + ltpc.Offset.Y*transfPoints[3];
				var offs = new PointD(x, y);
				ltpc = LayoutPortCandidate.CreateFixed(ltpc.Side, offs, ltpc.Cost);
			}

			Configuration config;
			// Same node at both ends uses the self-loop shapes regardless of box positions.
			if(source==target) {
				config = Configuration.SelfLoop;
			} else {
				// The configuration is taken from the turned boxes, so "below" always means the
				// side of the source away from its port.
				config = GetConfiguration(sourcelayout, targetlayout);
			}

			var x1 = sourcelayout.X;
			var y1 = sourcelayout.Y;
			var x2 = targetlayout.X;
			var y2 = targetlayout.Y;
			var sourceHeight = sourcelayout.Height;
			var sourceWidth = sourcelayout.Width;
			var targetHeight = targetlayout.Height;
			var targetWidth = targetlayout.Width;

			var scenter = sourcelayout.Center;
			var tcenter = targetlayout.Center;

			// Port points are the turned box centers plus the turned offsets.
			var p1 = new PointD(scenter.X+lspc.Offset.X, scenter.Y+lspc.Offset.Y);
			var p2 = new PointD(tcenter.X+ltpc.Offset.X, tcenter.Y+ltpc.Offset.Y);

			path.Add(p1);
			switch(config) {
				case Configuration.SelfLoop: {
					// Self loops stand off by half the shorter box side instead of minDist; a 40
					// by 100 box gives 20.
					var dxSmin = Math.Min(sourceHeight, sourceWidth)/2;
					// The first leg always ends dxSmin above the turned top edge, at y1 - dxSmin,
					// whatever the port's offset.
					LineUp(path, p1.Y-y1+dxSmin, true);

					switch(targetside) {
						case PortSides.Top: {
							var dx = p1.X-p2.X;
							if(dx!=0) {
								LineLeft(path, dx, false);
							} else {
								// A target port straight above the source port would make the
								// sideways move zero and add no point, so a one-unit step is
								// forced to keep a horizontal leg before the path comes back down.
								LineLeft(path, 1, false);
							}
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							break;
						}
						case PortSides.Right:
							LineRight(path, x1+sourceWidth-p1.X+dxSmin, true);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							break;
						case PortSides.Bottom:
							LineLeft(path, p1.X-x1+dxSmin, true);
							LineDown(path, y1+sourceHeight+dxSmin-GetRelevantYValue(path), true);
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							break;
						case PortSides.Left:
							LineLeft(path, p1.X-x1+dxSmin, true);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							break;
					}

					break;
				}
				case Configuration.TargetBelow: {
					// Distances from the port's x to the right borders of both boxes; the detour
					// goes around whichever reaches farther right.
					var sourceRightSpace = x1+sourceWidth-p1.X;
					var targetRightSpace = x2+targetWidth-p1.X;
					var dxTarget = p2.X-p1.X;
					var lower = y1+sourceHeight;
					var upper = y2;
					// The y at which a horizontal leg between the boxes would run; FitsBetween
					// checks that it keeps minDist from the source bottom and the target top.
					var gridLine = GridRouting
						? RoundToGrid(y1+sourceHeight+minDist, true, true)
						: y1+sourceHeight+minDist;

					switch(targetside) {
						case PortSides.Top:
							LineUp(path, p1.Y-y1+minDist, true);
							// A target port far enough right is reached over the top: for a source
							// spanning x 0 to 40, a port at x 10, minDist 10 and a target port at
							// x 70, dxTarget 60 beats 30 + 10, so the path goes up, right 60 and
							// down.
							if(dxTarget>sourceRightSpace+minDist) {
								LineRight(path, dxTarget, false);
								LineDown(path, p2.Y-GetRelevantYValue(path), false);
							} else {
								// Otherwise the path rounds the source's right side before
								// dropping into the gap.
								LineRight(path, sourceRightSpace+minDist, true);
								// The gap leg runs minDist below the source when that line fits,
								// and halfway between the two boxes when it does not.
								if(FitsBetween(lower, upper, gridLine)) {
									LineDown(path, y1+sourceHeight+minDist-GetRelevantYValue(path), true);
								} else {
									var gap = y2-(y1+sourceHeight);
									LineDown(path, y1+sourceHeight+0.5*gap-GetRelevantYValue(path), false);
								}
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
								LineDown(path, p2.Y-GetRelevantYValue(path), false);
							}
							break;
						case PortSides.Right:
							LineUp(path, p1.Y-y1+minDist, true);
							// A right target side is reached by passing outside the farther of the
							// two right borders, then coming back left.
							LineRight(path, Math.Max(targetRightSpace, sourceRightSpace)+minDist, true);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							break;
						case PortSides.Bottom:
							LineUp(path, p1.Y-y1+minDist, true);
							if(targetRightSpace>sourceRightSpace) {
								LineRight(path, targetRightSpace+minDist, true);
							} else {
								LineRight(path, sourceRightSpace+minDist, true);
							}
							// A bottom target side is reached by going below the target by minDist
							// and rising into the port.
							LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
							LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							break;
						case PortSides.Left:
							LineUp(path, p1.Y-y1+minDist, true);
							if(targetRightSpace>sourceRightSpace) {
								LineRight(path, targetRightSpace+minDist, true);
							} else {
								LineRight(path, sourceRightSpace+minDist, true);
							}
							LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
							LineLeft(path, GetRelevantXValue(path)-x2+minDist, true);
							LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							break;
					}

					break;
				}
				case Configuration.TargetAbove: {
					// Whether the port's x lies wholly right or left of the target box decides if
					// a simple over-the-top path can reach a top port.
					var targetRightOfPort = p1.X<x2;
					var targetLeftOfPort = p1.X>x2+targetWidth;

					switch(targetside) {
						case PortSides.Top:
							if(targetRightOfPort) {
								// Climbs to minDist above the target's top, at y2 - minDist, then
								// crosses and drops in.
								LineUp(path, p1.Y-y2+minDist, true);
								LineRight(path, p2.X-p1.X, false);
							} else if(targetLeftOfPort) {
								LineUp(path, p1.Y-y2+minDist, true);
								LineLeft(path, p1.X-p2.X, false);
							} else {
								// With the port under the target box the path rounds the target's
								// right side instead.
								LineUp(path, p1.Y-y1+minDist, true);
								LineRight(path, x2+targetWidth-p1.X+minDist, true);
								LineUp(path, y1-y2, true);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							}
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							break;
						case PortSides.Right:
							if(targetLeftOfPort) {
								LineUp(path, p1.Y-p2.Y, false);
								LineLeft(path, p1.X-p2.X, false);
							} else {
								LineUp(path, p1.Y-y1+minDist, true);
								LineRight(path, x2+targetWidth-p1.X+minDist, true);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							}
							break;
						case PortSides.Bottom: {
							// realPoint1 to realPoint2 is the x range both boxes share and
							// realPoint its middle; boxes spanning 0 to 40 and 20 to 80 give 20 to
							// 40 with middle 30.
							var realPoint1 = x1;
							if(x2>x1) {
								realPoint1 = x2;
							}

							var realPoint2 = x2+targetWidth;
							if(x1+sourceWidth<x2+targetWidth) {
								realPoint2 = x1+sourceWidth;
							}

							var realPoint = realPoint1+0.5*(realPoint2-realPoint1);

							// These tests use the spc and tpc passed in, before free ones were
							// fixed above, so a free candidate still counts as free here.
							if(spc.IsConcrete && tpc.IsConcrete) {
								// Two fixed ports aligned within 0.001 are joined by one straight
								// segment.
								if(Math.Abs(p1.X-p2.X)<0.001) {
									LineUp(path, p1.Y-p2.Y, false);
								} else {
									LineUp(path, p1.Y-y1+minDist, true);
									LineRight(path, p2.X-p1.X, false);
									LineUp(path, GetRelevantYValue(path)-p2.Y, false);
								}
							} else if(spc.IsConcrete) {
								// First, check if source PortCandidate lies on the x range of both nodes
								if(p1.X>=realPoint1 && p1.X<=realPoint2) {
									LineUp(path, p1.Y-p2.Y, false);
								} else {
									LineUp(path, p1.Y-y1+minDist, true);
									LineRight(path, realPoint-p1.X, false);
									LineUp(path, y1-p2.Y-minDist, false);
								}
							} else if(tpc.IsConcrete) {
								// First, check if target PortCandidate lies on the x range of both nodes
								if(p2.X>=realPoint1 && p2.X<=realPoint2) {
									// With only the target fixed and inside the shared range, the
									// start point is replaced by a point on the source's top edge
									// under the target port, giving one straight segment.
									path.Clear();
									path.Add(new PointD(p2.X, y1));
									LineUp(path, p1.Y-p2.Y, false);
								} else {
									LineUp(path, p1.Y-y1+minDist, true);
									LineRight(path, p2.X-p1.X, false);
									LineUp(path, y1-p2.Y-minDist, false);
								}
							} else {
								// None of the port candidates is fixed, so connect at the center of the common x range
								path.Clear();
								// With both ports free the path becomes one vertical segment at
								// the middle of the shared x range, from the source top up to the
								// target bottom.
								path.Add(new PointD(realPoint, y1));
								LineUp(path, y1-(y2+targetHeight), false);
							}

							break;
						}
						case PortSides.Left:
							if(targetRightOfPort) {
								LineUp(path, p1.Y-p2.Y, false);
								LineRight(path, p2.X-p1.X, false);
							} else {
								LineUp(path, p1.Y-y1+minDist, true);
								LineLeft(path, p1.X-x2+minDist, true);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
								LineRight(path, p2.X-GetRelevantXValue(path), false);
							}
							break;
					}

					break;
				}
				case Configuration.TargetBelowRight: {
					// lower and upper bound the horizontal gap between the boxes, and gridLine is
					// the x of a vertical leg just right of the source.
					var lower = x1+sourceWidth;
					var upper = x2;
					var gridLine = GridRouting
						? RoundToGrid(x1+sourceWidth+minDist, true, true)
						: x1+sourceWidth+minDist;

					switch(targetside) {
						case PortSides.Top:
							LineUp(path, p1.Y-y1+minDist, true);
							LineRight(path, p2.X-p1.X, false);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							break;
						case PortSides.Right:
							LineUp(path, p1.Y-y1+minDist, true);
							LineRight(path, x2+targetWidth-p1.X+minDist, true);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							break;
						case PortSides.Bottom:
							LineUp(path, p1.Y-y1+minDist, true);
							// When that leg fits, the path drops through the gap and comes under
							// the target; otherwise it rounds the target's right side.
							if(FitsBetween(lower, upper, gridLine)) {
								LineRight(path, x1+sourceWidth+minDist-p1.X, true);
								LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
								LineRight(path, p2.X-GetRelevantXValue(path), false);
							} else {
								LineRight(path, x2+targetWidth+minDist-p1.X, true);
								LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							}
							LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							break;
						case PortSides.Left:
							LineUp(path, p1.Y-y1+minDist, true);
							// A left target side is approached through the gap when it fits, else
							// around the source's left side.
							if(FitsBetween(lower, upper, gridLine)) {
								LineRight(path, x1+sourceWidth+minDist-p1.X, true);
							} else {
								LineLeft(path, p1.X-x1+minDist, true);
							}
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							break;
					}

					break;
				}
				case Configuration.TargetBelowLeft: {
					// The mirror of the case above: the gap now lies between the target's right
					// border and the source's left border.
					var lower = x2+targetWidth;
					var upper = x1;
					var gridLine = GridRouting
						? RoundToGrid(x1-minDist, false, true)
						: x1-minDist;

					switch(targetside) {
						case PortSides.Top:
							LineUp(path, p1.Y-y1+minDist, true);
							LineLeft(path, p1.X-p2.X, false);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							break;
						case PortSides.Right:
							LineUp(path, p1.Y-y1+minDist, true);
							// A right target side is approached through the gap when it fits, else
							// around the source's right side.
							if(FitsBetween(lower, upper, gridLine)) {
								LineLeft(path, p1.X-x1+minDist, true);
							} else {
								LineRight(path, x1+sourceWidth-p1.X+minDist, true);
							}
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							break;
						case PortSides.Bottom:
							LineUp(path, p1.Y-y1+minDist, true);
							if(FitsBetween(lower, upper, gridLine)) {
								LineLeft(path, p1.X-x1+minDist, true);
								LineDown(path, minDist+y2+targetHeight-GetRelevantYValue(path), true);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							} else {
								LineRight(path, x1+sourceWidth-p1.X+minDist, true);
								LineDown(path, minDist+y2+targetHeight-GetRelevantYValue(path), true);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							}
							break;
						case PortSides.Left:
							LineUp(path, p1.Y-y1+minDist, true);
							LineLeft(path, p1.X-x2+minDist, true);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							break;
					}

					break;
				}
				case Configuration.TargetAboveLeft: {
					// lower and upper bound the vertical gap between the target's bottom and the
					// source's top, and gridLine is a y just above the source.
					var lower = y2+targetHeight;
					var upper = y1;
					var gridLine = GridRouting
						? RoundToGrid(y1-minDist, false, false)
						: y1-minDist;

					switch(targetside) {
						case PortSides.Top:
							LineUp(path, p1.Y-y2+minDist, true);
							LineLeft(path, p1.X-p2.X, false);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							break;
						case PortSides.Right:
							// The target's right side faces the source here, so an L-shape
							// suffices: up to the port's height, then left.
							LineUp(path, p1.Y-p2.Y, false);
							LineLeft(path, p1.X-p2.X, false);
							break;
						case PortSides.Bottom:
							LineUp(path, p1.Y-y1+minDist, true);
							// When the gap fits, the path goes over and rises into the port from
							// below; otherwise it loops around the source's right and bottom.
							if(FitsBetween(lower, upper, gridLine)) {
								LineLeft(path, p1.X-p2.X, false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							} else {
								LineRight(path, x1+sourceWidth+minDist-GetRelevantXValue(path), true);
								LineDown(path, y1+sourceHeight+minDist-GetRelevantYValue(path), true);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							}
							break;
						case PortSides.Left:
							LineUp(path, p1.Y-y1+minDist, true);
							if(FitsBetween(lower, upper, gridLine)) {
								LineLeft(path, p1.X-x2+minDist, true);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							} else {
								LineRight(path, x1+sourceWidth-p1.X+minDist, true);
								LineDown(path, y1+sourceHeight+minDist-GetRelevantYValue(path), true);
								LineLeft(path, GetRelevantXValue(path)-x2+minDist, true);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							}
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							break;
					}

					break;
				}
				case Configuration.TargetAboveRight: {
					var lower = y2+targetHeight;
					var upper = y1;
					var gridLine = GridRouting
						? RoundToGrid(y1-minDist, false, false)
						: y1-minDist;

					switch(targetside) {
						case PortSides.Top:
							LineUp(path, p1.Y-y2+minDist, true);
							LineRight(path, p2.X-p1.X, false);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							break;
						case PortSides.Right:
							LineUp(path, p1.Y-y1+minDist, true);
							// When the gap fits the path rounds the target's right border from
							// above; otherwise it loops under the source and up the right.
							if(FitsBetween(lower, upper, gridLine)) {
								LineRight(path, x2+targetWidth-p1.X+minDist, true);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							} else {
								LineLeft(path, p1.X-x1+minDist, true);
								LineDown(path, y1+sourceHeight+minDist-GetRelevantYValue(path), true);
								LineRight(path, x2+targetWidth+minDist-GetRelevantXValue(path), true);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							}
							LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							break;
						case PortSides.Bottom:
							LineUp(path, p1.Y-y1+minDist, true);
							if(FitsBetween(lower, upper, gridLine)) {
								LineRight(path, p2.X-p1.X, false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							} else {
								LineLeft(path, p1.X-x1+minDist, true);
								LineDown(path, y1+sourceHeight+minDist-GetRelevantYValue(path), true);
								LineRight(path, p2.X-GetRelevantXValue(path), false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							}
							break;
						case PortSides.Left:
							// The target's left side faces the source, so an L-shape suffices: up
							// to the port's height, then right.
							LineUp(path, p1.Y-p2.Y, false);
							LineRight(path, p2.X-p1.X, false);
							break;
					}

					break;
				}
				case Configuration.TargetRight: {
					// ydiff is the port's depth below the source top and ydifftarget below the
					// target top; when ydiff is larger the source top is higher, and the first leg
					// climbs above whichever top is higher.
					var ydiff = p1.Y-y1;
					var ydifftarget = p1.Y-y2;
					var ydiffport = p1.Y-p2.Y;
					var lower = x1+sourceWidth;
					var upper = x2;
					var gridLine = GridRouting
						? RoundToGrid(x1+sourceWidth+minDist, true, true)
						: x1+sourceWidth+minDist;

					switch(targetside) {
						case PortSides.Top:
							if(ydiff>ydifftarget) {
								LineUp(path, p1.Y-y1+minDist, true);
							} else {
								LineUp(path, p1.Y-y2+minDist, true);
							}
							LineRight(path, p2.X-p1.X, false);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							break;
						case PortSides.Right:
							if(ydiff>ydifftarget) {
								LineUp(path, p1.Y-y1+minDist, true);
							} else {
								LineUp(path, p1.Y-y2+minDist, true);
							}
							LineRight(path, x2+targetWidth-p1.X+minDist, true);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							break;
						case PortSides.Bottom:
							LineUp(path, p1.Y-y1+minDist, true);
							if(FitsBetween(lower, upper, gridLine)) {
								LineRight(path, x1+sourceWidth-p1.X+minDist, true);
								LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
								LineRight(path, p2.X-GetRelevantXValue(path), false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							} else {
								LineLeft(path, p1.X-x1+minDist, true);
								if(y1+sourceHeight+minDist>y2+targetHeight) {
									LineDown(path, y1+sourceHeight+minDist-GetRelevantYValue(path), true);
								} else {
									LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
								}
								LineRight(path, p2.X-GetRelevantXValue(path), false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							}
							break;
						case PortSides.Left:
							// If the target port lies at least minDist above the source top, that
							// is p2.Y <= y1 - minDist, a direct L-shape works.
							if(ydiffport>=ydiff+minDist) {
								LineUp(path, ydiffport, false);
								LineRight(path, p2.X-p1.X, false);
							} else {
								LineUp(path, ydiff+minDist, true);
								if(FitsBetween(lower, upper, gridLine)) {
									LineRight(path, x1+sourceWidth+minDist-GetRelevantXValue(path), true);
								} else {
									// x2 - 0.5 * gap is the middle of the horizontal gap between
									// the boxes, used when a leg at minDist from the source would
									// crowd the target.
									var gap = x2-(x1+sourceWidth);
									LineRight(path, x2-0.5*gap-GetRelevantXValue(path), false);
								}
								LineDown(path, p2.Y-GetRelevantYValue(path), false);
								LineRight(path, p2.X-GetRelevantXValue(path), false);
							}
							break;
					}

					break;
				}
				case Configuration.TargetLeft: {
					// The mirror of TargetRight, with the gap between the target's right border
					// and the source's left border.
					var ydiff = p1.Y-y1;
					var ydifftarget = p1.Y-y2;
					var ydiffport = p1.Y-p2.Y;
					var lower = x2+targetWidth;
					var upper = x1;
					var gridLine = GridRouting
						? RoundToGrid(x1-minDist, false, true)
						: x1-minDist;

					switch(targetside) {
						case PortSides.Top:
							if(ydiff>ydifftarget) {
								LineUp(path, p1.Y-y1+minDist, true);
							} else {
								LineUp(path, p1.Y-y2+minDist, true);
							}
							LineLeft(path, p1.X-p2.X, false);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							break;
						case PortSides.Right:
							// The same direct L-shape test as in TargetRight, here for a right
							// target side that faces the source.
							if(ydiffport>=ydiff+minDist) {
								LineUp(path, ydiffport, false);
								LineLeft(path, p1.X-p2.X, false);
							} else {
								LineUp(path, ydiff+minDist, true);
								if(FitsBetween(lower, upper, gridLine)) {
									LineLeft(path, p1.X-x1+minDist, true);
								} else {
									// Middle of the gap between the boxes, used when a leg at
									// minDist from the source does not fit.
									var gap = x1-(x2+targetWidth);
									LineLeft(path, p1.X-(x2+targetWidth)-0.5*gap, false);
								}
								LineDown(path, p2.Y-GetRelevantYValue(path), false);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
							}
							break;
						case PortSides.Bottom:
							LineUp(path, p1.Y-y1+minDist, true);
							if(FitsBetween(lower, upper, gridLine)) {
								LineLeft(path, p1.X-x1+minDist, true);
								LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							} else {
								LineRight(path, x1+sourceWidth-p1.X+minDist, true);
								if(y1+sourceHeight+minDist>y2+targetHeight) {
									LineDown(path, y1+sourceHeight+minDist-GetRelevantYValue(path), true);
								} else {
									LineDown(path, y2+targetHeight+minDist-GetRelevantYValue(path), true);
								}
								LineLeft(path, GetRelevantXValue(path)-p2.X, false);
								LineUp(path, GetRelevantYValue(path)-p2.Y, false);
							}
							break;
						case PortSides.Left:
							if(ydiff>ydifftarget) {
								LineUp(path, p1.Y-y1+minDist, true);
							} else {
								LineUp(path, p1.Y-y2+minDist, true);
							}
							LineLeft(path, p1.X-x2+minDist, true);
							LineDown(path, p2.Y-GetRelevantYValue(path), false);
							LineRight(path, p2.X-GetRelevantXValue(path), false);
							break;
					}

					break;
				}
			}

			// Transform the path back into the original orientation
			for(var pc = path.FirstCell; pc!=null; pc = pc.Next) {
				// Points are mapped back with the transpose of the forward turn; for a right-side
				// start a turned point (a, b) returns to (-b, a).
				var temp = pc.Info;
				pc.Info = new PointD(temp.X*transfPoints[0] + temp.Y*transfPoints[1],
					temp.X*transfPoints[2] + temp.Y*transfPoints[3]);
			}

			return path;
		}

		/// <summary>
		/// Converts a side to a one-hot array indexed Top, Right, Bottom, Left; only the first flag
		/// found in that order is kept, and a value with none of them gives all false.
		/// </summary>
		private static bool[] GetPortSidesFromSouthEast(PortSides side) {
			var portsidesarr = new bool[4];
			if((side & PortSides.Top)!=0) {
				portsidesarr[0] = true;
			} else if((side & PortSides.Right)!=0) {
				portsidesarr[1] = true;
			} else if((side & PortSides.Bottom)!=0) {
				portsidesarr[2] = true;
			} else if((side & PortSides.Left)!=0) {
				portsidesarr[3] = true;
			}

			return portsidesarr;
		}

		// Position of the target node relative to the source node after rotating the source port to the top
		enum Configuration : sbyte {
			TargetBelow,
			TargetAbove,
			TargetRight,
			TargetLeft,
			TargetBelowRight,
			TargetBelowLeft,
			TargetAboveRight,
			TargetAboveLeft,
			SelfLoop
		}

		/// <summary>
		/// Converts the array back to a side value using only the first set index; an all-false
		/// array gives 0.
		/// </summary>
		private static int GetIntFromPortSidesArr(bool[] portsidesarr) {
			var result = 0;
			if(portsidesarr[0]) {
				result |= 1;
			} else if(portsidesarr[1]) {
				result |= 4;
			} else if(portsidesarr[2]) {
				result |= 2;
			} else if(portsidesarr[3]) {
				result |= 8;
			}

			return result;
		}

		/// <summary>
		/// Turns a side by moving its index one, two or three places forward for angle 0, 1 or 2,
		/// wrapping after Left; angle 1 turns index 1 (Right) into index 3 (Left). Any other angle
		/// throws.
		/// </summary>
		private int RotatePortSide(PortSides ps, sbyte angle) {
			var pearr = GetPortSidesFromSouthEast(ps);

			for(var i = 0; i<pearr.Length; i++) {
				if(pearr[i]) {
					switch(angle) {
						case 0:
							pearr[(i+1)%pearr.Length] = true;
							break;
						case 1:
							pearr[(i+2)%pearr.Length] = true;
							break;
						case 2:
							pearr[(i+3)%pearr.Length] = true;
							break;
						default:
							throw new ArgumentException("Undefined angle given: " + angle);
					}

					pearr[i] = false;
					// Stopping at the first set index keeps the freshly set later index from being
					// moved again in the same loop.
					break;
				}
			}

			return GetIntFromPortSidesArr(pearr);
		}

		/// <summary>
		/// Rounds a value to the next grid line, upwards if <paramref name="ascending"/> is set and downwards otherwise.
		/// </summary>
		private double RoundToGrid(double value, bool ascending, bool right) {
			// Without grid routing values pass through unchanged, though the line helpers already
			// skip the call in that case.
			if(!GridRouting) {
				return value;
			}

			double gridOrigin;
			// With origin 0 and spacing 10, 23 becomes 30 when ascending and 20 otherwise; with
			// origin 5 it becomes 25 or 15. right picks the x part of rotatedGridOrigin and
			// otherwise its y part.
			if(ascending) {
				if(right) {
					gridOrigin = rotatedGridOrigin.X;
					return Math.Ceiling((value-gridOrigin)/gridSpacing)*gridSpacing+gridOrigin;
				}

				gridOrigin = rotatedGridOrigin.Y;
				return Math.Ceiling((value-gridOrigin)/gridSpacing)*gridSpacing+gridOrigin;
			}

			if(right) {
				double gridOrigin1;

				gridOrigin1 = rotatedGridOrigin.X;
				return Math.Floor((value-gridOrigin1)/gridSpacing)*gridSpacing+gridOrigin1;
			}

			var gridOrigin2 = rotatedGridOrigin.Y;
			return Math.Floor((value-gridOrigin2)/gridSpacing)*gridSpacing+gridOrigin2;
		}

		/// <summary>
		/// True when value keeps at least minDist to both bounds; with minDist 10, bounds 100 and
		/// 130 and value 110 the distances are 10 and 20, so it fits.
		/// </summary>
		private bool FitsBetween(double lower, double upper, double value) {
			return value-lower>=minDist && upper-value>=minDist;
		}

		/// <summary>
		/// Reads the last point, so the path must already hold its start point, which CreatePath
		/// adds first.
		/// </summary>
		private double GetRelevantXValue(YList<PointD> path) {
			return path.Last.X;
		}

		private double GetRelevantYValue(YList<PointD> path) {
			return path.Last.Y;
		}

		/// <summary>
		/// Moves down, toward larger y; important legs are rounded up to the next grid line so the
		/// clearance never shrinks. A move that ends where it started adds no point, keeping
		/// consecutive points distinct for the bend count.
		/// </summary>
		private void LineDown(YList<PointD> path, double length, bool important) {
			var lastx = GetRelevantXValue(path);
			var lasty = GetRelevantYValue(path);
			double newy;
			if(important && GridRouting) {
				newy = RoundToGrid(lasty+length, true, false);
			} else {
				newy = lasty+length;
			}

			if(newy!=lasty) {
				path.Add(new PointD(lastx, newy));
			}
		}

		/// <summary>
		/// Moves left, toward smaller x; important legs are rounded down so they end at or beyond
		/// the requested distance.
		/// </summary>
		private void LineLeft(YList<PointD> path, double length, bool important) {
			var lastx = GetRelevantXValue(path);
			var lasty = GetRelevantYValue(path);
			double newx;
			if(important && GridRouting) {
				newx = RoundToGrid(lastx-length, false, true);
			} else {
				newx = lastx-length;
			}

			if(newx!=lastx) {
				path.Add(new PointD(newx, lasty));
			}
		}

		/// <summary>
		/// Moves right, toward larger x; important legs are rounded up to the next grid line.
		/// </summary>
		private void LineRight(YList<PointD> path, double length, bool important) {
			var lastx = GetRelevantXValue(path);
			var lasty = GetRelevantYValue(path);
			double newx;
			if(important && GridRouting) {
				newx = RoundToGrid(lastx+length, true, true);
			} else {
				newx = lastx+length;
			}

			if(newx!=lastx) {
				path.Add(new PointD(newx, lasty));
			}
		}

		/// <summary>
		/// Moves up, toward smaller y; from y 50 a length of 23 gives 27, which an important leg
		/// rounds down to 20 with spacing 10.
		/// </summary>
		private void LineUp(YList<PointD> path, double length, bool important) {
			var lastx = GetRelevantXValue(path);
			var lasty = GetRelevantYValue(path);
			double newy;
			if(important && GridRouting) {
				newy = RoundToGrid(lasty-length, false, false);
			} else {
				newy = lasty-length;
			}

			if(newy!=lasty) {
				path.Add(new PointD(lastx, newy));
			}
		}

		/// <summary>
		/// Classifies a path as monotone vertically, horizontally, both or neither, from how often
		/// each direction occurs and how the first and last segments run for ends whose candidate
		/// side is Any.
		/// </summary>
		private MonotonicPathRestrictions GetMonotonyRestrictionsOfPath(YList<PointD> path,
			LayoutPortCandidate spc, LayoutPortCandidate tpc) {
			// Segment counts per direction in the order LinePoints.LineSide returns them: up,
			// down, left, right.
			var muliple = new int[4];
			PointD? old = null;
			LinePoints islDown = null;
			LinePoints islUp = null;
			var result = MonotonicPathRestrictions.None;
			foreach(var point in path) {
				if(old!=null) {
					var actualLinePoints = new LinePoints(old.Value, point);
					// A zero-length segment is counted under index 3, the same as a rightward one.
					muliple[actualLinePoints.LineSide()]++;
					// islDown ends up holding the first segment and islUp the last.
					if(islDown==null) {
						islDown = actualLinePoints;
					}

					islUp = actualLinePoints;
				}

				old = point;
			}

			// Vertical when no segment goes up or none goes down, and every Any end leaves or
			// enters vertically; this test comes first, so a path monotone on both axes that
			// passes it is reported as Vertical, not Both.
			if((muliple[0]==0 || muliple[1]==0) && ((spc.Side!=PortSides.Any || islDown.IsVertical()) &&
			                                        (tpc.Side!=PortSides.Any || islUp.IsVertical()))) {
				result = MonotonicPathRestrictions.Vertical;
			} else if((muliple[2]==0 || muliple[3]==0) &&
			          ((spc.Side!=PortSides.Any || !islDown.IsVertical()) && (tpc.Side!=PortSides.Any || !islUp.IsVertical()))) {
				result = MonotonicPathRestrictions.Horizontal;
			} else if((muliple[2]==0 || muliple[3]==0) && (muliple[0]==0 || muliple[1]==0)) {
				// Reached only when the path is monotone on both axes but its Any ends fail both
				// tests above.
				result = MonotonicPathRestrictions.Both;
			}

			return result;
		}

		/// <summary>
		/// Places a free candidate at the middle of the given side of a box, as an offset from the
		/// center, keeping the original Side and Cost; with grid routing the offset along the side
		/// is moved to the nearest grid line. The default branch serves Top and any side that is
		/// not Left, Right or Bottom.
		/// </summary>
		private LayoutPortCandidate CreateFixedPortCandidate(LayoutPortCandidate orignal,
			NodeLayout sourcelayout, PortSides ps) {
			double xvalue;
			double yvalue;
			switch(ps) {
				case PortSides.Left:
					xvalue = -sourcelayout.Width*0.5;
					if(GridRouting) {
						yvalue = GetGridOffset(sourcelayout.Y+0.5*sourcelayout.Height, false);
					} else {
						yvalue = 0;
					}

					break;
				case PortSides.Right:
					xvalue = sourcelayout.Width*0.5;
					if(GridRouting) {
						yvalue = GetGridOffset(sourcelayout.Y+0.5*sourcelayout.Height, false);
					} else {
						yvalue = 0;
					}

					break;
				case PortSides.Bottom:
					if(GridRouting) {
						xvalue = GetGridOffset(sourcelayout.X+0.5*sourcelayout.Width, true);
					} else {
						xvalue = 0;
					}

					yvalue = sourcelayout.Height*0.5;
					break;
				default:
					if(GridRouting) {
						xvalue = GetGridOffset(sourcelayout.X+0.5*sourcelayout.Width, true);
					} else {
						xvalue = 0;
					}

					yvalue = -sourcelayout.Height*0.5;
					break;
			}

			var offs = new PointD(xvalue, yvalue);
			return LayoutPortCandidate.CreateFixed(orignal.Side, offs, orignal.Cost);
		}

		/// <summary>
		/// Returns the offset from the value to the nearest grid line.
		/// </summary>
		private double GetGridOffset(double value, bool horizontal) {
			// With origin 0 and spacing 10, value 23 gives down -3 and up 7, so -3 is returned;
			// value 20 gives 0 both ways.
			if(GridRouting && gridSpacing>0) {
				var origin = horizontal ? gridOrigin.X : gridOrigin.Y;
				var down = Math.Floor((value-origin)/gridSpacing)*gridSpacing+origin-value;
				var up = Math.Ceiling((value-origin)/gridSpacing)*gridSpacing+origin-value;
				// A tie, such as value 25 giving -5 and 5, goes to the upward offset.
				if(Math.Abs(down)<Math.Abs(up)) {
					return down;
				}
				return up;
			}
			return 0;
		}

		/// <summary>
		/// Sorts the target box into one of eight positions relative to the source box. Separation
		/// on an axis means a strict gap: boxes at x 0 to 30 and 50 to 80 that also have a y gap
		/// give TargetBelowRight or TargetAboveRight by comparing tops.
		/// </summary>
		private Configuration GetConfiguration(NodeLayout sourcelayout, NodeLayout targetlayout) {
			var configResult = Configuration.TargetBelow;
			var x1 = sourcelayout.X;
			var y1 = sourcelayout.Y;
			var width1 = sourcelayout.Width;
			var height1 = sourcelayout.Height;
			var x2 = targetlayout.X;
			var y2 = targetlayout.Y;
			var width2 = targetlayout.Width;
			var height2 = targetlayout.Height;

			var targetRight = x1<x2 && x1+width1<x2;
			var targetLeft = x1>x2 && x1>x2+width2;
			var targetBelow = y1<y2 && y1+height1<y2;
			var targetAbove = y1>y2 && y1>y2+height2;

			// Boxes whose x ranges overlap or touch are stacked: a gap decides below or above, and
			// overlapping boxes compare their top edges, with equal tops giving TargetAbove.
			if(!(targetRight||targetLeft)) {
				if(y1+height1<y2) {
					configResult = Configuration.TargetBelow;
				} else if(y1>y2+height2) {
					configResult = Configuration.TargetAbove;
				} else if(y1<y2) {
					configResult = Configuration.TargetBelow;
				} else {
					configResult = Configuration.TargetAbove;
				}
			} else if(!(targetBelow||targetAbove)) {
				// Boxes separated in x but overlapping in y sit side by side; here the gap test
				// always holds, so the later comparisons are not reached.
				if(x1+width1<x2) {
					configResult = Configuration.TargetRight;
				} else if(x1>x2+width2) {
					configResult = Configuration.TargetLeft;
				} else if(x1<x2) {
					configResult = Configuration.TargetRight;
				} else {
					configResult = Configuration.TargetLeft;
				}
			} else if(x1<x2) {
				// Separated on both axes means x and y both differ, so one of the diagonal cases
				// is always assigned.
				if(y1<y2) {
					configResult = Configuration.TargetBelowRight;
				} else if(y1>y2) {
					configResult = Configuration.TargetAboveRight;
				}
			} else if(x1>x2) {
				if(y1<y2) {
					configResult = Configuration.TargetBelowLeft;
				} else if(y1>y2) {
					configResult = Configuration.TargetAboveLeft;
				}
			}

			return configResult;
		}

		/// <summary>
		/// Calculates the cost of a path. Takes into account the path length, the bends,
		/// the crossings with nodes and other edge paths, the port candidate costs
		/// and the monotonic path restrictions.
		/// </summary>
		/// <returns>The cost of the given path with the given port candidates</returns>
		private double CalculateCosts([NotNull] Edge edge, [NotNull] YList<PointD> path,
			[NotNull] LayoutPortCandidate spc, [NotNull] LayoutPortCandidate tpc) {

			// The cost of the length of the path
			var lengthCost = LengthCost(path);

			// The cost of the amount of bends
			var bendCost = CalculateBendCost(path);

			// The cost of edge path crossings
			var crossingSum = CrossingCost(edge, path);

			// The cost of a self loop that starts and ends at the same side
			var selfLoopCost = SameSideSelfLoopCost(edge, spc, tpc);

			// The cost of the specified port candidates
			var portCosts = GetPortCosts(spc, tpc);

			// Paths that leave a port along the node side are penalized
			if(TwoEdgeSidesOverlapUpperAndLowerEdge(path, spc, tpc)) {
				// The local bendCost is this path's bend total and hides the field; the penalty
				// adds that total, capped at 5.
				portCosts += Math.Min(bendCost, 5);
			}

			// Self loops skip the length and monotony terms but pay the same-side penalty.
			if(edge.SelfLoop) {
				return bendCost + crossingSum + selfLoopCost + portCosts;
			}
			// Stays zero when no restriction is set.
			var hardConstraint = 0.0;
			if(!MonotonicRestrictions.Equals(MonotonicPathRestrictions.None)) {
				var restricted = GetMonotonyRestrictionsOfPath(path, spc, tpc);

				if(MonotonousVertical &&
				   restricted!=MonotonicPathRestrictions.Vertical &&
				   restricted!=MonotonicPathRestrictions.Both) {
					// A path failing the required monotony gets 100000 added, so it loses to any
					// compliant path unless that one carries costs of the same size.
					hardConstraint = 100000;
				} else if(MonotonousHorizontal &&
				          restricted!=MonotonicPathRestrictions.Horizontal &&
				          restricted!=MonotonicPathRestrictions.Both) {
					hardConstraint = 100000;
				}
			}

			return lengthCost + bendCost + crossingSum + portCosts + hardConstraint;
		}

		private static bool TwoEdgeSidesOverlapUpperAndLowerEdge(YList<PointD> path,
			LayoutPortCandidate spc, LayoutPortCandidate tpc) {
			// A single-point path has no first segment to inspect.
			if(path.Count<2) {
				return false;
			}
			return IsOnRail(path, spc, true) || IsOnRail(path, tpc, false);
		}

		/// <summary>
		/// Looks at the end segment at the start (first) or the end of the path: a vertical one
		/// from a port not on Top or Bottom, or a horizontal one from a port not on Right or Left,
		/// counts as on the rail. Both tests use a 0.001 tolerance.
		/// </summary>
		private static bool IsOnRail(YList<PointD> path, LayoutPortCandidate spc, bool first) {
			var sourceEnd = first ? path.First : path.Last;
			var sourceSecond = first ? path.FirstCell.Next.Info : path.LastCell.Previous.Info;

			if(System.Math.Abs(sourceEnd.X-sourceSecond.X)<0.001) {
				return !spc.IsOnSide(PortSides.Top) && !spc.IsOnSide(PortSides.Bottom);
			}

			return System.Math.Abs(sourceEnd.Y-sourceSecond.Y)<0.001 && !spc.IsOnSide(PortSides.Right) &&
			       !spc.IsOnSide(PortSides.Left);
		}

		private double GetPortCosts([NotNull] LayoutPortCandidate spc,
			[NotNull] LayoutPortCandidate tpc) {
			return spc.Cost+tpc.Cost;
		}

		/// <summary>
		/// Every point except the two ends is a bend; a four-point path costs two bends.
		/// </summary>
		private double CalculateBendCost([NotNull] YList<PointD> path) {
			return bendCost*(path.Count-2);
		}

		private double SameSideSelfLoopCost([NotNull] Edge edge, [NotNull] LayoutPortCandidate spc,
			[NotNull] LayoutPortCandidate tpc) {
			// A self loop that leaves and enters the same side pays one bend more than the bend
			// cost, which steers the choice toward loops over two sides.
			if(spc.Side==tpc.Side && edge.Source==edge.Target) {
				return bendCost+1;
			}
			return 0;
		}

		/// <summary>
		/// Calculate a cost value for the length of the path.
		/// </summary>
		/// <param name="path">Path to calculate a cost value for.</param>
		/// <returns>A cost value for the length of the path.</returns>
		private double LengthCost([NotNull] YList<PointD> path) {
			// Length of the path
			var sum = 0.0;

			// Holds the previous point; null until the first point is seen.
			var old = null as PointD?;
			// Sum up the lengths of all previously generated lines
			foreach(var point in path) {
				if(old!=null) {
					sum += old.Value.DistanceTo(point);
				}
				old = point;
			}
			
			// An empty, single-point or zero-length path costs nothing.
			if(!(sum>0)) {
				// Prevent division by zero
				return 0;
			}
			
			// Length only breaks ties: 50 units give 0.98 and 100 units give 0.99, so for any
			// length above 1 the term stays below 1.
			return 1-1/sum;

		}

		private double CrossingCost([NotNull] Edge edge, [NotNull] YList<PointD> path) {
			// Total cost of the crossings of the current edge path with any other edge path or node
			var sum = 0.0;

			// With all three costs zero no lookup is needed.
			if(EdgeCrossingCost==0 && EdgeOverlapCost==0 && NodeCrossingCost==0) {
				return sum;
			}

			var old = null as PointD?;
			foreach(var point in path) {
				if(old!=null) {
					// Each segment gets a fresh query id; it starts at 1, so it never matches the
					// 0 PrepareStore leaves on closed objects.
					++eventCount;
					var x2 = point.X;
					var y2 = point.Y;
					var x1 = old.Value.X;
					var y1 = old.Value.Y;
					// A vertical segment is looked up in the x-swept store at its x with its y
					// range; a horizontal one in the y-swept store at its y with its x range.
					if(Math.Abs(x2-x1)<=0.001) {
						// Vertical line
						sum = SumUpIntersectionCosts(edge, sum, vLineStore, x2, Math.Min(y2, y1),
							Math.Max(y2, y1));
					} else if(Math.Abs(y2-y1)<=0.001) {
						// Horizontal line
						sum = SumUpIntersectionCosts(edge, sum, hLineStore, y2, Math.Min(x2, x1),
							Math.Max(x2, x1));
					} else {
						// Every path is expected to be built from axis-parallel legs within 0.001.
						throw new InvalidOperationException("Edge is not routed orthogonally!");
					}
				}
				old = point;
			}
			return sum;
		}

		#region Intersections calculation

		/// <summary>
		/// Adds the intersection costs of a line with all objects of the interval store that are
		/// open at the line's coordinate.
		/// </summary>
		/// <param name="edge">The edge</param>
		/// <param name="sum">Calculated sum for a given edge path until now</param>
		/// <param name="intervalStore">The interval store to use for intersection calculations</param>
		/// <param name="coord">The coordinate of the line at the sweep axis.</param>
		/// <param name="e1">The lower coordinate of the line at the other axis.</param>
		/// <param name="e2">The upper coordinate of the line at the other axis.</param>
		private double SumUpIntersectionCosts(Edge edge, double sum, ArrayList<Event> intervalStore,
			double coord, double e1, double e2) {
			// Get index of the last event before the coordinate
			var startIndex = GetStartInterval(coord, intervalStore)-1;
			// startIndex is the last event at or before the coordinate; a coordinate before every
			// event gives -1 and no cost.
			if(startIndex >= 0) {
				var next = intervalStore.Get(startIndex);
				// state starts as the number of objects open just after that event and drops as
				// their openings are found, so the backward walk stops once all are found or index
				// 0 is passed.
				var state = next.OpenEventCount;
				while(state!=0 && next!=null) {
					// A closing met while walking back belongs to an object that ended before the
					// coordinate, so it is marked with the query id and its opening is skipped
					// later. An object split by PrepareStore has its reopening counted first and
					// then its earlier opening skipped, so it is charged once.
					if(!next.Opening) {
						// Objects that are closed before the coordinate are marked as processed
						next.GraphicalObject.EventCount = eventCount;
					} else if(next.GraphicalObject.EventCount!=eventCount) {
						// Only count objects that were not processed yet
						sum += next.GraphicalObject.GetIntersectionCost(edge, coord, e1, e2, this);
						--state;
					}
					// Walks backwards until index 0 has been visited.
					next = startIndex<=0 ? null : intervalStore.Get(--startIndex);
				}
			}
			return sum;
		}

		/// <summary>
		/// Binary search for the first event past the coordinate, where openings at exactly the
		/// coordinate count as before it and closings at it as after. Objects that only touch the
		/// coordinate therefore stay open for the lookup.
		/// </summary>
		private int GetStartInterval(double searchvalue, ArrayList<Event> intervalStore) {
			if(intervalStore.IsEmpty()) {
				return 0;
			}
			// An empty store or one starting past the coordinate gives 0.
			if(intervalStore.Get(0).X>searchvalue) {
				return 0;
			}
			var min = 0;
			var max = intervalStore.Size();
			do {
				// Split in half
				var mid = (min+max)/2;
				var midEvent = intervalStore.Get(mid);
				if(midEvent.X<searchvalue) {
					min = mid;
				} else if(midEvent.X>searchvalue) {
					max = mid;
				} else if(midEvent.Opening) {
					min = mid;
				} else {
					max = mid;
				}
			} while((max-min)>1);
			// For a single event at x 5 searched at 5, an opening gives 1 and a closing gives 0.
			return max;
		}

		/// <summary>
		/// Binary search for where an event belongs: the index after the last event that compares
		/// less or equal, so an equal event lands after the existing ones. The quick exits handle
		/// an empty store, a new first event and a new last event.
		/// </summary>
		private int GetStartIndex(Event searchevent, ArrayList<Event> intervalStore) {
			if(intervalStore.IsEmpty()) {
				return 0;
			}
			if(intervalStore.Get(0).CompareTo(searchevent)>0) {
				return 0;
			}
			if(intervalStore.Get(intervalStore.Size()-1).CompareTo(searchevent)<0) {
				return intervalStore.Size();
			}
			var min = 0;
			var max = intervalStore.Size();
			do {
				// Split in half
				var mid = (min+max)/2;
				if(intervalStore.Get(mid).CompareTo(searchevent)<=0) {
					min = mid;
				} else {
					max = mid;
				}
			} while((max-min)>1);
			// Return index of the first event that is greater than the search event
			return max;
		}

		#endregion Intersections calculation

		#region Interval stores

		/// <summary>
		/// Adds one line as an opening event at x1 and a closing event at x2 with the line's y
		/// range; callers pass x1 no larger than x2, and PrepareStore sorts afterwards.
		/// </summary>
		private void AddLine(ArrayList<Event> store, double x1, double y1, double x2, double y2) {
			EventSource line = new LineObject(x1, y1, x2, y2);
			var yMin = Math.Min(y1, y2);
			var yMax = Math.Max(y1, y2);
			store.Append(new Event(true, x1, yMin, yMax, line));
			store.Append(new Event(false, x2, yMin, yMax, line));
		}

		/// <summary>
		/// Sorts the events of a store and computes the number of open events. If too many objects stay open
		/// for too long, they are closed and reopened to shorten the backward search.
		/// </summary>
		private void PrepareStore(ArrayList<Event> store) {
			// Stable sort by x with openings before closings at equal x, the order both binary
			// searches assume.
			store.StableSort((e1, e2) => e1.CompareTo(e2));
			// Objects that are open at the current sweep position, kept in the order they opened.
			var openObjects = new InsertionOrderedSet<EventSource>();
			var openCount = 0;
			// Running sum of open counts over the events seen, a measure of how far backward walks
			// must go; closing an object takes back the events it spanned.
			var load = 0;
			var lastX = double.MinValue;
			for(var i = 0; i<store.Size(); i++) {
				var current = store.Get(i);
				// Splitting happens only at the first event of a new x and only when the load has
				// passed MIN_INTERVALSTORE_SIZE.
				if(current.X>lastX && load>MIN_INTERVALSTORE_SIZE) {
					IList<EventSource> reopened = new List<EventSource>();
					foreach(var openObject in openObjects) {
						// Here EventCount holds the index at which the object was opened, so this
						// picks objects open for more than MAX_INTERVAL_DIFF events.
						if(i-openObject.EventCount>MAX_INTERVAL_DIFF) {
							reopened.Add(openObject);
							var closing = openObject.CreateEvent(false, current.X);
							closing.OpenEventCount = --openCount;
							store.v3w(i, closing);
							load -= i-current.GraphicalObject.EventCount;
							i++;
						}
					}
					// Each object given a closing event here gets a fresh opening at the same x,
					// handed to v3w with i and openCount advanced for each.
					for(var j = reopened.Count-1; j>=0; j--) {
						var reopenedObject = reopened[j];
						var opening = reopenedObject.CreateEvent(true, current.X);
						opening.OpenEventCount = ++openCount;
						store.v3w(i, opening);
						reopenedObject.EventCount = i;
						i++;
						load += openCount;
					}
				}
				lastX = current.X;
				// Opening records the index in EventCount for the age test above; closing resets
				// it to 0.
				if(current.Opening) {
					openObjects.aXO(current.GraphicalObject);
					current.GraphicalObject.EventCount = i;
					openCount++;
				} else {
					openObjects.bXo(current.GraphicalObject);
					load -= i-current.GraphicalObject.EventCount;
					current.GraphicalObject.EventCount = 0;
					openCount--;
				}
				load += openCount;
				// Each event stores how many objects are open right after it, the starting state
				// for the backward walk.
				current.OpenEventCount = openCount;
			}
		}

		/// <summary>
		/// Adds the segments of a routed path to both interval stores.
		/// </summary>
		private void AddEdgePath(YList<PointD> path) {
			// The x-swept store gets each segment as is, and the y-swept store gets it with x and
			// y swapped, matching how CreateObstacleStores stored lines.
			var old = null as PointD?;
			foreach(var point in path) {
				if(old!=null) {
					var previous = old.Value;
					InsertLine(new PointD(point.Y, point.X), new PointD(previous.Y, previous.X), hLineStore);
					InsertLine(point, previous, vLineStore);
				}
				old = point;
			}
		}

		/// <summary>
		/// Inserts one line into an already prepared store, keeping it sorted and keeping every
		/// OpenEventCount correct without re-running PrepareStore.
		/// </summary>
		private void InsertLine(PointD a, PointD b, ArrayList<Event> store) {
			PointD start, end;
			if(a.X<=b.X) {
				start = a;
				end = b;
			} else {
				start = b;
				end = a;
			}
			EventSource line = new LineObject(start.X, start.Y, end.X, end.Y);
			var opening = new Event(true, start.X, start.Y, end.Y, line);
			var closing = new Event(false, end.X, end.Y, start.Y, line);
			// Both positions are looked up before either event is added; closingIndex is never
			// below openingIndex, since start.X is no larger than end.X and openings sort first at
			// equal x.
			var closingIndex = GetStartIndex(closing, store);
			var openingIndex = GetStartIndex(opening, store);
			// Read before the increments below, so the closing carries the count of objects open
			// there without the new line, which is correct once the line has closed.
			closing.OpenEventCount = store.Size()>closingIndex-1 && closingIndex>0
				? store.Get(closingIndex-1).OpenEventCount
				: 0;
			// Every event between the two positions now has the new line open after it.
			for(var i = openingIndex; i<closingIndex; i++) {
				store.Get(i).OpenEventCount++;
			}
			// The opening gets the count just before it plus one for the line itself; two objects
			// open there gives 3.
			var openBefore = store.Size()>openingIndex-1 && openingIndex>0
				? store.Get(openingIndex-1).OpenEventCount
				: 0;
			opening.OpenEventCount = openBefore+1;
			// The closing event goes to v3w first, at the higher of the two positions.
			store.v3w(closingIndex, closing);
			store.v3w(openingIndex, opening);
		}

		#endregion

		#region Line direction helper class

		/// <summary>
		/// Direction of one path segment, used by GetMonotonyRestrictionsOfPath; all tests compare
		/// coordinates exactly, without the 0.001 tolerance used elsewhere.
		/// </summary>
		private sealed class LinePoints {
			private readonly PointD start;
			private readonly PointD end;

			internal LinePoints(PointD start, PointD end) {
				this.start = start;
				this.end = end;
			}

			internal bool IsVertical() {
				return start.X==end.X;
			}

			internal bool IsUp() {
				return IsVertical() && start.Y>end.Y;
			}

			internal bool IsDown() {
				return IsVertical() && start.Y<end.Y;
			}

			internal bool IsRight() {
				return !IsVertical() && start.X<end.X;
			}

			internal bool IsLeft() {
				return !IsVertical() && start.X>end.X;
			}

			/// <summary>
			/// Up 0, down 1, left 2, anything else 3, so a zero-length segment falls to 3.
			/// </summary>
			internal int LineSide() {
				if(IsUp()) {
					return 0;
				}
				if(IsDown()) {
					return 1;
				}
				if(IsLeft()) {
					return 2;
				}
				return 3;
			}
		}

		#endregion

		#region Node helper class

		/// Node helper class for faster calculations
		/// Stores coordinates and size of a node and provides overlay calculation convenience methods
		internal class NodeObject:EventSource {
			/// <summary>
			/// In the y-swept store these fields hold transposed values, because that store's
			/// NodeObject is built with x and y swapped.
			/// </summary>
			readonly Node node;
			readonly double xLeft, yUpper, xRight, yBottom;

			internal NodeObject(Node node, double x, double y, double width, double height) {
				this.node = node;
				xLeft = x;
				yUpper = y;

				this.xRight = width + x;
				this.yBottom = height + y;
			}

			#region Overrides of GraphicalObject

			/// <summary>
			/// Charges NodeCrossingCost when the query segment touches this node's box, except for
			/// the edge's own end nodes and for a group node that is the direct parent of either
			/// end.
			/// </summary>
			internal override double GetIntersectionCost(Edge edge, double fixedPositionValue, double e1,
				double e2, EdgeRouter router) {
				var edgeSource = edge.Source;
				var edgeTarget = edge.Target;

				// Edges may pass through their own group nodes
				var layoutGraph = this.node.Graph;
				// A group node containing an end node directly is passable for that edge.
				if(layoutGraph.IsGroupNode(this.node)) {
					var sourceParent = layoutGraph.GetParent(edgeSource);
					var targetParent = layoutGraph.GetParent(edgeTarget);
					if((sourceParent?.Equals(this.node)??false) || (targetParent?.Equals(this.node)??false)) {
						return 0;
					}
				}

				if(this.node==edgeSource || this.node==edgeTarget) {
					return 0;
				}
				// Inclusive on every side, so a segment running along a node border still counts
				// as crossing it.
				if(fixedPositionValue>=xLeft && fixedPositionValue<=xRight && e1<=yBottom && e2>=yUpper) {
					// edge crosses node
					return router.NodeCrossingCost;
				}

				return 0;
			}

			/// <summary>
			/// A new event for this node at a given sweep coordinate, used by PrepareStore when it
			/// reopens the node.
			/// </summary>
			internal override Event CreateEvent(bool opening, double x) {
				return new Event(opening, x, yUpper, yBottom, this);
			}

			#endregion

			#region Overrides of Object

			public override string ToString() {
				return $"{nameof(NodeObject)}{{node={node}}}";
			}

			#endregion
		}

		#endregion

		#region Line Helper class

		/// Line helper class
		/// Stores coordinates of a line and provides overlay calculation convenience methods
		internal class LineObject:EventSource {
			/// <summary>
			/// Sweep-axis extent from xLeft to xRight and the line's other coordinate at each end;
			/// stored lines are axis-parallel, so one of the two pairs is equal.
			/// </summary>
			private readonly double xLeft;
			private readonly double yBegin;
			private readonly double xRight;
			private readonly double yEnd;

			internal LineObject(double x1, double y1, double x2, double y2) {
				xLeft = x1;
				this.yBegin = y1;

				xRight = x2;
				this.yEnd = y2;
			}

			#region Overrides of Object

			public override string ToString() {
				return "EdgeObject{}";
			}

			#endregion

			#region Overrides of GraphicalObject

			/// <summary>
			/// A new event for this line at a given sweep coordinate, with its y range ordered,
			/// used by PrepareStore when it reopens the line.
			/// </summary>
			internal override Event CreateEvent(bool opening, double x) {
				return new Event(opening, x, Math.Min(yBegin, yEnd), Math.Max(yBegin, yEnd), this);
			}

			/// <summary>
			/// The query segment lies on the sweep coordinate fixedPositionValue and spans e1 to e2
			/// on the other axis. A stored line across the sweep axis costs a crossing when it
			/// meets that span, and one at the same sweep coordinate costs an overlap when the
			/// spans meet.
			/// </summary>
			internal override double GetIntersectionCost(Edge edge, double fixedPositionValue, double e1,
				double e2, EdgeRouter router) {
				// The query segment lies completely beside the line
				if(e2<yBegin && e2<yEnd) {
					return 0;
				}
				if(e1>yBegin && e1>yEnd) {
					return 0;
				}

				// real intersection calculation

				var crossingCost = router.EdgeCrossingCost;

				// check if the line crosses the sweep axis
				if(xRight!=xLeft) {
					// For a stored horizontal line from (10, 50) to (60, 50), the slope is 0 and
					// yVal is 50, so a vertical query at x 30 spanning 40 to 70 counts one
					// crossing.
					var slope = (yEnd-yBegin)/(xRight-xLeft);
					var yVal = yBegin+slope*(fixedPositionValue-xLeft);
					if(yVal<=e2 && yVal>=e1) {
						return crossingCost;
					}
					return 0;
				}
				// Line is parallel to the query segment, calculate overlap cost accordingly
				var edgeOverlapCost = router.EdgeOverlapCost;
				// A zero-width line shares the query's sweep coordinate; its span is tested for
				// overlap whichever end is larger.
				if(yEnd>yBegin) {
					if(e1<=yEnd && e2>=yBegin) {
						return edgeOverlapCost;
					}
					return 0;
				}
				if(e1<=yBegin && e2>=yEnd) {
					return edgeOverlapCost;
				}
				return 0;
			}

			#endregion
		}

		#endregion

		#region Event

		/// <summary>
		/// Anything that can sit in a store as an interval: a node box or an edge segment.
		/// </summary>
		internal abstract class EventSource {
			/// <summary>
			/// Holds the opening index during PrepareStore and the last query id during cost
			/// lookups; the two uses do not overlap because PrepareStore finishes before costing
			/// starts and resets it to 0 on closing.
			/// </summary>
			internal int EventCount;
			internal abstract double GetIntersectionCost(Edge edge, double fixedPositionValue,
				double e1, double e2, EdgeRouter router);
			/// <summary>
			/// Used by PrepareStore to close and reopen an object at a new sweep coordinate.
			/// </summary>
			internal abstract Event CreateEvent(bool opening, double x);
		}

		/// <summary>
		/// One end of an object's interval along a store's sweep axis.
		/// </summary>
		internal class Event:IComparable {
			internal readonly bool Opening;
			internal readonly double X;
			internal readonly double YBegin;
			internal readonly double YEnd;
			/// <summary>
			/// Number of objects open right after this event in sweep order, kept by PrepareStore
			/// and InsertLine.
			/// </summary>
			internal int OpenEventCount;
			internal readonly EventSource GraphicalObject;

			internal Event(bool opening, EventSource graphicalObject) : this(opening, 0, 0, 0,
				graphicalObject) { }

			/// <summary>
			/// The y range is stored ordered, so callers may pass its ends either way round.
			/// </summary>
			internal Event(bool opening, double x, double yBegin, double yEnd, EventSource graphicalObject) {
				this.Opening = opening;
				this.GraphicalObject = graphicalObject;

				X = x;
				// use the specified coordinates.
				if(yBegin<yEnd) {
					this.YBegin = yBegin;
					this.YEnd = yEnd;
				} else {
					// or just swap the coordinates
					this.YBegin = yEnd;
					this.YEnd = yBegin;
				}
			}

			#region Implementation of IComparable

			/// <summary>
			/// Orders by X first; at equal X openings come before closings, so an object opening
			/// where another closes is seen as overlapping it.
			/// </summary>
			public int CompareTo(object obj) {
				var e = (Event) obj;
				var compare = W3.IEnumerableExtensions.Compare(X, e.X);
				if(compare!=0) {
					return compare;
				}
				if(this.Opening) {
					if(!e.Opening) {
						return -1;
					}
					return 0;
				}
				if(e.Opening) {
					return 1;
				}
				return 0;
			}

			#endregion

			#region Overrides of Object

			public override string ToString() {
				return
					$"{nameof(Event)}{{open={Opening}, x={X}, yBegin={YBegin}, yEnd={YEnd}, openEventCount={OpenEventCount}, graphicalObject={GraphicalObject}}}";
			}

			#endregion
		}

		#endregion
	}
}
