/*
 * Places the parallel edge segments of one routing channel at coordinates across the channel. A
 * forward sweep (PlaceSegments calling PlaceSegment) walks the segments in the channel's list
 * order and keeps their locations in that order. Tier by tier it adds a spacing of 2.5 between
 * conflicting segments, then per-segment edge distances, then grid snapping, and ComputePlacement
 * keeps the strongest tier that works out. OptimizeOrder reorders the channel's segment list using
 * swap candidates gathered during the sweep, and keeps a reorder only when the new placement ranks
 * higher. AssignLocations turns a sweep into a lower and an upper bound for each segment, then
 * fixes segments one at a time, least slack first, tightening the bounds of the others as it goes.
 * The conflict graph and minimum-distance array are rebuilt by every ComputePlacement and read by
 * the mappings and bound helpers afterwards; PushBorderSegments is a separate static pass over
 * offsets already stored in the channel.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;
namespace W3
{
	/// <summary>
	/// Instances hold per-channel scratch state (the conflict graph, the distances, the two
	/// mappings and lastAtRangeMinimum) that each call overwrites, so calls on one instance must
	/// not overlap.
	/// </summary>
	internal sealed class SegmentLocationAssigner
	{
		/// <summary>
		/// Bits describing which constraints a placement met. PlaceSegment adds OrderRespected,
		/// MinimumDistanceRespected, EdgeDistanceRespected and GridRespected cumulatively in that
		/// order, so a higher bit implies the lower ones were met. Fixed is independent of the
		/// others, and Infeasible is combined with Fixed alone.
		/// </summary>
		[Flags]
		internal enum PlacementFlags : sbyte
		{
			Infeasible = (1 << 5),
			Fixed = (1 << 0),
			OrderRespected = (1 << 1),
			MinimumDistanceRespected = (1 << 2),
			EdgeDistanceRespected = (1 << 3),
			GridRespected = (1 << 4)
		}

		/// <summary>
		/// Outcome of one sweep: the placements by position, the constraint tier (Level), the sum
		/// of per-segment scores, and the swap candidates collected for segments that fell short of
		/// the sweep's tier.
		/// </summary>
		internal sealed class PlacementResult
		{
			internal readonly bool HasInfeasible;

			internal readonly int TotalScore;

			internal readonly int Level;

			internal readonly ArrayList<SegmentLocationAssigner.SwapCandidate> Candidates;

			internal readonly SegmentLocationAssigner.SegmentPlacement[] Placements;

			internal PlacementResult(SegmentLocationAssigner.SegmentPlacement[] placements, int level, int totalScore, bool hasInfeasible, ArrayList<SegmentLocationAssigner.SwapCandidate> candidates)
			{
				Placements = placements;
				TotalScore = totalScore;
				HasInfeasible = hasInfeasible;
				Candidates = candidates;
				Level = level;
			}

			/// <summary>
			/// Ranks results by tier first, then by total score, then by having fewer candidates.
			/// Equality on all three returns false, so OptimizeOrder accepts only strict
			/// improvements.
			/// </summary>
			public bool IsBetterThan(SegmentLocationAssigner.PlacementResult other)
			{
				if (this.Level > other.Level)
				{
					return true;
				}
				if (this.Level < other.Level)
				{
					return false;
				}
				if (this.TotalScore > other.TotalScore)
				{
					return true;
				}
				if (this.TotalScore < other.TotalScore)
				{
					return false;
				}
				return this.Candidates.Size() < other.Candidates.Size();
			}

			/// <summary>
			/// True when at least one candidate proposes a move; candidates whose two targets are
			/// both -1 do not count.
			/// </summary>
			public bool HasMoveCandidates()
			{
				for (int i = 0; i < this.Candidates.Size(); i++)
				{
					if (this.Candidates.Get(i).HasMove())
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Result of placing the segment at one position. Location, Flags and Score are set at
		/// creation. TrialLocation is scratch space that EvaluateRange overwrites while testing
		/// other orders, and it leaves Location untouched.
		/// </summary>
		internal sealed class SegmentPlacement
		{
			internal readonly double Location;

			internal readonly SegmentLocationAssigner.PlacementFlags Flags;

			internal readonly int Score;

			/// <summary>
			/// True when the segment's own range minimum, not the earlier segments, decided its
			/// location; FindSwapCandidate uses it to find where a run of order-chained segments
			/// begins.
			/// </summary>
			internal readonly bool AtRangeMinimum;

			internal double TrialLocation;

			internal SegmentPlacement(double location, SegmentLocationAssigner.PlacementFlags flags, bool atRangeMinimum, int score)
			{
				Location = location;
				Flags = flags;
				Score = score;
				AtRangeMinimum = atRangeMinimum;
			}

			/// <summary>
			/// Scores a flag set by its highest tier: -1000 for infeasible, 16 for grid, 15 for
			/// edge distance, 10 for minimum spacing and 0 for order only. Example: three segments
			/// that kept spacing but not edge distance give a sweep total of 30.
			/// </summary>
			public static int GetScore(SegmentLocationAssigner.PlacementFlags flags)
			{
				if (SegmentLocationAssigner.SegmentPlacement.IsInfeasible(flags))
				{
					return -1000;
				}
				if (SegmentLocationAssigner.SegmentPlacement.RespectsGrid(flags))
				{
					return 16;
				}
				if (SegmentLocationAssigner.SegmentPlacement.RespectsEdgeDistance(flags))
				{
					return 15;
				}
				if (SegmentLocationAssigner.SegmentPlacement.RespectsMinimumDistance(flags))
				{
					return 10;
				}
				return 0;
			}

			public bool IsInfeasible()
			{
				return SegmentLocationAssigner.SegmentPlacement.IsInfeasible(this.Flags);
			}

			public static bool IsInfeasible(SegmentLocationAssigner.PlacementFlags flags)
			{
				return (flags & SegmentLocationAssigner.PlacementFlags.Infeasible) != 0;
			}

			public bool IsFixed()
			{
				return (this.Flags & SegmentLocationAssigner.PlacementFlags.Fixed) != 0;
			}

			public bool RespectsOrder()
			{
				return (this.Flags & SegmentLocationAssigner.PlacementFlags.OrderRespected) != 0;
			}

			public bool RespectsMinimumDistance()
			{
				return SegmentLocationAssigner.SegmentPlacement.RespectsMinimumDistance(this.Flags);
			}

			public static bool RespectsMinimumDistance(SegmentLocationAssigner.PlacementFlags flags)
			{
				return (flags & SegmentLocationAssigner.PlacementFlags.MinimumDistanceRespected) != 0;
			}

			public bool RespectsEdgeDistance()
			{
				return SegmentLocationAssigner.SegmentPlacement.RespectsEdgeDistance(this.Flags);
			}

			public static bool RespectsEdgeDistance(SegmentLocationAssigner.PlacementFlags flags)
			{
				return (flags & SegmentLocationAssigner.PlacementFlags.EdgeDistanceRespected) != 0;
			}

			public bool RespectsGrid()
			{
				return SegmentLocationAssigner.SegmentPlacement.RespectsGrid(this.Flags);
			}

			public static bool RespectsGrid(SegmentLocationAssigner.PlacementFlags flags)
			{
				return (flags & SegmentLocationAssigner.PlacementFlags.GridRespected) != 0;
			}
		}

		/// <summary>
		/// Maps between positions in the sweep order and segment indices in the channel. This base
		/// class is the identity; SwappedOrderMapping overrides both methods to simulate moving one
		/// segment. Neighbour queries read the owner's current conflict graph.
		/// </summary>
		private class OrderMapping
		{
			private readonly SegmentLocationAssigner.IntList buffer;

			private readonly SegmentLocationAssigner owner;

			private SegmentLocationAssigner.ConflictGraph Graph
			{
				get
				{
					return this.owner.conflictGraph;
				}
			}

			public virtual int SegmentAt(int position)
			{
				return position;
			}

			public virtual int PositionOf(int segment)
			{
				return segment;
			}

			public SegmentLocationAssigner.IntList GetPredecessors(int position)
			{
				return this.CollectNeighbors(position, true);
			}

			public SegmentLocationAssigner.IntList GetSuccessors(int position)
			{
				return this.CollectNeighbors(position, false);
			}

			/// <summary>
			/// Returns, as segment indices, the conflict neighbours of the segment at position that
			/// lie on the requested side of it. Conflict edges run from the lower channel index to
			/// the higher, and under a swapped mapping either kind can land on either side, so both
			/// in-edges and out-edges are scanned. Returns null, not an empty list, when nothing
			/// matches; otherwise it returns the shared buffer, which the next call clears, so
			/// callers must finish reading it before querying again.
			/// </summary>
			private SegmentLocationAssigner.IntList CollectNeighbors(int position, bool before)
			{
				SegmentLocationAssigner.IntList result = null;
				int rowIndex = this.SegmentAt(position);
				Node node = this.Graph.GetNode(rowIndex);
				Edge edge = node.FirstInEdge;
				while (edge != null)
				{
					int source = edge.Source.rawIndex;
					int sourcePosition = this.PositionOf(source);
					if ((before && sourcePosition < position) || (!before && sourcePosition > position))
					{
						if (result == null)
						{
							result = this.buffer;
							result.Clear();
						}
						result.Add(source);
					}
					edge = edge.NextLinked;
				}
				edge = node.FirstOutEdge;
				while (edge != null)
				{
					int target = edge.Target.rawIndex;
					int targetPosition = this.PositionOf(target);
					if ((before && targetPosition < position) || (!before && targetPosition > position))
					{
						if (result == null)
						{
							result = this.buffer;
							result.Clear();
						}
						result.Add(target);
					}
					edge = edge.Next;
				}
				return result;
			}

			public OrderMapping(SegmentLocationAssigner owner)
			{
				this.owner = owner;
				// One buffer per mapping, sized for five neighbours per segment; IntList grows it
				// when that is exceeded.
				this.buffer = new SegmentLocationAssigner.IntList(this.owner.channel.SegmentCount() * 5);
			}
		}

		/// <summary>
		/// Minimal growable int list. Clear only resets Count, so old values remain in Items past
		/// Count.
		/// </summary>
		private sealed class IntList
		{
			internal int Count;

			internal int[] Items;

			internal IntList(int capacity)
			{
				Items = new int[capacity];
			}

			internal void Add(int value)
			{
				if (Count == Items.Length)
				{
					// Doubles the capacity on overflow; for example, a full list of 10 grows to
					// 20.
					int[] array = new int[Count * 2];
					Array.Copy(Items, 0, array, 0, Items.Length);
					Items = array;
				}
				Items[Count] = value;
				Count++;
			}

			internal void Clear()
			{
				Count = 0;
			}
		}

		/// <summary>
		/// Wraps a structure graph with one node per channel segment, looked up by channel index;
		/// the wrapper only adds edges.
		/// </summary>
		private sealed class ConflictGraph
		{
			private readonly LayoutGraph graph;

			private readonly Node[] nodes;

			public ConflictGraph(int nodeCount)
			{
				graph = LayoutGraph.CreateStructureGraph();
				nodes = new Node[nodeCount];
				for (int i = 0; i < nodeCount; i++)
				{
					nodes[i] = graph.CreateNode();
				}
			}

			public Node GetNode(int index)
			{
				return nodes[index];
			}

			public void AddEdge(Node source, Node target)
			{
				graph.CreateEdge(source, target);
			}
		}

		/// <summary>
		/// Simulates taking one segment out of the order and reinserting it elsewhere without
		/// touching the channel's list. Each Move rewrites both arrays completely, so only the most
		/// recent move is visible.
		/// </summary>
		private sealed class SwappedOrderMapping : SegmentLocationAssigner.OrderMapping
		{
			private readonly int[] segmentAt;

			private readonly int[] positionOf;

			private readonly SegmentLocationAssigner assigner;

			internal SwappedOrderMapping(SegmentLocationAssigner owner) : base(owner)
			{
				assigner = owner;
				segmentAt = new int[assigner.channel.SegmentCount()];
				positionOf = new int[assigner.channel.SegmentCount()];
			}

			/// <summary>
			/// For from different from to, fills segmentAt and positionOf as if segment from were
			/// removed and inserted at to, with the segments in between shifting by one. Example
			/// Move(5, 2): positions 2 to 5 hold segments 5, 2, 3, 4, and positionOf maps 5 to 2, 2
			/// to 3, 3 to 4 and 4 to 5; indices outside [2, 5] map to themselves.
			/// </summary>
			public void Move(int from, int to)
			{
				bool backwards = from > to;
				for (int i = 0; i < assigner.channel.SegmentCount(); i++)
				{
					if ((i < from && i < to) || (i > from && i > to))
					{
						segmentAt[i] = i;
						positionOf[i] = i;
					}
					else
					{
						if (i != from && i != to)
						{
							segmentAt[i] = (backwards ? (i - 1) : (i + 1));
							positionOf[i] = (backwards ? (i + 1) : (i - 1));
						}
					}
				}
				segmentAt[from] = (backwards ? (from - 1) : (from + 1));
				positionOf[from] = to;
				segmentAt[to] = from;
				positionOf[to] = (backwards ? (to + 1) : (to - 1));
			}

			public override int SegmentAt(int position)
			{
				return segmentAt[position];
			}

			public override int PositionOf(int segment)
			{
				return positionOf[segment];
			}
		}

		/// <summary>
		/// A proposal from FindSwapCandidate: move segment Index to TargetIndex, or move segment
		/// OtherIndex to OtherTargetIndex. A target of -1 means no improving move was found for
		/// that half.
		/// </summary>
		internal sealed class SwapCandidate
		{
			internal readonly int Index;

			internal readonly int TargetIndex;

			internal readonly int OtherIndex;

			internal readonly int OtherTargetIndex;

			internal SwapCandidate(int index, int targetIndex, int otherIndex, int otherTargetIndex)
			{
				Index = index;
				TargetIndex = targetIndex;
				OtherIndex = otherIndex;
				OtherTargetIndex = otherTargetIndex;
			}

			internal bool HasMove()
			{
				return this.TargetIndex != -1 || this.OtherTargetIndex != -1;
			}
		}

		/// <summary>
		/// Orders heap keys (segment indices) by their current slack. It reads the array live, so
		/// the heap must be told through DecreaseKey whenever a queued key's slack shrinks.
		/// </summary>
		private sealed class SlackComparer
		{
			public double[] Slack;

			internal int Compare(int first, int second)
			{
				double firstSlack = Slack[first];
				double secondSlack = Slack[second];
				if (firstSlack < secondSlack)
				{
					return -1;
				}
				if (firstSlack > secondSlack)
				{
					return 1;
				}
				return 0;
			}
		}

		private readonly Channel channel;

		/// <summary>
		/// Rebuilt by each BuildConflictGraph call; the mappings reach it through the owner, so it
		/// must exist before any neighbour query.
		/// </summary>
		private SegmentLocationAssigner.ConflictGraph conflictGraph;

		private readonly bool vertical;

		private readonly PathSearchConfiguration configuration;

		private readonly fWp4 routingGrid;

		/// <summary>
		/// Per-segment edge distance, filled from segment weights by InitMinimumDistances.
		/// </summary>
		private double[] minimumDistances;

		private readonly SegmentLocationAssigner.OrderMapping identityMapping;

		private readonly SegmentLocationAssigner.SwappedOrderMapping swappedMapping;

		/// <summary>
		/// When set, ComputePreferredLocation reserves half a spacing step at each open end of a
		/// free run.
		/// </summary>
		private bool useBorderMargins = true;

		private readonly LayoutAbortController abortController;

		/// <summary>
		/// Side result of the last StorePlacement call, including calls that store nothing;
		/// FindSwapCandidate reads it right after a probe.
		/// </summary>
		private bool lastAtRangeMinimum = false;

		internal SegmentLocationAssigner(Channel channel, PathSearchConfiguration configuration)
		{
			this.channel = channel;
			this.configuration = configuration;
			this.vertical = channel.IsVertical();
			this.routingGrid = configuration.EdgeRouter.Grid;
			this.identityMapping = new SegmentLocationAssigner.OrderMapping(this);
			this.swappedMapping = new SegmentLocationAssigner.SwappedOrderMapping(this);
			this.abortController = configuration.Graph.Context.LayoutAbortController;
		}

		public bool UseBorderMargins
		{
			get
			{
				return this.useBorderMargins;
			}
			set
			{
				this.useBorderMargins = value;
			}
		}

		public SegmentLocationAssigner.PlacementResult OptimizeOrder()
		{
			ArrayList<EdgeSegmentCell> segments = this.channel.GetSegments();
			// Placement for the starting order. With false, ComputePlacement returns the highest
			// tier reached even if it is infeasible, so the candidates come from that tier.
			SegmentLocationAssigner.PlacementResult best = this.ComputePlacement(false);
			bool improved = true;
			// Each round accepts at most one move and then recomputes. The loop stops when a round
			// accepts nothing, when no candidate proposes a move, or when the abort controller or
			// the time budget says to stop.
			while (best.HasMoveCandidates() && improved)
			{
				if (abortController.Check() || configuration.RemainingTime == TimeSpan.Zero)
				{
					break;
				}
				improved = false;
				ArrayList<SegmentLocationAssigner.SwapCandidate> candidates = best.Candidates;
				// Skips leading candidates whose two targets are both -1; candidate becomes null
				// when the list runs out.
				SegmentLocationAssigner.SwapCandidate candidate = candidates.Get(0);
				int next = 1;
				while (candidate != null && !candidate.HasMove())
				{
					if (next >= candidates.Size())
					{
						candidate = null;
						continue;
					}
					candidate = candidates.Get(next++);
				}
				int attempts = 0;
				while (candidate != null)
				{
					// Checks for abort and remaining time on every second attempt, since each
					// attempt costs a full ComputePlacement.
					if ((++attempts) % 2 == 0 && (abortController.Check() || configuration.RemainingTime == TimeSpan.Zero))
					{
						break;
					}
					int from = 0;
					int to = 0;
					// The second half of a candidate is used when it has a target. Otherwise the
					// first half is used, whose TargetIndex is not -1 because HasMove held.
					if (candidate.OtherTargetIndex < 0)
					{
						from = candidate.Index;
						to = candidate.TargetIndex;
					}
					else if (candidate.OtherIndex < candidate.OtherTargetIndex)
					{
						from = candidate.OtherIndex;
						to = candidate.OtherTargetIndex;
					}
					// The move is applied to the channel's own segment list so that
					// ComputePlacement sees it. from and to are positions in the order that best
					// was computed from.
					EdgeSegmentCell moved = segments.TakeAt(from);
					segments.v3w(to, moved);
					// The move is kept only when the result is strictly better; breaking here
					// starts a new round with the new best's candidates.
					SegmentLocationAssigner.PlacementResult result = this.ComputePlacement(false);
					if (result.IsBetterThan(best))
					{
						best = result;
						improved = true;
						break;
					}
					// Undoes the move by taking the segment back out at to and reinserting it at
					// from, which restores the order that best describes.
					EdgeSegmentCell restored = segments.TakeAt(to);
					segments.v3w(from, restored);
					candidate = next < candidates.Size() ? candidates.Get(next++) : null;
					while (candidate != null && !candidate.HasMove())
					{
						candidate = next < candidates.Size() ? candidates.Get(next++) : null;
					}
				}
			}
			return best;
		}

		private SegmentLocationAssigner.PlacementResult ComputePlacement(bool preferFeasible)
		{
			// Rebuilt on each call; the mappings and the bound helpers read both of them
			// afterwards.
			this.BuildConflictGraph();
			this.InitMinimumDistances();
			SegmentLocationAssigner.PlacementResult ordered = this.PlaceSegments(null, false, false);
			// At level 0 only infeasible placements produce candidates, so a non-empty list means
			// the order alone cannot be kept and no higher tier is tried.
			if (ordered.Candidates.Size() != 0)
			{
				return ordered;
			}
			// Escalation past a tier depends only on HasInfeasible, so segments that missed
			// spacing at this tier do not stop the next one from running.
			SegmentLocationAssigner.PlacementResult spaced = this.PlaceSegments(null, false, true);
			if (spaced.HasInfeasible)
			{
				// With preferFeasible the last tier without infeasible placements is returned;
				// otherwise the failing, higher-level result is returned, which IsBetterThan ranks
				// above it.
				if (!preferFeasible)
				{
					return spaced;
				}
				return ordered;
			}
			else
			{
				SegmentLocationAssigner.PlacementResult distanced = this.PlaceSegments(null, true, true);
				if (this.routingGrid == null || distanced.HasInfeasible)
				{
					if (preferFeasible && distanced.HasInfeasible)
					{
						return spaced;
					}
					return distanced;
				}
				else
				{
					// The grid tier runs only when a routing grid exists and the edge-distance
					// tier had no infeasible placement.
					SegmentLocationAssigner.PlacementResult gridded = this.PlaceSegments(this.routingGrid, true, true);
					if (preferFeasible && gridded.HasInfeasible)
					{
						return distanced;
					}
					return gridded;
				}
			}
		}

		private SegmentLocationAssigner.PlacementResult PlaceSegments(fWp4 grid, bool useEdgeDistances, bool useMinimumDistance)
		{
			// One forward sweep in channel order under the identity mapping; each placement is
			// stored before the next segment reads it as its predecessor.
			SegmentLocationAssigner.SegmentPlacement[] placements = new SegmentLocationAssigner.SegmentPlacement[this.channel.SegmentCount()];
			int totalScore = 0;
			bool hasInfeasible = false;
			ArrayList<SegmentLocationAssigner.SwapCandidate> candidates = new ArrayList<SegmentLocationAssigner.SwapCandidate>();
			for (int i = 0; i < this.channel.SegmentCount(); i++)
			{
				this.abortController.Check();
				int score = this.PlaceSegment(i, placements, true, false, grid, useEdgeDistances, useMinimumDistance, this.identityMapping);
				totalScore += score;
				if (placements[i].IsInfeasible())
				{
					hasInfeasible = true;
				}
				// Candidates are searched right after placing i, while placements 0 to i are final
				// and the later entries are still empty.
				if (this.NeedsImprovement(placements[i], grid, useEdgeDistances, useMinimumDistance))
				{
					candidates.Append(this.FindSwapCandidate(i, placements, grid, useEdgeDistances, useMinimumDistance, score));
				}
			}
			// Result level ranks how many constraint tiers were enforced: 0 order only, 1 minimum
			// spacing, 2 spacing and edge distances without a grid, 3 spacing, edge distances and
			// grid. IsBetterThan compares level first, so a level-3 result beats a level-2 one
			// with the same score.
			int level = useMinimumDistance ? (!useEdgeDistances ? 1 : (grid != null ? 3 : 2)) : 0;
			return new SegmentLocationAssigner.PlacementResult(placements, level, totalScore, hasInfeasible, candidates);
		}

		private bool NeedsImprovement(SegmentLocationAssigner.SegmentPlacement placement, fWp4 grid, bool useEdgeDistances, bool useMinimumDistance)
		{
			if (placement.IsInfeasible())
			{
				return true;
			}
			// A placement is good enough when it met the highest tier this sweep asked for: order
			// at level 0, spacing at level 1, edge distance at level 2, and grid at level 3. At
			// level 3 a fixed segment needs only edge distance, since PlaceSegment never snaps
			// fixed segments to the grid.
			if (placement.RespectsGrid() || (placement.RespectsEdgeDistance() && (grid == null || placement.IsFixed())) || (placement.RespectsMinimumDistance() && !useEdgeDistances) || (placement.RespectsOrder() && !useMinimumDistance))
			{
				return false;
			}
			return true;
		}

		private SegmentLocationAssigner.SwapCandidate FindSwapCandidate(int index, SegmentLocationAssigner.SegmentPlacement[] placements, fWp4 grid, bool useEdgeDistances, bool useMinimumDistance, int score)
		{
			// Finds the earliest placed segment already at or beyond this segment's range maximum,
			// the first spot where moving index in front could help. Without one, the search
			// starts at index itself.
			zaldaNia.Layout.Router.Interval range = this.channel.GetSegment(index).GetLocationRange();
			int start = index;
			for (int j = 0; j < index; j++)
			{
				if (placements[j].Location >= range.Maximum)
				{
					start = j;
					break;
				}
			}
			int lower = 0;
			int position = start;
			// Walks left, probing segment index at each position with store false so that nothing
			// is written. The first position whose probe beats the current score sets lower.
			while (position >= 1)
			{
				this.swappedMapping.Move(index, position);
				if (this.PlaceSegment(position, placements, false, false, grid, useEdgeDistances, useMinimumDistance, this.swappedMapping) > score)
				{
					lower = position;
					// lastAtRangeMinimum comes from the probe just made. If the probed segment
					// settled at its own minimum, nothing earlier pushes it, so the search stops
					// here.
					if (this.lastAtRangeMinimum)
					{
						break;
					}
					// Otherwise extends lower leftward to the nearest segment resting at its own
					// range minimum, or to 0. That marks the start of the run of order-chained
					// segments that could push this one.
					for (int k = position - 1; k >= 0; k--)
					{
						lower = k;
						if (placements[k].AtRangeMinimum)
						{
							break;
						}
					}
					break;
				}
				position--;
			}
			// If no probe improved, lower and position are both 0 here. This loop finds the first
			// target in [lower, position] where moving index there makes positions target to index
			// score higher than in the current order; the target is -1 when none does.
			int target = lower;
			while (target <= position)
			{
				this.abortController.Check();
				this.swappedMapping.Move(index, target);
				if (this.EvaluateRange(placements, target, index, grid, useEdgeDistances, useMinimumDistance, this.swappedMapping) > this.EvaluateRange(placements, target, index, grid, useEdgeDistances, useMinimumDistance, this.identityMapping))
				{
					break;
				}
				target++;
			}
			if (target > position)
			{
				target = -1;
			}
			// Second half of the proposal: tries moving the segment at lower forward to each later
			// position up to index, comparing with the current score of that same range.
			int baseScore = this.EvaluateRange(placements, lower, index, grid, useEdgeDistances, useMinimumDistance, this.identityMapping);
			int otherTarget = lower + 1;
			while (otherTarget <= index)
			{
				this.swappedMapping.Move(lower, otherTarget);
				if (this.EvaluateRange(placements, lower, index, grid, useEdgeDistances, useMinimumDistance, this.swappedMapping) > baseScore)
				{
					break;
				}
				otherTarget++;
			}
			if (otherTarget > index)
			{
				otherTarget = -1;
			}
			return new SegmentLocationAssigner.SwapCandidate(index, target, lower, otherTarget);
		}

		private int EvaluateRange(SegmentLocationAssigner.SegmentPlacement[] placements, int from, int to, fWp4 grid, bool useEdgeDistances, bool useMinimumDistance, SegmentLocationAssigner.OrderMapping mapping)
		{
			// Positions before from keep their stored locations as trial values, so the re-placed
			// range starts from the real prefix.
			for (int i = 0; i < from; i++)
			{
				placements[i].TrialLocation = placements[i].Location;
			}
			int total = 0;
			// Re-places from through to with store and trial both true, so only TrialLocation is
			// written and the stored placements survive for the comparison.
			for (int j = from; j <= to; j++)
			{
				total += this.PlaceSegment(j, placements, true, true, grid, useEdgeDistances, useMinimumDistance, mapping);
			}
			return total;
		}

		private int PlaceSegment(int position, SegmentLocationAssigner.SegmentPlacement[] placements, bool store, bool trial, fWp4 activeGrid, bool useEdgeDistances, bool useMinimumDistance, SegmentLocationAssigner.OrderMapping mapping)
		{
			// position is a slot in the current, possibly simulated, order; segmentIndex is the
			// channel segment that occupies it.
			int segmentIndex = mapping.SegmentAt(position);
			EdgeSegmentCell segment = this.channel.GetSegment(segmentIndex);
			bool isFixed = SegmentLocationAssigner.IsFixed(segment);
			SegmentLocationAssigner.PlacementFlags flags = isFixed ? SegmentLocationAssigner.PlacementFlags.Fixed : 0;
			// Required gap for this segment: its weight when edge distances are used, a flat 2.5
			// for spacing alone, and 0 otherwise.
			double distance = useEdgeDistances ? this.minimumDistances[segmentIndex] : (useMinimumDistance ? 2.5 : 0.0);
			double minimum = segment.GetLocationRange().Minimum;
			double maximum = segment.GetLocationRange().Maximum;
			// The previous slot's location is a floor that keeps locations in order along the
			// sequence; the first slot has no floor.
			double previous = (position > 0) ? (trial ? placements[position - 1].TrialLocation : placements[position - 1].Location) : double.MinValue;
			// Even the order cannot be kept. A fixed segment within 1e-6 of the floor counts as
			// ordered and sits at its maximum; any other is marked infeasible and left at the
			// floor. For example, maximum 20 and previous 22 give Infeasible at 22, scoring -1000.
			if (previous > maximum)
			{
				SegmentLocationAssigner.PlacementFlags resultFlags;
				double resultLocation;
				if (isFixed && previous < maximum + 1E-06)
				{
					resultFlags = (flags | SegmentLocationAssigner.PlacementFlags.OrderRespected);
					resultLocation = maximum;
				}
				else
				{
					resultFlags = (flags | SegmentLocationAssigner.PlacementFlags.Infeasible);
					resultLocation = previous;
				}
				return this.StorePlacement(position, placements, store, trial, resultFlags, resultLocation, false);
			}
			flags |= SegmentLocationAssigner.PlacementFlags.OrderRespected;
			// Level 0: the segment sits at the floor or at its range minimum, whichever is higher,
			// and atMinimum records that the minimum decided.
			if (!useMinimumDistance)
			{
				bool atMinimum = minimum > previous;
				double orderedLocation = atMinimum ? minimum : previous;
				return this.StorePlacement(position, placements, store, trial, flags, orderedLocation, atMinimum);
			}
			// fallback is the best location proven so far; it is used whenever a higher tier does
			// not fit, so later segments see it as their floor.
			double fallback = Math.Max(previous, minimum);
			double lastNeighbor = -1.7976931348623157E+308;
			double requiredByDistance = -1.7976931348623157E+308;
			// Only conflict neighbours earlier in the order constrain spacing. The list is the
			// shared buffer and is read completely before any other neighbour query.
			SegmentLocationAssigner.IntList neighbors = mapping.GetPredecessors(position);
			if (neighbors != null && neighbors.Count > 0)
			{
				for (int j = 0; j < neighbors.Count; j++)
				{
					int neighbor = neighbors.Items[j];
					int neighborPosition = mapping.PositionOf(neighbor);
					// A missing placement counts as location 0.
					double neighborLocation = (placements[neighborPosition] != null) ? (trial ? placements[neighborPosition].TrialLocation : placements[neighborPosition].Location) : 0.0;
					if (neighborLocation > lastNeighbor)
					{
						lastNeighbor = neighborLocation;
					}
					double neighborDistance = useEdgeDistances ? this.minimumDistances[neighbor] : (useMinimumDistance ? 2.5 : 0.0);
					// The gap for a pair is the larger of the two segments' distances;
					// requiredByDistance keeps the strictest requirement over all neighbours.
					double required = neighborLocation + Math.Max(neighborDistance, distance);
					if (required > requiredByDistance)
					{
						requiredByDistance = required;
					}
				}
			}
			// Spacing uses a flat 2.5 above the furthest neighbour. With no neighbours,
			// lastNeighbor stays near -MaxValue and spaced equals the floor.
			double spaced = Math.Max(previous, lastNeighbor + 2.5);
			// If spacing does not fit, the ordered location is kept with OrderRespected only,
			// scoring 0.
			if (spaced > maximum)
			{
				return this.StorePlacement(position, placements, store, trial, flags, fallback, false);
			}
			flags |= SegmentLocationAssigner.PlacementFlags.MinimumDistanceRespected;
			if (!useEdgeDistances)
			{
				double spacedLocation = Math.Max(minimum, spaced);
				bool spacedAtMinimum = minimum > spaced;
				return this.StorePlacement(position, placements, store, trial, flags, spacedLocation, spacedAtMinimum);
			}
			fallback = Math.Max(spaced, fallback);
			// Example: range [10, 30], floor 12, one neighbour at 14 with weight 5, own weight 3.
			// spaced is 16.5 and requiredByDistance is 14 + 5 = 19, so the segment goes to 19 with
			// score 15; had 19 exceeded the maximum, it would stay at 16.5 with score 10.
			double distanced = Math.Max(previous, requiredByDistance);
			if (distanced > maximum)
			{
				return this.StorePlacement(position, placements, store, trial, flags, fallback, false);
			}
			bool distancedAtMinimum = minimum > distanced;
			flags |= SegmentLocationAssigner.PlacementFlags.EdgeDistanceRespected;
			// Fixed segments, and sweeps without a grid, stop at the edge-distance tier.
			if (activeGrid == null || isFixed)
			{
				double distancedLocation = distancedAtMinimum ? minimum : distanced;
				return this.StorePlacement(position, placements, store, trial, flags, distancedLocation, distancedAtMinimum);
			}
			fallback = Math.Max(distanced, fallback);
			// Snaps fallback using an interval that starts at fallback and is unbounded above.
			double gridLocation = activeGrid.Snap(fallback, new zaldaNia.Layout.Router.Interval(fallback, double.MaxValue), this.vertical);
			// If the snapped value exceeds the range maximum, the unsnapped location is kept with
			// score 15.
			if (gridLocation > maximum)
			{
				return this.StorePlacement(position, placements, store, trial, flags, fallback, distancedAtMinimum);
			}
			flags |= SegmentLocationAssigner.PlacementFlags.GridRespected;
			return this.StorePlacement(position, placements, store, trial, flags, gridLocation, distancedAtMinimum);
		}

		private int StorePlacement(int position, SegmentLocationAssigner.SegmentPlacement[] placements, bool store, bool trial, SegmentLocationAssigner.PlacementFlags flags, double location, bool atRangeMinimum)
		{
			// The score comes from the flags alone. With store false nothing is written, which
			// lets FindSwapCandidate probe a position. With trial true only the TrialLocation of
			// the existing placement changes, so that placement must already exist.
			int score = SegmentLocationAssigner.SegmentPlacement.GetScore(flags);
			if (store)
			{
				if (trial)
				{
					placements[position].TrialLocation = location;
				}
				else
				{
					placements[position] = new SegmentLocationAssigner.SegmentPlacement(location, flags, atRangeMinimum, score);
				}
			}
			// Set on every call, whether or not anything is stored, for FindSwapCandidate's probe.
			this.lastAtRangeMinimum = atRangeMinimum;
			return score;
		}

		private void BuildConflictGraph()
		{
			// Checks each segment against every earlier one, so the cost is quadratic in the
			// segment count. Edges run from the lower index j to the higher index i, which
			// CollectNeighbors and the depth pass in ComputePreferredLocation rely on.
			this.conflictGraph = new SegmentLocationAssigner.ConflictGraph(this.channel.SegmentCount());
			zaldaNia.Layout.Router.Interval[] extents = new zaldaNia.Layout.Router.Interval[this.channel.SegmentCount()];
			for (int i = 0; i < this.channel.SegmentCount(); i++)
			{
				EdgeSegmentCell segment = this.channel.GetSegment(i);
				zaldaNia.Layout.Router.Interval extent = segment.GetMaxExtension();
				extents[i] = extent;
				Node node = this.conflictGraph.GetNode(i);
				for (int j = 0; j < i; j++)
				{
					// Two segments conflict when their extents along the channel come within 2.5
					// of each other. Pairs where both report IsFixed are skipped, so two of those may
					// share a location.
					if (extent.DistanceTo(extents[j]) < 2.5)
					{
						if (!segment.IsFixed() || !this.channel.GetSegment(j).IsFixed())
						{
							Node other = this.conflictGraph.GetNode(j);
							this.conflictGraph.AddEdge(other, node);
						}
					}
				}
			}
		}

		public void AssignLocations()
		{
			// preferFeasible makes ComputePlacement fall back to the last tier without infeasible
			// placements whenever a higher tier fails.
			SegmentLocationAssigner.PlacementResult placement = this.ComputePlacement(true);
			this.abortController.Check();
			// Lower bounds are the sweep's locations, the smallest positions the forward pass
			// found; the upper bounds come from a backward pass that mirrors it.
			double[] lower = this.GetLowerBounds(placement);
			double[] upper = this.GetUpperBounds(placement);
			double[] slack = new double[this.channel.SegmentCount()];
			for (int i = 0; i < this.channel.SegmentCount(); i++)
			{
				// A negative width within 1e-6 is treated as rounding and collapses to the lower
				// bound. A larger negative width means the bounds disagree, and the segment falls
				// back to its whole location range.
				double width = upper[i] - lower[i];
				if (width < 0.0)
				{
					if (-width < 1E-06)
					{
						upper[i] = lower[i];
						width = 0.0;
					}
					else
					{
						zaldaNia.Layout.Router.Interval range = this.channel.GetSegment(i).GetLocationRange();
						lower[i] = range.Minimum;
						upper[i] = range.Maximum;
						width = upper[i] - lower[i];
					}
				}
				slack[i] = Math.Max(0.0, width);
			}
			this.abortController.Check();
			IndexedHeap<int, EdgeSegmentCell>.HeapNode[] entries = new IndexedHeap<int, EdgeSegmentCell>.HeapNode[this.channel.SegmentCount()];
			// The heap is keyed by channel index and ordered by slack, so the most constrained
			// segment is fixed first.
			IndexedHeap<int, EdgeSegmentCell> queue = this.CreateQueue(slack, entries);
			while (!queue.Empty)
			{
				IndexedHeap<int, EdgeSegmentCell>.HeapNode entry = queue.Min();
				queue.Remove(entry);
				int index = entry.GetKey();
				// Clearing the entry marks the segment as done, so the bound updates below no
				// longer touch its heap node.
				entries[index] = null;
				double preferred = this.ComputePreferredLocation(index, lower, upper, slack);
				EdgeSegmentCell segment = this.channel.GetSegment(index);
				// AdjustLocation clamps the preferred point to the bounds and the edge distances.
				// A result more than 1e-6 outside the segment's own range is replaced by the range
				// centre.
				double location = this.AdjustLocation(index, preferred, lower, upper, placement);
				zaldaNia.Layout.Router.Interval segmentRange = segment.GetLocationRange();
				if (segmentRange.Minimum > location + 1E-06 || segmentRange.Maximum + 1E-06 < location)
				{
					location = segmentRange.Center;
				}
				this.channel.SetSegmentOffset(segment, location);
				// The chosen segment's bounds collapse to its location with slack 0, so later
				// steps treat it as a fixed wall.
				lower[index] = upper[index] = location;
				slack[index] = 0.0;
				// Upper bounds of earlier segments are recomputed from scratch on a copy, starting
				// next to the segment just placed, and only values that tighten the current bound
				// are adopted. Each tightened entry still queued is re-sifted because its slack
				// shrank.
				double[] newUpper = new double[this.channel.SegmentCount()];
				for (int j = 0; j < this.channel.SegmentCount(); j++)
				{
					newUpper[j] = upper[j];
				}
				if (index > 0)
				{
					this.PropagateUpperBounds(newUpper, index - 1, placement);
					for (int k = 0; k < index; k++)
					{
						if (newUpper[k] < upper[k])
						{
							upper[k] = newUpper[k];
							slack[k] = upper[k] - lower[k];
							if (entries[k] != null)
							{
								queue.DecreaseKey(entries[k], k);
							}
						}
					}
				}
				// Does the same for later segments with lower bounds, moving forward from index +
				// 1; a higher lower bound also shrinks slack, hence the DecreaseKey call.
				double[] newLower = new double[this.channel.SegmentCount()];
				for (int l = 0; l < this.channel.SegmentCount(); l++)
				{
					newLower[l] = lower[l];
				}
				if (index < this.channel.SegmentCount() - 1)
				{
					this.PropagateLowerBounds(newLower, index + 1, placement);
					for (int m = index + 1; m < this.channel.SegmentCount(); m++)
					{
						if (newLower[m] > lower[m])
						{
							lower[m] = newLower[m];
							slack[m] = upper[m] - lower[m];
							if (entries[m] != null)
							{
								queue.DecreaseKey(entries[m], m);
							}
						}
					}
				}
			}
		}

		private void InitMinimumDistances()
		{
			// Each segment's weight serves as its edge distance in the sweep and in the bound
			// helpers.
			this.minimumDistances = new double[this.channel.SegmentCount()];
			for (int i = 0; i < this.channel.SegmentCount(); i++)
			{
				this.minimumDistances[i] = this.channel.GetSegment(i).GetWeight();
			}
		}

		private static bool IsFixed(EdgeSegmentCell segment)
		{
			// Prefixed segments count as fixed for placement, while BuildConflictGraph tests only
			// segment.IsFixed().
			return segment.IsFixed() || segment.IsPreFixed();
		}

		private double[] GetLowerBounds(SegmentLocationAssigner.PlacementResult placement)
		{
			double[] bounds = new double[this.channel.SegmentCount()];
			for (int i = 0; i < this.channel.SegmentCount(); i++)
			{
				bounds[i] = placement.Placements[i].Location;
			}
			return bounds;
		}

		private double[] GetUpperBounds(SegmentLocationAssigner.PlacementResult placement)
		{
			double[] bounds = new double[this.channel.SegmentCount()];
			// Starts from the last position. bounds starts as zeros, but each entry is written
			// before it is read, because position i reads only i + 1.
			this.PropagateUpperBounds(bounds, bounds.Length - 1, placement);
			return bounds;
		}

		private void PropagateUpperBounds(double[] bounds, int from, SegmentLocationAssigner.PlacementResult placement)
		{
			// Works right to left. A non-fixed segment may go no higher than the next segment in
			// order, than the edge distances to conflicting later segments allow, or than its
			// range maximum; if it was grid-aligned in the sweep, the result is snapped within an
			// interval ending at that bound. Example: next bound 40 and a later conflicting
			// neighbour at 40 with distance 6 give 34. Fixed segments take their range maximum and
			// do not inherit a bound from the right.
			for (int i = from; i >= 0; i--)
			{
				SegmentLocationAssigner.SegmentPlacement segmentPlacement = placement.Placements[i];
				if (segmentPlacement.IsFixed())
				{
					bounds[i] = this.channel.GetSegment(i).GetLocationRange().Maximum;
				}
				else
				{
					double bound = 1.7976931348623157E+308;
					if (i < this.channel.SegmentCount() - 1)
					{
						bound = bounds[i + 1];
						bound = this.ApplySuccessorDistances(i, bound, bounds, placement);
					}
					bound = Math.Min(bound, this.channel.GetSegment(i).GetLocationRange().Maximum);
					if (segmentPlacement.RespectsGrid())
					{
						bound = this.routingGrid.Snap(bound, new zaldaNia.Layout.Router.Interval(-1.7976931348623157E+308, bound), this.vertical);
					}
					bounds[i] = bound;
				}
			}
		}

		private void PropagateLowerBounds(double[] bounds, int from, SegmentLocationAssigner.PlacementResult placement)
		{
			// Mirror of PropagateUpperBounds, left to right: at least the previous segment's
			// bound, the edge distances to conflicting earlier segments and the range minimum,
			// snapped within an interval starting at the bound when grid-aligned. Fixed segments
			// take their range minimum.
			for (int i = from; i < this.channel.SegmentCount(); i++)
			{
				SegmentLocationAssigner.SegmentPlacement segmentPlacement = placement.Placements[i];
				if (segmentPlacement.IsFixed())
				{
					bounds[i] = this.channel.GetSegment(i).GetLocationRange().Minimum;
				}
				else
				{
					double bound = -1.7976931348623157E+308;
					if (i > 0)
					{
						bound = bounds[i - 1];
						bound = this.ApplyPredecessorDistances(i, bound, bounds, placement);
					}
					bound = Math.Max(bound, this.channel.GetSegment(i).GetLocationRange().Minimum);
					if (segmentPlacement.RespectsGrid())
					{
						bound = this.routingGrid.Snap(bound, new zaldaNia.Layout.Router.Interval(bound, double.MaxValue), this.vertical);
					}
					bounds[i] = bound;
				}
			}
		}

		private double ApplyPredecessorDistances(int index, double bound, double[] locations, SegmentLocationAssigner.PlacementResult placement)
		{
			// A pair's edge distance applies when the later segment of the pair respected edge
			// distance in the sweep. Here that later segment is index itself;
			// ApplySuccessorDistances checks the later neighbour instead.
			if (!placement.Placements[index].RespectsEdgeDistance())
			{
				return bound;
			}
			double distance = this.minimumDistances[index];
			// Uses the identity mapping, so neighbour indices are also positions and index into
			// locations directly.
			SegmentLocationAssigner.IntList predecessors = this.identityMapping.GetPredecessors(index);
			if (predecessors == null)
			{
				return bound;
			}
			for (int i = 0; i < predecessors.Count; i++)
			{
				int neighbor = predecessors.Items[i];
				// Example: a neighbour at 14 with distance 5, and own distance 3, require a
				// location of at least 19.
				double required = locations[neighbor] + Math.Max(distance, this.minimumDistances[neighbor]);
				bound = Math.Max(bound, required);
			}
			return bound;
		}

		private double ApplySuccessorDistances(int index, double bound, double[] locations, SegmentLocationAssigner.PlacementResult placement)
		{
			double distance = this.minimumDistances[index];
			SegmentLocationAssigner.IntList successors = this.identityMapping.GetSuccessors(index);
			if (successors == null)
			{
				return bound;
			}
			for (int i = 0; i < successors.Count; i++)
			{
				int neighbor = successors.Items[i];
				// Each later neighbour that kept edge distance caps the bound at its location
				// minus the larger of the two distances.
				if (placement.Placements[neighbor].RespectsEdgeDistance())
				{
					double allowed = locations[neighbor] - Math.Max(distance, this.minimumDistances[neighbor]);
					bound = Math.Min(bound, allowed);
				}
			}
			return bound;
		}

		private IndexedHeap<int, EdgeSegmentCell> CreateQueue(double[] slack, IndexedHeap<int, EdgeSegmentCell>.HeapNode[] entries)
		{
			SegmentLocationAssigner.SlackComparer comparer = new SegmentLocationAssigner.SlackComparer();
			comparer.Slack = slack;
			// The heap compares keys through SlackComparer, so its order follows the live slack
			// array passed in.
			IndexedHeap<int, EdgeSegmentCell> queue = new IndexedHeap<int, EdgeSegmentCell>(this.channel.SegmentCount(), IEnumerableExtensions.CreateComparer<int>(new Comparison<int>(comparer.Compare)));
			for (int i = 0; i < this.channel.SegmentCount(); i++)
			{
				entries[i] = queue.Insert(i, this.channel.GetSegment(i));
			}
			return queue;
		}

		private double ComputePreferredLocation(int index, double[] lower, double[] upper, double[] slack)
		{
			// Finds the free run around index by scanning outward in both directions. Each scan
			// stops at the first segment with no slack, placed or fully pinned, and that segment's
			// bound becomes the run's end. If a scan reaches the channel border, that end is open
			// and takes the outermost segment's bound.
			double start = lower[index];
			int startIndex = index;
			int i = index - 1;
			for (; i >= 0; i--)
			{
				start = lower[i];
				startIndex = i;
				if (!(slack[i] > 1E-06))
				{
					break;
				}
			}
			bool openStart = i == -1;
			double end = upper[index];
			int endIndex = index;
			int j = index + 1;
			for (; j < this.channel.SegmentCount(); j++)
			{
				end = upper[j];
				endIndex = j;
				if (!(slack[j] > 1E-06))
				{
					break;
				}
			}
			bool openEnd = j == this.channel.SegmentCount();
			// depths counts conflict layers within the run. Each segment goes one layer deeper
			// than any conflicting earlier segment inside the run, and no shallower than the
			// segment before it, so depths never fall along the run.
			int[] depths = new int[this.channel.SegmentCount()];
			for (int k = startIndex; k <= endIndex; k++)
			{
				for (Edge edge = this.conflictGraph.GetNode(k).FirstInEdge; edge != null; edge = edge.NextLinked)
				{
					int source = edge.Source.rawIndex;
					if (source >= startIndex)
					{
						depths[k] = Math.Max(depths[k], depths[source] + 1);
					}
				}
				if (k > 0)
				{
					depths[k] = Math.Max(depths[k], depths[k - 1]);
				}
			}
			double span = end - start;
			double levels = depths[endIndex];
			double level = depths[index];
			// Open ends get half a step of margin: levels grows by 0.5 for each open end, and the
			// segment's level moves by 0.5 for an open start.
			if (this.UseBorderMargins)
			{
				levels += (openStart ? 0.5 : 0.0);
				levels += (openEnd ? 0.5 : 0.0);
				level += (openStart ? 0.5 : 0.0);
			}
			double result;
			// With no layers the segment takes the run's midpoint; otherwise the span is split
			// evenly by levels. Example: start 0, end 30, three layers and both ends closed put a
			// depth-1 segment at 10; with both ends open, levels is 4 and level is 1.5, giving
			// 11.25.
			if (levels == 0.0)
			{
				result = start + span / 2.0;
			}
			else
			{
				double step = span / levels;
				result = start + step * level;
			}
			return result;
		}

		private double AdjustLocation(int index, double preferred, double[] lower, double[] upper, SegmentLocationAssigner.PlacementResult placement)
		{
			SegmentLocationAssigner.SegmentPlacement segmentPlacement = placement.Placements[index];
			zaldaNia.Layout.Router.Interval range = new zaldaNia.Layout.Router.Interval(lower[index], upper[index]);
			// A segment that was grid-aligned in the sweep is snapped inside its bounds and skips
			// the distance checks.
			if (segmentPlacement.RespectsGrid())
			{
				return this.routingGrid.Snap(preferred, range, this.vertical);
			}
			double location = range.GetClosest(preferred);
			// Predecessors are read from lower and successors from upper. For placed segments the
			// two are equal; for others they give the weakest requirement still possible.
			double minimum = this.ApplyPredecessorDistances(index, range.Minimum, lower, placement);
			double maximum = this.ApplySuccessorDistances(index, range.Maximum, upper, placement);
			// If the distance limits cross, they are ignored and the location clamped to the
			// bounds stands.
			if (maximum >= minimum)
			{
				range = new zaldaNia.Layout.Router.Interval(minimum, maximum);
				location = range.GetClosest(location);
			}
			if (this.routingGrid != null && !segmentPlacement.IsFixed())
			{
				// Non-fixed segments may still be snapped when the grid reports a usable level for
				// the final range; a negative level means no snapping.
				int gridIndex = this.routingGrid.GetSnappingLevel(range, this.vertical, 2);
				if (gridIndex >= 0)
				{
					return this.routingGrid.Snap(location, range, this.vertical, gridIndex);
				}
			}
			return location;
		}

		/// <summary>
		/// Pushes segments marked WW5b as far up as later touching segments allow, and segments
		/// marked SW5K as far down as earlier nearby segments allow, working on offsets already
		/// stored in the channel.
		/// </summary>
		public static void PushBorderSegments(Channel channel, PathSearchConfiguration configuration)
		{
			bool vertical = channel.IsVertical();
			fWp4 grid = configuration.EdgeRouter.Grid;
			int count = channel.SegmentCount();
			// Runs from the last segment backwards, so later segments have already moved when an
			// earlier one reads their offsets.
			for (int i = count - 1; i >= 0; i--)
			{
				EdgeSegmentCell segment = channel.GetSegment(i);
				if (segment.GetAuxiliaryInfo() == CellAlignment.WW5b)
				{
					double limit = segment.GetLocationRange().Maximum;
					double distance = SegmentLocationAssigner.GetMinimumEdgeDistance(segment, configuration);
					for (int j = i + 1; j < count; j++)
					{
						EdgeSegmentCell other = channel.GetSegment(j);
						double otherDistance = SegmentLocationAssigner.GetMinimumEdgeDistance(other, configuration);
						double required = Math.Max(distance, otherDistance);
						// Only later segments whose maximal extensions touch or overlap (distance
						// 0) cap the limit, each at its offset minus the larger edge distance of
						// the pair.
						if (segment.GetMaxExtension().DistanceTo(other.GetMaxExtension()) == 0.0)
						{
							limit = Math.Min(limit, channel.GetSegmentOffset(other) - required);
						}
					}
					double current = channel.GetSegmentOffset(segment);
					// With a grid and a non-fixed segment, the limit is snapped only if a grid
					// line lies between the current offset and the limit; otherwise the segment
					// stays. Without a grid it goes straight to the limit.
					double location = (grid != null && !SegmentLocationAssigner.IsFixed(segment)) ? (grid.CoversGridLine(new zaldaNia.Layout.Router.Interval(current, limit), vertical) ? grid.Snap(limit, new zaldaNia.Layout.Router.Interval(current, limit), vertical) : current) : limit;
					// Moves only upward; a limit below the current offset leaves the segment where
					// it is.
					if (location > current)
					{
						channel.SetSegmentOffset(segment, location);
					}
				}
			}
			// The second pass runs forward, so earlier segments settle first.
			for (int k = 0; k < count; k++)
			{
				EdgeSegmentCell segment = channel.GetSegment(k);
				if (segment.GetAuxiliaryInfo() == CellAlignment.SW5K)
				{
					double limit = segment.GetLocationRange().Minimum;
					double distance = SegmentLocationAssigner.GetMinimumEdgeDistance(segment, configuration);
					for (int l = k - 1; l >= 0; l--)
					{
						EdgeSegmentCell other = channel.GetSegment(l);
						double otherDistance = SegmentLocationAssigner.GetMinimumEdgeDistance(other, configuration);
						double required = Math.Max(distance, otherDistance);
						// Here any earlier segment whose extension lies closer than the required
						// distance raises the limit to its offset plus that distance.
						if (segment.GetMaxExtension().DistanceTo(other.GetMaxExtension()) < required)
						{
							limit = Math.Max(limit, channel.GetSegmentOffset(other) + required);
						}
					}
					double current = channel.GetSegmentOffset(segment);
					double location = (grid != null && !SegmentLocationAssigner.IsFixed(segment)) ? (grid.CoversGridLine(new zaldaNia.Layout.Router.Interval(current, limit), vertical) ? grid.Snap(limit, new zaldaNia.Layout.Router.Interval(current, limit), vertical) : current) : limit;
					// Moves only downward.
					if (location < current)
					{
						channel.SetSegmentOffset(segment, location);
					}
				}
			}
		}

		private static double GetMinimumEdgeDistance(EdgeSegmentCell segment, PathSearchConfiguration configuration)
		{
			zaldaNia.Layout.Router.EdgeRouter edgeRouter = configuration.EdgeRouter;
			// A segment without its own edge takes the largest distance found in its bundle.
			if (segment.GetEdge() == null)
			{
				return SegmentLocationAssigner.GetGroupEdgeDistance(segment.GetAdjustmentInfo(), configuration);
			}
			return edgeRouter.GetEdgeDescriptor(segment.GetEdge()).MinimumEdgeDistance;
		}

		private static double GetGroupEdgeDistance(SegmentBundle group, PathSearchConfiguration configuration)
		{
			// No bundle gives a distance of 0.
			if (group == null)
			{
				return 0.0;
			}
			double distance = 0.0;
			zaldaNia.Layout.Router.EdgeRouter edgeRouter = configuration.EdgeRouter;
			// Depth-first walk over bundles. Members with an edge contribute their descriptor's
			// distance; members without one add their own bundle to the work list, unless it is
			// the bundle being scanned.
			List<SegmentBundle> pending = new List<SegmentBundle>();
			pending.Add(group);
			while (!CollectionOps.IsNullOrEmpty<SegmentBundle>(pending))
			{
				SegmentBundle current = CollectionOps.RemoveLast<SegmentBundle>(pending);
				foreach (EdgeSegmentCell member in current.GetMembers())
				{
					if (member.GetEdge() != null)
					{
						distance = Math.Max(distance, edgeRouter.GetEdgeDescriptor(member.GetEdge()).MinimumEdgeDistance);
					}
					else if (member.GetAdjustmentInfo() != null && !ReferenceEquals(member.GetAdjustmentInfo(), current))
					{
						pending.Add(member.GetAdjustmentInfo());
					}
				}
			}
			return distance;
		}
	}
}
