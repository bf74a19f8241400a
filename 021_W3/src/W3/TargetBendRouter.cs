/*
 * Mirrors the source-side router for the end of edges entering a target subtree shape: it places
 * the horizontal segment above the target shape and builds bend points there. leftOffset and
 * rightOffset are shared across lNGy calls and changed by each edge with distributed ports, so
 * results depend on routing order. The other methods return the bend out of the source column, a
 * detour that enters the target from a side, or polyline points.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.SeriesParallel;

namespace W3;

internal sealed class TargetBendRouter : PWWK
{
	private readonly IList<SeriesParallelShape.ShapeBorderCrossing> ports;

	private readonly SeriesParallelShape targetBounds;

	private readonly SeriesParallelLayoutContext direction;

	internal double leftOffset;

	internal double rightOffset;

	/// <summary>
	/// Here left-going edges start at the full routing distance and right-going edges at zero.
	/// Octilinear mode reduces that distance by twice the segment offset.
	/// </summary>
	public TargetBendRouter(IList<SeriesParallelShape.ShapeBorderCrossing> ports, SeriesParallelShape targetBounds, SeriesParallelLayoutContext direction)
	{
		this.ports = ports;
		this.targetBounds = targetBounds;
		this.direction = direction;
		if (direction.IsOctilinear())
		{
			leftOffset = SeriesParallelPlacer.CalculateRoutingDistance(ports, direction.GetGraph(), upper: false, direction, targetBounds) - 2.0 * direction.GetOctilinearSegmentOffset();
			rightOffset = 0.0;
		}
		else
		{
			leftOffset = SeriesParallelPlacer.CalculateRoutingDistance(ports, direction.GetGraph(), upper: false, direction, targetBounds);
			rightOffset = 0.0;
		}
	}

	public double lNGy(PointD sourcePoint, PointD targetPoint, Edge edge)
	{
		// With port handling at the target, the segment keeps the target point's height and no
		// offset is consumed.
		if (direction.RequiresPortHandling(edge.Target))
		{
			return targetPoint.Y;
		}
		double spacing = direction.GetMinimumEdgeDistance();
		double minimumDistance = direction.GetMinimumNodeToEdgeDistance();
		double radius = Math.Min(direction.GetOctilinearSegmentOffset(), Math.Abs(sourcePoint.X - targetPoint.X) * 0.5);
		double portDistance = SeriesParallelPlacer.GetMaxLastSegmentLength(ports, direction);
		// The segment lies above the shape by the larger of the longest last segment and the
		// node-to-edge distance, plus the radius when octilinear.
		double y = targetBounds.GetMinY() - Math.Max(portDistance, minimumDistance) - (direction.IsOctilinear() ? radius : 0.0);
		if (direction.UsesDistributedPorts(edge.Target))
		{
			double targetX = targetPoint.X;
			double sourceX = sourcePoint.X;
			// Example with leftOffset 20 and spacing 10: successive left-going edges are raised by
			// 20, 10, 0 and right-going edges by 0, 10, 20. Equal X leaves both counters
			// unchanged.
			if (targetX > sourceX)
			{
				y -= rightOffset;
				rightOffset += spacing;
			}
			else if (targetX < sourceX)
			{
				y -= leftOffset;
				leftOffset -= spacing;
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
		return edge.Target;
	}

	public PointD cNGm(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing port)
	{
		return port.n5Ms();
	}

	public PointD uNGA(LayoutGraph graph, SeriesParallelShape.ShapeBorderCrossing port)
	{
		return port.G5Mt().TargetPortLocation;
	}

	public IList<PointD> iNGE(double sourceX, double targetX, double y)
	{
		List<PointD> list = new List<PointD>();
		// A diagonal runs from one radius above the segment at sourceX onto it, ending one radius
		// toward targetX. Distance is measured from sourceX to the box's left side when sourceX is
		// less than targetX, else to its right side.
		if (direction.IsOctilinear())
		{
			SeriesParallelShape.ShapeBox range = targetBounds.zW5x();
			double distance = Math.Abs(sourceX - ((!(sourceX < targetX)) ? range.GetRight() : range.GetLeft()));
			double clearance = Math.Max(SeriesParallelPlacer.GetMaxLastSegmentLength(ports, direction), direction.GetMinimumNodeToEdgeDistance());
			double radius = Math.Min(direction.GetOctilinearSegmentOffset(), distance - ((clearance < distance) ? clearance : 0.0));
			list.Add(new PointD(sourceX, y - radius));
			list.Add(new PointD((sourceX < targetX) ? (sourceX + radius) : (sourceX - radius), y));
		}
		else
		{
			list.Add(new PointD(sourceX, y));
		}
		return list;
	}

	public IList<PointD> vNG3(double sourceX, double targetX, double y, SeriesParallelLayoutEdgeDescriptor descriptor)
	{
		List<PointD> list = new List<PointD>();
		SeriesParallelShape.ShapeBox range = targetBounds.zW5x();
		double center = range.GetCenterX();
		if (direction.GetRoutingStyle() == RoutingStyle.Orthogonal)
		{
			double minimumLastSegmentLength = descriptor.MinimumLastSegmentLength;
			// The right side is chosen when sourceX is right of the box center and differs from
			// targetX, otherwise the left. The route runs at the node-to-edge distance above the
			// shape from sourceX to beyond that side by the minimum last segment length, then down
			// to y.
			PointD lastPoint = ((sourceX > targetX && sourceX > center) || (sourceX < targetX && sourceX > center)) ? new PointD(range.GetRight() + minimumLastSegmentLength, y) : new PointD(range.GetLeft() - minimumLastSegmentLength, y);
			list.Add(new PointD(sourceX, targetBounds.GetMinY() - direction.GetMinimumNodeToEdgeDistance()));
			list.Add(new PointD(lastPoint.X, targetBounds.GetMinY() - direction.GetMinimumNodeToEdgeDistance()));
			list.Add(lastPoint);
			return list;
		}
		double radius = direction.GetOctilinearSegmentOffset();
		double top = targetBounds.GetMinY() - direction.GetMinimumNodeToEdgeDistance();
		// The route starts two radii above the clearance line at sourceX. A wide gap gets a
		// diagonal, a horizontal run and a diagonal down; a narrow one gets a single point forming
		// a 45-degree diagonal. A final diagonal then enters the side at y.
		if ((sourceX > targetX && sourceX > center) || (sourceX < targetX && sourceX > center))
		{
			double bendX = range.GetRight() + descriptor.MinimumLastSegmentLength;
			list.Add(new PointD(sourceX, top - 2.0 * radius));
			if (Math.Abs(sourceX - bendX - radius) > radius * 2.0)
			{
				list.Add(new PointD(sourceX + radius, top - radius));
				list.Add(new PointD(bendX, top - radius));
				list.Add(new PointD(bendX + radius, top));
			}
			else
			{
				list.Add(new PointD(bendX + radius, top - 2.0 * radius + Math.Abs(sourceX - bendX - radius)));
			}
			list.Add(new PointD(bendX + radius, y - radius));
			list.Add(new PointD(bendX, y));
		}
		else
		{
			double bendX = range.GetLeft() - descriptor.MinimumLastSegmentLength;
			list.Add(new PointD(sourceX, top - 2.0 * radius));
			if (Math.Abs(sourceX - bendX + radius) > radius * 2.0)
			{
				list.Add(new PointD(sourceX - radius, top - radius));
				list.Add(new PointD(bendX, top - radius));
				list.Add(new PointD(bendX - radius, top));
			}
			else
			{
				list.Add(new PointD(bendX - radius, top - 2.0 * radius + Math.Abs(sourceX - bendX + radius)));
			}
			list.Add(new PointD(bendX - radius, y - radius));
			list.Add(new PointD(bendX, y));
		}
		return list;
	}

	public bool VNG1(double sourceX, double targetX, SeriesParallelLayoutEdgeDescriptor descriptor)
	{
		double minimumSegmentLength = descriptor.MinimumLastSegmentLength;
		double radius = (direction.IsOctilinear() ? direction.GetOctilinearSegmentOffset() : 0.0);
		SeriesParallelShape.ShapeBox range = targetBounds.zW5x();
		double rangeStart = range.GetLeft();
		double rangeEnd = range.GetRight();
		// True only if the X values differ by more than 0.01 and sourceX lies strictly inside the
		// target box or near the side it approaches. Example: box 0 to 100, targetX 50, length 10,
		// radius 0: sourceX -5 gives true, -10 gives false.
		if (Math.Abs(sourceX - targetX) > 0.01)
		{
			if (rangeStart < sourceX && rangeEnd > sourceX)
			{
				return true;
			}
			return Math.Abs(sourceX - ((targetX > sourceX) ? rangeStart : rangeEnd)) < minimumSegmentLength + radius;
		}
		return false;
	}

	public IList<PointD> tNGl(Edge edge, double sourceX, double targetX)
	{
		List<PointD> list = new List<PointD>();
		double portDistance = SeriesParallelPlacer.CalculatePolylineDistance(ports, upper: false, direction);
		double minimumLastSegmentLength = direction.GetEdgeDescriptor(edge).MinimumLastSegmentLength;
		// X values within 0.01 give an empty list. With port handling there is one point above the
		// shape at sourceX. Otherwise the edge reaches port distance plus last segment length
		// above the shape at sourceX, then moves to targetX at the last segment length above it.
		if (Math.Abs(targetX - sourceX) > 0.01)
		{
			double top = targetBounds.GetMinY();
			if (direction.RequiresPortHandling(edge.Target))
			{
				list.Add(new PointD(sourceX, top - Math.Max(portDistance, minimumLastSegmentLength)));
			}
			else
			{
				list.Add(new PointD(sourceX, top - portDistance - minimumLastSegmentLength));
				list.Add(new PointD(targetX, top - minimumLastSegmentLength));
			}
		}
		return list;
	}
}
