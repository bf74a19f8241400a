/*
 * Groups edge routes that share a segment index into bundles, one segment index at a time.
 * CreateSubSpines splits the routes by direction and builds candidates from equal, nested and
 * overlapping location ranges. It then picks candidates greedily by cost. CreateBundle turns each
 * pick into a SegmentBundle, strips its routes from the remaining candidates and returns a spine
 * for the next index holding those routes that continue. The spine's intervals set is shared with
 * its Candidates, which register every interval they are built with, and the returned spines can
 * be processed the same way for the following index.
 */
namespace W3
{
    using YWA8;
    using zaldaNia.Layout.Router;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Utils;
    using zaldaNia.Layout;
    using System;
    using System.Collections.Generic;

    /// <summary>Represents the spine of possibly overlapping obstacles at a given segment index.
    /// The spine partitions the obstacles into candidates of overlapping intervals, creates a
    /// <see cref="T:W3.SegmentBundle">bundle</see> for each chosen candidate and derives sub-spines
    /// for the following segment index.
    /// </summary>
    internal sealed class BundleSpine
    {
        /// <summary>
        /// Routes whose cells at segmentIndex are grouped here; the constructor reads the first
        /// one, so the list must not be empty.
        /// </summary>
        internal readonly IList<EdgeCellRoute> obstacles;
        internal readonly int segmentIndex;
        /// <summary>
        /// Every interval a Candidate of this spine was created with; MergeCandidates checks it to
        /// avoid creating an intersection candidate twice.
        /// </summary>
        internal readonly HashSet<zaldaNia.Layout.Router.Interval> intervals;
        /// <summary>
        /// True when the first route's cell at segmentIndex is vertical; UpdateCost passes it to
        /// the grid when checking grid-line coverage.
        /// </summary>
        internal readonly bool horizontal;
        /// <summary>
        /// May be null, in which case no candidate receives a grid penalty.
        /// </summary>
        internal readonly RoutingGrid grid;

        /// <summary>Initializes a new instance of the <see cref="T:W3.BundleSpine">spine</see>.</summary>
        ///
        /// <param name="obstacles">the obstacles to cover</param>
        /// <param name="segmentIndex">the segment index of all obstacles in the list.</param>
        /// <param name="grid">the optional grid the segments are snapped to</param>
        internal BundleSpine(IList<EdgeCellRoute> obstacles, int segmentIndex, RoutingGrid grid)
        {
            this.intervals = new HashSet<zaldaNia.Layout.Router.Interval>();
            this.obstacles = obstacles;
            this.segmentIndex = segmentIndex;
            this.grid = grid;
            this.horizontal = obstacles[0].GetSegmentCell(segmentIndex).IsVertical();
        }

        /// <summary>
        /// Greedy selection: each pass removes the cheapest remaining candidate, and no candidates
        /// are added during the loop, so it ends after at most as many passes as there were
        /// candidates. cellsByObstacle is built once and lets CreateBundle find, for each chosen
        /// route, every other candidate that also holds it.
        /// </summary>
        internal YList<BundleSpine> CreateSubSpines()
        {
            YList<BundleSpine> subSpines = new YList<BundleSpine>();
            YList<Candidate> candidates = this.CreateCandidates();
            Dictionary<EdgeCellRoute, IList<ListCell<Candidate>>> cellsByObstacle = new Dictionary<EdgeCellRoute, IList<ListCell<Candidate>>>();
            for (ListCell<Candidate> cell = candidates.FirstCell; cell != null; cell = cell.Next)
            {
                Candidate candidate = cell.Info;
                // Costs must be set before the search below; in this class they change later only
                // through RemoveObstacles.
                candidate.UpdateCost();
                foreach (EdgeCellRoute obstacle in candidate.obstacles)
                {
                    if (!cellsByObstacle.TryGetValue(obstacle, out var cells))
                    {
                        cells = new YList<ListCell<Candidate>>();
                        cellsByObstacle[obstacle] = cells;
                    }
                    cells.Add(cell);
                }
            }
            while (candidates.Count > 0)
            {
                ListCell<Candidate> cheapestCell = this.FindCheapestCandidate(candidates);
                Candidate candidate = cheapestCell.Info;
                // Removed before CreateBundle so that the chosen candidate is not among those it
                // shrinks or drops.
                candidates.RemoveCell(cheapestCell);
                BundleSpine subSpine = this.CreateBundle(candidate, candidates, cellsByObstacle);
                if (subSpine != null)
                {
                    subSpines.Add(subSpine);
                }
            }
            return subSpines;
        }

