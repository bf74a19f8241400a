/*
 * Represents one straight piece of an edge as a plane object whose bounding rectangle is computed
 * once, when the segment is built. The constructor stores the endpoints, the getters expose them
 * along with the edge, and Bounds serves the stored rectangle.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3
{
	sealed partial class EdgeSegment : IPlaneObject
	{
		private readonly Edge edge;

		private readonly PointD source;

		private readonly PointD target;

		private readonly RectD bounds;

		internal EdgeSegment(Edge edge, PointD source, PointD target)
		{
			this.edge = edge;
			this.source = source;
			this.target = target;
			// Endpoints may arrive in any order. For example, source (5,2) and target (1,7) give
			// minX 1, minY 2, width 4 and height 5, and a horizontal or vertical segment gives a
			// width or height of 0.
			double minX = System.Math.Min(source.X, target.X);
			double maxX = System.Math.Max(source.X, target.X);
			double minY = System.Math.Min(source.Y, target.Y);
			double maxY = System.Math.Max(source.Y, target.Y);
			// These are axis-aligned bounds used by the sweep to find candidate pairs.
			bounds = new RectD(minX, minY, maxX - minX, maxY - minY);
		}

		internal Edge GetEdge()
		{
			return edge;
		}

		internal PointD GetSource()
		{
			return source;
		}

		internal PointD GetTarget()
		{
			return target;
		}

		public RectD Bounds => bounds;
	}
}
