/*
 * Builds lines along which a group of moved nodes could be placed so that it lines up with unmoved
 * nodes. Each pair of moved and unmoved node gives a center offset dx and dy. Each distinct offset
 * is tried once as a horizontal line at the group's center Y plus dy and a vertical line at the
 * group's center X plus dx, and lines outside the area bounds are dropped. The lines are kept in a
 * set ordered by RoutingTrack.PriorityComparer, with a cost taken from the unmoved node's distance
 * to the reference location.
 */
using System;
using System.Linq;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Geometry;
using System.Collections.Generic;
using zaldaNia.Layout.Organic;

namespace W3
{
	internal sealed class k2mb
	{
		internal static ISortedSet<RoutingTrack> CreateCandidateLines(LayoutGraph graph, NodeComponent movedNodes, b27w.j5hD area, PointD referenceLocation, bool referenceIsVertical, double additionalModelMargin)
		{
			TreeSet<RoutingTrack> lines = new TreeSet<RoutingTrack>(RoutingTrack.PriorityComparer);
			RectD movedBounds = LayoutGeometry.GetNodeBounds(movedNodes.GetNodes().ToArray());
			RectD boundingBox = GetBoundsOfOtherNodes(graph, movedNodes);
			HashSet<double> usedYOffsets = new HashSet<double>();
			HashSet<double> usedXOffsets = new HashSet<double>();
			// Lines reach well past the other nodes. For example, bounds starting at X 0, 4 nodes,
			// a moved width of 30 and a margin of 10 give minX = 0 - 120 - 10 = -130.
			double minX = boundingBox.X - graph.Nodes.Count * movedBounds.Width - additionalModelMargin;
			double maxX = RectangleOps.MaxX(boundingBox) + graph.Nodes.Count * movedBounds.Width + additionalModelMargin;
			double minY = boundingBox.Y - graph.Nodes.Count * movedBounds.Height - additionalModelMargin;
			double maxY = RectangleOps.MaxY(boundingBox) + graph.Nodes.Count * movedBounds.Height + additionalModelMargin;
			bool hasHorizontalLine = false;
			foreach (Node movedNode in movedNodes.GetNodeList())
			{
				foreach (Node node in graph.Nodes)
				{
					if (movedNodes.Contains(node))
					{
						continue;
					}
					double dy = node.Layout.CenterY - movedNode.Layout.CenterY;
					// The offset is recorded before the area test, but a repeated offset gives the
					// same line and the same test result.
					if (usedYOffsets.Add(dy))
					{
						double y = RectangleOps.CenterY(movedBounds) + dy;
						RectD bounds = area.Bounds;
						if (y >= bounds.Y && y <= bounds.Y + bounds.Height)
						{
							int cost;
							if (referenceIsVertical)
							{
								// With a vertical reference only the vertical distance counts for
								// horizontal lines.
								cost = (int)Math.Abs(node.Layout.CenterY - referenceLocation.Y);
							}
							else
							{
								cost = (int)PointD.Distance(node.Layout.Center, referenceLocation);
							}
							hasHorizontalLine = true;
							lines.Add(new RoutingTrack(new PointD(minX, y), new PointD(maxX, y), cost));
						}
					}
					double dx = node.Layout.CenterX - movedNode.Layout.CenterX;
					// A repeated dx skips only the vertical line for this node, since the
					// horizontal line was handled above.
					if (!usedXOffsets.Add(dx))
					{
						continue;
					}
					double x = RectangleOps.CenterX(movedBounds) + dx;
					RectD bounds2 = area.Bounds;
					if (x >= bounds2.X && x <= bounds2.X + bounds2.Width)
					{
						int distanceCost = (int)PointD.Distance(node.Layout.Center, referenceLocation);
						lines.Add(new RoutingTrack(new PointD(x, minY), new PointD(x, maxY), distanceCost));
					}
				}
			}
			// When the reference is vertical and no horizontal line passed the area test, one line
			// at area.x5hw().Y is still offered.
			if (!hasHorizontalLine & referenceIsVertical)
			{
				double y = area.x5hw().Y;
				int cost = (int)Math.Abs(y - referenceLocation.Y);
				lines.Add(new RoutingTrack(new PointD(minX, y), new PointD(maxX, y), cost));
			}
			return lines;
		}
		/// <summary>
		/// Returns the union of the bounds of every node outside the moved component.
		/// </summary>
		private static RectD GetBoundsOfOtherNodes(LayoutGraph graph, NodeComponent movedNodes)
		{
			double minX = double.MaxValue;
			double minY = double.MaxValue;
			double maxX = double.MinValue;
			double maxY = double.MinValue;
			foreach (Node item in graph.Nodes)
			{
				if (!movedNodes.Contains(item))
				{
					NodeLayout layout = item.Layout;
					minX = Math.Min(minX, layout.X);
					minY = Math.Min(minY, layout.Y);
					maxX = Math.Max(maxX, layout.X + layout.Width);
					maxY = Math.Max(maxY, layout.Y + layout.Height);
				}
			}
			return new RectD(minX, minY, maxX - minX, maxY - minY);
		}
	}
}
