/*
 * Picks a point near the common node of an edge group, scored against obstacles and the routes the
 * group's edges would take. FindPoint routes each edge with the router's fallback path search to
 * collect partition cells. It then builds a query rectangle around (or inside) the common node and
 * gathers obstacle rectangles from nodes, margins, orthogonal edge segments and labels. The query
 * rectangle is cut into 15-unit cells, each given a penalty by Evaluate; an overlap sweep counts
 * what touches each cell, and Rate picks the best cell, whose closest point, grid-snapped where
 * possible, is returned. The obstacleNodes map is created in the constructor, filled by
 * AddNodeObstacle and must be released by Cleanup; a marked node is treated as a non-group node
 * with no parent.
 */
namespace W3 {
	using System;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using zaldaNia.Utils;
	using zaldaNia.Annotations;
	using zaldaNia.Geometry;
	using System.Collections.Generic;
	using zaldaNia.Layout;
	using zaldaNia.Layout.Graph;
	using zaldaNia.Layout.Router;

	internal sealed class EdgeGroupPointFinder {
		
		/// <summary>
		/// Counts, for each query cell, how many hard obstacles, soft obstacles and path cells
		/// overlap it, so that Rate can read the counters afterwards.
		/// </summary>
		class IntersectionHandler : OverlapSweep.IOverlapHandler {
			/// <summary>
			/// Increments the counters of a query cell depending on the type of the object it intersects.
			/// </summary>
			public void OnOverlap(object first, object second) {
				var area = (Area) first;
				var area2 = (Area) second;
				// Only mixed pairs count: two obstacles, two path cells or two query cells
				// overlapping each other change nothing.
				if (IsQueryCell(area) != IsQueryCell(area2)) {
					var a = IsQueryCell(area) ? area : area2;
					var a2 = IsQueryCell(area) ? area2 : area;
					if (IsHardObstacle(a2)) {
						++a.HardObstacleCount;
					} else {
						if (IsSoftObstacle(a2)) {
							++a.SoftObstacleCount;
						} else {
							// Anything that is neither hard nor soft here is a kind 0 area, built
							// from a partition cell.
							++a.PathCellCount;
						}
					}
				}
			}

			static bool IsHardObstacle(Area area) {
				switch (area.GetKind()) {
					case 3:
						return true;
					default:
						return false;
				}
			}

			static bool IsSoftObstacle(Area area) {
				switch (area.GetKind()) {
					case 2:
						return true;
					default:
						return false;
				}
			}

			static bool IsQueryCell(Area area) {
				switch (area.GetKind()) {
					case 1:
						return true;
					default:
						return false;
				}
			}
		}


		/// <summary>
		/// Kind 0 comes from a partition cell, kind 1 is a query cell carrying a penalty, and kinds
		/// 2 and 3 are soft and hard obstacles.
		/// </summary>
		class Area : IPlaneObject {
			/// <summary>
			/// The three counters start at zero and are written only by IntersectionHandler during
			/// the sweep.
			/// </summary>
			internal int PathCellCount;

			internal int HardObstacleCount;

			internal int SoftObstacleCount;

			/// <summary>
			/// Set only by the query cell constructor; for every other kind it stays 0.
			/// </summary>
			internal readonly double Penalty;

			readonly RectD bounds;

			readonly int kind;


			internal Area(PartitionCell partitionCell) {
				this.kind = 0;
				this.bounds = partitionCell.Bounds;
			}

			internal Area(RectD rectD, bool b) {
				// True gives a hard obstacle (kind 3), false a soft one (kind 2).
				this.kind = (b ? 3 : 2);
				this.bounds = rectD;
			}

			internal Area(RectD rectD, double distToPOI)
			{
				this.kind = 1;
				this.bounds = rectD;
				Penalty = distToPOI;
			}

			public RectD Bounds {
				get {
					return this.bounds;
				}
			}

			[SpecialName]
			public int GetKind() {
				return this.kind;
			}
		}


		/// <summary>
		/// Search rectangle plus the reference point and node bounds against which its cells are
		/// scored.
		/// </summary>
		class QueryArea : IPlaneObject {
			readonly PointD portLocation;

			readonly RectD nodeBounds;

			readonly PointD nodeCenter;

			readonly RectD bounds;

			readonly EdgeGroupPointFinder finder;

			public RectD Bounds {
				get {
					return this.bounds;
				}
			}

			internal QueryArea(EdgeGroupPointFinder finder, RectD bounds, PointD portLocation, RectD nodeBounds) {
				this.bounds = bounds;
				this.finder = finder;
				this.portLocation = portLocation;
				this.nodeBounds = nodeBounds;
				// Center of the node bounds, e.g. bounds (10, 20, 40, 60) give (30, 50).
				this.nodeCenter = new PointD(nodeBounds.X + (nodeBounds.Width*0.5), nodeBounds.Y + (nodeBounds.Height*0.5));
			}

			internal QueryArea(EdgeGroupPointFinder finder, double x, double y, double width, double height, PointD portLocation, RectD nodeBounds) {
				this.bounds = new RectD(x, y, width, height);
				this.finder = finder;
				this.portLocation = portLocation;
				this.nodeBounds = nodeBounds;
				this.nodeCenter = new PointD(nodeBounds.X + (nodeBounds.Width*0.5), nodeBounds.Y + (nodeBounds.Height*0.5));
			}

