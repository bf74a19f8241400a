using System;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
#nullable enable

namespace W3
{
	/// <summary>
	/// Removes overlaps between boxes by computing the required separations of scan lines.
	/// </summary>
	internal sealed class OverlapSeparator
	{
		internal abstract class ScanLine
		{
			internal bool isVertical;

			internal double separation;

			internal ArrayList<NodeBox> boxes = new();

			internal int index;

			internal IML orientation;

			public ScanLine(bool vertical, int index, IML orientation)
			{
				this.index = index;
				isVertical = vertical;
				this.orientation = orientation;
			}

			public double Position
			{
				get
				{
					// An empty scan line reports position 0; otherwise the first box on the line
					// supplies the coordinate.
					if (boxes.IsEmpty())
					{
						return 0;
					}
					else
					{
						return boxes.Get(0).GetCoordinate(isVertical);
					}
				}
			}
		}

		internal sealed class NodeBox:IPlaneObject
		{
			internal Node node;

			internal RectD box;

			internal RectD shrunkBox;

			private readonly PointD position;

			internal int verticalIndex;

			internal int horizontalIndex;

			internal ScanLine verticalLine;

			internal ScanLine horizontalLine;

			internal ObstacleKind kind;

			public NodeBox(Node node, RectD box, PointD pos)
			{
				this.node = node;
				this.box = box;
				position = pos;
				// Bounds reports the box shrunk by 0.001, so boxes that merely touch along an edge
				// do not count as intersecting.
				shrunkBox = Shrink(box, 1.0E-3);
			}

			public RectD Shrink(RectD a, double b)
			{
				// Moves each edge inward by b, so width and height lose 2*b; with b = 0.001 a 10 x
				// 4 box becomes 9.998 x 3.998 at (X+0.001, Y+0.001).
				return new RectD(a.X + b, a.Y + b, a.Width - 2 * b, a.Height - 2 * b);
			}

			public RectD Bounds => shrunkBox;

			/// <summary>
			/// Returns position.Y when isVertical is true and position.X otherwise, so the flag
			/// names the line orientation rather than the axis read.
			/// </summary>
			public double GetCoordinate(bool isVertical)
			{
				if (!isVertical)
				{
					return position.X;
				}
				else
				{
					return position.Y;
				}
			}
		}

		/// <summary>
		/// Represents a single scan.
		/// </summary>
		internal sealed class Scan
		{
			/// <summary>
			/// The scanline direction.
			/// </summary>
			internal readonly bool isVertical;

			/// <summary>
			/// Index for the scan line.
			/// </summary>
			internal int index;

			/// <summary>
			/// Direction of the scan.
			/// </summary>
			internal readonly bool forward;

			public Scan(bool vertical, int index, bool start2End)
			{
				isVertical = vertical;
				this.index = index;
				forward = start2End;
			}

			/// <summary>
			/// A scan only lowers (forward) or raises (backward) the separation of a line, never
			/// the reverse, so each line ends with the most extreme gap any overlap asked of it.
			/// </summary>
			public void Process(Overlap overlap)
			{
				if (overlap.handled || overlap.IsSkippable(isVertical))
				{
					return;
				}

				// The separation axis is the opposite of the scan orientation, so the gap is
				// measured across the lines the scan walks.
				var gap = overlap.GetRequiredSeparation(!isVertical, forward);
				// Gaps below 0.001 are treated as zero, which keeps rounding noise from shifting
				// lines.
				if (Math.Abs(gap) < 1.0E-3)
				{
					return;
				}

				var li = overlap.GetScanLine(isVertical, forward);
				var sep = li.separation;
				if ((forward && sep > gap) || (!forward && sep < gap))
				{
					li.separation = gap;
				}

				// Once one scan handles an overlap, the other three scans skip it, so each overlap
				// pushes at most one line.
				overlap.handled = true;
			}
		}

		/// <summary>
		/// Collects the overlaps between pairs of boxes.
		/// </summary>
		internal sealed class OverlapDetector:OverlapSweep.IOverlapHandler
		{
			public void OnOverlap(object a, object b)
			{
				var box1 = (NodeBox)a;
				var box2 = (NodeBox)b;
				// Pairs related by grouping are filtered first, so a group never counts as
				// overlapping its own members.
				if (MayOverlap(box1, box2))
				{
					var box = ComputeOverlap(box1, box2);
					// Overlaps thinner than 0.001 in either dimension are dropped as numeric
					// noise.
					if (box.HasValue && box.Value.Height > 1.0E-3 && box.Value.Width > 1.0E-3)
					{
						this.owner.overlaps.Append(new Overlap(owner, box1, box2, box.Value));
					}
				}
			}

