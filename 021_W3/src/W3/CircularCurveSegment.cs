using zaldaNia.Geometry;
using System;
using zaldaNia.Layout.Radial;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Defines a circular curve segment that intends to swap the directions of edges that cross the mantle between their attachment points.
	/// </summary>
	internal class CircularCurveSegment : SegmentedEdgeRouterBase
	{
		/// <summary>
		/// When this is true, the curve fill factor is derived from the geometry; when false, a
		/// fixed curve factor is used.
		/// </summary>
		internal bool GetUseCurve()
		{
			return useCurve;
		}

		internal void SetUseCurve(bool value)
		{
			useCurve = value;
		}

		internal double GetCurveFactor()
		{
			return curveFactor;
		}

		internal void SetCurveFactor(double value)
		{
			curveFactor = value;
		}

		private bool useCurve = true;
		private double curveFactor = 0.5;

		// default constructor
		// initializes with defaults set above
		internal CircularCurveSegment() { }

		// Initializes a new instances with a specific (global) curve setting
		internal CircularCurveSegment(double factor)
		{
			// Constructing with a factor turns geometric curving off, so that factor alone decides
			// the fill.
			useCurve = false;
			curveFactor = factor;
		}

		/// <summary>
		/// Adds the intermediate points between from and to; the end points themselves are never
		/// added. Nothing is added when the angular difference is below 1e-4.
		/// </summary>
		protected override void AddSegmentPoints(YList<PointD> points, RadialLayout.PolarPoint @from, RadialLayout.PolarPoint to, bool fromCwFree, bool toCwFree)
		{
			bool sameArc = @from.V5c1(to);
			double radDelta = to.Radius - @from.Radius;
			double angleDelta = RadialLayout.PolarPoint.AngleDifference(@from.Angle, to.Angle, sameArc);
			if (Math.Abs(angleDelta) < 1e-4) return;

			// determine number of intermediate points
			var lineLength = (Math.Abs(radDelta) + (from.Radius + radDelta/2) * Math.Abs(angleDelta));
			// At least one intermediate point is always produced. The count grows with the
			// approximate path length: the radial difference plus the arc at the mid radius.
			int changeCount = Math.Max(1, (int)Math.Floor(lineLength / ArcSegmentLength));

			double x = 0;

			int fromPointsCount, toPointsCount;
			double delta;
			double factor;
			// When exactly one end is clockwise free, all points bend from one side over a quarter
			// turn. x starts at 1 when only the from end is free, which makes the from loop empty
			// and the to loop start at the far end.
			if (fromCwFree != toCwFree) {
				// the arc should bulge from only one side (e.g. Direction.Cw), thus we distribute all intermediate points along a full pi/2 arc
				delta = 1.0 / (changeCount+1);
				fromPointsCount = fromCwFree ? 0 : changeCount;
				toPointsCount = fromCwFree ? changeCount : 0;
				x = fromCwFree ? 1 : 0;
				// determine how to "fill" the pi/2 arc
				if (useCurve)
					factor = 0.5 - Math.Min((2 * Math.Abs(angleDelta)) / Math.PI, 0.5);
				else factor = 1.0 - curveFactor;
			} else {
				// the arc should bulge from both sides, thus we distribute all intermediate points along both pi/4 arcs
				delta = 2.0 / (changeCount + 1);
				// Otherwise the points are split between both ends, and the to end takes the odd
				// extra point. The deltas are halved because each half covers half of the change.
				fromPointsCount = changeCount / 2;
				toPointsCount = changeCount - fromPointsCount;
				radDelta /= 2; angleDelta /= 2;
				// determine how to "fill" the pi/4 arcs
				if (useCurve) {
					if (radDelta == 0) factor = 1.0 - Math.Min(1.5 * Math.Abs(angleDelta) / Math.PI, 1.0);
					else if (angleDelta == 0) factor = 1.0;
					else {
						// this is tricky to calculate, thus we choose a simple approach:
						// compare arc length between neighboured points and center of both radial ends
						var curveRad = (from.Radius + radDelta / 2) * angleDelta;
						// The factor is capped at 1, so the blend below never overshoots the
						// straight-line share.
						var arcLen = Math.Abs(radDelta / curveRad * 0.125 * Math.PI / angleDelta);
						factor = Math.Min(1, arcLen);
					}
				} else factor = 1.0 - curveFactor;
			}

			for (int i = 0; i < fromPointsCount; ++i) {
				x += delta;
				double angle = x * (Math.PI / 2);

				// Each coefficient blends a straight line, weighted by factor, with a quarter
				// circle. At factor 1 the points lie on the straight interpolation.
				double xCoeff = 1.0 - (factor * (1.0 - x) + (1.0 - factor) * Math.Cos(angle));
				double yCoeff = factor * x + (1.0 - factor) * Math.Sin(angle);
				double coeff1, coeff2;
				if(fromCwFree) {
					coeff1 = xCoeff;
					coeff2 = yCoeff;
				} else {
					coeff1 = yCoeff;
					coeff2 = xCoeff;
				}
				double intRadius = @from.Radius + coeff1 * radDelta;
				double intAngle = @from.Angle + coeff2 * angleDelta;
				points.Add(RadialLayout.PolarPoint.J5cx( intRadius, intAngle));
			}

			// The second loop mirrors x around 1 and walks backward from the to end, so both
			// halves meet in the middle.
			x = 2 - x;
			for (int i = 0; i < toPointsCount; ++i) {
				x -= delta;
				double angle = x * (Math.PI / 2);

				double xCoeff = 1.0 - (factor * (1.0 - x) + (1.0 - factor) * Math.Cos(angle));
				double yCoeff = factor * x + (1.0 - factor) * Math.Sin(angle);
				double coeff1, coeff2;
				if(toCwFree) {
					coeff1 = xCoeff;
					coeff2 = yCoeff;
				} else {
					coeff1 = yCoeff;
					coeff2 = xCoeff;
				}
				double intRadius = to.Radius - coeff1 * radDelta;
				double intAngle = to.Angle - coeff2 * angleDelta;
				points.Add(RadialLayout.PolarPoint.J5cx(intRadius, intAngle));
			}
		}
	}
}