			/// <summary>
			/// Lower is better, because Rate subtracts this value from 1000 for unobstructed cells.
			/// </summary>
			internal double Evaluate([NotNull] RectD rectD) {
				double eval = 0;
				// Each full cell is 15 wide, so a spacing of 15 or less always leaves a grid line
				// inside it; above that, a cell with no grid point costs 100.
				if(finder.router.GridSpacing > 15) {
					var result = this.finder.SnapToGrid(rectD.GetTopLeft(), rectD);
					if(!result.HasValue) {
						eval+=100;
					}
				}
				

				// Adds 25 when the reference point lies beyond the node's right (or left) side but
				// the cell starts on the other side of that side; the Y test below works the same
				// way.
				if (this.portLocation.X > this.nodeBounds.X + this.nodeBounds.Width && rectD.X < this.nodeBounds.X + this.nodeBounds.Width) {
					eval+=25;
				} else if(this.portLocation.X < this.nodeBounds.X && rectD.X > this.nodeBounds.X) {
					eval+=25;
				}

				if (this.portLocation.Y > this.nodeBounds.Y + this.nodeBounds.Height && rectD.Y < this.nodeBounds.Y + this.nodeBounds.Height) {
					eval+=25;
				} else if (this.portLocation.Y < this.nodeBounds.Y && rectD.Y > this.nodeBounds.Y) {
					eval+=25;
				}

				// A cell outside both bands through the node center costs 10; if it also lies
				// outside the node's X range and Y range, it costs 500 more.
				if (!(this.IsAlignedWithCenter(rectD))) {
					eval+=10;
					if (!(this.IsWithinNodeRange(rectD))) {
						eval+=500;
					}
				}
				// The distance term adds between 0 and 5: distance 0 adds 0, distance 400 adds 5 -
				// 3 = 2, and 1000 or more adds the full 5.
				var poi = this.finder.GetClosestPoint(rectD, this.portLocation, this.nodeCenter);
				var dist = PointD.Distance(this.portLocation, poi);
				eval += 5;
				if(dist < 1000) {
					eval -= (1000-dist)*5/1000;
				}
				return eval;
			}

			/// <summary>
			/// True when the cell spans the center's X or its Y, i.e. lies in the vertical or
			/// horizontal band through the center.
			/// </summary>
			bool IsAlignedWithCenter(RectD rectD) {
				return (rectD.X <= this.nodeCenter.X && rectD.X + rectD.Width >= this.nodeCenter.X) || (rectD.Y <= this.nodeCenter.Y && rectD.Y + rectD.Height >= this.nodeCenter.Y);
			}

			/// <summary>
			/// True when the cell lies fully within the node's X extent or fully within its Y
			/// extent.
			/// </summary>
			bool IsWithinNodeRange(RectD rectD) {
				return (rectD.X >= this.nodeBounds.X && rectD.X + rectD.Width <= this.nodeBounds.X + this.nodeBounds.Width) || (rectD.Y >= this.nodeBounds.Y && rectD.Y + rectD.Height <= this.nodeBounds.Y + this.nodeBounds.Height);
			}

			internal PointD GetPortLocation() {
				return this.portLocation;
			}

    		/// <summary>
    		/// Tiles the bounds column by column from the top-left into 15 x 15 cells, clipping the
    		/// last column and row. For example, width 40 and height 20 give 3 x 2 = 6 cells, with
    		/// the last column 10 wide and the last row 5 high; zero width gives no cells.
    		/// </summary>
    		internal IList<RectD> CreateCells() {
    			var num = this.bounds.X + this.bounds.Width;
    			var num2 = this.bounds.Y + this.bounds.Height;
    			List<RectD> list = new List<RectD>();
    			var num3 = (int)Math.Ceiling(this.bounds.Width / 15.0);
    			var num4 = (int)Math.Ceiling(this.bounds.Height / 15.0);
    			var num5 = this.bounds.X;
    			for (var i = 0; i < num3; i++) {
    				var num7 = this.bounds.Y;
    				for (var j = 0; j < num4; j++) {
    					var num9 = Math.Min(15.0, num - num5);
    					var num10 = Math.Min(15.0, num2 - num7);
    					list.Add(new RectD(num5, num7, num9, num10));
    					num7 += 15.0;
    				}
    				num5 += 15.0;
    			}
    			return list;
    		}
		}


		readonly zaldaNia.Layout.Router.EdgeRouter router;

		readonly LayoutGraphGrouping grouping;

		/// <summary>
		/// Nodes marked by AddNodeObstacle; GetParent, IsGroupNode and GetDescendants treat them as
		/// plain nodes with no hierarchy.
		/// </summary>
		readonly IMapper<Node, bool> obstacleNodes;