			/// <summary>
			/// Returns whether an overlap of the two boxes has to be considered with respect to
			/// the ancestor relationship of their nodes.
			/// </summary>
			/// <returns><see keyword="true"/> if the overlap has to be considered; false otherwise.</returns>
			private bool MayOverlap(NodeBox box1, NodeBox box2)
			{
				// P9Y boxes are compared against every other P9Y box unconditionally.
				if (box1.kind == ObstacleKind.P9Y && box2.kind == ObstacleKind.P9Y)
				{
					return true;
				}

				// For a P9Y box against another kind, the overlap is ignored only when the other
				// box's node is an ancestor of the P9Y box's node.
				if (box1.kind == ObstacleKind.P9Y || box2.kind == ObstacleKind.P9Y)
				{
					var b = box1.kind == ObstacleKind.P9Y ? box1 : box2;
					var a = box1.kind == ObstacleKind.P9Y ? box2 : box1;
					var ancestor = this.owner.grouping.GetParent(b.node);
					while (ancestor != null)
					{
						if (ancestor == a.node)
						{
							return false;
						}

						ancestor = this.owner.grouping.GetParent(ancestor);
					}

					return true;
				}
				var n1 = box1.node;
				var n2 = box2.node;
				// if same nodes or if n1 is parent of n2 or if
				// n2 is parent of n1 then return false.
				if (n1 == n2 || this.owner.grouping.GetParent(n1) == n2 || this.owner.grouping.GetParent(n2) == n1)
				{
					return false;
				}

				// Two ordinary nodes overlap only when neither is the other's common ancestor, so
				// nested nodes are never pushed apart.
				var na = this.owner.grouping.GetNearestCommonAncestor(n1, n2);
				return na != n1 && na != n2;
			}

			/// <summary>
			/// Calculates the overlap between two boxes where the boxes are shrunk
			/// by the minimum node distance before the intersections are computed.
			/// </summary>
			/// <param name="rect1">first box.</param>
			/// <param name="rect2">second box.</param>
			/// <returns>the overlapping box or null if no overlap is present.</returns>
			private RectD? ComputeOverlap(NodeBox rect1, NodeBox rect2)
			{
				var nodeBox1 = rect1.box;
				var nodeBox2 = rect2.box;
				// Each box is shrunk by the minimum node distance along one axis at a time, and
				// all four cross intersections are merged, so the overlap covers contact in either
				// direction.
				var tmpBox1 = OverlapSeparator.ShrinkAlongAxis(nodeBox1, false, this.owner.minimumNodeDistance);
				var tmpBox2 = OverlapSeparator.ShrinkAlongAxis(nodeBox1, true, this.owner.minimumNodeDistance);
				var tmpBox3 = OverlapSeparator.ShrinkAlongAxis(nodeBox2, false, this.owner.minimumNodeDistance);
				var tmpBox4 = OverlapSeparator.ShrinkAlongAxis(nodeBox2, true, this.owner.minimumNodeDistance);
				var b1 = Intersect(tmpBox2, tmpBox4);
				var b2 = Intersect(tmpBox2, tmpBox3);
				var b3 = Intersect(tmpBox1, tmpBox4);
				var b4 = Intersect(tmpBox1, tmpBox3);
				return Merge(Merge(b1, b4), Merge(b3, b2));
			}

