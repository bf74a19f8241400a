/*
 * Holds one segment with its endpoints in a fixed order, and caches its length, bounding rectangle
 * and orientation: horizontal when both endpoints share Y, otherwise treated as vertical.
 * CreateNode adds one node for the segment to a layout graph, and GetNode returns null until then.
 */
using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace W3;

internal sealed class OrthogonalSegment
{
	private readonly LineSegment segment;

	private readonly double length;

	private readonly RectD bounds;

	private readonly bool horizontal;

	private readonly bool isVirtual;

	private Node node;

	internal OrthogonalSegment(LineSegment segment, bool virtualSegment = false, RectD? bounds = null)
	{
		this.segment = Normalize(segment);
		length = segment.FirstEndPoint.DistanceTo(segment.SecondEndPoint);
		RectD? rectD = bounds;
		// Without a supplied rectangle, bounds come from the normalized endpoints, so a vertical
		// segment from (5,9) to (5,1) gets origin (5,1), width 0 and height 8.
		this.bounds = rectD ?? new RectD(this.segment.FirstEndPoint.X, this.segment.FirstEndPoint.Y, this.segment.SecondEndPoint.X - this.segment.FirstEndPoint.X, this.segment.SecondEndPoint.Y - this.segment.FirstEndPoint.Y);
		isVirtual = virtualSegment;
		// Swapping endpoints leaves Y equality unchanged, so using the unnormalized segment gives
		// the same result.
		horizontal = segment.FirstEndPoint.Y == segment.SecondEndPoint.Y;
	}

	internal bool IsHorizontal()
	{
		return horizontal;
	}

	internal LineSegment GetSegment()
	{
		return segment;
	}

	internal RectD GetBounds()
	{
		return bounds;
	}

	internal double GetLength()
	{
		return length;
	}

	internal double GetCoordinate()
	{
		if (!horizontal)
		{
			return segment.FirstEndPoint.X;
		}
		return segment.FirstEndPoint.Y;
	}

	internal bool IsVirtual()
	{
		return isVirtual;
	}

	internal void CreateNode(LayoutGraph graph)
	{
		// Only the first call creates a node; later calls keep it even if given another graph.
		if (node != null)
		{
			return;
		}
		double num = Math.Abs(segment.SecondEndPoint.X - segment.FirstEndPoint.X);
		double num2 = Math.Abs(segment.SecondEndPoint.Y - segment.FirstEndPoint.Y);
		double num3 = Math.Min(segment.FirstEndPoint.X, segment.SecondEndPoint.X);
		double num4 = Math.Min(segment.FirstEndPoint.Y, segment.SecondEndPoint.Y);
		// Pads each thin side to 4 while keeping the node centred: a width of 0 adds 2 on each
		// side, so x=10 becomes x=8 with width 4.
		if (num < 4.0)
		{
			double num5 = (4.0 - num) / 2.0;
			num = 4.0;
			num3 -= num5;
		}
		if (num2 < 4.0)
		{
			double num6 = (4.0 - num2) / 2.0;
			num2 = 4.0;
			num4 -= num6;
		}
		node = graph.CreateNode(num, num2);
		node.Layout.SetLocation(num3, num4);
	}

	internal Node GetNode()
	{
		return node;
	}

	/// <summary>
	/// Orders endpoints by X, then by Y when X ties; identical endpoints are returned as given.
	/// </summary>
	internal static LineSegment Normalize(LineSegment P_0)
	{
		if (P_0.FirstEndPoint.X < P_0.SecondEndPoint.X)
		{
			return P_0;
		}
		if (P_0.FirstEndPoint.X > P_0.SecondEndPoint.X)
		{
			return new LineSegment(P_0.SecondEndPoint, P_0.FirstEndPoint);
		}
		if (P_0.FirstEndPoint.Y <= P_0.SecondEndPoint.Y)
		{
			return P_0;
		}
		return new LineSegment(P_0.SecondEndPoint, P_0.FirstEndPoint);
	}
}
