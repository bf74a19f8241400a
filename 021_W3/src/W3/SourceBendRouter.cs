/*
 * Routes the end of edges that leave a source subtree shape: it picks the Y of the horizontal
 * segment below that shape and builds bend points for orthogonal or octilinear routing. leftOffset
 * and rightOffset are state shared across lNGy calls. Each edge with distributed ports takes the
 * current offset and shifts it by the minimum edge distance, so results depend on the order in
 * which edges are routed. The other methods return a short bend into the target column, a detour
 * around the source shape, or polyline points, based on the source box, the ports and the edge
 * descriptor.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;

namespace W3;

internal sealed class SourceBendRouter : PWWK
{
	private readonly IList<SeriesParallelShape.ShapeBorderCrossing> ports;

	private readonly SeriesParallelShape sourceBounds;

	private readonly SeriesParallelLayoutContext direction;

	internal double leftOffset;

	internal double rightOffset;

	/// <summary>
	/// Left-going edges start at offset zero and right-going edges at the full routing distance. In
	/// octilinear mode that distance is reduced by twice the octilinear segment offset.
	/// </summary>
	public SourceBendRouter(IList<SeriesParallelShape.ShapeBorderCrossing> ports, SeriesParallelShape sourceBounds, SeriesParallelLayoutContext direction)
	{
		this.ports = ports;
		this.sourceBounds = sourceBounds;
		this.direction = direction;
		if (direction.IsOctilinear())
		{
			leftOffset = 0.0;
			rightOffset = SeriesParallelPlacer.CalculateRoutingDistance(ports, direction.GetGraph(), upper: true, direction, sourceBounds) - 2.0 * direction.GetOctilinearSegmentOffset();
		}
		else
		{
			leftOffset = 0.0;
			rightOffset = SeriesParallelPlacer.CalculateRoutingDistance(ports, direction.GetGraph(), upper: true, direction, sourceBounds);
		}
	}

	public double lNGy(PointD sourcePoint, PointD targetPoint, Edge edge)
	{
		// With port handling at the source, the segment keeps the source point's height and no
		// offset is consumed.
		if (direction.RequiresPortHandling(edge.Source))
		{
			return sourcePoint.Y;
		}
		double spacing = direction.GetMinimumEdgeDistance();
		double minimumDistance = direction.GetMinimumNodeToEdgeDistance();
		// The radius is capped at half the horizontal distance: with a segment offset of 10 and X
		// values 12 apart it becomes 6.
		double radius = Math.Min(direction.GetOctilinearSegmentOffset(), Math.Abs(sourcePoint.X - targetPoint.X) * 0.5);
		double portDistance = SeriesParallelPlacer.GetMaxFirstSegmentLength(ports, direction);
		// The segment lies below the shape by the larger of the longest first segment and the
		// node-to-edge distance, plus the radius when octilinear.
		double y = sourceBounds.GetMaxY() + Math.Max(portDistance, minimumDistance) + (direction.IsOctilinear() ? radius : 0.0);
		if (direction.UsesDistributedPorts(edge.Source))
		{
			// Example with rightOffset 20 and spacing 10: successive right-going edges get +20,
			// +10, +0, while left-going edges get +0, +10, +20. Edges with equal X get no offset
			// and leave both counters unchanged.
			if (targetPoint.X > sourcePoint.X)
			{
				y += rightOffset;
				rightOffset -= spacing;
			}
			else if (targetPoint.X < sourcePoint.X)
			{
				y += leftOffset;
				leftOffset += spacing;
			}
		}
		return y;
	}

	public IList<SeriesParallelShape.ShapeBorderCrossing> xNGN()
	{
		return ports;
	}

	public Node uNGL(Edge edge)
	{
		return edge.Source;
	}

	public PointD cNGm(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing port)
	{
		return port.G5Mt().SourcePortLocation;
	}

	public PointD uNGA(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing port)
	{
		return port.n5Ms();
	}

	public IList<PointD> iNGE(double sourceX, double targetX, double y)
	{
		List<PointD> list = new List<PointD>();
		// The horizontal run stops one radius short of targetX, and a diagonal leads down into the
		// target column. Distance is measured from targetX to the box's left side when sourceX is
		// less than targetX, else to its right side. The radius shrinks when that distance, less
		// the clearance, is below the segment offset.
		if (direction.IsOctilinear())
		{
			SeriesParallelShape.ShapeBox range = sourceBounds.zW5x();
			double distance = Math.Abs(targetX - ((!(sourceX < targetX)) ? range.GetRight() : range.GetLeft()));
			double clearance = Math.Max(SeriesParallelPlacer.GetMaxFirstSegmentLength(ports, direction), direction.GetMinimumNodeToEdgeDistance());
			double radius = Math.Min(direction.GetOctilinearSegmentOffset(), distance - ((clearance < distance) ? clearance : 0.0));
			list.Add(new PointD(targetX + ((sourceX < targetX) ? (0.0 - radius) : radius), y));
			list.Add(new PointD(targetX, y + radius));
		}
		else
		{
			list.Add(new PointD(targetX, y));
		}
		return list;
	}

	public IList<PointD> vNG3(double sourceX, double targetX, double y, SeriesParallelLayoutEdgeDescriptor descriptor)
	{
		List<PointD> list = new List<PointD>();
		SeriesParallelShape.ShapeBox range = sourceBounds.zW5x();
		double center = range.GetCenterX();
		// The left side is used only when targetX is left of the box center and differs from
		// sourceX, otherwise the right side; the checks further down test the same cases.
		double sideX = ((sourceX <= targetX || targetX >= center) && (sourceX >= targetX || targetX >= center)) ? range.GetRight() : range.GetLeft();
		// Orthogonal detour: out past the chosen side by the minimum first segment length, down to
		// the node-to-edge distance below the shape, then across to targetX.
		if (direction.GetRoutingStyle() == RoutingStyle.Orthogonal)
		{
			double minimumFirstSegmentLength = descriptor.MinimumFirstSegmentLength;
			double minimumDistance = direction.GetMinimumNodeToEdgeDistance();
			double bottom = sourceBounds.GetMaxY();
			if ((sourceX > targetX && targetX < center) || (sourceX < targetX && targetX < center))
			{
				list.Add(new PointD(sideX - minimumFirstSegmentLength, y));
				list.Add(new PointD(sideX - minimumFirstSegmentLength, bottom + minimumDistance));
			}
			else
			{
				list.Add(new PointD(sideX + minimumFirstSegmentLength, y));
				list.Add(new PointD(sideX + minimumFirstSegmentLength, bottom + minimumDistance));
			}
			list.Add(new PointD(targetX, bottom + minimumDistance));
		}
		else
		{
			double radius = direction.GetOctilinearSegmentOffset();
			double bottom = sourceBounds.GetMaxY() + direction.GetMinimumNodeToEdgeDistance();
			if ((sourceX > targetX && targetX < center) || (sourceX < targetX && targetX < center))
			{
				double bendX = sideX - descriptor.MinimumFirstSegmentLength;
				list.Add(new PointD(bendX, y));
				list.Add(new PointD(bendX - radius, y + radius));
				// When the remaining horizontal gap exceeds two radii, the route goes down, bends
				// back and runs horizontally. Otherwise a single point is placed so that the last
				// segment to (targetX, bottom + 2 radii) is a 45-degree diagonal.
				if (Math.Abs(bendX - radius - targetX) > radius * 2.0)
				{
					list.Add(new PointD(bendX - radius, bottom));
					list.Add(new PointD(bendX, bottom + radius));
					list.Add(new PointD(targetX - radius, bottom + radius));
				}
				else
				{
					list.Add(new PointD(bendX - radius, bottom + 2.0 * radius - Math.Abs(bendX - radius - targetX)));
				}
				list.Add(new PointD(targetX, bottom + 2.0 * radius));
			}
			else
			{
				double bendX = sideX + descriptor.MinimumFirstSegmentLength;
				list.Add(new PointD(bendX, y));
				list.Add(new PointD(bendX + radius, y + radius));
				if (Math.Abs(bendX + radius - targetX) > radius * 2.0)
				{
					list.Add(new PointD(bendX + radius, bottom));
					list.Add(new PointD(bendX, bottom + radius));
					list.Add(new PointD(targetX + radius, bottom + radius));
				}
				else
				{
					list.Add(new PointD(bendX + radius, bottom + 2.0 * radius - Math.Abs(bendX + radius - targetX)));
				}
				list.Add(new PointD(targetX, bottom + 2.0 * radius));
			}
		}
		return list;
	}

	public bool VNG1(double sourceX, double targetX, SeriesParallelLayoutEdgeDescriptor descriptor)
	{
		double minimumSegmentLength = descriptor.MinimumFirstSegmentLength;
		double radius = (direction.IsOctilinear() ? direction.GetOctilinearSegmentOffset() : 0.0);
		SeriesParallelShape.ShapeBox range = sourceBounds.zW5x();
		double rangeStart = range.GetLeft();
		double rangeEnd = range.GetRight();
		// True only if the X values differ by more than 0.01 and targetX lies strictly inside the
		// source box or closer than minimum first segment length plus radius to the side it heads
		// toward. Example: box 0 to 100, sourceX 50, length 10, radius 0: targetX 105 gives true,
		// 110 gives false.
		if (Math.Abs(targetX - sourceX) > 0.01)
		{
			if (rangeStart < targetX && rangeEnd > targetX)
			{
				return true;
			}
			return Math.Abs(targetX - ((targetX > sourceX) ? rangeEnd : rangeStart)) < minimumSegmentLength + radius;
		}
		return false;
	}

	public IList<PointD> tNGl(Edge edge, double sourceX, double targetX)
	{
		List<PointD> list = new List<PointD>();
		double portDistance = SeriesParallelPlacer.CalculatePolylineDistance(ports, upper: true, direction);
		double minimumFirstSegmentLength = direction.GetEdgeDescriptor(edge).MinimumFirstSegmentLength;
		// X values within 0.01 give an empty list. With port handling there is one point at
		// targetX below the shape. Otherwise the edge drops by the first segment length at
		// sourceX, then reaches targetX a further port distance lower.
		if (Math.Abs(targetX - sourceX) > 0.01)
		{
			double bottom = sourceBounds.GetMaxY();
			if (direction.RequiresPortHandling(uNGL(edge)))
			{
				list.Add(new PointD(targetX, bottom + Math.Max(portDistance, minimumFirstSegmentLength)));
			}
			else
			{
				list.Add(new PointD(sourceX, bottom + minimumFirstSegmentLength));
				list.Add(new PointD(targetX, bottom + minimumFirstSegmentLength + portDistance));
			}
		}
		return list;
	}
}