		internal EdgeGroupPointFinder(
    		LayoutGraph layoutGraph,
    		LayoutGraphGrouping layoutGraphGrouping,
    		zaldaNia.Layout.Router.EdgeRouter edgeRouter) {
			this.router = edgeRouter;
			this.grouping = layoutGraphGrouping;
			// The map is owned by this instance and must be handed back through Cleanup.
			this.obstacleNodes = layoutGraph.CreateNodeDataMap<bool>();
		}

		internal void Cleanup(LayoutGraph layoutGraph) {
			layoutGraph.DisposeDataMap(this.obstacleNodes);
		}

		internal PointD FindPoint(
			[NotNull] SWMa edgeGroup, 
			[NotNull] LayoutGraph layoutGraph, 
			[NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData,
			double pOIDistance)
		{
			// One path-cell list per edge, in the order GetEdges yields them; an edge for which no
			// path is found gives an empty list.
			IList<PartitionCell>[] array = new IList<PartitionCell>[edgeGroup.GetEdges().Count];
			var num = 0;
			foreach (var current in edgeGroup.GetEdges()) {
				array[num++] = this.FindPathCells(current);
			}
			var queryArea = this.CreateQueryArea(edgeGroup, layoutGraph, routingData, pOIDistance);
			// pOIDistance acts as the lower bound on the clearance kept around the common node,
			// both for the query area and for the obstacle ring.
			var list = this.CollectObstacles(edgeGroup, layoutGraph, routingData, pOIDistance, queryArea.Bounds);
			var nonOverlappingRect = this.FindBestPoint(edgeGroup.GetCommonNode(), array, list, queryArea);
			return nonOverlappingRect;
		}

		/// <summary>
		/// Hands the node bounds and the node to the current partition's kWSM, passes the result to
		/// obstacleHandler when one is given, and marks the node in obstacleNodes.
		/// </summary>
		internal void AddNodeObstacle([NotNull] Node node, [CanBeNull] ObstaclePartition obstacleHandler) {
			var bounds = node.Layout.Bounds;
			var userObstacle = this.router.CurrentPartition.kWSM(bounds, node);
			if (obstacleHandler != null) {
				obstacleHandler.AddObstacle(userObstacle, 0);
			}
			this.obstacleNodes[node] = true;
		}

		[NotNull]
		IList<PartitionCell> FindPathCells([NotNull] Edge edge) {
			var configurationData = this.router.GetPathSearch();
			var pathSearchContext = new PathSearchContext(configurationData, configurationData.configuration) {
				CurrentEdge = edge
			};
			var pathSearch = configurationData.GetFallbackRouter();
			// The value read through MWGZ is written back through pWGs after the search so that
			// the shared router keeps its setting; during this search it is true only when
			// StopDuration exceeds 100 ms.
			var previousHeuristic = pathSearch.MWGZ();
			pathSearch.pWGs(configurationData.configuration.EdgeRouter.StopDuration.TotalMilliseconds > 100);
			var pathSearchResult = pathSearch.qWQ5(pathSearchContext);
			pathSearch.pWGs(previousHeuristic);
			return EdgeGroupPointFinder.GetCells(pathSearchResult);
		}

		/// <summary>
		/// A null result yields an empty list. Otherwise cells appear in entrance order, and a cell
		/// entered twice appears twice.
		/// </summary>
		static List<PartitionCell> GetCells(PathSearchResult pathSearchResult) {
			if (pathSearchResult == null) {
				return new List<PartitionCell>(0);
			}
			var cellEntrances = pathSearchResult.GetEntrances();
			var list = new List<PartitionCell>(cellEntrances.Size());
			for (var i = 0; i < cellEntrances.Size(); i++) {
				var cellEntrance = cellEntrances.Get(i);
				list.Add(cellEntrance.Cell);
			}
			return list;
		}

		/// <summary>
		/// Puts obstacles, the path cells that overlap the query area and all query cells into one
		/// list, sweeps them once for overlaps, and returns the closest point in the best-rated
		/// cell.
		/// </summary>
		PointD FindBestPoint([NotNull] Node node, [NotNull] IList<PartitionCell>[] array, [NotNull] IList<Area> list, [NotNull] QueryArea queryCall) {
			var yList = new YList<IPlaneObject>();
			yList.AddAll(list);
			var hashSet = new HashSet<PartitionCell>();
			for (var i = 0; i < array.Length; i++) {
				foreach (var current in array[i]) {
					// The hash set keeps a cell shared by several edge paths from being counted
					// more than once; because of the short-circuit it only holds cells that
					// overlap the query area.
					if (RectangleOps.Overlaps(current.Bounds, queryCall.Bounds) && hashSet.Add(current)) {
						yList.Add(new Area(current));
					}
				}
			}
			var downThere = queryCall.CreateCells();
			var array2 = new Area[downThere.Count];
			var num2 = 0;
			var cursor = CollectionUtil.CreateIterator(downThere);
			while (cursor.HasNext) {
				var downThere2 = cursor.Next();
				var distToPOI = queryCall.Evaluate(downThere2);
				array2[num2] = new Area(downThere2, distToPOI);
				yList.Add(array2[num2]);
				num2++;
			}
			// After the sweep every query cell's counters are final, so rating must come after
			// this call.
			OverlapSweep.ReportOverlaps(yList, new IntersectionHandler());
			Area val = null;
			var num3 = double.MinValue;
			// The strict comparison keeps the first of equally rated cells in CreateCells order.
			// Any rating beats double.MinValue, so val is null only when there are no cells at
			// all.
			for (var j = 0; j < array2.Length; j++) {
				var array3 = array2[j];
				var num4 = EdgeGroupPointFinder.Rate(array3);
				if (num4 > num3) {
					val = array3;
					num3 = num4;
				}
			}
			var center = node.Layout.Center;
			// With no cells, the point is taken from the query area as a whole.
			if (val == null) {
				return this.GetClosestPoint(queryCall.Bounds, queryCall.GetPortLocation(), center);
			}
			var rectD = val.Bounds;
			return this.GetClosestPoint(rectD, queryCall.GetPortLocation(), center);
		}

		/// <summary>
		/// Hard obstacles give the negative count (2 give -2), and soft obstacles give 10 minus the
		/// count, floored at 0 (3 give 7). A free cell gives max(11, 1000 - Penalty + 40 per path
		/// cell), capped at 1000 when it has no path cells. So free beats soft beats hard, and
		/// crossing routes raises a score: Penalty 37 with 2 path cells gives 1043, and with none
		/// gives 963.
		/// </summary>
		static double Rate([NotNull] Area area) {
			var num = 10;
			var num2 = 1000;
			var num3 = 40;
			if (area.HardObstacleCount > 0) {
				return -area.HardObstacleCount;
			}
			if (area.SoftObstacleCount > 0) {
				return Math.Max(0, (double)(num - area.SoftObstacleCount));
			}
			var num4 = Math.Max((double)(num + 1), num2 - area.Penalty + area.PathCellCount * num3);
			return area.PathCellCount == 0 ? Math.Min(num2, num4) : num4;
		}

		/// <summary>
		/// On each axis, uses the node center's coordinate when the bounds span it, otherwise
		/// clamps pOICenter into the bounds. For example, bounds (0, 0, 30, 30), center (100, 15)
		/// and pOICenter (50, 40) give (30, 15). With spacing 10 this snaps to (30, 10), because
		/// the tie at 15 goes to the floor value.
		/// </summary>
		internal PointD GetClosestPoint(
			[NotNull] RectD bounds,
			[NotNull] PointD pOICenter,
			[NotNull] PointD nodeCenter)
		{
			double num;
			if (bounds.Y <= nodeCenter.Y && bounds.Y + bounds.Height >= nodeCenter.Y) {
				num = nodeCenter.Y;
			} else if (pOICenter.Y < bounds.Y) {
				num = bounds.Y;
			} else
			if (pOICenter.Y > bounds.Y + bounds.Height) {
				num = bounds.Y + bounds.Height;
			} else {
				num = pOICenter.Y;
			}
			double num2;
			if (bounds.X <= nodeCenter.X && bounds.X + bounds.Width >= nodeCenter.X) {
				num2 = nodeCenter.X;
			} else if (pOICenter.X < bounds.X) {
				num2 = bounds.X;
			} else if (pOICenter.X > bounds.X + bounds.Width) {
				num2 = bounds.X + bounds.Width;
			} else {
				num2 = pOICenter.X;
			}
			var result = new PointD(num2, num);
			// If no grid value lies inside the bounds, the unsnapped point is kept.
			if(router.GridSpacing>0) {
				var v = SnapToGrid(result, bounds);
				if(v.HasValue) {
					return v.Value;
				}
				return result;

			} else {
				return result;
			}
		}

		[NotNull]
		PointD CalculateCenter([NotNull] SWMa edgeGroup, [NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData, bool skipStart) {
			var node = edgeGroup.GetCommonNode();
			var yList = edgeGroup.GetEdges();
			var num = 0.0;
			var num2 = 0.0;
			var num3 = 0;
			if (!skipStart) {
				var point = EdgeGroupPointFinder.GetEndPoint(node, yList.First, routingData, true);
				num += point.X;
				num2 += point.Y;
				num3++;
			}
			foreach (var edge in yList) {
				var point2 = EdgeGroupPointFinder.GetEndPoint(edge.Opposite(node), edge, routingData, false);
				num += point2.X;
				num2 += point2.Y;
				num3++;
			}
			var pOICenter = new PointD(num / num3, num2 / num3);
			if (skipStart) {
				var point3 = EdgeGroupPointFinder.GetPreferredPortLocation(node, yList.First, routingData, pOICenter);
				if (!point3.HasValue) {
					var bounds = node.Layout.Bounds;
					if (RectangleOps.Contains(bounds, pOICenter)) {
						// For a mean inside the node, it projects onto the nearer of top or bottom
						// and the nearer of left or right, then keeps the closer projection; ties
						// go to the horizontal one.
						var vertical = pOICenter.Y - bounds.Y < bounds.Height * 0.5 ? new PointD(pOICenter.X, bounds.Y) : new PointD(pOICenter.X, bounds.Y + bounds.Height);
						var horizontal = pOICenter.X - bounds.X < bounds.Width * 0.5 ? new PointD(bounds.X, pOICenter.Y) : new PointD(bounds.X + bounds.Width, pOICenter.Y);
						point3 = PointD.Distance(pOICenter, vertical) < PointD.Distance(pOICenter, horizontal) ? vertical : horizontal;
					} else {
						point3 = this.GetClosestPoint(bounds, pOICenter, node.Layout.Center);
					}
				}
				num += point3.Value.X;
				num2 += point3.Value.Y;
				num3++;
				return new PointD(num / num3, num2 / num3);
			}
			return pOICenter;
		}

		/// <summary>
		/// For a far end (isStart false) with bends, it takes the last bend when node is the edge
		/// source and the first otherwise. In all other cases it uses the preferred port location,
		/// or the node center if there is none.
		/// </summary>
		static IPoint GetEndPoint([NotNull] Node node, [NotNull] Edge edge, [NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData, bool isStart) {
			var center = node.Layout.Center;
			if (!isStart) {
				var points = routingData.GetEdgeDescriptor(edge).IntermediateRoutingPoints;
				if (points != null && points.Any()) {
					return edge.Source == node ? points.Last() : points.First();
				}
			}
			var location = EdgeGroupPointFinder.GetPreferredPortLocation(node, edge, routingData, center);
			return location ?? center;
		}

		/// <summary>
		/// Picks the cheapest candidate, keeping the first on ties. Side Any gives null. A concrete
		/// candidate writes its offset onto the edge's port offset as a side effect and returns the
		/// resulting port location. Otherwise pointD is projected onto the candidate's side, with
		/// right as the fallback when it is not top, bottom or left.
		/// </summary>
		[CanBeNull]
		static PointD? GetPreferredPortLocation(
			[NotNull] Node node, 
			[NotNull] Edge edge,
			[NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData, 
			[NotNull] PointD pointD)
		{
			var isSource = edge.Source == node;
			var list = routingData.GetPortCandidates(edge, isSource)?.ToList();
			if (list == null || list.Count == 0) {
				return null;
			}
			var layoutPortCandidate = SequenceEnds.FirstOrDefault(list);
			foreach (var current in list) {
				if (layoutPortCandidate.Cost > current.Cost) {
					layoutPortCandidate = current;
				}
			}
	
			if (layoutPortCandidate.Side == PortSides.Any) {
				return null;
			}
			if (layoutPortCandidate.IsConcrete) {
				if (isSource) {
					edge.SourcePortOffset = layoutPortCandidate.Offset;
					return edge.SourcePortLocation;
				}
				edge.TargetPortOffset = layoutPortCandidate.Offset;
				return edge.TargetPortLocation;
			} else {
				var bounds = node.Layout.Bounds;
				if (layoutPortCandidate.IsOnSide(PortSides.Top)) {
					return new PointD(pointD.X, bounds.Y);
				}
				if (layoutPortCandidate.IsOnSide(PortSides.Bottom)) {
					return new PointD(pointD.X, bounds.Y + bounds.Height);
				}
				if (layoutPortCandidate.IsOnSide(PortSides.Left)) {
					return new PointD(bounds.X, pointD.Y);
				}
				return new PointD(bounds.X + bounds.Width, pointD.Y);
			}
		}

		/// <summary>
		/// Since the compared value stays Any, this returns the side of the first edge whose
		/// candidates agree on one side other than Any, and Any if there is none.
		/// </summary>
		static PortSides GetCommonPortSide([NotNull] SWMa edgeGroup, zaldaNia.Layout.Internal.EdgeRoutingData routingData) {
			var portCandidateDeterminer = PortSides.Any;
			foreach (var current in edgeGroup.GetEdges()) {
				var source = current.Source == edgeGroup.GetCommonNode();
				var portCandidateDeterminer2 = EdgeGroupPointFinder.GetPortSide(current, source, routingData);
				if (portCandidateDeterminer2 != portCandidateDeterminer) {
					return portCandidateDeterminer2;
				}
			}
			return portCandidateDeterminer;
		}

		/// <summary>
		/// A null or empty candidate list gives Any, and so does a mix of two sides. A candidate
		/// with side Any lets the next candidate set the result anew.
		/// </summary>
		static PortSides GetPortSide(Edge edge, bool isSource, zaldaNia.Layout.Internal.EdgeRoutingData routingData) {
			var portCandidates = routingData.GetPortCandidates(edge, isSource);
			if (portCandidates == null) {
				return PortSides.Any;
			}
			var result = PortSides.Any;
			foreach (var current in portCandidates) {
				var side = current.Side;
				if (result == PortSides.Any) {
					result = side;
				} else {
					if (result != side) {
						return PortSides.Any;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The defaults are 5 for a resource flow, else 30 for group nodes and 50 otherwise. For other
		/// nodes the value can only shrink, down to the closest first bend or opposite node.
		/// </summary>
		double GetMinimumDistance([NotNull] SWMa edgeGroup, [NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData) {
			var node = edgeGroup.GetCommonNode();
			if (this.IsGroupNode(node)) {
				return edgeGroup.IsResourceFlow() ? 5.0 : 30.0;
			}
			var num = edgeGroup.IsResourceFlow() ? 5.0 : 50.0;
			var bounds = node.Layout.Bounds;
			foreach (var current in edgeGroup.GetEdges()) {
				var route = routingData.GetEdgeDescriptor(current);
				if (route.IntermediateRoutingPoints != null && route.IntermediateRoutingPoints.Any()) {
					// Takes the first bend when the common node is the source and the last
					// otherwise; its axis gap to the node bounds can only lower num.
					var iPoint = current.Source == node ? route.IntermediateRoutingPoints.First() : route.IntermediateRoutingPoints.Last();
					num = Math.Min(num, EdgeGroupPointFinder.GetPointDistance(bounds, iPoint));
				} else {
					var bounds2 = current.Opposite(node).Layout.Bounds;
					num = Math.Min(num, EdgeGroupPointFinder.GetRectDistance(bounds, bounds2));
				}
			}
			return num;
		}


		/// <summary>
		/// Largest of the two axis gaps, 0 when the rectangles overlap on both axes; a = (0, 0, 10,
		/// 10) and b = (25, 3, 5, 5) give max(15, 0) = 15.
		/// </summary>
		static double GetRectDistance([NotNull] RectD a, [NotNull] RectD b) {
			var x = a.X;
			var y = a.Y;
			var num = a.X + a.Width;
			var num2 = a.Y + a.Height;
			var x2 = b.X;
			var y2 = b.Y;
			var num3 = b.X + b.Width;
			var num4 = b.Y + b.Height;
			var num5 = 0.0;
			if (num < x2) {
				num5 += Math.Abs(x2 - num);
			} else if (x > num3) {
				num5 += Math.Abs(num3 - x);
			}
			var num6 = 0.0;
			if (num2 < y2) {
				num6 += Math.Abs(y2 - num2);
			} else if (y > num4) {
				num6 += Math.Abs(num4 - y);
			}
			return Math.Max(num5, num6);
		}

		/// <summary>
		/// Largest axis gap from the point to the rectangle, e.g. bounds (0, 0, 10, 10) and point
		/// (15, -4) give max(5, 4) = 5; a point inside gives 0.
		/// </summary>
		static double GetPointDistance([NotNull] RectD nodeBounds, [NotNull] IPoint point)
		{
			var num = 0.0;
			if (nodeBounds.X > point.X) {
				num = nodeBounds.X - point.X;
			} else if (nodeBounds.X + nodeBounds.Width < point.X) {
				num = point.X - nodeBounds.X - nodeBounds.Width;
			}
			var num2 = 0.0;
			if (nodeBounds.Y > point.Y) 
			{
				num2 = nodeBounds.Y - point.Y;
			}
			else if (nodeBounds.Y + nodeBounds.Height < point.Y) 
			{
				num2 = point.Y - nodeBounds.Y - nodeBounds.Height;
			}
			return Math.Max(num, num2);
		}

		[NotNull]
		IList<Area> CollectObstacles(
			[NotNull] SWMa edgeGroup, 
			[NotNull] LayoutGraph layoutGraph, 
			[NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData, 
			double labelSpace, 
			[NotNull] RectD queryCallBounds)
		{
			// Padding of 1 around hard node rectangles, edge segments and labels.
			var num = 1.0;
			var node = edgeGroup.GetCommonNode();
			var list = new List<Area>();
			// Unless routing stays inside a group, the common node adds a hard core, a soft margin
			// area and a soft ring widened by the clearance, so cells near the node score low.
			if (!this.RoutesInsideGroup(edgeGroup, routingData, layoutGraph)) {
				var bounds = NodeMarginSupport.GetBoundsWithMargins(layoutGraph, node);
				var num2 = Math.Max(labelSpace, this.GetMinimumDistance(edgeGroup, routingData));
				var rectD = new RectD(bounds.X - num2, bounds.Y - num2, bounds.Width + 2 * num2, bounds.Height + 2 * num2);
				list.Add(new Area(EdgeGroupPointFinder.Enlarge(node.Layout.Bounds, num), true));
				list.Add(new Area(bounds, false));
				list.Add(new Area(rectD, false));
			}
			const double num3 = 10;
			foreach (var current in layoutGraph.Nodes) {
				// The common node's ancestors are skipped so that its enclosing group nodes do not
				// count as obstacles over the query area.
				if (current != node && !this.GetAncestors(node).Contains(current)) {
					var bounds2 = NodeMarginSupport.GetBoundsWithMargins(layoutGraph, current);
					// Only nodes whose margin bounds meet the query area are added, each as hard
					// bounds plus 1, soft margin bounds, and soft margin bounds plus 10.
					if (EdgeGroupPointFinder.Intersects(bounds2, queryCallBounds)) {
						list.Add(new Area(EdgeGroupPointFinder.Enlarge(current.Layout.Bounds, num), true));
						list.Add(new Area(bounds2, false));
						list.Add(new Area(EdgeGroupPointFinder.Enlarge(bounds2, num3), false));
					}
				}
			}
			foreach (var current2 in layoutGraph.Edges) {
				if (!routingData.IsHierarchicalEdge(current2)) {
					// Only axis-parallel segments become soft rectangles padded by 1; other
					// segments add nothing. Edges are not filtered by the query area.
					foreach (var current3 in GraphPathHelpers.GetSegments(GraphPathHelpers.GetPathPoints(current2))) {
						if (OrthogonalPathHelper.IsOrthogonal(current3, 1E-06)) {
							var firstEndPoint = current3.FirstEndPoint;
							var secondEndPoint = current3.SecondEndPoint;
							var num4 = Math.Min(firstEndPoint.X, secondEndPoint.X);
							var num5 = Math.Max(firstEndPoint.X, secondEndPoint.X);
							var num6 = Math.Min(firstEndPoint.Y, secondEndPoint.Y);
							var num7 = Math.Max(firstEndPoint.Y, secondEndPoint.Y);
							list.Add(new Area(new RectD(num4 - num, num6 - num, num5 - num4 + 2 * num, num7 - num6 + 2 * num), false));
						}
					}
					if (this.router.IsEdgeLabelConsidered()) {
						foreach (var current4 in current2.Labels) {
							var bounds3 = EdgeLabelCellDataProvider.GetExpandedBounds(current4, num);
							list.Add(new Area(bounds3, true));
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Grows the rectangle by tol on every side, e.g. (10, 10, 20, 20) with tol 1 gives (9, 9,
		/// 22, 22).
		/// </summary>
		static RectD Enlarge([NotNull] RectD rectD, double tol) {
			var topLeft = rectD.GetTopLeft();
			return new RectD(topLeft.X - tol, topLeft.Y - tol, rectD.Width + 2 * tol, rectD.Height + 2 * tol);
		}

		/// <summary>
		/// True only with a layout grid and an unmarked group as common node, when every opposite
		/// node lies inside it and every edge asks for direct group content routing. An inside
		/// marked opposite node must overlap or touch the group bounds, and any other one must be a
		/// descendant. An empty edge group passes the loop.
		/// </summary>
		bool RoutesInsideGroup(
			[NotNull] SWMa edgeGroup, 
			[NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData,
			[NotNull] LayoutGraph layoutGraph)
		{
			if (!GraphPathHelpers.HasLayoutGrid(layoutGraph)) {
				return false;
			}
			var node = edgeGroup.GetCommonNode();
			if (!this.IsGroupNode(node)) {
				return false;
			}
			var groupContents = new HashSet<Node>(this.GetDescendants(node));
			foreach (var current in edgeGroup.GetEdges()) {
				var node2 = current.Opposite(node);
				bool flag;
				if (this.obstacleNodes[node2]) {
					flag = !RectangleOps.OverlapsOrTouches(node.Layout.Bounds, node2.Layout.Bounds);
				} else {
					flag = !groupContents.Contains(node2);
				}
				if (flag || !routingData.GetEdgeDescriptor(current).DirectGroupContentEdgeRouting) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A marked node has no parent, so the walk stops right after adding the first marked
		/// ancestor, and a marked start node gives an empty set.
		/// </summary>
		ISet<Node> GetAncestors(Node node) {
			var hashSet = new HashSet<Node>();
			for (var parent = GetParent(node); parent != null; parent = this.GetParent(parent)) {
				hashSet.Add(parent);
			}
			return hashSet;
		}

		Node GetParent(Node node) {
			return this.obstacleNodes[node] ? null : this.grouping.GetParent(node);
		}

		bool IsGroupNode(Node node) {
			return !this.obstacleNodes[node] && grouping.IsGroupNode(node);
		}

		IEnumerable<Node> GetDescendants(Node node) {
			return this.obstacleNodes[node] ? new Node[0] : grouping.GetDescendants(node);
		}

		/// <summary>
		/// On each axis, takes the nearer of the ceiling and floor grid multiples if it lies inside
		/// rectD, the other if only that one does, and returns null if neither does. Ties go to the
		/// floor. With spacing 20, X 33 in 30..40 snaps to 40, while X 27 in 22..30 fails.
		/// </summary>
		internal PointD? SnapToGrid([NotNull] PointD point, [NotNull] RectD rectD) {
			var gridSpacing = this.router.GridSpacing;
			if (gridSpacing == 0.0) {
				return null;
			}
			var num = Math.Ceiling(point.X / gridSpacing) * gridSpacing;
			var num2 = Math.Floor(point.X / gridSpacing) * gridSpacing;
			double newX;
			if (Math.Abs(num - point.X) < Math.Abs(num2 - point.X) && num >= rectD.X && num <= rectD.X + rectD.Width) {
				newX = num;
			} else {
				if (num2 >= rectD.X && num2 <= rectD.X + rectD.Width) {
					newX = num2;
				} else {
					if (num >= rectD.X && num <= rectD.X + rectD.Width) {
						newX = num;
					} else {
						return null;
					}
				}
			}
			var num3 = Math.Ceiling(point.Y / gridSpacing) * gridSpacing;
			var num4 = Math.Floor(point.Y / gridSpacing) * gridSpacing;
			double newY;
			if (Math.Abs(num3 - point.Y) < Math.Abs(num4 - point.Y) && num3 >= rectD.Y && num3 <= rectD.Y + rectD.Height) {
				newY = num3;
			} else {
				if (num4 >= rectD.Y && num4 <= rectD.Y + rectD.Height) {
					newY = num4;
				} else {
					if (num3 >= rectD.Y && num3 <= rectD.Y + rectD.Height) {
						newY = num3;
					} else {
						return null;
					}
				}
			}
			return new PointD(newX, newY);
		}

		/// <summary>
		/// Subtracts the group padding insets when any are stored for the node; with no data map or
		/// no entry, it returns the full bounds.
		/// </summary>
		static RectD GetInnerBounds(LayoutGraph layoutGraph, Node node) {
			var bounds = node.Layout.Bounds;
			var nodeData = layoutGraph.Context.GetItemData<InsetsD?>(LayoutKeys.GroupNodePaddingDataKey);
			var insetsD = nodeData?[node];
			if (insetsD == null) {
				return bounds;
			}
			var value = insetsD.Value;
			return new RectD(bounds.X + value.Left, bounds.Y + value.Top, bounds.Width - value.Left - value.Right, bounds.Height - value.Top - value.Bottom);
		}

		/// <summary>
		/// Inside a group, the query area is the group's inner bounds. Otherwise it is the node's
		/// margin bounds grown by the clearance plus 30 on every side, widened, cut to the common
		/// port side and clipped to the parent's inner bounds.
		/// </summary>
		QueryArea CreateQueryArea(
			[NotNull] SWMa edgeGroup,
			[NotNull] LayoutGraph layoutGraph, 
			[NotNull] zaldaNia.Layout.Internal.EdgeRoutingData routingData, 
			double labelSpace)
		{
			var node = edgeGroup.GetCommonNode();
			var nodeBounds = node.Layout.Bounds;
			PointD portLocation;
			if (this.RoutesInsideGroup(edgeGroup, routingData, layoutGraph)) {
				// With skipStart, the reference point includes a point on the group border toward
				// the far ends instead of the first edge's start.
				portLocation = this.CalculateCenter(edgeGroup, routingData, true);
				return new QueryArea(this, EdgeGroupPointFinder.GetInnerBounds(layoutGraph, node), portLocation, nodeBounds);
			}
			portLocation = this.CalculateCenter(edgeGroup, routingData, false);
			var bounds = NodeMarginSupport.GetBoundsWithMargins(layoutGraph, node);
			var num = Math.Max(labelSpace, this.GetMinimumDistance(edgeGroup, routingData));
			var num2 = bounds.X - num - 30;
			var num3 = bounds.X + bounds.Width + num + 30;
			var num4 = bounds.Y - num - 30;
			var num5 = bounds.Y + bounds.Height + num + 30;
			// Unless the group is a resource flow, the box is widened to contain the mean endpoint.
			if (!edgeGroup.IsResourceFlow()) {
				num2 = Math.Min(num2, portLocation.X);
				num3 = Math.Max(num3, portLocation.X);
				num4 = Math.Min(num4, portLocation.Y);
				num5 = Math.Max(num5, portLocation.Y);
			}
			// A single common side discards everything beyond that node side: for Top, the lower
			// limit moves to the node's top edge, and so on for the others.
			var num6 = GetCommonPortSide(edgeGroup, routingData);
			if (num6 == PortSides.Top) {
				num5 = bounds.Y;
			} else if (num6 == PortSides.Bottom) {
				num4 = bounds.Y + bounds.Height;
			} else if (num6 == PortSides.Left) {
				num3 = bounds.X;
			} else if (num6 == PortSides.Right) {
				num2 = bounds.X + bounds.Width;
			}
			// The parent's inner bounds clip the area only when they overlap the node.
			var node2 = GetParent(node);
			if (node2 != null) {
				var rect = EdgeGroupPointFinder.GetInnerBounds(layoutGraph, node2);
				if (RectangleOps.Overlaps(rect, nodeBounds)) {
					num2 = Math.Max(num2, rect.X);
					num4 = Math.Max(num4, rect.Y);
					num3 = Math.Min(num3, rect.X + rect.Width);
					num5 = Math.Min(num5, rect.Y + rect.Height);
				}
			}
			var nodeCenter = node.Layout.Center;
			// The reference point passed on lies at half the node diagonal plus the clearance from
			// the center, along the normalized vector built from portLocation and the center; e.g.
			// a 40 x 30 node with clearance 50 gives a distance of 25 + 50 = 75.
			var dist = PointD.Distance(nodeCenter, nodeBounds.GetTopLeft());
			var lADestPath = new MutableVector2D(portLocation, nodeCenter);
			lADestPath.Normalize();
			lADestPath.Scale(dist + num);
			var lAPointInst = MutableVector2D.MovePoint(nodeCenter, lADestPath);
			return new QueryArea(this, num2, num4, num3 - num2, num5 - num4, lAPointInst, nodeBounds);
		}

		/// <summary>
		/// The comparisons are inclusive, so rectangles that only touch also count as intersecting.
		/// </summary>
		static bool Intersects(RectD a, RectD b) {
			return (((a.Y <= b.Y + b.Height && a.Y + a.Height >= b.Y) && a.X <= b.X + b.Width) && a.X + a.Width >= b.X);
		}
	}
}