			/// <summary>
			/// Merges two given <see cref="RectD"/>s into one.
			/// </summary>
			/// <param name="rect1">The first rectangle.</param>
			/// <param name="rect2">The second rectangle.</param>
			/// <returns>The newly created merged <see cref="RectD"/> or null if both given rectangles are null</returns>
			private RectD? Merge(RectD? rect1, RectD? rect2)
			{
				if (rect1 == null && rect2 == null)
				{
					return null;
				}
				
				if (rect1 == null)
				{
					return rect2;
				}
				
				if (rect2 == null)
				{
					return rect1;
				}

				var rect1Value = rect1.Value;
				var rect2Value = rect2.Value;
				
				// The result is the bounding box of both rectangles, not their union area; for
				// (0,0,2,2) and (5,5,1,1) it is (0,0,6,6).
				var newRight = Math.Max(rect1Value.X + rect1Value.Width, rect2Value.X + rect2Value.Width);
				var newLeft = Math.Min(rect1Value.X, rect2Value.X);
				var newBottom = Math.Max(rect1Value.Y + rect1Value.Height, rect2Value.Y + rect2Value.Height);
				var newTop = Math.Min(rect1Value.Y, rect2Value.Y);
				return new RectD(newLeft, newTop, newRight - newLeft, newBottom - newTop);
			}

			/// <summary>
			/// Returns the intersection of two rectangles. If one rectangle
			/// contains the other, the contained one is returned.
			/// </summary>
			/// <param name="box1">the first rectangle.</param>
			/// <param name="box2">the second rectangle.</param>
			/// <returns>the intersection, possibly <see keyword="null"/>.</returns>
			private RectD? Intersect(RectD box1, RectD box2)
			{
				if (!RectangleOps.Overlaps(box1, box2))
				{
					return null;
				}

				// When one box contains the other, the contained box is returned directly.
				if (RectangleOps.OverlapsOrTouches(box1, box2))
				{
					return box2;
				}

				if (RectangleOps.OverlapsOrTouches(box2, box1))
				{
					return box1;
				}

				// A proper intersection
				var x = box1.X + box1.Width < box2.X + box2.Width ? box2.X : box1.X;
				var w = Math.Min(box1.X + box1.Width, box2.X + box2.Width) - x;
				var y = box1.Y + box1.Height < box2.Y + box2.Height ? box2.Y : box1.Y;
				var h = Math.Min(box1.Y + box1.Height, box2.Y + box2.Height) - y;
				return new RectD(x, y, w, h);
			}

			internal OverlapDetector(OverlapSeparator owner)
			{
				this.owner = owner;
			}

			private readonly OverlapSeparator owner;
		}

		/// <summary>
		/// Defines an overlap between two boxes.
		/// </summary>
		internal sealed class Overlap
		{
			internal readonly RectD area;

			internal readonly NodeBox first;

			internal readonly NodeBox second;


			internal bool handled;

			public Overlap(OverlapSeparator owner, NodeBox item, NodeBox other, RectD overlap)
			{
				this.owner = owner;
				area = overlap;
				first = item;
				second = other;
			}

			/// <summary>
			/// Returns the required separation for the overlap.
			/// </summary>
			/// <param name="vertical">true if the scanning direction is vertical.</param>
			/// <param name="minus">true for minus scanning.</param>
			/// <returns>the required separation between the overlapping boxes.
			/// Zero if both boxes share the same scan line.</returns>
			public double GetRequiredSeparation(bool vertical, bool minus)
			{
				NodeBox minBox, maxBox;
				RectD fat;
				if (vertical)
				{
					// Boxes sharing the same line in the other direction need no separation, so 0
					// is returned.
					if (first.horizontalIndex == second.horizontalIndex)
					{
						return 0;
					}

					minBox = first.verticalIndex < second.verticalIndex ? first : second;
					maxBox = first.verticalIndex < second.verticalIndex ? second : first;
					if (minus)
					{
						// The boxes are enlarged by the minimum node distance; if the enlarged
						// boxes still intersect, the gap includes that distance, otherwise only
						// the plain distance between the edges is used.
						var fat1 = OverlapSeparator.ShrinkAlongAxis(minBox.box, true, -this.owner.minimumNodeDistance);
						fat = OverlapSeparator.ShrinkAlongAxis(maxBox.box, false, -this.owner.minimumNodeDistance);
						// A negative result means the boxes overlap along X by that amount.
						return RectangleOps.Overlaps(fat1, fat) ? fat.X - (minBox.box.X + minBox.box.Width) : maxBox.box.X - (minBox.box.X + minBox.box.Width);
					}
					
					var fat2 = OverlapSeparator.ShrinkAlongAxis(maxBox.box, true, -this.owner.minimumNodeDistance);
					fat = OverlapSeparator.ShrinkAlongAxis(minBox.box, false, -this.owner.minimumNodeDistance);
					return RectangleOps.Overlaps(fat2, fat) ? fat.X + fat.Width - maxBox.box.X : minBox.box.X + minBox.box.Width - maxBox.box.X;
				}

				if (first.verticalIndex == second.verticalIndex)
				{
					return 0;
				}

				var minBox2 = first.horizontalIndex < second.horizontalIndex ? first : second;
				var maxBox2 = first.horizontalIndex < second.horizontalIndex ? second : first;
				if (minus)
				{
					var fat1 = OverlapSeparator.ShrinkAlongAxis(minBox2.box, false, -this.owner.minimumNodeDistance);
					var fat2 = OverlapSeparator.ShrinkAlongAxis(maxBox2.box, true, -this.owner.minimumNodeDistance);
					return RectangleOps.Overlaps(fat2, fat1) ? fat2.Y - (minBox2.box.Y + minBox2.box.Height) : maxBox2.box.Y - (minBox2.box.Y + minBox2.box.Height);
				}

				var fat3 = OverlapSeparator.ShrinkAlongAxis(maxBox2.box, false, -this.owner.minimumNodeDistance);
				var fat4 = OverlapSeparator.ShrinkAlongAxis(minBox2.box, true, -this.owner.minimumNodeDistance);
				return RectangleOps.Overlaps(fat4, fat3) ? fat4.Y + fat4.Height - maxBox2.box.Y : minBox2.box.Y + minBox2.box.Height - maxBox2.box.Y;
			}

