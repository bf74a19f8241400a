/*
 * Groups layout items into lanes on each axis that the alignment policy snaps. Items join a lane
 * when their location coordinate is within a lane distance of the lane's first item and further
 * conditions hold. AssignLanes sorts the items per axis and builds one center lane per axis around
 * the middle item. It then sends four LaneBuilder instances outward from the middle, alternating y
 * and x, backward and forward, and each builder closes a lane when it refuses an item. While they
 * run, the builders write temporary indexes into the items (negative backward, zero at the center,
 * positive forward), and NumberLanes then rewrites them as positions counted from 0 in sorted
 * order. ComputeOverlaps and RangeSet work on Range projections of the items to find where their
 * extents overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using zaldaNia.Layout;
namespace W3 {
	internal sealed class LaneAssigner {
		/// <summary>
		/// The caller's item list; assignment changes the lane fields of these items, and a
		/// finished run returns this same list in its Result.
		/// </summary>
		private readonly W3.ArrayList <W3.LaneAssigner.Item> items;
		private readonly W3.ArrayList <W3.LaneAssigner.Lane> xLanes;
		private readonly W3.ArrayList <W3.LaneAssigner.Lane> yLanes;
		/// <summary>
		/// Largest distance, in a builder's direction, from a lane's first item to another member;
		/// center lanes gather candidates within half of it on each side.
		/// </summary>
		private readonly double laneDistance;
		private readonly zaldaNia.Layout.AlignmentPolicy alignmentPolicy;
		/// <summary>
		/// Polled once per step of the outward walk; when Check reports true, AssignLanes returns
		/// an empty Result, and the items may already carry lane flags and indexes set by earlier
		/// steps.
		/// </summary>
		private readonly zaldaNia.Layout.Graph.LayoutAbortController abortController;
		internal LaneAssigner(W3.ArrayList <W3.LaneAssigner.Item> items, double laneDistance, zaldaNia.Layout.AlignmentPolicy alignmentPolicy, zaldaNia.Layout.Graph.LayoutAbortController abortController) {
			this.abortController = abortController;
			this.items = items;
			this.laneDistance = laneDistance;
			xLanes = new W3.ArrayList <W3.LaneAssigner.Lane>();
			yLanes = new W3.ArrayList <W3.LaneAssigner.Lane>();
			this.alignmentPolicy = alignmentPolicy;
		}
		internal W3.LaneAssigner.Result AssignLanes() {
			W3.ArrayList <W3.LaneAssigner.Item> xItems = GetSortedItems(true);
			W3.ArrayList <W3.LaneAssigner.Item> yItems = GetSortedItems(false);
			W3.LaneAssigner.Lane[] centerLanes = CreateCenterLanes(xItems,yItems);
			W3.LaneAssigner.LaneBuilder yForward = new W3.LaneAssigner.LaneBuilder(this,true,false);
			W3.LaneAssigner.LaneBuilder xForward = new W3.LaneAssigner.LaneBuilder(this,false,false);
			W3.LaneAssigner.LaneBuilder yBackward = new W3.LaneAssigner.LaneBuilder(this,true,true);
			W3.LaneAssigner.LaneBuilder xBackward = new W3.LaneAssigner.LaneBuilder(this,false,true);
			// The same middle index that CreateCenterLanes starts from; that slot belongs to the
			// center lanes, so the walks begin one step to either side. Example: 7 items give
			// center 3, so the backward walks start at 2 and the forward walks at 4.
			int center = items.Size()/2;
			// Position in this array is the value of current, so even positions are y builders and
			// the first two walk backward; indices holds each builder's next list position in the
			// same order.
			W3.LaneAssigner.LaneBuilder[] builders = new[]{yBackward, xBackward, yForward, xForward};
			int yBackwardIndex = center-1;
			int xBackwardIndex = center-1;
			int yForwardIndex = center+1;
			int xForwardIndex = center+1;
			int[] indices = new[]{yBackwardIndex, xBackwardIndex, yForwardIndex, xForwardIndex};
			int current = 0;
			// Runs until all four pointers have left their lists; an axis with an empty sorted
			// list still steps its backward pointer down to -1, and TryAssign ignores each
			// out-of-range index.
			while (indices[0] >= 0 || indices[1] >= 0 || indices[2] < yItems.Size() || indices[3] < xItems.Size()) {
				if (abortController.Check()) {
					return new W3.LaneAssigner.Result();
				}
				bool forY = current%2 == 0;
				TryAssign(builders[current],indices[current],forY?yItems:xItems,forY?yLanes:xLanes);
				// Backward pointers (positions 0 and 1) step down and forward ones step up; each
				// builder moves once per round of four, so the walks grow outward evenly.
				if (current < 2) {
					indices[current]--;
				} else {
					indices[current]++;
				}
				current = (current+1)%4;
			}
			// The builders still hold their last open lane, and those are flushed here together
			// with the center lane. Sorting by index puts backward lanes first (most negative
			// first), then the center lane at 0, then forward lanes, and NumberLanes replaces the
			// indexes with positions. Example: indexes -2, -1, 0, 1 become 0, 1, 2, 3.
			if (alignmentPolicy == zaldaNia.Layout.AlignmentPolicy.SnapXY || alignmentPolicy == zaldaNia.Layout.AlignmentPolicy.SnapX) {
				AddIfNotEmpty(xLanes,xForward);
				AddIfNotEmpty(xLanes,xBackward);
				if (!centerLanes[1].members.IsEmpty()) {
					xLanes.Append(centerLanes[1]);
				}
				xLanes.StableSort(delegate (W3.LaneAssigner.Lane lane1, W3.LaneAssigner.Lane lane2) {
					return lane1.index - lane2.index;
				}
				);
				NumberLanes(xLanes,true);
			}
			// The same flush, sort and numbering for the y lanes; centerLanes[0] is the y center
			// lane.
			if (alignmentPolicy == zaldaNia.Layout.AlignmentPolicy.SnapXY || alignmentPolicy == zaldaNia.Layout.AlignmentPolicy.SnapY) {
				AddIfNotEmpty(yLanes,yForward);
				AddIfNotEmpty(yLanes,yBackward);
				if (!centerLanes[0].members.IsEmpty()) {
					yLanes.Append(centerLanes[0]);
				}
				yLanes.StableSort(delegate (W3.LaneAssigner.Lane lane1, W3.LaneAssigner.Lane lane2) {
					return lane1.index-lane2.index;
				}
				);
				NumberLanes(yLanes,false);
			}
			// The Result refers to the assigner's own lane lists and the caller's item list.
			return new W3.LaneAssigner.Result(yLanes, xLanes, items);
		}
		/// <summary>
		/// An axis the policy does not snap gets an empty list, which turns every later step for
		/// that axis into nothing: no center items, no walk and no lanes.
		/// </summary>
		private W3.ArrayList <W3.LaneAssigner.Item> GetSortedItems(bool byX) {
			if (byX && alignmentPolicy != zaldaNia.Layout.AlignmentPolicy.SnapX && alignmentPolicy != zaldaNia.Layout.AlignmentPolicy.SnapXY) {
				return new W3.ArrayList <W3.LaneAssigner.Item>();
			}
			if (!byX && alignmentPolicy != zaldaNia.Layout.AlignmentPolicy.SnapY && alignmentPolicy != zaldaNia.Layout.AlignmentPolicy.SnapXY) {
				return new W3.ArrayList <W3.LaneAssigner.Item>();
			}
			return SortItems(items,byX);
		}
		/// <summary>
		/// Orders items along one axis for the walk. Items with a fixed lane on that axis are
		/// sorted by fixed lane, then coordinate, then index; free items are sorted by coordinate
		/// alone. The two lists are merged by comparing only their head coordinates, and the fixed
		/// head is taken only when strictly smaller. Example: fixed items at X 5 and 20 with free
		/// items at 5 and 10 give free 5, fixed 5, free 10, fixed 20.
		/// </summary>
		internal static W3.ArrayList <W3.LaneAssigner.Item> SortItems(W3.ArrayList <W3.LaneAssigner.Item> items, bool byX) {
			W3.ArrayList <W3.LaneAssigner.Item> fixedItems = new W3.ArrayList <W3.LaneAssigner.Item>();
			W3.ArrayList <W3.LaneAssigner.Item> freeItems = new W3.ArrayList <W3.LaneAssigner.Item>();
			for (int i = 0; i < items.Size(); i++) {
				W3.LaneAssigner.Item item = items.Get(i);
				((byX?item.HasFixedXLane():item.HasFixedYLane()) ?fixedItems:freeItems).Append(item);
			}
			fixedItems.StableSort(delegate (W3.LaneAssigner.Item item1, W3.LaneAssigner.Item item2) {
				int lane1 = byX?item1.FixedXLane():item1.FixedYLane();
				int lane2 = byX?item2.FixedXLane():item2.FixedYLane();
				if (lane1 < lane2) {
					return - 1;
				}
				if (lane1 > lane2) {
					return 1;
				}
				double coordinate1 = byX?item1.location.X:item1.location.Y;
				double coordinate2 = byX?item2.location.X:item2.location.Y;
				if (coordinate1 == coordinate2) {
					return item1.index-item2.index;
				}
				return Math.Sign(coordinate1-coordinate2);
			}
			);
			freeItems.StableSort(delegate (W3.LaneAssigner.Item item1, W3.LaneAssigner.Item item2) {
				double coordinate1 = byX?item1.location.X:item1.location.Y;
				double coordinate2 = byX?item2.location.X:item2.location.Y;
				return Math.Sign(coordinate1-coordinate2);
			}
			);
			// With one list empty, the other is already the result, and the merge is skipped.
			if (freeItems.Size() == 0) {
				return fixedItems;
			}
			if (fixedItems.Size() == 0) {
				return freeItems;
			}
			W3.ArrayList <W3.LaneAssigner.Item> merged = new W3.ArrayList <W3.LaneAssigner.Item>();
			int fixedIndex = 0;
			int freeIndex = 0;
			while(fixedIndex < fixedItems.Size() && freeIndex < freeItems.Size()) {
				W3.LaneAssigner.Item fixedItem = fixedItems.Get(fixedIndex);
				W3.LaneAssigner.Item freeItem = freeItems.Get(freeIndex);
				double fixedCoordinate = byX?fixedItem.location.X:fixedItem.location.Y;
				double freeCoordinate = byX?freeItem.location.X:freeItem.location.Y;
				if (fixedCoordinate < freeCoordinate) {
					merged.Append(fixedItem);
					fixedIndex++;
				} else {
					merged.Append(freeItem);
					freeIndex++;
				}
			}
			// Once one list runs out, the rest of the other is appended in its own order.
			for (; fixedIndex < fixedItems.Size(); fixedIndex++) {
				merged.Append(fixedItems.Get(fixedIndex));
			}
			for (; freeIndex < freeItems.Size(); freeIndex++) {
				merged.Append(freeItems.Get(freeIndex));
			}
			return merged;
		}
		/// <summary>
		/// Closes the builder's open lane; an empty lane is dropped, though CreateLane has still
		/// advanced the builder's index.
		/// </summary>
		private void AddIfNotEmpty(W3.ArrayList <W3.LaneAssigner.Lane> lanes, W3.LaneAssigner.LaneBuilder builder) {
			W3.LaneAssigner.Lane lane = builder.CreateLane();
			if (!lane.members.IsEmpty()) {
				lanes.Append(lane);
			}
		}
		private void TryAssign(W3.LaneAssigner.LaneBuilder builder, int index, W3.ArrayList <W3.LaneAssigner.Item> candidates, W3.ArrayList <W3.LaneAssigner.Lane> lanes) {
			// Walk pointers run past both ends of the list, so out-of-range indexes are ignored
			// here rather than in the loop.
			if (index < 0 || candidates.Size() <= index) {
				return;
			}
			W3.LaneAssigner.Item item = candidates.Get(index);
			bool forY = builder.forY;
			// Skips items whose policy forbids this axis and items that already hold a lane on it,
			// for example from the center lane or as members of a group placed earlier.
			if (!item.CanSnap(forY) || (forY && item.inYLane) || (!forY && item.inXLane)) {
				return;
			}
			// A refusal closes the builder's current lane and opens a new one. The second TryAdd
			// succeeds unless the item's group cannot be placed as a whole. A refusal by an empty
			// builder leaves its lane open.
			if (!builder.TryAdd(item) && !builder.members.IsEmpty()) {
				W3.LaneAssigner.Lane lane = builder.CreateLane();
				lanes.Append(lane);
				builder.TryAdd(item);
			}
		}
		/// <summary>
		/// Takes the item at centerIndex and its neighbors in sorted order whose coordinate lies
		/// within laneDistance/2 of it. It scans each way until the first item outside that range,
		/// then orders the run by distance from the center item. Example: laneDistance 10 and a
		/// center X of 50 take the contiguous run with X in [45, 55]. An empty list is returned as
		/// is.
		/// </summary>
		private W3.ArrayList <W3.LaneAssigner.Item> CollectCenterItems(W3.ArrayList <W3.LaneAssigner.Item> sorted, int centerIndex, bool byX) {
			if (sorted.IsEmpty()) {
				return sorted;
			}
			W3.ArrayList <W3.LaneAssigner.Item> result = new W3.ArrayList <W3.LaneAssigner.Item>();
			W3.LaneAssigner.Item centerItem = sorted.Get(centerIndex);
			result.Append(centerItem);
			for (int i = centerIndex+1; i < sorted.Size(); i++) {
				W3.LaneAssigner.Item item = sorted.Get(i);
				if (byX && item.location.X <= centerItem.location.X+laneDistance/2 ||!byX && item.location.Y <= centerItem.location.Y+laneDistance/2) {
					result.Append(item);
				} else {
					break;
				}
			}
			for (int i = centerIndex-1; i >= 0; i--) {
				W3.LaneAssigner.Item item = sorted.Get(i);
				if (byX && centerItem.location.X-laneDistance/2 <= item.location.X || !byX && centerItem.location.Y-laneDistance/2 <= item.location.Y) {
					result.Append(item);
				} else {
					break;
				}
			}
			// The center lane offers the closest items first; the sort is stable, so equal
			// distances keep the forward-then-backward order of collection.
			result.StableSort(delegate (W3.LaneAssigner.Item item1, W3.LaneAssigner.Item item2) {
				double distance1 = byX?Math.Abs(centerItem.location.X-item1.location.X):Math.Abs(centerItem.location.Y-item1.location.Y);
				double distance2 = byX?Math.Abs(centerItem.location.X-item2.location.X):Math.Abs(centerItem.location.Y-item2.location.Y);
				return Math.Sign(distance1-distance2);
			}
			);
			return result;
		}
		private W3.LaneAssigner.Lane[] CreateCenterLanes(W3.ArrayList <W3.LaneAssigner.Item> xItems, W3.ArrayList <W3.LaneAssigner.Item> yItems) {
			int center = items.Size()/2;
			W3.ArrayList <W3.LaneAssigner.Item> xCenterItems = CollectCenterItems(xItems,center,true);
			W3.ArrayList <W3.LaneAssigner.Item> yCenterItems = CollectCenterItems(yItems,center,false);
			W3.LaneAssigner.LaneBuilder yBuilder = new W3.LaneAssigner.LaneBuilder(this,true,false);
			W3.LaneAssigner.LaneBuilder xBuilder = new W3.LaneAssigner.LaneBuilder(this,false,false);
			// Index 0 makes the center lanes sort between the negative backward lanes and the
			// positive forward ones.
			yBuilder.laneIndex = 0;
			xBuilder.laneIndex = 0;
			W3.LaneAssigner.RangeSet xRanges = new W3.LaneAssigner.RangeSet();
			W3.LaneAssigner.RangeSet yRanges = new W3.LaneAssigner.RangeSet();
			int yIndex = 0;
			int xIndex = 0;
			// Alternates one x candidate and one y candidate per pass. A candidate is offered only
			// if it can snap on that axis and has no lane there yet; the TryAdd result is not
			// checked, so a refused candidate stays unassigned and is left for the walk.
			while(xIndex < xCenterItems.Size() || yIndex < yCenterItems.Size()) {
				if (xIndex < xCenterItems.Size()) {
					W3.LaneAssigner.Item item = xCenterItems.Get(xIndex);
					W3.LaneAssigner.Range range = new W3.LaneAssigner.Range(item,false);
					if (yRanges.IsFree(range)) {
						if (item.CanSnap(false) && !item.inXLane) {
							// Once a builder has a group id, the first snappable candidate with
							// another group id ends the scan; break leaves the whole while loop,
							// so the remaining candidates of both axes are not offered.
							if (xBuilder.groupId.HasValue && item.groupId != xBuilder.groupId.Value) {
								xIndex = xCenterItems.Size();
								break;
							}
							xBuilder.TryAdd(item);
						}
					}
					xIndex++;
				}
				if (yIndex < yCenterItems.Size()) {
					W3.LaneAssigner.Item item = yCenterItems.Get(yIndex);
					W3.LaneAssigner.Range range = new W3.LaneAssigner.Range(item,true);
					if (xRanges.IsFree(range)) {
						if (item.CanSnap(true) && !item.inYLane) {
							if (yBuilder.groupId.HasValue && item.groupId != yBuilder.groupId.Value) {
								yIndex = yCenterItems.Size();
								break;
							}
							yBuilder.TryAdd(item);
						}
					}
					yIndex++;
				}
			}
			// Index 0 holds the y center lane and index 1 the x center lane, as AssignLanes
			// expects.
			W3.LaneAssigner.Lane[] lanes = new W3.LaneAssigner.Lane[2];
			lanes[0] = yBuilder.CreateLane();
			lanes[1] = xBuilder.CreateLane();
			return lanes;
		}
		/// <summary>
		/// Expects the list sorted by index. It gives each lane its position as its index and
		/// writes the same value into xLane or yLane of every member, replacing the value set by
		/// MarkAssigned.
		/// </summary>
		private void NumberLanes(W3.ArrayList <W3.LaneAssigner.Lane> lanes, bool xLane) {
			for (int i = 0; i < lanes.Size(); i++) {
				W3.LaneAssigner.Lane lane = lanes.Get(i);
				lane.index = i;
				W3.ArrayList <object> members = lane.members;
				for (int j = 0; j < members.Size(); j++) {
					W3.LaneAssigner.Item item = (W3.LaneAssigner.Item)members.Get(j);
					if (xLane) {
						item.xLane = i;
					} else {
						item.yLane = i;
					}
				}
			}
		}
		/// <summary>
		/// Fills each member's overlapping list by sweeping the lanes' members in order against a
		/// list of pieces of the earlier members' extents. Each new range is compared with every
		/// piece it meets. The piece's item records the new item as overlapping, and the piece is
		/// removed, trimmed at its start, trimmed at its end or cut in two around the new range.
		/// </summary>
		internal static void ComputeOverlaps(W3.ArrayList <W3.LaneAssigner.Lane> lanes, bool alongX) {
			// Overlap lists are reset first, so repeated calls do not accumulate entries.
			for (int i = 0; i < lanes.Size(); i++) {
				W3.ArrayList <object> members = lanes.Get(i).members;
				for (int j = 0; j < members.Size(); j++) {
					((W3.LaneAssigner.Item )members.Get(j)).overlapping = new W3.ArrayList <W3.LaneAssigner.Item>();
				}
			}
			W3.ArrayList <W3.LaneAssigner.Range> ranges = new W3.ArrayList <W3.LaneAssigner.Range>();
			for (int i = 0; i < lanes.Size(); i++) {
				W3.ArrayList <object> members = lanes.Get(i).members;
				for (int j = 0; j < members.Size(); j++) {
					W3.LaneAssigner.Range range = new W3.LaneAssigner.Range((W3.LaneAssigner.Item )members.Get(j),alongX);
					// The very first member seeds the list, and every later one is placed relative
					// to the pieces already there.
					if (i == 0 && j == 0) {
						ranges.Append(range);
					}
					else {
						bool inserted = false;
						int position = 0;
						W3.LaneAssigner.Range current = ranges.Get(position);
						// Skips pieces that end at or before the new range's start; the scan stops
						// at the last piece, so current always refers to an element.
						while(current.end <= range.start && position < ranges.Size()-1) {
							position++;
							current = ranges.Get(position);
						}
						// If even the piece the scan stopped on ends before the new range, nothing
						// overlaps, and position moves past it.
						if (current.end > range.start) {
							while(current.start < range.end) {
								// The relation describes current against the new range: 0 lies
								// inside it, 1 starts inside it and runs past its end, -1 starts
								// before it and ends within it, 2 covers it on both sides.
								sbyte relation = CompareRanges(range,current);
								if (relation == 0) {
									current.AddOverlap(range);
									ranges.RemoveAt(position);
									if (!inserted) {
										ranges.v3w(position,range);
										inserted = true;
									}
									else {
										position--;
									}
								}
								else {
									if (relation == 1) {
										current.AddOverlap(range);
										// The piece keeps only its part beyond the new range.
										// Example: piece [4, 12] and new range [0, 8] leave the
										// piece as [8, 12].
										current.start = range.end;
										if (!inserted) {
											ranges.v3w(position,range);
											position++;
											inserted = true;
										}
									}
									else {
										if (relation == -1) {
											current.AddOverlap(range);
											// Example: piece [0, 6] and new range [4, 10] leave
											// the piece as [0, 4].
											current.end = range.start;
										}
										else {
											current.AddOverlap(range);
											// Example: piece [0, 20] and new range [5, 8] become
											// [0, 5] and a remainder [8, 20] of the same item.
											W3.LaneAssigner.Range remainder = new W3.LaneAssigner.Range(current.item,alongX);
											remainder.end = current.end;
											remainder.start = range.end;
											current.end = range.start;
											if (!inserted) {
												position++;
												ranges.v3w(position,range);
												inserted = true;
											}
											position++;
											ranges.v3w(position,remainder);
										}
									}
								}
								position++;
								if (position >= ranges.Size()) {
									break;
								}
								current = ranges.Get(position);
							}
						} else {
							position++;
						}
						if (!inserted) {
							ranges.v3w(position,range);
						}
					}
				}
			}
		}
		/// <summary>
		/// Example for range [0, 10]: other [2, 5] gives 0, [2, 15] gives 1, [-3, 5] gives -1 and
		/// [-3, 15] gives 2; an other that starts exactly at range.start counts as starting inside.
		/// </summary>
		private static sbyte CompareRanges(W3.LaneAssigner.Range range,W3.LaneAssigner.Range other) {
			sbyte inside = 0;
			sbyte startOverlap = 1;
			sbyte endOverlap = - 1;
			sbyte encloses = 2;
			if (other.start >= range.start) {
				if (other.end <= range.end) {
					return inside;
				}
				return startOverlap;
			} else {
				if (other.end <= range.end) {
					return endOverlap;
				}
				return encloses;
			}
		}
		/// <summary>
		/// Keys a TreeMap by Range with a comparer that treats overlapping ranges as equal, so a
		/// lookup keyed by a query range matches a stored range that overlaps it.
		/// </summary>
		internal sealed class RangeSet {
			internal W3.TreeMap <W3.LaneAssigner.Range,W3.LaneAssigner.Range> ranges;
			internal RangeSet() {
				ranges = new W3.TreeMap <W3.LaneAssigner.Range,W3.LaneAssigner.Range>(W3.IEnumerableExtensions.CreateComparer<W3.LaneAssigner.Range>(delegate (W3.LaneAssigner.Range range1,W3.LaneAssigner.Range range2) {
					double start1 = range1.start;
					double start2 = range2.start;
					// Equal starts compare as equal; otherwise the earlier range is smaller only
					// if it ends before the later start plus 0.01. Example: [0, 5] sorts before
					// [6, 8], but [0, 5] and [3, 8] compare as equal.
					if (start1 == start2) {
						return 0;
					} else {
						double length1 = range1.end-start1;
						double length2 = range2.end-start2;
						if (start1 < start2) {
							if (start1+length1 < start2+0.0100) {
								return - 1;
							}
							return 0;
						} else {
							if (start2+length2 < start1+0.0100) {
								return 1;

							}

							return 0;
						}
					}
				}
				));
			}
			/// <summary>
			/// Returns true when no stored range matches the query. After a match, it keeps
			/// subtracting matched ranges from the remaining pieces until none are left, then
			/// returns false.
			/// </summary>
			internal bool IsFree(W3.LaneAssigner.Range range) {
				if (ranges[range] == null) {
					return true;
				}
				W3.ArrayList <W3.LaneAssigner.Range> pending = new W3.ArrayList <W3.LaneAssigner.Range>();
				pending.Append(range);
				while (!pending.IsEmpty()) {
					W3.LaneAssigner.Range current = W3.CollectionOps.RemoveLast<W3.LaneAssigner.Range>(pending);
					W3.LaneAssigner.Range overlap = ranges[current];
					if (overlap != null) {
						W3.LaneAssigner.Range[] parts = current.Subtract(overlap);
						for (int i = 0; i < parts.Length; i++) {
							pending.Append(parts[i]);
						}
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Collects the members of one lane at a time for one axis and direction. members is a
		/// TreeSet ordered along the cross axis, so items whose bounds overlap there cannot share
		/// the lane. startCoordinate, groupId and fixedLane describe the current lane and are set
		/// by its first accepted item.
		/// </summary>
		internal sealed class LaneBuilder {
			internal W3.TreeSet <W3.LaneAssigner.Item> members;
			internal double startCoordinate;
			internal bool forY;
			private readonly bool descending;
			/// <summary>
			/// farMost and nearMost are the members reaching farthest past their location toward
			/// the bottom or right, and toward the top or left; both are null while the lane is
			/// empty.
			/// </summary>
			internal W3.LaneAssigner.Item farMost;
			internal W3.LaneAssigner.Item nearMost;
			/// <summary>
			/// Index given to members and to the next created lane: 1, 2, … forward and -1, -2, …
			/// backward; center builders set it to 0.
			/// </summary>
			internal int laneIndex;
			internal AlignmentLineKind? groupId;
			internal readonly IComparer<W3.LaneAssigner.Item> comparer;
			private readonly W3.LaneAssigner owner;
			internal int fixedLane = - 1;
			internal LaneBuilder(W3.LaneAssigner owner,bool forY,bool descending) {
				this.owner = owner;
				// A y lane compares X and Width, and an x lane compares Y and Height. The delegate
				// reads this.forY when it runs, so it sees the value assigned after it is built.
				comparer = W3.IEnumerableExtensions.CreateComparer<W3.LaneAssigner.Item>(delegate (W3.LaneAssigner.Item item1,W3.LaneAssigner.Item item2) {
					zaldaNia.Geometry.RectD rect = item1.bounds;
					zaldaNia.Geometry.RectD rect2 = item2.bounds;
					double start1 = this.forY?rect.X:rect.Y;
					double start2 = this.forY?rect2.X:rect2.Y;
					if (start1 == start2) {
						return 0;
					} else {
						double length1 = this.forY?rect.Width:rect.Height;
						double length2 = this.forY?rect2.Width:rect2.Height;
						if (start1 < start2) {
							if (start1+length1 < start2+0.0100) {
								return - 1;
							}
							return 0;
						} else {
							if (start2+length2 < start1+0.0100) {
								return 1;

							}

							return 0;
						}
					}
				}
				);
				members = new W3.TreeSet <W3.LaneAssigner.Item>(comparer);
				this.forY = forY;
				this.descending = descending;
				laneIndex = descending?- 1:1;
			}
			/// <summary>
			/// Places all members of a group in this lane or none of them. Each member needs a
			/// fixed lane compatible with the builder's (-1 matches any), unless the builder was
			/// empty when the call began, and must pass TryAddMember. On the first failure, the
			/// members added by this call are removed again. A builder without a fixed lane then
			/// takes the largest fixed lane in the group.
			/// </summary>
			internal bool TryAddGroup(W3.LaneAssigner.ItemGroup group) {
				int maxLane = - 1;
				bool wasEmpty = members.IsEmpty();
				for (int i = 0; i < group.members.Size(); i++) {
					W3.LaneAssigner.Item item = group.members.Get(i);
					int lane = forY?item.FixedYLane():item.FixedXLane();
					bool added = false;
					if (wasEmpty || fixedLane == - 1 || lane == - 1 || lane == fixedLane) {
						added = TryAddMember(item);
					} else {
						added = false;
					}
					if (!added) {
						for (int j = 0; j < i; j++) {
							members.Remove(group.members.Get(j));
						}
						return false;
					}
					maxLane = Math.Max(maxLane,lane);
				}
				if (fixedLane == -1) {
					fixedLane = maxLane;
				}
				return true;
			}
			/// <summary>
			/// An empty builder accepts the item, unless its group cannot be placed as a whole, and
			/// takes its coordinate, group id and fixed lane as the lane's reference. After that, an item is accepted only if it is
			/// within laneDistance in the builder's direction, has the same group id and has a
			/// compatible fixed lane (-1 matches any lane).
			/// </summary>
			internal bool TryAdd(W3.LaneAssigner.Item item) {
				W3.LaneAssigner.ItemGroup group = forY?item.yGroup:item.xGroup;
				int lane = forY?item.FixedYLane():item.FixedXLane();
				if (members.IsEmpty()) {
					// The reference coordinate is set before the group is tried, so a refused
					// group still moves it; the builder stays empty, and the next item sets it
					// again.
					startCoordinate = forY?item.location.Y:item.location.X;
					if (group == null) {
						members.Add(item);
						Register(item);
					} else {
						if (!TryAddGroup(group)) {
							return false;
						}
						RegisterGroup(group);
					}
					// groupId and fixedLane are overwritten here because CreateLane leaves the
					// previous lane's values in place.
					groupId = item.GetGroupId();
					fixedLane = lane;
					return true;
				} else if (!IsTooFar(item) && groupId.HasValue && item.GetGroupId() == groupId.Value) {
					if (fixedLane == - 1 || lane == - 1 || fixedLane == lane) {
						if (group == null) {
							if (TryAddMember(item)) {
								Register(item);
								if (fixedLane == - 1) {
									fixedLane = lane;
								}
								return true;
							}
						} else if (TryAddGroup(group)) {
							RegisterGroup(group);
							return true;
						}
					}
				}
				return false;
			}
			/// <summary>
			/// Refuses an item that already holds a lane on the other axis when a member holds that
			/// same lane there, so items sharing a lane on one axis are kept out of a common lane
			/// on this one; otherwise the outcome is that of members.Add.
			/// </summary>
			private bool TryAddMember(W3.LaneAssigner.Item item) {
				if (forY?item.inXLane:item.inYLane) {
					int otherLane = forY?item.xLane:item.yLane;
					foreach(W3.LaneAssigner.Item member in members) {
						if (forY?member.inXLane:member.inYLane) {
							if ((forY?member.xLane:member.yLane) == otherLane) {
								return false;
							}
						}
					}
				}
				return members.Add(item);
			}
			private void Register(W3.LaneAssigner.Item item) {
				UpdateExtremes(item);
				MarkAssigned(item);
			}
			private void RegisterGroup(W3.LaneAssigner.ItemGroup group) {
				for (int i = 0; i < group.members.Size(); i++) {
					Register(group.members.Get(i));
				}
			}
			/// <summary>
			/// Example: laneDistance 20 and a start of 100 give a forward limit of 120, so 120 is
			/// accepted and 121 refused; backward, the limit is 80, and 79 is refused.
			/// </summary>
			private bool IsTooFar(W3.LaneAssigner.Item item) {
				double limit = startCoordinate+(descending?-owner.laneDistance:owner.laneDistance);
				if (descending) {
					return limit > (forY?item.location.Y:item.location.X);
				}
				return limit < (forY?item.location.Y:item.location.X);
			}
			private void MarkAssigned(W3.LaneAssigner.Item item) {
				if (forY) {
					item.inYLane = true;
					item.yLane = laneIndex;
				} else {
					item.inXLane = true;
					item.xLane = laneIndex;
				}
			}
			/// <summary>
			/// Extents are measured from the item's location to the edge of its bounds, so the
			/// widest reach wins, not the largest coordinate. Example: bottom extents of 5 and then
			/// 12 make the second item farMost.
			/// </summary>
			private void UpdateExtremes(W3.LaneAssigner.Item item) {
				if (farMost == null) {
					farMost = item;
					nearMost = item;
					return;
				}
				double farExtent = forY?farMost.BottomExtent():farMost.RightExtent();
				double itemFarExtent = forY?item.BottomExtent():item.RightExtent();
				if (farExtent < itemFarExtent) {
					farMost = item;
				}
				double nearExtent = forY?nearMost.TopExtent():nearMost.LeftExtent();
				double itemNearExtent = forY?item.TopExtent():item.LeftExtent();
				if (nearExtent < itemNearExtent) {
					nearMost = item;
				}
			}
			/// <summary>
			/// Hands out the current lane and prepares the builder for the next one: laneIndex
			/// moves one step in the builder's direction, and the extremes and members are cleared.
			/// </summary>
			internal W3.LaneAssigner.Lane CreateLane() {
				W3.LaneAssigner.Lane lane = new W3.LaneAssigner.Lane(new W3.ArrayList <object>((IEnumerable<object>)members),farMost,nearMost,laneIndex,groupId);
				laneIndex+= descending?- 1:1;
				farMost = null;
				nearMost = null;
				members.Clear();
				return lane;
			}
		}
		/// <summary>
		/// members holds Item objects typed as object, which NumberLanes casts back; index is
		/// temporary until NumberLanes sets the final position.
		/// </summary>
		internal sealed class Lane {
			internal W3.ArrayList <object> members;
			internal readonly W3.LaneAssigner.Item farMost;
			internal readonly W3.LaneAssigner.Item nearMost;
			internal int index;
			internal AlignmentLineKind? groupId;
			internal Lane(W3.ArrayList <object> members,W3.LaneAssigner.Item farMost,W3.LaneAssigner.Item nearMost,int index,AlignmentLineKind? groupId) {
				this.members = members;
				this.farMost = farMost;
				this.nearMost = nearMost;
				this.index = index;
				this.groupId = groupId;
			}
		}
		/// <summary>
		/// The parameterless constructor gives the empty result returned after an abort.
		/// </summary>
		internal sealed class Result {
			internal W3.ArrayList <W3.LaneAssigner.Lane> yLanes;
			internal W3.ArrayList <W3.LaneAssigner.Lane> xLanes;
			internal W3.ArrayList <W3.LaneAssigner.Item> items;
			public Result() {
				yLanes = new W3.ArrayList <W3.LaneAssigner.Lane>();
				xLanes = new W3.ArrayList <W3.LaneAssigner.Lane>();
				items = new W3.ArrayList <W3.LaneAssigner.Item>();
			}
			public Result(W3.ArrayList <W3.LaneAssigner.Lane> yLanes,W3.ArrayList <W3.LaneAssigner.Lane> xLanes,W3.ArrayList <W3.LaneAssigner.Item> items) {
				this.yLanes = new W3.ArrayList <W3.LaneAssigner.Lane>();
				this.xLanes = new W3.ArrayList <W3.LaneAssigner.Lane>();
				this.items = new W3.ArrayList <W3.LaneAssigner.Item>();
				this.yLanes = yLanes;
				this.xLanes = xLanes;
				this.items = items;
			}
		}
		/// <summary>
		/// Items that must go into one lane together on an axis. fixedLane is the fixed lane of the
		/// most recently added item. Accepts lets an item join when either side has no fixed lane
		/// or both are equal, and Detach clears only the first member's reference on the given
		/// axis.
		/// </summary>
		internal sealed class ItemGroup {
			internal W3.ArrayList <W3.LaneAssigner.Item> members;
			internal void Add(bool forY,W3.LaneAssigner.Item item) {
				fixedLane = forY?item.FixedYLane():item.FixedXLane();
				members.Append(item);
			}
			internal bool Accepts(bool forY,W3.LaneAssigner.Item item) {
				if (forY) {
					if (fixedLane == - 1 || !item.HasFixedYLane() || (item.HasFixedYLane() && fixedLane == item.FixedYLane())) {
						return true;
					}
				} else {
					if (fixedLane == - 1 || !item.HasFixedXLane() || (item.HasFixedXLane() && fixedLane == item.FixedXLane())) {
						return true;
					}
				}
				return false;
			}
			internal void Detach(bool forY) {
				if (forY) {
					members.Get(0).yGroup = null;
				} else {
					members.Get(0).xGroup = null;
				}
			}
			internal int fixedLane = - 1;
			public ItemGroup() {
				members = new W3.ArrayList <W3.LaneAssigner.Item>();
			}
		}
		/// <summary>
		/// location holds the coordinate that lanes compare, and bounds gives the extents around
		/// it; inXLane, inYLane, xLane and yLane are written by the builders and NumberLanes.
		/// </summary>
		internal abstract class Item {
			internal W3.ArrayList <W3.LaneAssigner.Item> overlapping;
			internal readonly zaldaNia.Geometry.PointD location;
			internal zaldaNia.Geometry.RectD bounds;
			internal bool inXLane;
			internal bool inYLane;
			internal int xLane;
			internal int yLane;
			internal int index;
			internal AlignmentLineKind groupId;
			internal zaldaNia.Layout.AlignmentPolicy policy;
			internal W3.LaneAssigner.ItemGroup yGroup;
			internal W3.LaneAssigner.ItemGroup xGroup;
			[System.Runtime.CompilerServices.SpecialName]
			public abstract IConstraintLayoutNode GetOwner();
			protected bool IsCompatible(bool forY,W3.LaneAssigner.Item other) {
				return true;
			}
			internal Item(zaldaNia.Geometry.RectD bounds,zaldaNia.Geometry.PointD location,AlignmentLineKind groupId,zaldaNia.Layout.AlignmentPolicy policy,int index) {
				overlapping = new W3.ArrayList <W3.LaneAssigner.Item>();
				this.bounds = bounds;
				this.location = location;
				this.groupId = groupId;
				this.policy = policy;
				this.index = index;
			}
			internal AlignmentLineKind GetGroupId() {
				return groupId;
			}
			[System.Runtime.CompilerServices.SpecialName]
			public virtual int[] GetFixedLanes() {
				return new[]{- 1, - 1};
			}
			internal int FixedYLane() {
				return GetFixedLanes()[0];
			}
			internal int FixedXLane() {
				return GetFixedLanes()[1];
			}
			internal bool HasFixedYLane() {
				return GetFixedLanes()[0] != - 1;
			}
			internal bool HasFixedXLane() {
				return GetFixedLanes()[1] != - 1;
			}
			/// <summary>
			/// Example: bounds X 10 and Width 30 with a location X of 20 give a RightExtent of 20
			/// and a LeftExtent of 10.
			/// </summary>
			internal double RightExtent() {
				return bounds.X+bounds.Width-location.X;
			}
			internal double LeftExtent() {
				return location.X-bounds.X;
			}
			internal double BottomExtent() {
				return bounds.Y+bounds.Height-location.Y;
			}
			internal double TopExtent() {
				return location.Y-bounds.Y;
			}
			/// <summary>
			/// SnapXY allows both axes, SnapY only the y axis, and every other policy only the x
			/// axis.
			/// </summary>
			public bool CanSnap(bool forY) {
				if (policy == zaldaNia.Layout.AlignmentPolicy.SnapXY) {
					return true;
				} else {
					return (policy == zaldaNia.Layout.AlignmentPolicy.SnapY) == forY;
				}
			}
		}
		internal sealed class Range {
			internal W3.LaneAssigner.Item item;
			internal double start;
			internal double end;
			/// <summary>
			/// start and end are the item's bounds along one axis, reached as location minus and
			/// plus the extents.
			/// </summary>
			internal Range(W3.LaneAssigner.Item item,bool alongX) {
				this.item = item;
				if (alongX) {
					start = item.location.X-item.LeftExtent();
					end = item.location.X+item.RightExtent();
				} else {
					start = item.location.Y-item.TopExtent();
					end = item.location.Y+item.BottomExtent();
				}
			}
			internal Range(W3.LaneAssigner.Item item,double start,double end) {
				this.item = item;
				this.start = start;
				this.end = end;
			}
			internal void AddOverlap(W3.LaneAssigner.Range other) {
				if (!item.overlapping.Contains(other.item)) {
					item.overlapping.Append(other.item);
				}
			}
			private bool Contains(W3.LaneAssigner.Range other) {
				return start <= other.start && end >= other.end;
			}
			/// <summary>
			/// Returns the parts of this range outside other, keeping a gap of 0.01 from it.
			/// Example: [0, 10] minus [3, 5] gives [0, 2.99] and [5.01, 10]; a range that other
			/// fully covers gives no parts.
			/// </summary>
			internal W3.LaneAssigner.Range[] Subtract(W3.LaneAssigner.Range other) {
				if (Contains(other)) {
					return new[]{new W3.LaneAssigner.Range(item,start,other.start-0.0100),new W3.LaneAssigner.Range(item,other.end+0.0100,end)};
				} else if (start < other.start) {
					return new[]{new W3.LaneAssigner.Range(item,start,other.start-0.0100)};
				} else if (end > other.end) {
					return new[]{new W3.LaneAssigner.Range(item,other.end+0.0100,end)};
				}
				return new W3.LaneAssigner.Range[0];
			}

		}
	}
}
