/*
 * Stores, for the edges routed outside one circle, each edge's direction around the circle, its
 * ring rank and its two end angles. All of these are indexed by the edge's position in the array
 * built from the given list. The router fills them through the setters. SetRank and SetBaseOffset
 * must be called before GetRadiusOffset or CalculateDiameter give their final values.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Holds external edge bundles for circular layouter.
	/// </summary>
	sealed class ExteriorEdgeBundle
	{
		private readonly zaldaNia.Layout.Circular.CircularLayoutExteriorEdgeDescriptor descriptor;

		internal Node[] CircleNodes;

		private readonly Edge[] edges;

		private readonly int[] ranks;

		private readonly bool[] forwardFlags;

		private readonly double[] sourceAngles;

		private readonly double[] targetAngles;

		private double baseOffset;

		/// <summary>
		/// Largest rank passed to SetRank; it starts at 0 and never decreases.
		/// </summary>
		private int maximumRank;

		private double diameter;

		internal ExteriorEdgeBundle(YList<Edge> edges, zaldaNia.Layout.Circular.CircularLayoutExteriorEdgeDescriptor descriptor)
		{
			this.edges = edges.ToArray();
			ranks = new int[edges.Count];
			forwardFlags = new bool[edges.Count];
			sourceAngles = new double[edges.Count];
			targetAngles = new double[edges.Count];
			this.descriptor = descriptor;
		}

		internal Edge[] GetEdges()
		{
			return edges;
		}

		internal void SetBaseOffset(double offset)
		{
			baseOffset = offset;
		}

		internal Node[] GetCircleNodes()
		{
			return CircleNodes;
		}

		internal void SetForward(int index, bool forward)
		{
			forwardFlags[index] = forward;
		}

		internal bool IsForward(int index)
		{
			return forwardFlags[index];
		}

		internal int GetRank(int index)
		{
			return ranks[index];
		}

		internal void SetRank(int index, int rank)
		{
			ranks[index] = rank;
			maximumRank = System.Math.Max(maximumRank, rank);
		}

		internal void CalculateDiameter(double radius)
		{
			double radiusOffset = GetRadiusOffset(maximumRank);
			double curveOffset = ExteriorEdgeRouter.GetCurveOffset(descriptor.PreferredCurveLength);
			// Takes the outermost ring's reach, including the curve offset, and doubles it to
			// cover both sides of the circle.
			diameter = (radius + radiusOffset + curveOffset) * 2.0;
		}

		internal double GetDiameter()
		{
			return diameter;
		}

		internal double GetRadiusOffset(int rank)
		{
			double curveOffset = ExteriorEdgeRouter.GetCurveOffset(descriptor.PreferredCurveLength);
			double edgeDistance = descriptor.EdgeDistance;
			double circleDistance = descriptor.CircleDistance;
			// The offset beyond a node is the base offset, plus any circle distance not already
			// covered by the curve offset, plus one edge distance per rank. Example: base 15,
			// circle distance 20, curve offset 10, edge distance 5 and rank 2 give 15 + 10 + 10 =
			// 35.
			return baseOffset + System.Math.Max(0.0, circleDistance - curveOffset) + (double)rank * edgeDistance;
		}

		internal void SetSourceAngle(int index, double angle)
		{
			sourceAngles[index] = angle;
		}

		internal double GetSourceAngle(int index)
		{
			return sourceAngles[index];
		}

		internal void SetTargetAngle(int index, double angle)
		{
			targetAngles[index] = angle;
		}

		internal double GetTargetAngle(int index)
		{
			return targetAngles[index];
		}
	}
}
