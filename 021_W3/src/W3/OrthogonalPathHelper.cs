/*
 * Rebuilds an edge's polyline as axis-parallel points and offers epsilon-based tests for
 * orthogonality and point equality. Orthogonalize first drops consecutive duplicate points, then
 * walks the segments while holding a running corner point and a current run direction. It emits a
 * corner whenever the direction flips or a slanted segment has to be replaced. The caller may
 * collect, for each corner, how far the path was shifted across the run, and may drop points lying
 * within minSegmentLength of their predecessor in the unfiltered list.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using System.Linq;
namespace W3 {
	internal sealed class OrthogonalPathHelper {
		/// <summary>
		/// Returns an empty array when the edge yields no segments. A first segment that is not
		/// vertical within epsilon starts a horizontal run, even when it is slanted.
		/// </summary>
		internal static PointD[] Orthogonalize (Edge edge, double epsilon = 0.000001, double? minSegmentLength = null, IList<double> foundOffsets = null) {
			ArrayList<PointD> result = new ArrayList<PointD>();
			bool vertical = false;
			PointD? current = null;
			LineSegment segment = null;
			
			LineSegment[] segments = GetSegments(edge);
			if (segments.Length == 0) {
				return result.p3v();
			}
			for (int k = 0; k < segments.Length; k += 1) {
				segment = segments[k];
				if (current == null) {
					current = segment.FirstEndPoint;
					// horizontal/vertical first segment?
					vertical = IsVertical(segment, epsilon); //true: vertical, false : horizontal
				} else if (((IsVertical(segment, epsilon) && !vertical) || (IsHorizontal(segment, epsilon) && vertical))) {
					PointD corner;
					if (vertical) {
						corner = new PointD(current.Value.X, segment.FirstEndPoint.Y);
						if (foundOffsets != null) {
							foundOffsets.Add(System.Math.Abs(current.Value.X - segment.FirstEndPoint.X));
						}
					} else {
						corner = new PointD(segment.FirstEndPoint.X, current.Value.Y);
						if (foundOffsets != null) {
							foundOffsets.Add(System.Math.Abs(current.Value.Y - segment.FirstEndPoint.Y));
						}
					}
					result.Append(current.Value);
					current = corner;
					vertical = !vertical;
				} else if (!IsOrthogonal(segment, epsilon)) { /* non-orthogonal handling */
					LineSegment next = k + 1 < segments.Length ? segments[k + 1] : null;
					// If the following segment turns away from the run, the slanted segment is
					// replaced up to its full end; otherwise only up to its midpoint. Example: a
					// vertical run at (0,0) with slant (0,0)-(10,20) gives (0,20) and offset 10
					// when turning, or (0,10) and offset 5 when not.
					bool turns = next != null && IsVertical(next, epsilon) != vertical;
					PointD end = segment.SecondEndPoint;
					PointD target;
					if (turns != false) {
						target = vertical ? new PointD(current.Value.X, end.Y) : new PointD(end.X, current.Value.Y);
					} else {
						target = vertical ? new PointD(current.Value.X, end.Y - segment.DeltaY / 2) : new PointD(end.X - segment.DeltaX / 2, current.Value.Y);
					}
					result.Append(current.Value);
					// The offset here is measured across the current run direction.
					double offset = vertical ? System.Math.Abs(segment.FirstEndPoint.X - end.X) : System.Math.Abs(segment.FirstEndPoint.Y - end.Y);
					if (turns == false) {
						offset /= 2;
					}
					if (foundOffsets != null) {
						foundOffsets.Add(offset);
					}
					current = target;
					vertical = !vertical;
				}
			}
			result.Append(current.Value);
			result.Append(segment.SecondEndPoint);
			// The offsets are copied before clearing because the filter refills foundOffsets with
			// the entries whose points survive, matched by position.
			if (minSegmentLength != null) {
				ArrayList<double> offsets = foundOffsets == null ? null : new ArrayList<double>(foundOffsets);
				if (foundOffsets != null) {
					foundOffsets.Clear();
				}
				ArrayList<PointD> filtered = new ArrayList<PointD>();
				filtered.Append(result.Get(0));
				{
					int offsetIndex = 0;
					int index = 1;
					while (index < result.f3b()) {
						PointD previous = result.Get(index - 1);
						PointD point = result.Get(index);
						double dx = point.X - previous.X;
						double dy = point.Y - previous.Y;
						if (System.Math.Sqrt(dx * dx + dy * dy) > minSegmentLength) {
							filtered.Append(point);
							if (offsets != null && offsetIndex <= offsets.f3b() - 1) {
								foundOffsets.Add(offsets.Get(offsetIndex));
							}
						}
						index++;
						offsetIndex++;
					}
				}
				result = filtered;
			}
			return result.p3v();
		}
		internal static LineSegment[] GetSegments(Edge edge, double tolerance = 0) {
			return GraphPathHelpers.GetSegments(RemoveDuplicatePoints(GraphPathHelpers.GetPathPoints(edge), tolerance)).ToArray();
		}
		/// <summary>
		/// Only consecutive duplicates are dropped. The same array instance is returned when
		/// nothing was removed, and null or single-point input is returned unchanged.
		/// </summary>
		internal static PointD[] RemoveDuplicatePoints(PointD[] points, double tolerance = 0) {
			if (points == null || points.Length <= 1) {
				return points;
			}
			ArrayList<PointD> result = new ArrayList<PointD>(points.Length);
			result.Append(points[0]);
			for (int index = 1; index < points.Length; index++) {
				PointD point = points[index];
				if (!AreEqual(points[index - 1], point, tolerance)) {
					result.Append(point);
				}
			}
			if (points.Length != result.f3b()) {
				return result.p3v();
			}
			return points;
		}
		/// <summary>
		/// A zero tolerance means exact equality; otherwise points are equal up to and including
		/// that distance.
		/// </summary>
		internal static bool AreEqual(PointD first, PointD second, double tolerance = 0) {
			if (tolerance != 0) {
				return first.DistanceTo(second) <= tolerance;
			}
			return first.Equals(second);
		}
		/// <summary>
		/// The comparison is strict, so a zero-length segment counts as both vertical and
		/// horizontal.
		/// </summary>
		internal static bool IsVertical(LineSegment segment, double epsilon = 0.000001) {
			return System.Math.Abs(segment.DeltaX) < epsilon;
		}
		internal static bool IsHorizontal(LineSegment segment, double epsilon = 0.000001) {
			return System.Math.Abs(segment.DeltaY) < epsilon;
		}
		internal static bool IsOrthogonal(LineSegment segment, double epsilon = 0.000001) {
			return IsHorizontal(segment, epsilon) || IsVertical(segment, epsilon);
		}
		internal static bool IsOrthogonalPath(Edge edge, double epsilon = 0.000001) {
			return ArePointsOrthogonal(GraphPathHelpers.GetPathPoints(edge), epsilon);
		}
		/// <summary>
		/// A step fails only when both its X and Y changes exceed epsilon; empty or single-point
		/// input counts as orthogonal.
		/// </summary>
		internal static bool ArePointsOrthogonal(PointD[] points, double epsilon = 0.000001) {
			for (int i = 1; i < points.Length; i++) {
				PointD point = points[i];
				PointD previous = points[i - 1];
				if (System.Math.Abs(previous.X - point.X) > epsilon && System.Math.Abs(previous.Y - point.Y) > epsilon) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// True when the points share X or Y within epsilon.
		/// </summary>
		internal static bool AreAligned(PointD first, PointD second, double epsilon = 0.000001) {
			return System.Math.Abs(first.X - second.X) < epsilon || System.Math.Abs(first.Y - second.Y) < epsilon;
		}
	}
}