			/// <summary>
			/// Returns the lower of the two scan line indices in the given direction.
			/// </summary>
			/// <param name="vertical">Whether to use the vertical indices.</param>
			/// <returns>The lower of the two indices.</returns>
			public int GetLowerIndex(bool vertical)
			{
				if (vertical)
				{
					return first.verticalIndex < second.verticalIndex ? first.verticalIndex : second.verticalIndex;
				}

				return first.horizontalIndex < second.horizontalIndex ? first.horizontalIndex : second.horizontalIndex;
			}

			/// <summary>
			/// Returns the higher of the two scan line indices in the given direction.
			/// </summary>
			/// <param name="vertical">Whether to use the vertical indices.</param>
			/// <returns>The higher of the two indices.</returns>
			public int GetUpperIndex(bool vertical)
			{
				if (vertical)
				{
					return first.verticalIndex > second.verticalIndex ? first.verticalIndex : second.verticalIndex;
				}

				return first.horizontalIndex > second.horizontalIndex ? first.horizontalIndex : second.horizontalIndex;
			}

			/// <summary>
			/// Returns the scan line of the box with the lower index if <paramref name="lt"/> is <see keyword="true"/>,
			/// otherwise the scan line of the box with the higher index.
			/// </summary>
			/// <param name="vertical">Whether to use the vertical scan lines.</param>
			/// <param name="lt">Whether to return the scan line of the box with the lower index.</param>
			/// <returns>see description above.</returns>
			public ScanLine GetScanLine(bool vertical, bool lt)
			{
				if (vertical)
				{
					var lIndex = first.verticalIndex < second.verticalIndex ? first : second;
					var hIndex = first.verticalIndex < second.verticalIndex ? second : first;
					return lt ? lIndex.verticalLine : hIndex.verticalLine;
				}
				else
				{
					var lIndex = first.horizontalIndex < second.horizontalIndex ? first : second;
					var hIndex = first.horizontalIndex < second.horizontalIndex ? second : first;
					return lt ? lIndex.horizontalLine : hIndex.horizontalLine;
				}
			}

			/// <summary>
			/// Returns true if the overlap may be skipped in the given scanning direction
			/// because of the kinds of the boxes involved.
			/// </summary>
			/// <param name="vertical">Whether the scanning direction is vertical.</param>
			/// <returns>Whether the overlap may be skipped.</returns>
			public bool IsSkippable(bool vertical)
			{
				// Kinds iOQ and eOS exclude the overlap from vertical scans, and FOG and nOi
				// exclude it from horizontal scans, when either box has that kind.
				var skipVertical = first.kind == ObstacleKind.iOQ || first.kind == ObstacleKind.eOS || second.kind == ObstacleKind.iOQ || second.kind == ObstacleKind.eOS;
				var skipHorizontal = first.kind == ObstacleKind.FOG || first.kind == ObstacleKind.nOi || second.kind == ObstacleKind.FOG || second.kind == ObstacleKind.nOi;
				return vertical && skipVertical || (!vertical && skipHorizontal);
			}

