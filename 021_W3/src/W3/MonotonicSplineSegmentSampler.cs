using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	/**
	 * Distributes the segments of a regular (non spline-sampled) layout within their allowed ranges,
	 * keeping the minimum distances between neighboring segments.
	 */
	internal sealed class MonotonicSplineSegmentSampler
	{
		readonly zaldaNia.Layout.Internal.InterEdgeComparer comparer;
		readonly fWp4 grid;

		int segmentCount;
		double[] minPositions;
		double[] maxPositions;
		EdgeSegmentCell[] segments;
		EdgeSegmentCell[] minSortedSegments;
		EdgeSegmentCell[] maxSortedSegments;
		EdgeSegmentCell[] currentOrder;

		internal MonotonicSplineSegmentSampler(PathSearchResults context, fWp4 grid)
		{
			comparer = new zaldaNia.Layout.Internal.InterEdgeComparer(context);
			this.grid = grid;
			// Preallocates room for 32 segments; larger groups grow the arrays in EnsureCapacity.
			EnsureCapacity(32);
		}
		//Allocates some arrays for more efficiency.
		private void EnsureCapacity(int count)
		{
			if (minPositions == null || count > minPositions.Length)
			{
				minPositions = new double[count];
				maxPositions = new double[count];
				segments = new EdgeSegmentCell[count];
			}
			// The sorted orders depend on the current group, so they are cleared and rebuilt
			// lazily for each group.
			minSortedSegments = null;
			maxSortedSegments = null;
			currentOrder = segments;
		}

		private List<SegmentBundle> CollectMergedSegments(Channel context)
		{
			HashSet<SegmentBundle> seen = new HashSet<SegmentBundle>();
			List<SegmentBundle> result = new List<SegmentBundle>();
			for (int i = 0; i < context.SegmentCount(); i++)
			{
				SegmentBundle merged = context.GetSegment(i).GetAdjustmentInfo();
				if (merged != null && seen.Add(merged))
				{
					result.Add(merged);
				}
			}
			return result;
		}

		private void ReplaceByRepresentatives(Channel context, List<SegmentBundle> mergedSegments)
		{
			ArrayList<EdgeSegmentCell> map = context.GetSegments();
			for (int i = 0; i < mergedSegments.Count; i++)
			{
				SegmentBundle merged = mergedSegments[i];
				int index = 0;
				IList<EdgeSegmentCell> parts = merged.GetMembers();

				foreach (EdgeSegmentCell part in parts)
				{
					// The representative is inserted at the average position of its parts; a
					// missing part (index -1) counts as 0 instead of reducing the sum.
					index += Math.Max(0, map.p3G(part));
				}
				index /= parts.Count;
				EdgeSegmentCell representative = merged.GetRepresentative();
				map.v3w(index, representative);
				foreach (EdgeSegmentCell part in parts)
				{
					map.RemoveItem(part);
				}
				// The merged segment is recorded so RestoreOriginalSegments can swap the
				// representative back for its parts after locking.
				context.AddEntry(merged);
			}
		}


		private void RestoreOriginalSegments(Channel context)
		{
			ArrayList<EdgeSegmentCell> map = context.GetSegments();
			for (int i = 0, count = context.EntryCount(); i < count; ++i)
			{
				SegmentBundle merged = context.GetEntry(i);
				EdgeSegmentCell representative = merged.GetRepresentative();
				int index = map.p3G(representative);
				if (index > -1)
				{
					map.TakeAt(index);
					foreach (EdgeSegmentCell part in merged.GetMembers())
					{
						if (!part.IsFixed())
						{
							//path only for the non ignored segments
							context.SetSegmentOffset(part, context.GetSegmentOffset(representative));
						}
						map.v3w(index++, part);
					}
				}
			}
		}

		internal void Apply(Channel context)
		{
			List<SegmentBundle> mergedSegments = CollectMergedSegments(context);
			ReplaceByRepresentatives(context, mergedSegments);
			comparer.AssignGroups(context);
			comparer.CompareGroupsFirst = false;
			//Sorts the segments by their minimal vertical or horizontal position
			context.GetSegments().StableSort(comparer.Compare);

			//groups segments with overlapping ranges
			YList<YList<EdgeSegmentCell>> groups = new YList<YList<EdgeSegmentCell>>();
			YList<EdgeSegmentCell> group = new YList<EdgeSegmentCell>();
			zaldaNia.Layout.Router.Interval intervalOld = null;
			for (int i = 0; i < context.SegmentCount(); i++)
			{
				EdgeSegmentCell segment = context.GetSegment(i);
				zaldaNia.Layout.Router.Interval intervalNew = segment.GetLocationRange();
				if (intervalOld == null)
				{
					intervalOld = intervalNew;
				}
				else
				{
					if (intervalOld.Intersects(intervalNew, 1e-6))
					{
						// The running interval keeps the larger minimum and maximum, so a segment
						// joins the group when it overlaps this span within 1e-6; otherwise a new
						// group starts.
						intervalOld = new zaldaNia.Layout.Router.Interval(Math.Max(intervalNew.Minimum, intervalOld.Minimum), Math.Max(intervalNew.Maximum, intervalOld.Maximum));
					}
					else
					{
						groups.Add(group);
						group = new YList<EdgeSegmentCell>();
						intervalOld = intervalNew;
					}
				}
				group.Add(segment);
			}
			groups.Add(group);

			// Grouping above sorts with CompareGroupsFirst false; inside groups the comparer is switched to CompareGroupsFirst
			// true before sorting each group.
			comparer.CompareGroupsFirst = true;
			foreach (YList<EdgeSegmentCell> segmentGroup in groups)
			{
				ListHelpers.StableSort<EdgeSegmentCell>(segmentGroup, comparer);
				LockGroup(context, segmentGroup);
			}
			// This must run after every group is locked, because it reads the positions assigned
			// to the representatives.
			RestoreOriginalSegments(context);
		}

		//The constraints of the segments may be identical which leads to equally distributed segments which are locked
		//one by one from lowest to highest.
		private void LockGroup(Channel context, YList<EdgeSegmentCell> segList)
		{
			if (segList.Count == 1)
			{
				LockSingle(context, segList);
				return;
			}
			segmentCount = segList.Count;
			EnsureCapacity(segList.Count);
			double minC = double.MaxValue;
			// double.Epsilon is the smallest positive value, so maxC starts above zero rather than
			// at the lowest double.
			double maxC = double.Epsilon;
			int i = 0;
			foreach (EdgeSegmentCell seg in segList)
			{

				minC = Math.Min(minC, seg.GetLocationRange().Minimum);
				maxC = Math.Max(maxC, seg.GetLocationRange().Maximum);
				segments[i++] = seg;
			}
			zaldaNia.Layout.Router.Interval border = new zaldaNia.Layout.Router.Interval(minC, maxC);
			// we compute solutions for pushing segments to minimum/maximum and take the better one
			int[] mini = ComputePositions(minPositions, border, true);
			int[] maxi = ComputePositions(maxPositions, border, false);
			double[] destination;
			//decide which direction should be chosen by comparing the results of both directions
			if (mini[0] == 2 && maxi[0] == 2 && mini[1] == maxi[1])
			{
				//identical results for both push directions
				destination = null;
			}
			else
			{
				// The maximum push is preferred when it is strict at full distance, or when it
				// needed shrunk distances and the minimum push is not strict.
				if (maxi[0] == 2 || (mini[0] != 2 && maxi[0] == 1))
				{
					destination = maxPositions;
				}
				else
				{
					if (mini[0] == 2 || mini[0] == 1)
					{
						destination = minPositions;
					}
					else
					{
						//always choose lowest number of violations
						int viol = CountViolations(minPositions, true);
						if (CountViolations(maxPositions, false) < viol)
						{
							destination = maxPositions;
						}
						else
						{

							destination = minPositions;
						}
					}
				}

			}
			// Positions belong to the order used while packing, so segments must be read in that
			// same order when they are assigned.
			int[] bestArr = destination == minPositions ? mini : maxi;
			if (bestArr[1] == 1)
			{
				currentOrder = minSortedSegments;
			}
			else
			{
				if (bestArr[1] == 2)
				{
					currentOrder = maxSortedSegments;
				}
				else
				{
					currentOrder = segments;
				}
			}

			for (i = 0; i < segmentCount; i++)
			{
				EdgeSegmentCell curr = currentOrder[i];
				if (curr.IsFixed())
				{
					context.SetSegmentOffset(curr, curr.GetLocation());
				}
				else
				{
					// A null destination takes the midpoint of the minimum and maximum solutions
					// for each index.
					double m = destination == null ? (minPositions[i] + maxPositions[i]) * 0.5 : destination[i];
					if (grid != null && !curr.IsFixed())
					{
						int lanes = grid.GetSnappingLevel(curr.GetLocationRange(), curr.IsVertical(), 2);
						if (lanes >= 0)
						{
							m = grid.Snap(m, curr.GetLocationRange(), curr.IsVertical(), lanes);
						}
					}
					context.SetSegmentOffset(curr, m);
				}
			}
			// This resets the order so the next group starts from the unsorted segments.
			currentOrder = segments;
		}

		//Locks a single segment at the middle of its constraint. Ignored segments are locked at their desired position.
		private void LockSingle(Channel context, YList<EdgeSegmentCell> segList)
		{
			EdgeSegmentCell seg = segList.First;
			if (seg.IsFixed())
			{
				context.SetSegmentOffset(seg, seg.GetLocation());
				return;
			}

			zaldaNia.Layout.Router.Interval range = seg.GetLocationRange();
			double position = range.Center;

			if (grid != null)
			{
				int lanes = grid.GetSnappingLevel(range, seg.IsVertical(), 2);
				if (lanes >= 0)
				{
					position = grid.Snap(position, range, seg.IsVertical(), lanes);
				}
			}
			context.SetSegmentOffset(seg, position);
		}

		/**
		 * Checks the requirements for a solution and additionally tries to reduce the distances if no solution exists for the strict one.
		 * Returns the result of the packing (0 if none was found) and the segment order that was used
		 * (0 for the original, 1 for the minimum sorted and 2 for the maximum sorted order).
		 */
		private int[] ComputePositions(double[] arr, zaldaNia.Layout.Router.Interval interval, bool minDir)
		{
			int result = 0;
			int order = 0;
			//we need to pack the segments
			if (interval.Size >= (segmentCount - 1) * 1)
			{
				result = PackWithShrinkingDistances(arr, minDir);
				if (result == 0)
				{
					CreateSortedSegments(minDir);
					currentOrder = minDir ? minSortedSegments : maxSortedSegments;
					result = PackWithShrinkingDistances(arr, minDir);
					currentOrder = segments;
					if (result != 0)
					{
						order = minDir ? 1 : 2;
					}
				}
			}

			//no solution could be found, retry without checking the constraints
			if (result == 0)
			{
				CreateSortedSegments(minDir);
				currentOrder = minDir ? minSortedSegments : maxSortedSegments;

				if (minDir)
				{
					PackAscending(arr, 1, false);
					currentOrder = segments;
					int violations = CountViolations(minPositions, true);
					order = 1;
					if (violations > 0)
					{
						double[] alternative = new double[segmentCount];
						PackAscending(alternative, 1, false);
						if (CountViolations(alternative, true) < violations)
						{
							minPositions = alternative;
							order = 0;
						}
					}
				}
				else
				{
					PackDescending(arr, 1, false);
					currentOrder = segments;
					int violations = CountViolations(maxPositions, false);
					order = 2;
					if (violations > 0)
					{
						double[] alternative = new double[segmentCount];
						PackDescending(alternative, 1, false);
						if (CountViolations(alternative, false) < violations)
						{
							maxPositions = alternative;
							order = 0;
						}
					}
				}
			}
			return new int[] { result, order };
		}

		//creates the requested minimum/maximum sorted segment arrays
		private void CreateSortedSegments(bool minimum)
		{
			if (minimum && minSortedSegments == null)
			{
				minSortedSegments = new EdgeSegmentCell[segmentCount];
				Array.Copy(segments, 0, minSortedSegments, 0, segmentCount);
				// The comparer's order and CompareGroupsFirst flag are changed only for this sort and then set
				// back, because other sorts rely on its default state.
				comparer.Order = zaldaNia.Layout.Internal.IntervalOrder.ByMinimum;
				comparer.CompareGroupsFirst = false;
				ArrayOps.StableSort(minSortedSegments, comparer.Compare);
				comparer.CompareGroupsFirst = true;
				comparer.Order = zaldaNia.Layout.Internal.IntervalOrder.ByCenter;
			}
			else if (!minimum && maxSortedSegments == null)
			{
				maxSortedSegments = new EdgeSegmentCell[segmentCount];
				Array.Copy(segments, 0, maxSortedSegments, 0, segmentCount);
				comparer.Order = zaldaNia.Layout.Internal.IntervalOrder.ByMaximum;
				comparer.CompareGroupsFirst = false;
				ArrayOps.StableSort(maxSortedSegments, comparer.Compare);
				comparer.CompareGroupsFirst = true;
				comparer.Order = zaldaNia.Layout.Internal.IntervalOrder.ByCenter;
			}
		}

		// Tries to find a solution by iteratively reducing the segment distances
		// by factor 0.8 until a solution is found or the distances become too small (3).
		private int PackWithShrinkingDistances(double[] arr, bool minimum)
		{
			int b;
			double k = 1;
			// Each pass uses a factor 0.8 times smaller: 1, 0.8, 0.64, ... A checked pack returns
			// 3 once a floored distance drops below 1, so the loop always ends.
			do
			{
				b = minimum ? PackAscending(arr, k, true) : PackDescending(arr, k, true);

				k *= 0.8;
			} while (b == 0);
			// b == 3 means the factor became too small, so no solution was found.
			return b == 3 ? 0 : b;
		}
		//Tries to yield a valid solution by adding the right amount of space for every segment.
		//Segments are placed starting at the minimum of the first segment's range.
		private int PackAscending(double[] arr, double factor, bool check)
		{
			arr[0] = currentOrder[0].GetLocationRange().Minimum;
			for (int i = 1; i < segmentCount; i++)
			{
				EdgeSegmentCell segment = currentOrder[i];

				// Flooring keeps distances whole; with a minimum distance of 10 and a factor of
				// 0.8 the gap is 8.
				double delta = Math.Floor(GetMinDistance(segment, currentOrder[i - 1]) * factor);
				if (check && delta < 1)
				{
					return 3;
				}
				double position = Math.Max(arr[i - 1] + delta, segment.GetLocationRange().Minimum);
				if (position > segment.GetLocationRange().Maximum)
				{
					if (check)
					{
						return 0;
					}
					position = segment.GetLocationRange().Maximum;
				}
				arr[i] = position;
			}
			// Returns 2 only when the packing used full distances, and 1 when the distances were
			// shrunk; the callers use this to rank solutions.
			return factor != 1.0 ? 1 : 2;
		}

		//Tries to yield a valid solution by adding the right amount of space for every segment.
		//Segments are placed starting at the maximum of the last segment's range.
		private int PackDescending(double[] arr, double factor, bool check)
		{
			int last = segmentCount - 1;
			arr[last] = currentOrder[last].GetLocationRange().Maximum;
			for (int i = last - 1; i >= 0; i--)
			{
				EdgeSegmentCell segment = currentOrder[i];
				double delta = Math.Floor(GetMinDistance(segment, currentOrder[i + 1]) * factor);
				if (check && delta < 1)
				{
					return 3;
				}
				double position = Math.Min(arr[i + 1] - delta, segment.GetLocationRange().Maximum);
				if (position < segment.GetLocationRange().Minimum)
				{
					if (check)
					{
						return 0;
					}
					position = segment.GetLocationRange().Minimum;
				}
				arr[i] = position;
			}
			return factor != 1.0 ? 1 : 2;
		}
		//Returns the minimum distance required between 2 segments.
		private double GetMinDistance(EdgeSegmentCell first, EdgeSegmentCell second)
		{
			// The required gap is the larger of the two segments' own distances, raised to the
			// grid spacing when a grid is present.
			return Math.Max(grid != null ? grid.GetSpacing() : 0.0, Math.Max(first.GetWeight(), second.GetWeight()));
		}
		//Returns the number of violations in ascending or descending direction.
		private int CountViolations(double[] arr, bool ascending)
		{
			int viol = 0;
			double minDist = ascending ? arr[0] : arr[segmentCount - 1];
			// A position counts as a violation when it falls behind its predecessor or lies less
			// than one unit from it; positions that fall behind do not move the reference point.
			for (int i = ascending ? 1 : segmentCount - 2; ascending ? i < segmentCount : i >= 0; i += ascending ? 1 : -1)
			{
				double position = arr[i];
				if (ascending)
				{
					if (position < minDist)
					{
						viol++;
					}
					else
					{
						if (Math.Abs(position - minDist) < 1)
						{
							viol++;
						}
						minDist = position;
					}
				}
				else
				{
					if (position > minDist)
					{
						viol++;
					}
					else
					{
						if (Math.Abs(position - minDist) < 1)
						{
							viol++;
						}
						minDist = position;
					}
				}
			}
			return viol;
		}
	}
}
