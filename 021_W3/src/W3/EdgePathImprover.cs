/*
 * Cleans up a routed edge's bend list in place. Improve may drop short jogs when bends cost more
 * than sketch deviations. It then snaps nearly axis-parallel segments to exact verticals and
 * horizontals, starting from the source and falling back to the target, and finally pulls both
 * ends onto their node borders through AdjustEnd. ImproveEndSegment reshapes the bends next to one
 * port for orthogonal or octilinear styles, then calls AdjustEnd itself. Every step writes the
 * edge through GraphPathHelpers.SetPath, so later steps must reread the path instead of reusing an
 * earlier array.
 */
using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Geometry;
using zaldaNia.Utils;
namespace W3 {
	/// <summary>
	/// Holds the graph, both port candidate mappers fetched once in the constructor, and
	/// routingData, which supplies each edge's routing style, costs, segment minimums and the
	/// distance tolerance TWNB.
	/// </summary>
	internal sealed class EdgePathImprover {
		readonly LayoutGraph graph;
		readonly IMapper<Edge, EdgePortCandidates> sourcePortCandidates;
		readonly IMapper<Edge, EdgePortCandidates> targetPortCandidates;
		readonly UWyj routingData;
		internal EdgePathImprover (LayoutGraph graph, UWyj routingData) {
			this.graph = graph;
			sourcePortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.SourcePortCandidatesDataKey);
			targetPortCandidates = graph.Context.GetItemData<EdgePortCandidates>(EdgePortCandidates.TargetPortCandidatesDataKey);
			this.routingData = routingData;
		}
		/// <summary>
		/// Moves one end onto its node's border and reports whether the edge was changed. A port
		/// lying well outside the node slides along one axis onto the nearest border; otherwise the
		/// path is clipped against the node box. The segment argument is only used for the
		/// exit-border test.
		/// </summary>
		internal bool AdjustEnd (Edge edge, LineSegment segment, bool atSource) {
			if (!HasFreePort(edge, atSource) || IsOnExitBorder(edge, segment, atSource)) {
				return false;
			}
 			// The opposite end is shrunk to a 0.001-wide box around its port, so clipping cuts the
 			// path at this end's node and near the other port.
 			RectD sourceBox = atSource ? edge.Source.Layout.Bounds : CreateTinyRect(edge.SourcePortLocation);
			RectD targetBox = atSource ? CreateTinyRect(edge.TargetPortLocation) : edge.Target.Layout.Bounds;
			// If the node box overlaps or touches the far port, the end is left as it is.
			if (atSource && RectangleOps.OverlapsOrTouches(sourceBox, targetBox) || !atSource && RectangleOps.OverlapsOrTouches(targetBox, sourceBox)) {
				return false;
			}
			PointD[] path = GraphPathHelpers.GetPathPoints(edge);
			RectD nodeBox = atSource ? sourceBox : targetBox;
			PointD port = atSource ? edge.SourcePortLocation : edge.TargetPortLocation;
			// A 1.02-wide square around the port that misses the box means the port sits more than
			// about 0.51 outside the node.
			if (!RectangleOps.Overlaps(new RectD(port.X - 0.51, port.Y - 0.51, 1.02, 1.02), nodeBox)) {
				PointD next = atSource ? GraphPathHelpers.GetFirstSegment(edge).SecondEndPoint : GraphPathHelpers.GetLastSegment(edge).FirstEndPoint;
				PointD? newPort = null;
				if (UWyj.HWNP(port, next)) {
					// The port is only moved when its X lies within the box's horizontal extent. Y
					// is snapped to the nearer of the two horizontal borders; a tie goes to Y +
					// Height. Example: box Y 0..40, port Y 50 gives distances 50 and 10, so the
					// new port is (X, 40).
					if (port.X >= nodeBox.X && port.X <= nodeBox.X + nodeBox.Width) {
						if (System.Math.Abs(nodeBox.Y - port.Y) < System.Math.Abs(nodeBox.Y + nodeBox.Height - port.Y)) {
							newPort = new PointD(port.X, nodeBox.Y);
						} else {
							newPort = new PointD(port.X, nodeBox.Y + nodeBox.Height);
						}
					}
				} else if (UWyj.xWN8(port, next)) {
					if (port.Y >= nodeBox.Y && port.Y <= nodeBox.Y + nodeBox.Height) {
						if (System.Math.Abs(nodeBox.X - port.X) < System.Math.Abs(nodeBox.X + nodeBox.Width - port.X)) {
							newPort = new PointD(nodeBox.X, port.Y);
						} else {
							newPort = new PointD(nodeBox.X + nodeBox.Width, port.Y);
						}
					}
				}
				if (newPort != null) {
					if (atSource) {
						edge.SourcePortLocation = newPort.Value;
					} else {
						edge.TargetPortLocation = newPort.Value;
					}
				}
				// False when the port lies outside the box's extent on the other axis, or when
				// port and next fail both UWyj tests.
				return newPort != null;
			}
			PointD[] clipped = LayoutGeometry.ClipPathToBoxes(path, sourceBox, targetBox);
			if (clipped.Length == 0) {
				return false;
			}
			YList<PointD> points = GraphPathHelpers.GetPathList(edge);
			// The loop pops surplus + 1 points from the affected end, then puts back one clipped
			// end point. Example: 5 path points and 4 clipped points pop 2 and add 1, leaving 4.
			int surplus = points.Count - clipped.Length;
			for (int index = 0; index < surplus + 1; index++) {
				if (atSource) {
					points.Pop();
				} else {
					points.PopLast();
				}
			}
			if (atSource) {
				points.AddFirst(clipped[0]);
			} else {
				points.AddLast(clipped[clipped.Length - 1]);
			}
			GraphPathHelpers.SetPath(edge, points);
			return true;
		}
		/// <summary>
		/// True unless a port candidate for that end reports IsConcrete. A missing mapper or a null
		/// candidate entry counts as free.
		/// </summary>
		internal bool HasFreePort (Edge edge, bool atSource) {
			IMapper<Edge, EdgePortCandidates> candidates = atSource ? sourcePortCandidates : targetPortCandidates;
			if (candidates != null) {
				EdgePortCandidates portCandidates = candidates[edge];
				if (portCandidates != null) {
					foreach (LayoutPortCandidate candidate in portCandidates.portCandidates) {
						if (candidate.IsConcrete) {
							return false;
						}
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Collapses short zigzags. A window of four points qualifies when its middle step is under
		/// 6 long and not aWNO-equal, and both outer steps pass HWNP or both pass xWN8. The array
		/// is marked in place, and a path is only written back if something changed.
		/// </summary>
		void RemoveSmallJogs (Edge edge, PointD[] points) {
			if (points.Length < 4) {
				return;
			}
			// The negative-infinity point marks dropped entries, which are filtered out at the
			// end.
			PointD removed = new PointD(double.NegativeInfinity, double.NegativeInfinity);
			bool changed = false;
			for (int index = 0; index < points.Length - 3; index++) {
				PointD p0 = points[index];
				PointD p1 = points[index + 1];
				PointD p2 = points[index + 2];
				PointD p3 = points[index + 3];
				if (!UWyj.aWNO(p1, p2) && p1.DistanceTo(p2) < 6) {
					bool vertical = UWyj.HWNP(p0, p1) && UWyj.HWNP(p2, p3);
					bool horizontal = UWyj.xWN8(p0, p1) && UWyj.xWN8(p2, p3);
					if (vertical | horizontal) {
						bool isFirst = index == 0;
						bool isLast = index == points.Length - 4;
						// An outer point that is the port itself may only move when that end has
						// no concrete candidate.
						bool canMoveStart = !isFirst || HasFreePort(edge, true);
						bool canMoveEnd = !isLast || HasFreePort(edge, false);
						if (canMoveStart & canMoveEnd) {
							// With both ends free, both outer runs move to the midpoint. Example
							// (HWNP case): p0 (0,0), p1 (0,10), p2 (4,10), p3 (4,20) gives middle
							// 2, so p0 becomes (2,0) and p3 becomes (2,20).
							double middle = vertical ? (p0.X + p3.X) / 2 : (p0.Y + p3.Y) / 2;
							points[index] = new PointD(vertical ? middle : p0.X, vertical ? p0.Y : middle);
							points[index + 1] = removed;
							points[index + 2] = removed;
							points[index + 3] = new PointD(vertical ? middle : p3.X, vertical ? p3.Y : middle);
							changed = true;
							// Together with the loop increment this skips four points, so a new
							// window never starts on a point just rewritten.
							index += 3;
						} else if (canMoveStart) {
							// Only the start may move, so p0 takes p3's coordinate. In the example
							// above p0 becomes (4,0), in line with (4,20).
							double coordinate = vertical ? p3.X : p3.Y;
							points[index] = new PointD(vertical ? coordinate : p0.X, vertical ? p0.Y : coordinate);
							points[index + 1] = removed;
							points[index + 2] = removed;
							changed = true;
							index += 3;
						} else if (canMoveEnd) {
							double coordinate = vertical ? p0.X : p0.Y;
							points[index + 1] = removed;
							points[index + 2] = removed;
							points[index + 3] = new PointD(vertical ? coordinate : p3.X, vertical ? p3.Y : coordinate);
							changed = true;
							index += 3;
						}
					}
				}
			}
			if (changed) {
				YList<PointD> result = new YList<PointD>();
				for (int index = 0; index < points.Length; index++) {
					PointD point = points[index];
					if (point != removed) {
						result.Add(point);
					}
				}
				GraphPathHelpers.SetPath(edge, result);
			}
		}
		/// <summary>
		/// Returns true when the final path differs from the array read below in point count, or in
		/// any point by more than TWNB. Edges without bends and degenerate edges with all points
		/// equal are left alone.
		/// </summary>
		internal bool Improve (Edge edge, PortCandidateChecker checker) {
			if (edge.Bends.Count == 0) {
				return false;
			}
			PointD[] original = GraphPathHelpers.GetPathPoints(edge);
			if (AreAllPointsEqual(original)) {
				return false;
			}
			EdgeRouterCosts costs = routingData.jWyw(edge).qWyY.EdgeRouterCosts;
			// Jogs are only removed when twice the bend cost exceeds the sketch violation cost.
			// Example: BendCost 1 and SketchViolationCost 1 give 2 > 1.
			if (costs.BendCost * 2 > costs.SketchViolationCost) {
				RemoveSmallJogs(edge, original);
			}
			// The second pass runs from the target on the path the first pass wrote, and only if
			// snapping from the source stopped early.
			if (!AlignSegments(edge, graph, true, checker)) {
				AlignSegments(edge, graph, false, checker);
			}
			PointD[] path = GraphPathHelpers.GetPathPoints(edge);
			int segmentCount = GraphPathHelpers.GetCount(path);
			// Both end segments come from this one array, read before either AdjustEnd call
			// rewrites the edge.
			AdjustEnd(edge, GraphPathHelpers.GetSegmentAt(path, 0), true);
			AdjustEnd(edge, GraphPathHelpers.GetSegmentAt(path, segmentCount - 1), false);
			return !ArePathsSimilar(original, GraphPathHelpers.GetPathPoints(edge), routingData.TWNB);
		}
		static bool AreAllPointsEqual (PointD[] points) {
			for (int index = 0; index < points.Length - 1; index++) {
				if (!UWyj.aWNO(points[index], points[index + 1])) {
					return false;
				}
			}
			return true;
		}
		static bool ArePathsSimilar (PointD[] first, PointD[] second, double tolerance) {
			if (first.Length != second.Length) {
				return false;
			}
			for (int index = 0; index < first.Length; index++) {
				PointD firstPoint = first[index];
				PointD secondPoint = second[index];
				if (PointD.Distance(firstPoint, secondPoint) > tolerance) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Walks from one end, shifting each point so its step from the already adjusted
		/// predecessor is exactly vertical or horizontal. Example: previous (10,0) and next
		/// (12,50), if nearly vertical, give (10,50). The first step that is neither ends snapping,
		/// and later points are kept as they are. Returns whether every step was snapped.
		/// </summary>
		bool AlignSegments (Edge edge, LayoutGraph layoutGraph, bool fromSource, PortCandidateChecker checker) {
			PointD[] path = GraphPathHelpers.GetPathPoints(edge);
			YList<PointD> points = new YList<PointD>();
			bool aligned = true;
			if (fromSource) {
				points.Add(path[0]);
				PointD previous = path[0];
				for (int index = 1; index < path.Length; index++) {
					PointD point;
					if (!aligned) {
						point = path[index];
					} else if (IsNearlyVertical(previous, path[index], edge)) {
						point = new PointD(previous.X, path[index].Y);
					} else if (IsNearlyHorizontal(previous, path[index], edge)) {
						point = new PointD(path[index].X, previous.Y);
					} else {
						aligned = false;
						point = path[index];
					}
					previous = point;
					points.Add(point);
				}
				PointD last = points.Last;
				PointD end = path[path.Length - 1];
				// The far end point was shifted by snapping. The original is put back when the
				// shift is at least TWNB and either checker.eWye holds or OWyP fails for the far
				// node's bounds.
				if (!(PointD.Distance(end, last) < routingData.TWNB) && (checker.eWye(edge, layoutGraph, path, false) || !PortCandidateChecker.OWyP(edge.Target.Layout.Bounds, last))) {
					points.PopLast();
					points.AddLast(end);
				}
			} else {
				points.Add(path[path.Length - 1]);
				PointD following = path[path.Length - 1];
				for (int index = path.Length - 2; index >= 0; index--) {
					PointD point;
					if (!aligned) {
						point = path[index];
					} else if (IsNearlyVertical(path[index], following, edge)) {
						point = new PointD(following.X, path[index].Y);
					} else if (IsNearlyHorizontal(path[index], following, edge)) {
						point = new PointD(path[index].X, following.Y);
					} else {
						aligned = false;
						point = path[index];
					}
					following = point;
					points.AddFirst(point);
				}
				PointD first = points.First;
				PointD start = path[0];
				if (!(PointD.Distance(start, first) < routingData.TWNB) && (checker.eWye(edge, layoutGraph, path, true) || !PortCandidateChecker.OWyP(edge.Source.Layout.Bounds, first))) {
					points.RemoveAt(0);
					points.AddFirst(start);
				}
			}
			RemoveCollinearPoints(points);
			GraphPathHelpers.SetPath(edge, points);
			return aligned;
		}
		/// <summary>
		/// Angle tolerance in radians, growing linearly from 0.1 at zero sketch cost to 0.5 at 4.5
		/// × 5 = 22.5 and capped above that. Example: cost 11.25 gives ratio 0.5 and tolerance 0.3.
		/// </summary>
		double GetAngleTolerance (Edge edge) {
			double sketchCost = routingData.jWyw(edge).qWyY.EdgeRouterCosts.SketchViolationCost;
			double referenceCost = 5.0;
			if (sketchCost == 0) {
				return 0.1;
			}
			if (sketchCost > 4.5 * referenceCost) {
				return 0.5;
			}
			double ratio = sketchCost / (4.5 * referenceCost);
			return 0.1 + 0.4 * ratio;
		}
		bool IsNearlyVertical (PointD start, PointD end, Edge edge) {
			if (UWyj.HWNP(start, end)) {
				return true;
			}
			MutableVector2D direction = new MutableVector2D(end, start);
			double angle = MutableVector2D.AngleBetween(VerticalVector, direction);
			double tolerance = GetAngleTolerance(edge);
			// Comparing against 0, π and 2π accepts the segment in either direction.
			if (System.Math.Abs(angle) < tolerance || System.Math.Abs(angle - System.Math.PI) < tolerance || System.Math.Abs(angle - 2 * System.Math.PI) < tolerance) {
				return true;
			}
			return false;
		}
		bool IsNearlyHorizontal (PointD start, PointD end, Edge edge) {
			if (UWyj.xWN8(start, end)) {
				return true;
			}
			MutableVector2D direction = new MutableVector2D(end, start);
			double angle = MutableVector2D.AngleBetween(HorizontalVector, direction);
			double tolerance = GetAngleTolerance(edge);
			if (System.Math.Abs(angle) < tolerance || System.Math.Abs(angle - System.Math.PI) < tolerance || System.Math.Abs(angle - 2 * System.Math.PI) < tolerance) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Only edges with at least one bend that are not self-loops are handled, and only for
		/// orthogonal or octilinear routing; any other style returns false.
		/// </summary>
		internal bool ImproveEndSegment (Edge edge, bool atSource) {
			if (edge.Bends.Count == 0) {
				return false;
			}
			if (edge.SelfLoop) {
				return false;
			}
			RoutingStyle style = routingData.SWyJ(edge);
			if (style == RoutingStyle.Orthogonal) {
				return ImproveOrthogonalEnd(edge, atSource);
			}
			return style == RoutingStyle.Octilinear && ImproveOctilinearEnd(edge, atSource);
		}
		/// <summary>
		/// One bend guarantees at least three path points, which is enough for port, first and
		/// second.
		/// </summary>
		bool ImproveOrthogonalEnd (Edge edge, bool atSource) {
			PointD[] path = GraphPathHelpers.GetPathPoints(edge);
			PointD port = atSource ? path[0] : path[path.Length - 1];
			PointD first = atSource ? path[1] : path[path.Length - 2];
			PointD second = atSource ? path[2] : path[path.Length - 3];
			PointD? newBend = null;
			// When the first-to-second step passes xWN8 and the port is on the top or bottom side,
			// the first bend is replaced by one sharing the port's X, so the port segment leaves
			// straight out of that side. The HWNP branch does the same with Y for the left and
			// right sides.
			if (UWyj.xWN8(first, second)) {
				PortSides side = GetNearestSide(atSource ? edge.Source.Layout : edge.Target.Layout, port);
				if (side == PortSides.Top || side == PortSides.Bottom) {
					newBend = new PointD(port.X, first.Y);
				}
			} else if (UWyj.HWNP(first, second)) {
				PortSides side = GetNearestSide(atSource ? edge.Source.Layout : edge.Target.Layout, port);
				if (side == PortSides.Right || side == PortSides.Left) {
					newBend = new PointD(first.X, port.Y);
				}
			}
			if (newBend != null) {
				// The element at the port's end of this list is swapped for the new bend.
				// Collinear leftovers are then removed, and the port is re-seated against the new
				// segment.
				YList<PointD> bends = GraphPathHelpers.GetOriginalPathList(edge);
				if (atSource) {
					bends.Pop();
					bends.AddFirst(newBend.Value);
				} else {
					bends.PopLast();
					bends.Add(newBend.Value);
				}
				RemoveCollinearPoints(bends);
				GraphPathHelpers.SetPath(edge, bends);
				AdjustEnd(edge, new LineSegment(atSource ? port : newBend.Value, atSource ? newBend.Value : port), atSource);
				return true;
			}
			return false;
		}
		bool ImproveOctilinearEnd (Edge edge, bool atSource) {
			// Two bends guarantee the four points read below.
			if (edge.Bends.Count < 2) {
				return false;
			}
			PointD[] path = GraphPathHelpers.GetPathPoints(edge);
			PointD port = atSource ? path[0] : path[path.Length - 1];
			PointD first = atSource ? path[1] : path[path.Length - 2];
			PointD second = atSource ? path[2] : path[path.Length - 3];
			PointD third = atSource ? path[3] : path[path.Length - 4];
			// Only a first-to-second step that passes neither UWyj test is reshaped, and only when
			// it is followed by a second-to-third step that passes one of them.
			if (UWyj.HWNP(first, second) || UWyj.xWN8(first, second)) {
				return false;
			}
			bool horizontalNext = UWyj.xWN8(second, third);
			bool verticalNext = UWyj.HWNP(second, third);
			if (!horizontalNext && !verticalNext) {
				return false;
			}
			IncrementalEdgeInfo edgeData = routingData.jWyw(edge);
			double minLength = atSource ? edgeData.qWyY.MinimumFirstSegmentLength : edgeData.qWyY.MinimumLastSegmentLength;
			PortSides side = GetNearestSide(atSource ? edge.Source.Layout : edge.Target.Layout, port);
			PointD?[] newBends = new PointD?[2];
			if (horizontalNext) {
				ComputeBendsForTopBottomPort(port, side, first, second, third, newBends);
			} else {
				ComputeBendsForSidePort(port, side, first, second, third, newBends);
			}
			// Fallback: intersect the ray out of the port's side with the first-to-second line
			// extended beyond first. The hit is kept only if it lies more than minLength − 1 from
			// the port, and second is then kept as the following bend.
			if (newBends[0] == null || newBends[1] == null) {
				LineSegment ray = CreatePortRay(port, side);
				LineSegment diagonal = CreateLongSegment(second, first);
				PointD? intersection = LineSegment.GetIntersection(ray, diagonal, 1e-08);
				if (intersection != null) {
					if (intersection.Value.DistanceTo(port) > minLength - 1) {
						newBends[0] = intersection;
						newBends[1] = second;
					}
				}
			}
			// Two elements at the port's end of the list are replaced, with newBends[0] placed
			// next to the port.
			if (newBends[0] != null && newBends[1] != null) {
				YList<PointD> bends = GraphPathHelpers.GetOriginalPathList(edge);
				if (atSource) {
					bends.Pop();
					bends.Pop();
					bends.AddFirst(newBends[1].Value);
					bends.AddFirst(newBends[0].Value);
				} else {
					bends.PopLast();
					bends.PopLast();
					bends.Add(newBends[1].Value);
					bends.Add(newBends[0].Value);
				}
				RemoveCollinearPoints(bends);
				GraphPathHelpers.SetPath(edge, bends);
				AdjustEnd(edge, new LineSegment(atSource ? port : bends.Last, atSource ? bends.First : port), atSource);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Removes each middle point that IsRedundant judges collinear with its neighbours.
		/// Previous is kept after a removal, so a run of collinear points collapses to its two
		/// ends. The first and last points always stay, and lists under three points are unchanged.
		/// </summary>
		static void RemoveCollinearPoints (YList<PointD> points) {
			if (points.Count < 3) {
				return;
			}
			ListCell<PointD> previous = points.FirstCell;
			ListCell<PointD> current = previous.Next;
			ListCell<PointD> next = current.Next;
			while (next != null) {
				ListCell<PointD> afterNext = next.Next;
				if (IsRedundant(previous.Info, current.Info, next.Info)) {
					points.RemoveCell(current);
				} else {
					previous = current;
				}
				current = next;
				next = afterNext;
			}
		}
		static bool IsRedundant (PointD first, PointD middle, PointD last) {
			// Besides exact collinearity, a middle point that is collinear once all three points
			// are rounded to 6 digits also counts as redundant.
			return GeometryUtilities.AreCollinear(first, middle, last) || GeometryUtilities.AreCollinear(first, middle, last, 6);
		}
		/// <summary>
		/// The ray starts one unit outside the port on the given side and runs 10000 further. Any
		/// side other than the four single sides throws.
		/// </summary>
		static LineSegment CreatePortRay (PointD port, PortSides side) {
			if (side == PortSides.Top) {
				return CreateLongSegment(port, new PointD(port.X, port.Y - 1));
			}
			if (side == PortSides.Right) {
				return CreateLongSegment(port, new PointD(port.X + 1, port.Y));
			}
			if (side == PortSides.Bottom) {
				return CreateLongSegment(port, new PointD(port.X, port.Y + 1));
			}
			if (side == PortSides.Left) {
				return CreateLongSegment(port, new PointD(port.X - 1, port.Y));
			}
			throw new InvalidOperationException("Illegal port side: " + side); 
		}
		/// <summary>
		/// Only handles left or right ports. The first bend moves onto the port's Y so the port
		/// segment is horizontal, and second shifts by the same vertical offset. Example: port
		/// (0,10), first (20,0), second (30,10), third (30,50) gives offset 10, shifted (30,20),
		/// and the direction towards third stays Down, so the bends are (20,10) and (30,20).
		/// </summary>
		void ComputeBendsForSidePort (PointD port, PortSides side, PointD first, PointD second, PointD third, PointD?[] result) {
			if (side == PortSides.Top || side == PortSides.Bottom) {
				return;
			}
			double offset = port.Y - first.Y;
			PointD shifted = new PointD(second.X, second.Y + offset);
			if (GetDirection(second, third).Equals(GetDirection(shifted, third))) {
				result[0] = new PointD(first.X, port.Y);
				result[1] = shifted;
			}
		}
		/// <summary>
		/// Mirror of the side-port case for top or bottom ports, shifting X instead of Y; the
		/// shifted bend is kept only if it still heads towards third in the same direction.
		/// </summary>
		void ComputeBendsForTopBottomPort (PointD port, PortSides side, PointD first, PointD second, PointD third, PointD?[] result) {
			if (side == PortSides.Right || side == PortSides.Left) {
				return;
			}
			double offset = port.X - first.X;
			PointD shifted = new PointD(second.X + offset, second.Y);
			if (GetDirection(second, third).Equals(GetDirection(shifted, third))) {
				result[0] = new PointD(port.X, first.Y);
				result[1] = shifted;
			}
		}
		/// <summary>
		/// Returns a segment that starts at to and reaches 10000 further along the from-to
		/// direction.
		/// </summary>
		static LineSegment CreateLongSegment (PointD from, PointD to) {
			MutableVector2D direction = new MutableVector2D(to, from);
			direction.Normalize();
			direction.Scale(10000);
			PointD end = MutableVector2D.MovePoint(to, direction);
			return new LineSegment(to, end);
		}
		/// <summary>
		/// Equal coordinates fall to Left or Up. A step that passes neither UWyj test throws.
		/// </summary>
		static Direction GetDirection (PointD from, PointD to) {
			if (UWyj.xWN8(from, to)) {
				if (!(from.X < to.X)) {
					return Direction.Left;
				}
				return Direction.Right;
			}
			if (UWyj.HWNP(from, to)) {
				if (!(from.Y < to.Y)) {
					return Direction.Up;
				}
				return Direction.Down;
			}
			throw new InvalidOperationException("Segment direction can only be computed for horizontal or vertical segments");
		}
		/// <summary>
		/// Tests whether the node-side end lies within 0.51 of the border the segment crosses on
		/// leaving the source or entering the target. Segments failing HWNP are treated as
		/// horizontal.
		/// </summary>
		internal bool IsOnExitBorder (Edge edge, LineSegment segment, bool atSource) {
			NodeLayout node = (atSource ? edge.Source : edge.Target).Layout;
			PointD end = atSource ? segment.FirstEndPoint : segment.SecondEndPoint;
			if (UWyj.HWNP(segment.FirstEndPoint, segment.SecondEndPoint)) {
				bool downwards = segment.FirstEndPoint.Y < segment.SecondEndPoint.Y;
				if (downwards && atSource || !downwards && !atSource) {
					return System.Math.Abs(end.Y - (node.Y + node.Height)) < 0.51;
				}
				return System.Math.Abs(end.Y - node.Y) < 0.51;
			}
			bool rightwards = segment.FirstEndPoint.X < segment.SecondEndPoint.X;
			if (rightwards && atSource || !rightwards && !atSource) {
				return System.Math.Abs(end.X - (node.X + node.Width)) < 0.51;
			}
			return System.Math.Abs(end.X - node.X) < 0.51;
		}
		static RectD CreateTinyRect (PointD center) {
			double size = 0.001;
			return new RectD(center.X - size * 0.5, center.Y - size * 0.5, size, size);
		}
		/// <summary>
		/// Exact hits are checked top, right, bottom, left, so a corner point goes to the first
		/// side in that order. Otherwise the closest side wins, and ties keep the earlier side.
		/// Example: bounds X 0..100, Y 0..50 and point (95,20) give distances 20, 5, 30, 95, so
		/// Right.
		/// </summary>
		static PortSides GetNearestSide (NodeLayout node, PointD point) {
			double left = node.X;
			double right = node.X + node.Width;
			double top = node.Y;
			double bottom = node.Y + node.Height;
			if (point.Y == top) {
				return PortSides.Top;
			}
			if (point.X == right) {
				return PortSides.Right;
			}
			if (point.Y == bottom) {
				return PortSides.Bottom;
			}
			if (point.X == left) {
				return PortSides.Left;
			}
			PortSides side = PortSides.Top;
			double distance = System.Math.Abs(top - point.Y);
			double rightDistance = System.Math.Abs(right - point.X);
			if (rightDistance < distance) {
				distance = rightDistance;
				side = PortSides.Right;
			}
			double bottomDistance = System.Math.Abs(bottom - point.Y);
			if (bottomDistance < distance) {
				distance = bottomDistance;
				side = PortSides.Bottom;
			}
			if (System.Math.Abs(left - point.X) < distance) {
				return PortSides.Left;
			}
			return side;
		}
		/// <summary>
		/// Unit reference axes for the angle tests in IsNearlyVertical and IsNearlyHorizontal.
		/// </summary>
		static readonly MutableVector2D VerticalVector = new MutableVector2D(0, 1);
		static readonly MutableVector2D HorizontalVector = new MutableVector2D(1, 0);
	}
}