			private readonly OverlapSeparator owner;
		}

		private LayoutGraphGrouping grouping;

		internal LayoutGraph graph;

		internal double minimumNodeDistance;

		private double gridSpacing;

		internal readonly ArrayList<Overlap> overlaps = new();

		private readonly ArrayList<ScanLine> verticalLines;

		private readonly ArrayList<ScanLine> horizontalLines;

		private readonly ArrayList<IPlaneObject> planeObjects;

		public OverlapSeparator(LayoutGraph graph, double minimumNodeDistance, ArrayList<IPlaneObject> planeObjects, ArrayList<ScanLine> verticalLines, ArrayList<ScanLine> horizontalLines)
		{
			this.graph = graph;
			this.minimumNodeDistance = minimumNodeDistance;
			this.verticalLines = verticalLines;
			this.horizontalLines = horizontalLines;
			this.planeObjects = planeObjects;
		}

		internal void SetGridSpacing(double spacing)
		{
			this.gridSpacing = spacing;
		}

		public void Run()
		{
			if (!GraphPathHelpers.IsFlat(graph))
			{
				grouping = LayoutGraphGrouping.CreateReadOnlyView(graph);
			}

			var boxes = new YList<IPlaneObject>();
			for (var i = 0; i < planeObjects.Size(); i++)
			{
				boxes.Add(planeObjects.Get(i));
			}

			FindOverlaps(boxes);
			// With no overlaps and no grid, nothing changes; a nonzero grid still snaps the lines.
			if (overlaps.IsEmpty() && gridSpacing == 0)
			{
				return;
			}

			ComputeSeparations();
			if (!verticalLines.IsEmpty())
			{
				ApplySeparations(verticalLines);
			}

			if (!horizontalLines.IsEmpty())
			{
				ApplySeparations(horizontalLines);
			}
		}

		/// <summary>
		/// Accumulates the separations of the scan lines from first to last.
		/// </summary>
		private void ApplySeparations(ArrayList<ScanLine> verticalOrientationLines)
		{
			var v = verticalOrientationLines.Get(0);
			// Only lines with the default orientation act as predecessors for grid snapping; iPi
			// keeps the index of that predecessor.
			var pred = v.orientation == default(IML) ? v : null;
			var iPi = pred == null ? -1 : 0;
			var maxSeps = new double[verticalOrientationLines.Size()];
			maxSeps[0] = 0;
			for (var i = 1; i < verticalOrientationLines.Size(); ++i)
			{
				var currV = verticalOrientationLines.Get(i - 1);
				var currVNext = verticalOrientationLines.Get(i);
				// Separations accumulate: a negative shift on the previous line and a positive
				// shift on the next line both push every later line further out.
				maxSeps[i] = maxSeps[i - 1];
				if (currV.separation < 0)
				{
					maxSeps[i] -= currV.separation;
				}

				if (currVNext.separation > 0)
				{
					maxSeps[i] += currVNext.separation;
				}

				// The line is snapped so that its distance from the last default-orientation line,
				// after shifting, becomes a whole multiple of the grid spacing.
				if (this.gridSpacing != 0 && currVNext.orientation == default(IML))
				{
					var right = currVNext.Position + maxSeps[i];
					var diff = pred != null ? right - (pred.Position + maxSeps[iPi]) : 0.0;
					if (diff > 0)
					{
						maxSeps[i] = SnapToGrid(diff, maxSeps[i]);
					}
				}

				if (currVNext.orientation == default(IML))
				{
					pred = currVNext;
					iPi = i;
				}
			}

			// Each line's separation is replaced by its accumulated shift.
			for (var i = 0; i < verticalOrientationLines.Size(); ++i)
			{
				verticalOrientationLines.Get(i).separation = maxSeps[i];
			}
		}

		private double SnapToGrid(double shift, double dist)
		{
			// Rounds the shift up to the next grid multiple. With spacing 10 and shift 23, d = 0.3
			// and factor = 7, so 7 is added. A remainder under 0.1 is left alone.
			var shift2 = (int)(shift / gridSpacing);
			var d = (shift - shift2 * gridSpacing) / gridSpacing;
			var factor = (1 - d) * gridSpacing;
			return factor < 0.1 || d == 0 ? dist : factor + dist;
		}

