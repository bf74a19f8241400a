/*
 * Turns placement limits for a node's center into rectangles measured in grid cells. An area
 * rectangle is shrunk by half the node size to give the allowed center cells. Each obstacle is
 * grown by the node size to give forbidden center cells. Initialize must run before DoesNotFit,
 * GetMaxGridRadius or IsAllowed. It appends to the obstacle list without clearing it, and points
 * passed to IsAllowed are in grid units.
 */
using System;
using zaldaNia.Layout;
using zaldaNia.Utils;
using zaldaNia.Layout.Graph;
using zaldaNia.Geometry;
using zaldaNia.Layout.Labeling;
using zaldaNia.Layout.Router;
using zaldaNia.Layout.Organic;

namespace W3
{
	internal sealed class NodeCenterGridCells
	{
		internal RectD? AreaBounds;
		internal YList<RectD> Obstacles;
		internal bool AllowPartialFit;
		private readonly YList<RectD> gridObstacles;
		private RectD? gridArea;
		private int maxGridRadius;
		internal bool Enabled;
		internal void Initialize(RectD nodeBounds, double gridSpacing)
		{
			double halfWidth = nodeBounds.Width / 2.0;
			double halfHeight = nodeBounds.Height / 2.0;
			if (AreaBounds != null)
			{
				RectD area = AreaBounds.Value;
				if (nodeBounds.Width <= area.Width && nodeBounds.Height <= area.Height)
				{
					// Only centers in this rectangle keep the whole node inside the area. For
					// example, area (0,0,100,50) and a 20x10 node give centers (10,5,80,40).
					RectD centerArea = new RectD(area.X + halfWidth, area.Y + halfHeight, area.Width - nodeBounds.Width, area.Height - nodeBounds.Height);
					// Non-inclusive rounding pulls the rectangle inward so that every cell stays
					// inside the allowed centers.
					gridArea = ToGridRectangle(centerArea, gridSpacing, inclusive: false);
				}
				else if (AllowPartialFit && nodeBounds.Width <= area.Width)
				{
					// Only the width fits, so the node's centers lie on the area's horizontal
					// center line.
					RectD bottomLine = new RectD(area.X + halfWidth, area.Y + area.Height / 2.0, area.Width - nodeBounds.Width, 0.0);
					gridArea = ToGridRectangle(bottomLine, gridSpacing, inclusive: false);
				}
				else if (AllowPartialFit && nodeBounds.Height <= area.Height)
				{
					// Only the height fits, so the centers lie on the area's vertical center line.
					RectD centerLine = new RectD(area.X + area.Width / 2.0, area.Y + halfHeight, 0.0, area.Height - nodeBounds.Height);
					gridArea = ToGridRectangle(centerLine, gridSpacing, inclusive: false);
				}
				else
				{
					// A node that fits neither way has no grid area, which makes DoesNotFit true.
					gridArea = null;
				}
			}
			if (Obstacles != null)
			{
				foreach (RectD obstacle in Obstacles)
				{
					// Growing the obstacle by half the node size on each side means any center
					// outside this rectangle keeps the node clear of the obstacle.
					RectD enlarged = new RectD(obstacle.X - halfWidth, obstacle.Y - halfHeight, obstacle.Width + nodeBounds.Width, obstacle.Height + nodeBounds.Height);
					gridObstacles.Add(ToGridRectangle(enlarged, gridSpacing, inclusive: true));
				}
			}
			// With the default MaximumDistance the radius is unbounded. Otherwise it rounds up,
			// e.g. 25 with spacing 10 gives 3 cells.
			maxGridRadius = ((double.MaxValue == MaximumDistance) ? int.MaxValue : ((int)Math.Ceiling(MaximumDistance / gridSpacing)));
		}
		private static RectD ToGridRectangle(RectD rect, double gridSpacing, bool inclusive)
		{
			if (inclusive)
			{
				// Rounds outward and adds one cell so that partly covered cells count as blocked.
				// For example, (5,5,20,20) with spacing 10 gives (0,0,3,3).
				return new RectD((int)Math.Floor(rect.X / gridSpacing), (int)Math.Floor(rect.Y / gridSpacing), (int)Math.Ceiling(rect.Width / gridSpacing) + 1, (int)Math.Ceiling(rect.Height / gridSpacing) + 1);
			}
			// Rounds the origin up and the size down minus one, with at least one cell per side.
			// For example, (10,5,80,40) with spacing 10 gives (1,1,7,3).
			return new RectD((int)Math.Ceiling(rect.X / gridSpacing), (int)Math.Ceiling(rect.Y / gridSpacing), Math.Max(1, (int)Math.Floor(rect.Width / gridSpacing) - 1), Math.Max(1, (int)Math.Floor(rect.Height / gridSpacing) - 1));
		}
		internal bool DoesNotFit()
		{
			if (AreaBounds.HasValue)
			{
				return !gridArea.HasValue;
			}
			return false;
		}
		internal int GetMaxGridRadius()
		{
			if (RestrictToArea && gridArea.HasValue)
			{
				RectD value = gridArea.Value;
				// The diagonal of the grid area caps the search radius. For example, a 7x3 area
				// gives ceil(sqrt(58)) = 8.
				int diagonal = (int)Math.Ceiling(Math.Sqrt(value.Width * value.Width + value.Height * value.Height));
				return Math.Min(maxGridRadius, diagonal);
			}
			return maxGridRadius;
		}
		internal bool IsAllowed(PointD point)
		{
			if (gridObstacles != null)
			{
				foreach (RectD obstacle in gridObstacles)
				{
					if (Contains(obstacle, point))
					{
						return false;
					}
				}
			}
			if (RestrictToArea && gridArea.HasValue)
			{
				return Contains(gridArea.Value, point);
			}
			return true;
		}
		private static bool Contains(RectD rect, PointD point)
		{
			// The bounds are inclusive on all four edges, so a point on a border counts as inside.
			if (point.X >= rect.X && point.X - rect.X <= rect.Width && point.Y >= rect.Y)
			{
				return point.Y - rect.Y <= rect.Height;
			}
			return false;
		}
		/// <summary>
		/// By default the distance is unlimited and, when an area is set, centers are kept inside
		/// it.
		/// </summary>
		internal double MaximumDistance = double.MaxValue;
		internal bool RestrictToArea = true;

		public NodeCenterGridCells()
		{
			Obstacles = new YList<RectD>();
			gridObstacles = new YList<RectD>();
		}
	}
}
