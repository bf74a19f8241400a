using System;
using System.Collections.Generic;
using zaldaNia.Geometry;

namespace W3
{
	/**
	 * Replaces the corners of orthogonal edge paths by rounded corners.
	 */
	internal sealed class MonotonicSplineLockAction
	{
		double maxCornerDistance = 50.0;
		public double MaxCornerDistance
		{
			get { return maxCornerDistance; }
			set { maxCornerDistance = value; }
		}
		double minCornerDistance = 5.0;
		public double MinCornerDistance
		{
			get { return minCornerDistance; }
			set { minCornerDistance = value; }
		}
		double minRemainingRatio = 0.3;
		public double MinRemainingRatio
		{
			get { return minRemainingRatio; }
			set { minRemainingRatio = value; }
		}

		/** Replaces each right-angled corner of the edge's path by two points around the corner.
		 ** The distance of these points from the corner starts at the maximum corner distance and is reduced
		 ** by factor 0.8 until both adjacent segments keep enough of their length or the minimum distance is reached.
		 ** If no valid distance is found, the corner is kept.
		 */
		internal void RoundCorners(zaldaNia.Layout.Graph.Edge edge)
		{
			PointD[] points = GraphPathHelpers.GetPathPoints(edge);
			List<PointD> result = new List<PointD>();
			// The path is rebuilt from the port locations, so the first and last points of the
			// returned array are not copied directly.
			result.Add(edge.SourcePortLocation);
			for (int i = 0; i < points.Length - 2; i++)
			{
				PointD previous = points[i];
				PointD corner = points[i + 1];
				PointD next = points[i + 2];
				// Only true bends between two axis-parallel segments are rounded; straight
				// continuations and diagonal segments keep their point unchanged.
				if (IsAxisParallel(previous, corner) && IsAxisParallel(corner, next) && !GeometryUtilities.AreCollinear(previous, corner, next))
				{
					double firstLength = previous.DistanceTo(corner);
					double secondLength = corner.DistanceTo(next);
					double firstMinLength = firstLength * MinRemainingRatio;
					double secondMinLength = secondLength * MinRemainingRatio;
					double distance = MaxCornerDistance;
					bool rounded = false;

					// Starting at 50 with factor 0.8, the tried distances are 50, 40, 32, 25.6,
					// ... down to just above 5, so a corner is kept unless about ten attempts all
					// fail.
					while (distance > MinCornerDistance)
					{
						// Each rounding point sits distance/√2 from the corner, and the remaining
						// length is reduced by twice that. With distance 50 and a segment of 200,
						// 200 - 2*35.36 = 129.3, which must exceed 0.3*200 = 60.
						double firstRemaining = firstLength - 2 * (distance / Math.Sqrt(2));
						double secondRemaining = secondLength - 2 * (distance / Math.Sqrt(2));
						if (firstRemaining > firstMinLength && secondRemaining > secondMinLength)
						{
							double offset = distance / Math.Sqrt(2);
							AddCornerPoints(previous, corner, next, result, offset);
							rounded = true;
							break;
						}
						distance *= 0.8;
					}
					if (!rounded)
					{
						result.Add(corner);
					}
				}
				else
				{
					result.Add(corner);
				}
			}
			result.Add(edge.TargetPortLocation);

			GraphPathHelpers.SetPathPoints(edge, result.ToArray());
		}

		private static void AddCornerPoints(PointD previous, PointD corner, PointD next, List<PointD> result, double offset)
		{
			// Because the entry segment is axis-parallel, comparing X with the 0.1 tolerance tells
			// whether it is vertical, and the point is placed back along it toward the previous
			// point.
			if (Math.Abs(previous.X - corner.X) < 0.1)
			{
				if (previous.Y < corner.Y)
				{
					result.Add(new PointD(corner.X, corner.Y - offset));
				}
				else
				{
					result.Add(new PointD(corner.X, corner.Y + offset));
				}
			}
			else if (previous.X < corner.X)
			{
				result.Add(new PointD(corner.X - offset, corner.Y));
			}
			else
			{
				result.Add(new PointD(corner.X + offset, corner.Y));
			}

			// The exit point is placed forward along the outgoing segment, so the two new points
			// replace the corner in path order.
			if (Math.Abs(corner.X - next.X) < 0.1)
			{
				if (corner.Y < next.Y)
				{
					result.Add(new PointD(corner.X, corner.Y + offset));
				}
				else
				{
					result.Add(new PointD(corner.X, corner.Y - offset));
				}
			}
			else if (corner.X < next.X)
			{
				result.Add(new PointD(corner.X + offset, corner.Y));
			}
			else
			{
				result.Add(new PointD(corner.X - offset, corner.Y));
			}
		}

		private static bool IsAxisParallel(PointD first, PointD second)
		{
			return (Math.Abs(first.X - second.X) < 0.1 || Math.Abs(first.Y - second.Y) < 0.1);
		}
	}
}