		/// <summary>
		/// Determines the overlaps between the boxes.
		/// </summary>
		/// <param name="pl">The boxes.</param>
		private void FindOverlaps(YList<IPlaneObject> pl)
		{
			OverlapSweep.ReportOverlaps<IPlaneObject>(pl, new OverlapDetector(this));
		}

		/// <summary>
		/// Sorts the overlaps; used for the initialization of the scans.
		/// </summary>
		/// <param name="isVertical">Determines whether we sort horizontal or vertical.</param>
		/// <returns>A sorted copy of the overlaps.</returns>
		internal ArrayList<Overlap> GetSortedOverlaps(bool isVertical)
		{
			var c = new OverlapComparer(isVertical);
			var pps = new ArrayList<Overlap>();
			for (var i = 0; i < overlaps.Size(); i++)
			{
				pps.Append(overlaps.Get(i));
			}

			pps.StableSort(c.Compare);
			return pps;
		}

		internal ArrayList<Overlap> GetOverlapsSortedVertically()
		{
			return GetSortedOverlaps(true);
		}

		internal ArrayList<Overlap> GetOverlapsSortedHorizontally()
		{
			return GetSortedOverlaps(false);
		}

		internal void ComputeSeparations()
		{
			//
			// Sort overlaps; used for index initialization
			//
			var verticalOverlaps = GetOverlapsSortedVertically();
			var horizontalOverlaps = GetOverlapsSortedHorizontally();
			//
			// Make an array of scans starting in the middle
			// of the sorted overlaps
			//
			var verticalStart = verticalOverlaps.Size() / 2;
			var horizontalStart = horizontalOverlaps.Size() / 2;
			var scans = new[]
			{
				new Scan(false, verticalStart, true),
				new Scan(true, horizontalStart, true),
				new Scan(false, verticalStart, false),
				new Scan(true, horizontalStart, false)
			};
			var changed = true;
			// The loop runs until all four scans have gone past their ends; an empty list never
			// advances.
			while (changed)
			{
				changed = false;
				if (scans[0].index >= 0 && !verticalOverlaps.IsEmpty())
				{
					var item = verticalOverlaps.Get(scans[0].index);
					scans[0].Process(item);
					--scans[0].index;
					changed = true;
				}

				if (scans[1].index >= 0 && !horizontalOverlaps.IsEmpty())
				{
					var item = horizontalOverlaps.Get(scans[1].index);
					scans[1].Process(item);
					--scans[1].index;
					changed = true;
				}

				if (scans[2].index < verticalOverlaps.Size() && !verticalOverlaps.IsEmpty())
				{
					var item = verticalOverlaps.Get(scans[2].index);
					scans[2].Process(item);
					++scans[2].index;
					changed = true;
				}

				if (scans[3].index < horizontalOverlaps.Size() && !horizontalOverlaps.IsEmpty())
				{
					var item = horizontalOverlaps.Get(scans[3].index);
					scans[3].Process(item);
					++scans[3].index;
					changed = true;
				}
			}
		}

		internal static RectD ShrinkAlongAxis(RectD box, bool horizontal, double incr)
		{
			// Positive incr shrinks the box symmetrically along a single axis (Y when horizontal
			// is true), and negative incr grows it. For example, width 10 with incr 2 gives X+1
			// and width 8.
			return new RectD(box.X + (horizontal ? 0 : incr * 0.5), box.Y + (horizontal ? incr * 0.5 : 0), box.Width - (horizontal ? 0 : incr), box.Height - (horizontal ? incr : 0));
		}

		private sealed class OverlapComparer
		{
			private readonly bool vertical;

			public OverlapComparer(bool vertical)
			{
				this.vertical = vertical;
			}


			internal int Compare(Overlap overlap1, Overlap overlap2)
			{
				// Sorts by the lower line index first, then by the upper index, on the axis
				// opposite the flag.
				return overlap1.GetLowerIndex(!vertical) != overlap2.GetLowerIndex(!vertical) ? overlap1.GetLowerIndex(!vertical).CompareTo(overlap2.GetLowerIndex(!vertical)) : overlap1.GetUpperIndex(!vertical).CompareTo(overlap2.GetUpperIndex(!vertical));
			}
		}
	}
}
