/*
 * Runs the core layout and then moves nodes so that their bounds, padded by a minimum distance,
 * stop overlapping. Node bounds become integer Boxes indexed by node index. Sweep goes through the
 * nodes in NodeComparer order and pushes each free box to larger Y until it clears the boxes
 * already placed; fixed boxes stay put. Separation along x reuses Sweep on transposed boxes,
 * upward passes run on mirrored Y, and balanced mode averages a downward and an upward pass. At
 * the end, fixed nodes get back their original location and the others are centered on their
 * boxes.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class OverlapRemover : LayoutStageBase
	{
		/// <summary>
		/// Sets the order in which Sweep places nodes. Two nodes with the same fixedness, or
		/// without horizontal overlap, are ordered by vertical center. When a fixed node and a free
		/// node overlap horizontally, the fixed one comes first if the free one's bottom reaches
		/// its top, so the free node is then placed below it.
		/// </summary>
		internal sealed class NodeComparer : IComparer<Node>
		{
			private readonly OverlapRemover owner;

			public int Compare(Node a, Node b)
			{
				Box boxA = owner.boxes[a.Index];
				Box boxB = owner.boxes[b.Index];
				bool fixedA = owner.IsFixed(a);
				bool fixedB = owner.IsFixed(b);
				if (fixedA == fixedB || boxA.X > boxB.X + boxB.Width || boxA.X + boxA.Width < boxB.X)
				{
					int result = W3.IEnumerableExtensions.Compare(boxA.Y + boxA.Height * 0.5, boxB.Y + boxB.Height * 0.5);
					if (result != 0)
					{
						return result;
					}
					// Ties on the vertical center fall back to the node indices, with the
					// arguments swapped.
					return W3.IEnumerableExtensions.Compare(b.Index, a.Index);
				}
				if (fixedA)
				{
					if (boxB.Y + boxB.Height >= boxA.Y)
					{
						return -1;
					}
					return 1;
				}
				if (boxA.Y + boxA.Height >= boxB.Y)
				{
					return 1;
				}
				return -1;
			}

			internal NodeComparer(OverlapRemover remover)
			{
				owner = remover;
			}
		}

		private sealed class OverlapHandler : OverlapSweep.IOverlapHandler
		{
			private readonly OverlapRemover owner;

			public OverlapHandler(OverlapRemover remover)
			{
				owner = remover;
			}

			/// <summary>
			/// Called by OverlapSweep for each overlapping pair. It acts only when it judges the
			/// overlap horizontal; vertical overlaps are left to the vertical Sweep.
			/// </summary>
			public void OnOverlap(object a, object b)
			{
				// These Box instances are the ones held in boxes, so the width changes below alter
				// what the vertical Sweep sees.
				Box first = ((BoxPlaneObject)a).Box;
				Box second = ((BoxPlaneObject)b).Box;
				Box overlap = first.Intersect(second);
				if (overlap.Width != 0 && overlap.Height != 0)
				{
					bool horizontal;
					if (owner.GetHorizontalOverlapCriterion() == HorizontalOverlapCriterion.IntersectionBox)
					{
						horizontal = overlap.Width < overlap.Height;
					}
					else if (owner.GetHorizontalOverlapCriterion() == HorizontalOverlapCriterion.NodeCenter)
					{
						// Both sides are integer center offsets: boxes at x 0 width 10 and x 4
						// width 4 give |0 - 4 + 3| = 1.
						horizontal = Math.Abs(first.X - second.X + (first.Width - second.Width) / 2) > Math.Abs(first.Y - second.Y + (first.Height - second.Height) / 2);
					}
					else if (Contains(first, second))
					{
						// When one box holds the other, this compares the smaller push of the
						// inner box past a left or right edge with the smaller push past a top or
						// bottom edge.
						int verticalMove = Math.Min(second.Y + second.Height - first.Y, first.Y + first.Height - second.Y);
						horizontal = Math.Min(second.X + second.Width - first.X, first.X + first.Width - second.X) < verticalMove;
					}
					else if (Contains(second, first))
					{
						int verticalMove2 = Math.Min(first.Y + first.Height - second.Y, second.Y + second.Height - first.Y);
						horizontal = Math.Min(first.X + first.Width - second.X, second.X + second.Width - first.X) < verticalMove2;
					}
					else
					{
						horizontal = overlap.Width < overlap.Height;
					}
					if (horizontal)
					{
						// Each box gives up half of the overlap plus one, rounded down, at the
						// shared edge. A first box at x 0 width 10 and a second at x 6 width 10
						// give (1 + 10 - 6) / 2 = 2, so the first ends at 8 and the second spans 8
						// to 16. The cut is skipped if it would use up either width.
						if (second.X >= first.X && second.X < first.X + first.Width)
						{
							int shrink = 1 + first.X + first.Width - second.X;
							shrink /= 2;
							if (shrink < first.Width && shrink < second.Width)
							{
								first.Width -= shrink;
								second.X += shrink;
								second.Width -= shrink;
							}
						}
						else if (first.X >= second.X && first.X < second.X + second.Width)
						{
							int shrink2 = 1 + second.X + second.Width - first.X;
							shrink2 /= 2;
							if (shrink2 < first.Width && shrink2 < second.Width)
							{
								second.Width -= shrink2;
								first.X += shrink2;
								first.Width -= shrink2;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A piece of the skyline: the current floor Y over the x range X1 to X2.
		/// </summary>
		internal class Segment
		{
			internal int Y;

			internal int X1;

			internal int X2;

			internal Segment(int y, int x1, int x2)
			{
				Y = y;
				X1 = x1;
				X2 = x2;
			}

			public override string ToString()
			{
				return "y=" + Y + " x1=" + X1 + " x2=" + X2;
			}
		}

		internal sealed class BoxPlaneObject : IPlaneObject
		{
			internal Box Box;

			/// <summary>
			/// Captured when the object is built; it does not follow later changes to Box.
			/// </summary>
			private readonly RectD bounds;

			public RectD Bounds => bounds;

			internal BoxPlaneObject(Box box)
			{
				Box = box;
				bounds = new RectD(box.X, box.Y, box.Width, box.Height);
			}
		}

		internal sealed class Box
		{
			internal int X;

			internal int Y;

			internal int Width;

			internal int Height;

			internal Box(int x, int y, int width, int height)
			{
				X = x;
				Y = y;
				Width = width;
				Height = height;
			}

			/// <summary>
			/// Disjoint boxes give zero or negative sizes: (0,0,5,5) with (10,0,5,5) gives width
			/// -5.
			/// </summary>
			internal Box Intersect(Box other)
			{
				int left = Math.Max(X, other.X);
				int top = Math.Max(Y, other.Y);
				int right = Math.Min(X + Width, other.X + other.Width);
				int bottom = Math.Min(Y + Height, other.Y + other.Height);
				return new Box(left, top, right - left, bottom - top);
			}
		}

		private Box[] boxes;

		/// <summary>
		/// Holds widths and x positions from before ShrinkOverlaps, indexed like boxes, for
		/// RestoreWidths to put back.
		/// </summary>
		private int[] savedWidths;

		private int[] savedX;

		private Node[] nodes;

		private IComparer<Node> comparer;

		private IMapper<Node, bool> fixedNodes;

		private HorizontalOverlapCriterion horizontalOverlapCriterion = HorizontalOverlapCriterion.LessMovement;

		private bool simpleMode;

		/// <summary>
		/// The padding is split evenly: each box grows by half of it on every side, so two touching
		/// boxes keep their nodes this far apart.
		/// </summary>
		private double minimumDistance = 5.0;

		private bool balanced;

		public OverlapRemover([CanBeNull] ILayoutAlgorithm coreLayout = null)
			: base(coreLayout)
		{
		}

		protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
		{
			ApplyCoreLayout(graph);
			if (graph.Nodes.Count > 0)
			{
				RemoveOverlaps(graph);
			}
		}

		public HorizontalOverlapCriterion GetHorizontalOverlapCriterion()
		{
			return horizontalOverlapCriterion;
		}

		public void SetHorizontalOverlapCriterion(HorizontalOverlapCriterion value)
		{
			horizontalOverlapCriterion = value;
		}

		public double GetMinimumDistance()
		{
			return minimumDistance;
		}

		public void SetMinimumDistance(double value)
		{
			minimumDistance = value;
		}

		public bool GetSimpleMode()
		{
			return simpleMode;
		}

		public void SetSimpleMode(bool value)
		{
			simpleMode = value;
		}

		private void RemoveOverlaps(LayoutGraph graph)
		{
			// The boxes, sizes and locations arrays are filled by array position but read later by
			// node.Index, so the collected nodes are expected to be in index order.
			nodes = graph.Collect_All_Nodes();
			boxes = new Box[graph.Nodes.Count];
			double[] sizes = new double[graph.Nodes.Count * 2];
			double[] locations = new double[graph.Nodes.Count * 2];
			fixedNodes = graph.Context.GetItemData<bool>(RemoveOverlapsStage.FixedNodeDataKey);
			IMapper<Node, double> distances = graph.Context.GetItemData<double>(RemoveOverlapsStage.MinimumDistanceDataKey);
			double distance = GetMinimumDistance();
			if (distance != 0.0 || distances != null)
			{
				double halfDistance = distance * 0.5;
				int i = nodes.Length - 1;
				while (i >= 0)
				{
					if (distances != null)
					{
						double nodeDistance = distances[nodes[i]];
						// A positive per-node value overrides the stage-wide distance for that
						// node; zero or a negative value falls back to the stage-wide distance.
						halfDistance = ((!(nodeDistance > 0.0)) ? (distance * 0.5) : (nodeDistance * 0.5));
					}
					NodeLayout layout = nodes[i].Layout;
					sizes[i << 1] = layout.Width;
					sizes[(i << 1) + 1] = layout.Height;
					locations[i << 1] = layout.X;
					locations[(i << 1) + 1] = layout.Y;
					// Floor and ceiling round outward: x 10.2, width 20 and half distance 2.5 give
					// left 7, right 33 and width 26.
					int left = (int)Math.Floor(layout.X - halfDistance);
					int top = (int)Math.Floor(layout.Y - halfDistance);
					int right = (int)Math.Ceiling(layout.X + layout.Width + halfDistance);
					int bottom = (int)Math.Ceiling(layout.Y + layout.Height + halfDistance);
					boxes[i] = new Box(left, top, right - left, bottom - top);
					i--;
				}
			}
			else
			{
				int j = nodes.Length - 1;
				while (j >= 0)
				{
					NodeLayout layout2 = nodes[j].Layout;
					sizes[j << 1] = layout2.Width;
					sizes[(j << 1) + 1] = layout2.Height;
					locations[j << 1] = layout2.X;
					locations[(j << 1) + 1] = layout2.Y;
					int left2 = (int)Math.Floor(layout2.X);
					int top2 = (int)Math.Floor(layout2.Y);
					int right2 = (int)Math.Ceiling(layout2.X + layout2.Width);
					int bottom2 = (int)Math.Ceiling(layout2.Y + layout2.Height);
					boxes[j] = new Box(left2, top2, right2 - left2, bottom2 - top2);
					j--;
				}
			}
			comparer = new NodeComparer(this);
			// Simple mode separates only vertically; the other modes also shrink boxes and run a
			// pass on transposed boxes.
			if (GetSimpleMode())
			{
				if (IsBalanced())
				{
					// The downward pass and the upward pass both start from the same positions.
					// The upward pass is a downward sweep on mirrored Y with the sort order
					// reversed instead of re-sorted. AverageWith then places each box midway
					// between the two results.
					int[] startX = new int[boxes.Length];
					int[] startY = new int[boxes.Length];
					int[] downX = new int[boxes.Length];
					int[] downY = new int[boxes.Length];
					StorePositions(boxes, startX, startY);
					ArrayOps.StableSort(nodes, comparer);
					Sweep();
					StorePositions(boxes, downX, downY);
					RestorePositions(startX, startY, boxes);
					MirrorVertically();
					Reverse(nodes);
					Sweep();
					MirrorVertically();
					AverageWith(downX, downY, boxes);
				}
				else
				{
					ArrayOps.StableSort(nodes, comparer);
					Sweep();
				}
			}
			else if (IsBalanced())
			{
				int[] startX2 = new int[boxes.Length];
				int[] startY2 = new int[boxes.Length];
				int[] downX2 = new int[boxes.Length];
				int[] downY2 = new int[boxes.Length];
				// Coordinates are doubled before each of the two phases, so the result ends at
				// four times scale and the two HalveBoxes calls undo that. This keeps more of the
				// half unit that AverageWith's shift would otherwise drop.
				DoubleBoxes(boxes);
				ShrinkOverlaps();
				StorePositions(boxes, startX2, startY2);
				ArrayOps.StableSort(nodes, comparer);
				Sweep();
				StorePositions(boxes, downX2, downY2);
				RestorePositions(startX2, startY2, boxes);
				MirrorVertically();
				Reverse(nodes);
				Sweep();
				MirrorVertically();
				AverageWith(downX2, downY2, boxes);
				// savedWidths were recorded after the first doubling, so restoring them here keeps
				// one scale before the second doubling.
				RestoreWidths();
				DoubleBoxes(boxes);
				Transpose();
				StorePositions(boxes, startX2, startY2);
				ArrayOps.StableSort(nodes, comparer);
				Sweep();
				StorePositions(boxes, downX2, downY2);
				RestorePositions(startX2, startY2, boxes);
				MirrorVertically();
				Reverse(nodes);
				Sweep();
				MirrorVertically();
				AverageWith(downX2, downY2, boxes);
				Transpose();
				HalveBoxes(boxes);
				HalveBoxes(boxes);
			}
			else
			{
				// A vertical pass runs, then a pass on transposed boxes. With fixed nodes, each
				// downward sweep is followed by one on mirrored Y, and a final vertical
				// down-and-up pair runs after transposing back.
				ShrinkOverlaps();
				ArrayOps.StableSort(nodes, comparer);
				Sweep();
				bool hasFixedNodes = fixedNodes != null;
				if (hasFixedNodes)
				{
					MirrorVertically();
					ArrayOps.StableSort(nodes, comparer);
					Sweep();
					MirrorVertically();
				}
				RestoreWidths();
				Transpose();
				ArrayOps.StableSort(nodes, comparer);
				Sweep();
				if (hasFixedNodes)
				{
					MirrorVertically();
					ArrayOps.StableSort(nodes, comparer);
					Sweep();
					MirrorVertically();
				}
				Transpose();
				if (hasFixedNodes)
				{
					ArrayOps.StableSort(nodes, comparer);
					Sweep();
					MirrorVertically();
					ArrayOps.StableSort(nodes, comparer);
					Sweep();
					MirrorVertically();
				}
			}
			// Sizes come from the original doubles, not from the padded integer boxes. Fixed nodes
			// get back their exact location; the others are centered on their box center, around
			// which the padding is symmetric.
			int k = nodes.Length - 1;
			while (k >= 0)
			{
				Node node = nodes[k];
				int index = node.Index;
				double height = sizes[(index << 1) + 1];
				node.Layout.SetSize(sizes[index << 1], height);
				if (IsFixed(node))
				{
					node.Layout.SetLocation(locations[index << 1], locations[(index << 1) + 1]);
				}
				else
				{
					node.Layout.SetCenter(boxes[index].X + boxes[index].Width * 0.5, boxes[index].Y + boxes[index].Height * 0.5);
				}
				k--;
			}
			nodes = null;
			boxes = null;
			fixedNodes = null;
		}

		private void Reverse(object[] items)
		{
			// Swaps mirrored positions from the middle outward; for 5 items it swaps 2 with
			// itself, then 1 with 3, then 0 with 4.
			for (int i = (items.Length - 1) / 2; i >= 0; i--)
			{
				object item = items[i];
				items[i] = items[items.Length - 1 - i];
				items[items.Length - 1 - i] = item;
			}
		}

		/// <summary>
		/// Undoes ShrinkOverlaps' changes to X and Width and keeps the Y moves made by sweeps,
		/// which never change X. The saved arrays are dropped afterward, so each call needs its own
		/// preceding ShrinkOverlaps.
		/// </summary>
		private void RestoreWidths()
		{
			int i = nodes.Length - 1;
			while (i >= 0)
			{
				boxes[i].Width = savedWidths[i];
				boxes[i].X = savedX[i];
				i--;
			}
			savedWidths = null;
			savedX = null;
		}

		private void DoubleBoxes(Box[] r)
		{
			int i = r.Length - 1;
			while (i >= 0)
			{
				r[i].X <<= 1;
				r[i].Y <<= 1;
				r[i].Width <<= 1;
				r[i].Height <<= 1;
				i--;
			}
		}

		private void HalveBoxes(Box[] r)
		{
			int i = r.Length - 1;
			while (i >= 0)
			{
				r[i].X >>= 1;
				r[i].Y >>= 1;
				r[i].Width >>= 1;
				r[i].Height >>= 1;
				i--;
			}
		}

		private void ShrinkOverlaps()
		{
			savedWidths = new int[boxes.Length];
			savedX = new int[boxes.Length];
			ArrayOps.StableSort(nodes, comparer);
			YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();
			int i = nodes.Length - 1;
			while (i >= 0)
			{
				savedWidths[i] = boxes[i].Width;
				savedX[i] = boxes[i].X;
				planeObjects.Add(new BoxPlaneObject(boxes[i]));
				i--;
			}
			// OverlapHandler receives every overlapping pair and narrows only those it judges
			// horizontal.
			OverlapSweep.ReportOverlaps(planeObjects, new OverlapHandler(this));
		}

		private void Transpose()
		{
			// Swaps the axes of every box, so the next Sweep separates along x; a second call
			// restores the axes.
			int i = boxes.Length - 1;
			while (i >= 0)
			{
				Box box = boxes[i];
				int x = box.X;
				int y = box.Y;
				int width = box.Width;
				int height = box.Height;
				box.X = y;
				box.Y = x;
				box.Width = height;
				box.Height = width;
				i--;
			}
		}

		private void AverageWith(int[] x, int[] y, Box[] r)
		{
			int i = r.Length - 1;
			while (i >= 0)
			{
				// The shift applies to the sum, since + binds tighter than >>. It floors, so 3 and
				// 6 give 4, and -3 and 0 give -2.
				r[i].X = r[i].X + x[i] >> 1;
				r[i].Y = r[i].Y + y[i] >> 1;
				i--;
			}
		}

		private void StorePositions(Box[] r, int[] x, int[] y)
		{
			int i = r.Length - 1;
			while (i >= 0)
			{
				x[i] = r[i].X;
				y[i] = r[i].Y;
				i--;
			}
		}

		private void RestorePositions(int[] x, int[] y, Box[] r)
		{
			int i = r.Length - 1;
			while (i >= 0)
			{
				r[i].X = x[i];
				r[i].Y = y[i];
				i--;
			}
		}

		private void MirrorVertically()
		{
			int i = boxes.Length - 1;
			while (i >= 0)
			{
				Box box = boxes[i];
				// Maps the top edge to the negated bottom edge, so a downward Sweep acts upward in
				// real space. Applying it twice restores Y: Y 10 with height 4 goes to -14 and
				// back to 10.
				box.Y = -(box.Y + box.Height);
				i--;
			}
		}

		private void Sweep()
		{
			// Places boxes in the current nodes order against a skyline that records the largest
			// bottom reached over each x range. Y only ever grows here, and X never changes.
			int minX = int.MaxValue;
			int minY = int.MaxValue;
			int maxX = int.MinValue;
			int maxY = int.MinValue;
			int i = boxes.Length - 1;
			while (i >= 0)
			{
				Box box = boxes[i];
				if (box.X < minX)
				{
					minX = box.X;
				}
				if (box.Y < minY)
				{
					minY = box.Y;
				}
				if (box.X + box.Width > maxX)
				{
					maxX = box.X + box.Width;
				}
				if (box.Y + box.Height > maxY)
				{
					maxY = box.Y + box.Height;
				}
				i--;
			}
			Box bounds = new Box(minX, minY, maxX - minX, maxY - minY);
			YList<Segment> skyline = new YList<Segment>();
			// The initial segment extends 10 past the bounds on both sides, so both searches below
			// always find a segment for every box.
			Segment initial = new Segment(bounds.Y, bounds.X - 10, bounds.X + bounds.Width + 10);
			skyline.Add(initial);
			for (int index = 0; index < nodes.Length; index++)
			{
				Node node = nodes[index];
				Box current = boxes[node.Index];
				int top = current.Y;
				int left = current.X;
				int right = current.X + current.Width;
				ListCell<Segment> firstCell = null;
				ListCell<Segment> lastCell = null;
				int level = bounds.Y;
				ListCell<Segment> cell = skyline.FirstCell;
				// Finds the first segment ending after the box's left edge, then walks on to the
				// one covering its right edge; level becomes the deepest floor across that range.
				while (cell != null)
				{
					Segment segment = cell.Info;
					if (left < segment.X2)
					{
						firstCell = cell;
						level = Math.Max(level, segment.Y);
						break;
					}
					cell = cell.Next;
				}
				while (cell != null)
				{
					Segment segment = cell.Info;
					level = Math.Max(level, segment.Y);
					if (right <= segment.X2)
					{
						lastCell = cell;
						break;
					}
					cell = cell.Next;
				}
				// A fixed box that the skyline reaches into stays where it is, and only the parts
				// of the skyline above its bottom are lowered to it. A fixed box the skyline does
				// not reach takes the else branch, where newTop equals top, so fixed boxes never
				// move.
				if (IsFixed(node) && level > top)
				{
					int bottom = top + current.Height;
					Segment placed = new Segment(bottom, left, right);
					Segment firstSegment = firstCell.Info;
					Segment lastSegment = lastCell.Info;
					if (firstCell == lastCell)
					{
						if (firstSegment.Y < placed.Y)
						{
							if (firstSegment.X1 == left && firstSegment.X2 == right)
							{
								firstCell.Info = placed;
							}
							else
							{
								lastSegment = new Segment(firstSegment.Y, right, firstSegment.X2);
								firstSegment.X2 = left;
								lastCell = skyline.InsertAfter(lastSegment, firstCell);
								skyline.InsertAfter(placed, firstCell);
								if (firstSegment.X2 == firstSegment.X1)
								{
									skyline.RemoveCell(firstCell);
								}
								if (lastSegment.X2 == lastSegment.X1)
								{
									skyline.RemoveCell(lastCell);
								}
							}
						}
					}
					else
					{
						Segment previous = firstSegment;
						ListCell<Segment> next = firstCell.Next;
						if (firstSegment.Y < placed.Y)
						{
							skyline.InsertAfter(previous = new Segment(bottom, left, firstSegment.X2), firstCell);
							firstSegment.X2 = left;
						}
						if (lastSegment.Y < placed.Y)
						{
							skyline.InsertBefore(new Segment(bottom, lastSegment.X1, right), lastCell);
							lastSegment.X1 = right;
						}
						for (cell = next; cell != lastCell; cell = cell.Next)
						{
							Segment segment = cell.Info;
							// Middle segments already deeper than the fixed box keep their Y; the
							// others drop to its bottom and merge into the previous piece when
							// that piece is already at bottom.
							if (segment.Y > bottom)
							{
								previous = segment;
								continue;
							}
							segment.Y = bottom;
							if (previous.Y == bottom)
							{
								skyline.RemoveCell(cell);
								previous.X2 = segment.X2;
							}
							else
							{
								previous = segment;
							}
						}
						if (firstSegment.X2 == firstSegment.X1)
						{
							skyline.RemoveCell(firstCell);
						}
						if (lastSegment.X2 == lastSegment.X1)
						{
							skyline.RemoveCell(lastCell);
						}
					}
				}
				else
				{
					int newTop = Math.Max(top, level);
					int bottom = newTop + current.Height;
					current.Y = newTop;
					Segment placed = new Segment(bottom, left, right);
					Segment firstSegment = firstCell.Info;
					Segment lastSegment = lastCell.Info;
					// Starting from a skyline at Y 0 over -10..110, a box spanning 20 to 50 with
					// height 10 at top 0 splits it into 0 over -10..20, 10 over 20..50 and 0 over
					// 50..110.
					if (firstCell == lastCell)
					{
						if (firstSegment.X1 == left && firstSegment.X2 == right)
						{
							firstCell.Info = placed;
						}
						else
						{
							lastSegment = new Segment(firstSegment.Y, right, firstSegment.X2);
							firstSegment.X2 = left;
							lastCell = skyline.InsertAfter(lastSegment, firstCell);
							skyline.InsertAfter(placed, firstCell);
							// Zero-width leftovers from the split are removed so that no empty
							// segment stays in the skyline.
							if (firstSegment.X2 == firstSegment.X1)
							{
								skyline.RemoveCell(firstCell);
							}
							if (lastSegment.X2 == lastSegment.X1)
							{
								skyline.RemoveCell(lastCell);
							}
						}
					}
					else
					{
						// When the box spans several segments, the outer ones are trimmed to its
						// edges and everything between them is replaced by a single segment at its
						// bottom.
						firstSegment.X2 = left;
						lastSegment.X1 = right;
						for (cell = firstCell.Next; cell != lastCell; cell = cell.Next)
						{
							skyline.RemoveCell(cell);
						}
						skyline.InsertAfter(placed, firstCell);
						if (firstSegment.X2 == firstSegment.X1)
						{
							skyline.RemoveCell(firstCell);
						}
						if (lastSegment.X2 == lastSegment.X1)
						{
							skyline.RemoveCell(lastCell);
						}
					}
				}
			}
		}

		internal bool IsFixed(Node node)
		{
			// With no fixed-node data registered, no node counts as fixed.
			return fixedNodes != null && fixedNodes[node];
		}

		public bool IsBalanced()
		{
			return balanced;
		}

		public void SetBalanced(bool value)
		{
			balanced = value;
		}

		internal static bool Contains(Box outer, Box inner)
		{
			// Both boxes need positive sizes; the edges of the inner box may coincide with those
			// of the outer box.
			return outer.Width > 0 && outer.Height > 0 && inner.Width > 0 && inner.Height > 0 && inner.X >= outer.X && inner.X + inner.Width <= outer.X + outer.Width && inner.Y >= outer.Y && inner.Y + inner.Height <= outer.Y + outer.Height;
		}
	}
}