        /// <summary>
        /// Routes are parallel when the edges returned by XW8u join the same two nodes in either
        /// direction. A→B and B→A give equal NodePairs, so the second Add fails.
        /// </summary>
        private static bool HasParallelEdges(Candidate candidate)
        {
            HashSet<NodePair> hashSet = new HashSet<NodePair>();
            foreach (EdgeCellRoute obstacle in candidate.obstacles)
            {
                NodePair item = new NodePair(obstacle.XW8u());
                if (!hashSet.Add(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a chosen candidate into a bundle. When the candidate has two or more routes, their
        /// cells at this index become members, matching enter and exit channels point to the bundle
        /// and a representative is built. Every route of the candidate, bundled or not, is then
        /// removed from the other candidates. Returns the spine for the next index, or null.
        /// </summary>
        private BundleSpine CreateBundle(Candidate candidate, YList<Candidate> candidates, Dictionary<EdgeCellRoute, IList<ListCell<Candidate>>> cellsByObstacle)
        {
            HashSet<ListCell<Candidate>> visited = new HashSet<ListCell<Candidate>>();
            List<ListCell<Candidate>> affected = new List<ListCell<Candidate>>();
            List<EdgeCellRoute> nextObstacles = new List<EdgeCellRoute>();
            IList<EdgeSegmentCell> members = new List<EdgeSegmentCell>(5);
            SegmentBundle bundle = new SegmentBundle(candidate.interval, members);
            // Computed once per bundle; it decides below how many further segments a route needs
            // in order to continue into the next spine.
            bool noParallelEdges = !HasParallelEdges(candidate);
            foreach (EdgeCellRoute obstacle in candidate.obstacles)
            {
                EdgeSegmentCell cell = obstacle.GetSegmentCell(this.segmentIndex);
                // A single-route candidate produces no members, channels or continuing routes, but
                // its route is still removed from the other candidates below.
                if (candidate.obstacles.Count > 1)
                {
                    members.Add(cell);
                    cell.mNiM(bundle);
                    foreach (EdgeCellInfo cellInfo in obstacle.IW8e())
                    {
                        // Only cell infos that enter or exit at this segment index, with a
                        // non-null interval, are pointed at the bundle.
                        if (cellInfo.EnterInterval != null && cellInfo.EnterSegmentIndex == this.segmentIndex)
                        {
                            cellInfo.SetEnterChannel(bundle);
                        }
                        if (cellInfo.ExitInterval != null && cellInfo.ExitSegmentIndex == this.segmentIndex)
                        {
                            cellInfo.SetExitChannel(bundle);
                        }
                    }
                    global::System.Int32 segmentCount = obstacle.gW85();
                    // Example with gW85() returning 4 and segmentIndex 2: without parallel edges 2
                    // < 3 holds and the route continues; with parallel edges 2 < 2 fails and it
                    // stops here.
                    bool continues = (!noParallelEdges) ? (this.segmentIndex < segmentCount - 2) : (this.segmentIndex < segmentCount - 1);
                    if (continues)
                    {
                        nextObstacles.Add(obstacle);
                    }
                }
                // Each other candidate sharing a chosen route is collected once, even when it
                // shares several of them.
                foreach (ListCell<Candidate> otherCell in cellsByObstacle[obstacle])
                {
                    if ((object)otherCell.Info != candidate && visited.Add(otherCell))
                    {
                        affected.Add(otherCell);
                    }
                }
            }
            // CreateRepresentative reads the first member, so it runs only for a bundle that has
            // members.
            if (bundle.GetMembers().Count > 0)
            {
                bundle.CreateRepresentative();
            }
            for (int i = 0; i < affected.Count; i++)
            {
                ListCell<Candidate> affectedCell = affected[i];
                // A candidate left with no routes is dropped from the list; one that keeps some
                // has its cost recomputed inside RemoveObstacles.
                if (affectedCell.Info.RemoveObstacles(candidate.obstacles))
                {
                    candidates.RemoveCell(affectedCell);
                }
            }
            // A single route cannot form a bundle, so no spine is made for the next index.
            if (nextObstacles.Count <= 1)
            {
                return null;
            }
            return new BundleSpine(nextObstacles, this.segmentIndex + 1, this.grid);
        }

        /// <summary>
        /// The first route whose direction has a value sets the reference. Routes read before it,
        /// and routes whose direction differs from it, go to the second group. Each group is sorted
        /// and turned into candidates, and the two lists are then merged.
        /// </summary>
        private YList<Candidate> CreateCandidates()
        {
            Direction? direction = null;
            List<EdgeCellRoute> sameDirection = new List<EdgeCellRoute>(this.obstacles.Count);
            List<EdgeCellRoute> otherDirection = new List<EdgeCellRoute>(this.obstacles.Count);
            foreach (EdgeCellRoute obstacle in this.obstacles)
            {
                Direction? obstacleDirection = obstacle.GetSegmentCell(this.segmentIndex).GetDirection();
                Direction? firstDirection = direction;
                if (!firstDirection.HasValue)
                {
                    firstDirection = obstacleDirection;
                    direction = firstDirection;
                }
                if (!(firstDirection.GetValueOrDefault() == obstacleDirection.GetValueOrDefault() & firstDirection.HasValue))
                {
                    otherDirection.Add(obstacle);
                }
                else
                {
                    sameDirection.Add(obstacle);
                }
            }
            // The sort places equal ranges next to each other, which CreateGroupCandidates relies
            // on; StableSort keeps the input order among ties.
            Comparison<EdgeCellRoute> comparison = this.CompareObstacles;
            ListHelpers.StableSort<EdgeCellRoute>(sameDirection, comparison);
            ListHelpers.StableSort<EdgeCellRoute>(otherDirection, comparison);
            YList<Candidate> sameCandidates = this.CreateGroupCandidates(sameDirection);
            YList<Candidate> otherCandidates = this.CreateGroupCandidates(otherDirection);
            return this.MergeCandidates(sameCandidates, otherCandidates);
        }

        /// <summary>
        /// Builds candidates for one sorted direction group in two passes. The first pass merges
        /// routes with equal ranges. The second adds the routes of covering candidates and creates
        /// candidates for partial overlaps.
        /// </summary>
        private YList<Candidate> CreateGroupCandidates(List<EdgeCellRoute> obstacles)
        {
            YList<Candidate> candidates = new YList<Candidate>();
            Candidate current = null;
            for (int i = 0; i < obstacles.Count; i++)
            {
                EdgeCellRoute obstacle = obstacles[i];
                // Compared against the range of the candidate's first route within 1E-06; because
                // the input is sorted, equal ranges are consecutive and one candidate collects
                // them all.
                if (current != null && current.interval.HasSameRange(obstacle.GetSegmentCell(this.segmentIndex).GetLocationRange(), 1E-06))
                {
                    current.Add(obstacle);
                }
                else
                {
                    current = new Candidate(this, obstacle);
                    candidates.Add(current);
                }
            }
            // Second pass: each candidate is compared with all candidates before it, including
            // intersection candidates inserted earlier in this pass.
            for (ListCell<Candidate> cell = candidates.FirstCell; cell != null; cell = cell.Next)
            {
                Candidate candidate = cell.Info;
                zaldaNia.Layout.Router.Interval interval = candidate.interval;
                for (ListCell<Candidate> previousCell = candidates.FirstCell; previousCell != cell; previousCell = previousCell.Next)
                {
                    Candidate previous = previousCell.Info;
                    zaldaNia.Layout.Router.Interval previousInterval = previous.interval;
                    // A range lying inside an earlier one can also host that candidate's routes,
                    // so they are added; for example, [2,4] inside [0,10] receives the routes of
                    // [0,10].
                    if (interval.CoveredBy(previousInterval, 1E-06))
                    {
                        candidate.AddAll(previous.obstacles);
                    }
                    else if (interval.Intersects(previousInterval, 1E-06))
                    {
                        // Partial overlap: the scan below looks among the following candidates for
                        // one whose range already equals the intersection before creating a new
                        // one.
                        zaldaNia.Layout.Router.Interval intersection = zaldaNia.Layout.Router.Interval.CalculateIntersection(interval, previousInterval);
                        bool exists = false;
                        ListCell<Candidate> nextCell = cell.Next;
                        while (nextCell != null)
                        {
                            Candidate next = nextCell.Info;
                            zaldaNia.Layout.Router.Interval nextInterval = next.interval;
                            // The scan stops at the first later candidate that starts after the
                            // intersection or ends before it; the new candidate is inserted there,
                            // or appended when the scan reaches the end.
                            if (nextInterval.Minimum > intersection.Minimum + 1E-06 || nextInterval.Maximum < intersection.Maximum - 1E-06)
                            {
                                break;
                            }
                            if (nextInterval.HasSameRange(intersection, 1E-06))
                            {
                                exists = true;
                                break;
                            }
                            nextCell = nextCell.Next;
                        }
                        if (!exists)
                        {
                            // Inserted after the current cell, so the outer loop visits it later,
                            // and it then also gains the routes of any earlier candidate whose
                            // range covers it.
                            Candidate intersectionCandidate = new Candidate(this, candidate, previous, intersection);
                            if (nextCell == null)
                            {
                                candidates.AddLast(intersectionCandidate);
                            }
                            else
                            {
                                candidates.InsertBefore(intersectionCandidate, nextCell);
                            }
                        }
                    }
                }
            }
            return candidates;
        }

        /// <summary>
        /// Combines the two direction groups into one list. Equal or nested ranges exchange routes
        /// across the groups, and partial overlaps yield intersection candidates.
        /// </summary>
        private YList<Candidate> MergeCandidates(YList<Candidate> first, YList<Candidate> second)
        {
            YList<Candidate> result = new YList<Candidate>();
            // Both lists are walked from the end; for each second-group candidate, the walk over
            // the first group stops at an equal or covering range.
            for (ListCell<Candidate> cell = second.LastCell; cell != null; cell = cell.Previous)
            {
                Candidate candidate = cell.Info;
                zaldaNia.Layout.Router.Interval interval = candidate.interval;
                ListCell<Candidate> otherCell = first.LastCell;
                while (otherCell != null)
                {
                    Candidate other = otherCell.Info;
                    zaldaNia.Layout.Router.Interval otherInterval = other.interval;
                    if (otherInterval.HasSameRange(interval, 1E-06))
                    {
                        // Equal ranges: the second-group candidate's routes move into the
                        // first-group candidate, and the second-group candidate itself is not
                        // added to the result.
                        other.Merge(candidate);
                        break;
                    }
                    if (interval.CoveredBy(otherInterval, 1E-06))
                    {
                        // Covered by a first-group range: the candidate takes that candidate's
                        // routes, joins the result, and the walk stops.
                        candidate.AddAll(other.obstacles);
                        result.Add(candidate);
                        break;
                    }
                    if (otherInterval.CoveredBy(interval, 1E-06))
                    {
                        // A first-group range lying inside this one also fits this candidate's
                        // routes, so it gains them and the walk continues.
                        other.AddAll(candidate.obstacles);
                    }
                    else if (otherInterval.Intersects(interval, 1E-06))
                    {
                        zaldaNia.Layout.Router.Interval intersection = zaldaNia.Layout.Router.Interval.CalculateIntersection(otherInterval, interval);
                        // Skipped when an equal interval was already registered by some candidate
                        // of this spine.
                        if (!this.intervals.Contains(intersection))
                        {
                            Candidate item = new Candidate(this, other, candidate, intersection);
                            result.Add(item);
                        }
                    }
                    otherCell = otherCell.Previous;
                    // Reached only after every first-group candidate was passed without finding an
                    // equal or covering range; the candidate then joins the result.
                    if (otherCell == null)
                    {
                        result.Add(candidate);
                    }
                }
            }
            // The first group's candidates follow the ones collected above.
            result.Splice(first);
            return result;
        }

        /// <summary>
        /// Returns the first candidate with the lowest cost; later candidates with the same cost do
        /// not replace it.
        /// </summary>
        private ListCell<Candidate> FindCheapestCandidate(YList<Candidate> candidates)
        {
            double minCost = double.MaxValue;
            ListCell<Candidate> cheapest = null;
            for (ListCell<Candidate> cell = candidates.FirstCell; cell != null; cell = cell.Next)
            {
                double cost = cell.Info.GetCost();
                if (cost < minCost)
                {
                    minCost = cost;
                    cheapest = cell;
                }
            }
            return cheapest;
        }

        /// <summary>
        /// Orders by ascending minimum, then by descending maximum, so [0,10] comes before [0,5],
        /// which comes before [2,8].
        /// </summary>
        private int CompareObstacles(EdgeCellRoute first, EdgeCellRoute second)
        {
            zaldaNia.Layout.Router.Interval firstInterval = first.GetSegmentCell(this.segmentIndex).GetLocationRange();
            double firstMinimum = firstInterval.Minimum;
            zaldaNia.Layout.Router.Interval secondInterval = second.GetSegmentCell(this.segmentIndex).GetLocationRange();
            double secondMinimum = secondInterval.Minimum;
            if (firstMinimum < secondMinimum)
            {
                return -1;
            }
            if (firstMinimum > secondMinimum)
            {
                return 1;
            }
            double firstMaximum = firstInterval.Maximum;
            double secondMaximum = secondInterval.Maximum;
            if (firstMaximum > secondMaximum)
            {
                return -1;
            }
            if (firstMaximum < secondMaximum)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Unordered pair of node indices: the smaller index is always stored first, so an edge and
        /// its reverse compare equal.
        /// </summary>
        private class NodePair
        {
            private readonly int minIndex;
            private readonly int maxIndex;

            internal NodePair(Edge edge) : this(edge.Source, edge.Target)
            {
            }

            internal NodePair(Node source, Node target)
            {
                this.minIndex = global::System.Math.Min(source.Index, target.Index);
                this.maxIndex = global::System.Math.Max(source.Index, target.Index);
            }

            public override bool Equals(object obj)
            {
                if (this == obj)
                {
                    return true;
                }
                // Requires exactly the same runtime type.
                if (obj == null || base.GetType() != obj.GetType())
                {
                    return false;
                }
                NodePair other = (NodePair)obj;
                if (this.minIndex != other.minIndex)
                {
                    return false;
                }
                if (this.maxIndex != other.maxIndex)
                {
                    return false;
                }
                return true;
            }

            public override int GetHashCode()
            {
                return global::System.HashCode.Combine<int, int>(this.minIndex, this.maxIndex);
            }
        }

        /// <summary>
        /// A set of routes that may share one bundle placed on the candidate's interval. obstacles
        /// keeps insertion order, while obstacleSet lets Add reject duplicates.
        /// </summary>
        internal sealed class Candidate
        {
            internal YList<EdgeCellRoute> obstacles;
            internal ISet<EdgeCellRoute> obstacleSet;
            internal zaldaNia.Layout.Router.Interval interval;
            internal double cost;

            private readonly BundleSpine spine;

            /// <summary>
            /// Starts with one route and that route's location range, which is also registered in
            /// the spine's intervals.
            /// </summary>
            internal Candidate(BundleSpine spine, EdgeCellRoute obstacle)
            {
                this.spine = spine;
                this.obstacles = new YList<EdgeCellRoute>();
                this.obstacleSet = new HashSet<EdgeCellRoute>();
                this.obstacles.Add(obstacle);
                this.obstacleSet.Add(obstacle);
                this.interval = obstacle.GetSegmentCell(this.spine.segmentIndex).GetLocationRange();
                spine.intervals.Add(this.interval);
            }

            /// <summary>
            /// Holds the routes of both candidates, with first's routes in front. In both uses the
            /// interval passed in is the intersection of the two candidates' ranges.
            /// </summary>
            internal Candidate(BundleSpine spine, Candidate first, Candidate second, zaldaNia.Layout.Router.Interval interval)
            {
                this.spine = spine;
                this.obstacles = new YList<EdgeCellRoute>(first.obstacles);
                this.obstacleSet = new HashSet<EdgeCellRoute>(first.obstacleSet);
                AddAll(second.obstacles);
                this.interval = interval;
                spine.intervals.Add(this.interval);
            }

            public void Add(EdgeCellRoute obstacle)
            {
                if (CollectionUtil.AddIfAbsent<EdgeCellRoute>(this.obstacleSet, obstacle))
                {
                    this.obstacles.Add(obstacle);
                }
            }

            public void AddAll(YList<EdgeCellRoute> obstacles)
            {
                foreach (EdgeCellRoute obstacle in obstacles)
                {
                    Add(obstacle);
                }
            }

            /// <summary>
            /// Appends the other candidate's routes without the duplicate check that Add performs.
            /// </summary>
            public void Merge(Candidate other)
            {
                this.obstacles.Splice(other.obstacles);
                CollectionUtil.AddAll<EdgeCellRoute>(this.obstacleSet, other.obstacleSet);
            }

            [global::System.Runtime.CompilerServices.SpecialName]
            public double GetCost()
            {
                return this.cost;
            }

            /// <summary>
            /// Lower is better. sizePenalty favours larger groups: with 6 routes in the spine and 3
            /// here, (6/3 − 1) × 5 = 5, while a candidate holding all routes gets 0. gridPenalty is
            /// 1 only when a grid is set and the interval covers none of its lines. distancePenalty
            /// averages, over the routes, the distance from this interval to the minimum (SW5K) or
            /// maximum (WW5b) of the route's cell range, divided by that range's size.
            /// </summary>
            internal void UpdateCost()
            {
                double count = this.obstacles.Count;
                double sizePenalty = ((double)this.spine.obstacles.Count / count - 1d) * 5d;
                double gridPenalty = (this.spine.grid == null || this.spine.grid.CoversGridLine(this.interval, this.spine.horizontal)) ? 0d : 1d;
                double distancePenalty = 0;
                IForwardIterator<EdgeCellRoute> cursor = this.obstacles.hRY();
                while (cursor.HasNext)
                {
                    EdgeCellRoute obstacle = cursor.Next();
                    EdgeSegmentCell cell = obstacle.GetSegmentCell(this.spine.segmentIndex);
                    zaldaNia.Layout.Router.Interval cellInterval = cell.GetLocationRange();
                    // Zero-size ranges are skipped so there is no division by zero, but they still
                    // count in the average below.
                    if (cellInterval.Size != 0)
                    {
                        CellAlignment alignment = cell.GetAuxiliaryInfo();
                        if (alignment == CellAlignment.SW5K)
                        {
                            distancePenalty += (double)this.interval.DistanceTo(cellInterval.Minimum) / (double)cellInterval.Size;
                        }
                        else if (alignment == CellAlignment.WW5b)
                        {
                            distancePenalty += (double)this.interval.DistanceTo(cellInterval.Maximum) / (double)cellInterval.Size;
                        }
                    }
                }
                distancePenalty /= (double)this.obstacles.Count;
                this.cost = sizePenalty + gridPenalty + distancePenalty;
            }

            /// <summary>
            /// Returns true when no routes remain, leaving obstacleSet untouched because the caller
            /// then drops the candidate. Otherwise it calls g71 on the set with the same routes and
            /// refreshes the cost.
            /// </summary>
            public bool RemoveObstacles(YList<EdgeCellRoute> obstacles)
            {
                this.obstacles.RemoveAll(obstacles);
                if (this.obstacles.Count == 0)
                {
                    return true;
                }
                CollectionUtil.g71<EdgeCellRoute>(this.obstacleSet, obstacles);
                this.UpdateCost();
                return false;
            }
        }
    }
}
