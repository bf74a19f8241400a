namespace W3
{
    using System.Collections.Generic;
    using System;
    using zaldaNia.Layout;
    using zaldaNia.Layout.Graph;
    using zaldaNia.Layout.Router;
    using zaldaNia.Utils;

    /// <summary>
    /// Improves an initial routing by reassigning the edge and segment bends in a channel or bundle of segments.
    /// </summary>
    internal class ChannelRoutingImprover
    {
        private readonly Myk<EdgeSegmentCell, Channel> channelToSlotMap;

        private LayoutAbortController iterationAbortChecker;

        public ChannelRoutingImprover()
        {
            channelToSlotMap = new Myk<EdgeSegmentCell, Channel>();
        }

        /// <summary>
        /// Sets the path search configuration for this stage.
        /// </summary>
        /// <param name="config">The path search configuration to use.</param>
        public void SetConfiguration(PathSearchConfiguration config)
        {
            this.Configuration = config;
        }

        /// <summary>
        /// Performance optimization that clears known structures.
        /// </summary>
        /// <remarks>
        /// After this method is called, no edges can be routed.
        /// </remarks>
        public void Cleanup()
        {
            channelToSlotMap.Clear();
            this.Configuration = null;
        }

        /// <summary>
        /// Gets the configuration, primarily for Configuration property in subclasses.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        protected PathSearchConfiguration Configuration { get; private set; }

        /// <summary>
        /// Gets the layout graph which needs to be routed.
        /// </summary>
        /// <value>
        /// The graph.
        /// </value>
        private LayoutGraph Graph => Configuration.Graph;

        /// <summary>
        /// Performs a routing.
        /// </summary>
        /// <param name="edges">The edges.</param>
        /// <param name="channels">The channels and segments.</param>
        public virtual void DoRouting(YList<Edge> edges, PathSearchResults channels)
        {
            // set up the graph
            LayoutGraph graph = Graph;
            // early exit if there are no edges
            if (graph.Edges.Count == 0)
            {
                return;
            }
            YList<Channel> slots = null;
            var resetEdgeBends = false;
            iterationAbortChecker = graph.Context.LayoutAbortController;
            // At most two passes: the second runs only when the first split segments, so the bends
            // are recomputed on the changed channel structure.
            for (var count = 0; count < 2; count++)
            {
                // The slot map is rebuilt on every pass because slots are created from scratch;
                // stale entries would point GetExtent at slots of the previous pass.
                channelToSlotMap.Clear();
                // step 1: make sure each segment has a minimum distance from its neighbouring
                // segments and channel boundaries
                AssignMinimumOffsets(channels);
                // step 2: group segments from each channel into a bundle depending on how much they overlap
                slots = CreateSlots(channels);
                // step 3: recompute all bends: assign new offset values to each segment
                // Caution:
                //   We use the *modified* channel structure implicitly when navigating along edge paths.
                //   This is OK as no segment is swapped between channels.
                //   Otherwise, it should be checked to avoid inconsistent channel structures.
                //   The relative order within a channel is not important for the segment bend computation itself.
                ComputeSegmentBends(slots, channels);
                // stop if the layout was aborted or the time is used up
                if (iterationAbortChecker.Check() || Configuration.RemainingTime == TimeSpan.Zero)
                {
                    // Slot references on the segments are cleared before leaving, yet the slot
                    // list itself is kept for ApplySlotBends below.
                    ClearReferences(slots);
                    break;
                }
                // split overlapping segments and compute the bends once more if anything changed
                if (!resetEdgeBends)
                {
                    resetEdgeBends = ResolveOverlappingSegments(slots, channels);

                    // Nothing was split, so the bends of this pass are final and a second pass
                    // would only repeat the same work.
                    if (!resetEdgeBends)
                    {
                        ClearReferences(slots);
                        break;
                    }
                }
                ClearReferences(slots);
            }
            // Uses the slots of the last completed pass; slots is never null here because the
            // graph has at least one edge and the loop body runs at least once.
            ApplySlotBends(slots);

            // step 4: reassign the bends to all edges
            foreach (Edge edge in edges)
            {
                EdgeCellRoute edgeRouterEdge = channels.GetPath(edge);
                GraphPathHelpers.SetPath(edge, edgeRouterEdge.YW8m());
            }
            // Passes whether segments were split in this call, so the channel structure can
            // account for the inserted segments.
            channels.WWte(resetEdgeBends);
        }

        /// <summary>
        /// Resets the per-segment slot reference of every segment in every slot so no segment keeps
        /// pointing at a slot of an earlier pass.
        /// </summary>
        private void ClearReferences(YList<Channel> slots)
        {
            for (ListCell<Channel> es = slots.FirstCell; es != null; es = es.Next)
            {
                ArrayList<EdgeSegmentCell> segments = es.Info.GetSegments();
                for (var s = 0; s < segments.Size(); s++)
                {
                    EdgeSegmentCell edgeRouterSegment = segments.Get(s);
                    edgeRouterSegment.SetBundle(null);
                }
            }
        }

        /// <summary>
        /// Splits overlapping neighbouring segments in all slots.
        /// </summary>
        /// <returns><c>true</c> if at least one segment was split.</returns>
        private bool ResolveOverlappingSegments(YList<Channel> slots, PathSearchResults channels)
        {
            var changed = false;
            for (ListCell<Channel> cell = slots.FirstCell; cell != null; cell = cell.Next)
            {
                Channel slot = cell.Info;
                changed |= ResolveOverlappingSegments(slot, channels);
            }
            return changed;
        }

        /// Checks that the segments before and after the given segment do not point in opposite directions.
        private static bool IsNotTurningBack(EdgeSegmentCell segment, EdgeCellRoute edgeRouterEdge)
        {
            // A missing edge structure counts as not turning back, so the check passes and only
            // the later extent test can reject the segment.
            EdgeSegmentCell previous = edgeRouterEdge == null ? null : edgeRouterEdge.GetNextSegmentCell(segment);
            EdgeSegmentCell next = edgeRouterEdge == null ? null : edgeRouterEdge.GetPreviousSegmentCell(segment);
            if (previous != null && next != null)
            {
                // Previous and next pointing in opposite directions form a U-turn; splitting such
                // a segment is not attempted.
                if (previous.GetDirection().Equals(KPz.MO2(next.GetDirection())))
                {
                    return false;
                }
            }
            return true;
        }

        /// Checks whether the segment may be moved, i.e. it is neither fixed nor part of a merged segment.
        private static bool IsMovable(EdgeSegmentCell segment)
        {
            // A segment is movable only if all three tests fail: the IsMarked flag, the blocked flag and
            // a non-null GetBundle each block moving.
            return !segment.IsMarked() && !segment.blocked && segment.GetBundle() == null;
        }

        /// Splits neighbouring segments of one slot that lie on the same coordinate and overlap.
        private bool ResolveOverlappingSegments(Channel slot, PathSearchResults channels)
        {
            var changed = false;
            ArrayList<EdgeSegmentCell> segments = slot.GetSegments();
            EdgeSegmentCell previous = null;
            for (var s = 0; s < segments.Size(); s++)
            {
                EdgeSegmentCell current = segments.Get(s);
                // Only adjacent pairs in slot order are compared; previous always advances, so
                // each segment is tested against its direct predecessor only.
                if (previous != null && previous.GetEdge() != null && current.GetEdge() != null
                    && (IsMovable(previous) || IsMovable(current))
                    && AreInDifferentGroups(previous, current) && HaveSameCoordinate(previous, current, slot))
                {
                    EdgeCellRoute previousEdge = GetEdgeRouterEdge(previous, channels);
                    EdgeCellRoute currentEdge = GetEdgeRouterEdge(current, channels);
                    if (IsNotTurningBack(previous, previousEdge) && IsNotTurningBack(current, currentEdge))
                    {
                        zaldaNia.Layout.Router.Interval previousExtent = GetExtent(previous, previousEdge);
                        zaldaNia.Layout.Router.Interval currentExtent = GetExtent(current, currentEdge);
                        // The 1e-06 tolerance lets extents that merely touch within rounding error
                        // count as intersecting.
                        if (previousExtent != null && currentExtent != null && previousExtent.Intersects(currentExtent, 1e-06))
                        {
                            zaldaNia.Layout.Router.Interval overlap = zaldaNia.Layout.Router.Interval.CalculateIntersection(previousExtent, currentExtent);
                            // If one extent lies completely inside the other, no free part exists
                            // on either side to move into, so the pair is left alone.
                            if (overlap.Size < previousExtent.Size && overlap.Size < currentExtent.Size)
                            {
                                // On equal minima current counts as first; first is the segment
                                // whose extent starts lower, second the one that ends higher.
                                bool previousFirst = previousExtent.Minimum < currentExtent.Minimum;
                                EdgeSegmentCell first = previousFirst ? previous : current;
                                EdgeSegmentCell second = previousFirst ? current : previous;
                                zaldaNia.Layout.Router.Interval firstFree = GetFreeIntervalBefore(overlap, first);
                                zaldaNia.Layout.Router.Interval secondFree = GetFreeIntervalAfter(overlap, second);
                                // The first segment escapes below the overlap, which is towards
                                // its predecessor only when it points backward (left or up).
                                bool firstTowardsPredecessor = !IsForward(first);
                                bool firstMovable = CanMove(first, firstFree, firstTowardsPredecessor, channels);
                                bool secondTowardsPredecessor = IsForward(second);
                                bool secondMovable = CanMove(second, secondFree, secondTowardsPredecessor, channels);
                                // Non-short-circuit operators; both CanMove results are already
                                // computed, so this only combines them.
                                if (firstMovable | secondMovable)
                                {
                                    bool moveFirst = firstMovable;
                                    if (firstMovable & secondMovable)
                                    {
                                        // When both can move, the one with the larger free
                                        // interval is moved; ties favour the first segment.
                                        moveFirst = firstFree.Size >= secondFree.Size;
                                    }
                                    EdgeSegmentCell moved = moveFirst ? first : second;
                                    bool movedForward = IsForward(moved);
                                    // moveFirst XOR previousFirst is true exactly when the moved
                                    // segment is current, so its own edge structure is chosen.
                                    EdgeCellRoute movedEdge = moveFirst ^ previousFirst ? currentEdge : previousEdge;
                                    int neighborIndex = (moveFirst ? firstTowardsPredecessor : secondTowardsPredecessor)
                                        ? moved.GetSegmentIndex() - 1
                                        : moved.GetSegmentIndex() + 1;
                                    zaldaNia.Layout.Router.Interval freeInterval = moveFirst ? firstFree : secondFree;
                                    EdgeSegmentCell neighbor = movedEdge.GetSegmentCell(neighborIndex);
                                    bool neighborForward = IsForward(neighbor);
                                    // keepIndex decides whether the shifted segment takes the
                                    // moved segment's index or goes two positions after it; it
                                    // depends on which side is moved and the moved direction.
                                    bool keepIndex = moveFirst ^ movedForward;
                                    bool atMinimum = keepIndex ^ neighborForward;
                                    // Sets changed even though the split itself reports no result;
                                    // one split per adjacent pair is enough to request a second
                                    // pass.
                                    SplitSegment(moved, neighbor, atMinimum, keepIndex, freeInterval, overlap, channels);
                                    changed = true;
                                }
                            }
                        }
                    }
                }
                previous = current;
            }
            return changed;
        }

        /// Gets the free part of the segment's range behind the given overlap.
        private static zaldaNia.Layout.Router.Interval GetFreeIntervalAfter(zaldaNia.Layout.Router.Interval overlap, EdgeSegmentCell segment)
        {
            zaldaNia.Layout.Router.Interval result = null;
            // Without a bend range the free part reaches from the overlap end to the end of the
            // coordinate range.
            if (segment.GetMinExtension() == null)
            {
                result = new zaldaNia.Layout.Router.Interval(overlap.Maximum, segment.GetMaxExtension().Maximum);
            }
            else if (overlap.Maximum < segment.GetMinExtension().Minimum)
            {
                result = zaldaNia.Layout.Router.Interval.CalculateBridge(segment.GetMinExtension(), overlap);
            }
            return result;
        }

        /// Gets the free part of the segment's range before the given overlap.
        private static zaldaNia.Layout.Router.Interval GetFreeIntervalBefore(zaldaNia.Layout.Router.Interval overlap, EdgeSegmentCell segment)
        {
            zaldaNia.Layout.Router.Interval result = null;
            if (segment.GetMinExtension() == null)
            {
                result = new zaldaNia.Layout.Router.Interval(segment.GetMaxExtension().Minimum, overlap.Minimum);
            }
            else if (segment.GetMinExtension().Maximum < overlap.Minimum)
            {
                result = zaldaNia.Layout.Router.Interval.CalculateBridge(segment.GetMinExtension(), overlap);
            }
            return result;
        }

        /// Checks whether both segments are placed on (nearly) the same coordinate in the slot.
        private static bool HaveSameCoordinate(EdgeSegmentCell one, EdgeSegmentCell two, Channel slot)
        {
            // Coordinates closer than one unit count as the same position in the slot.
            return System.Math.Abs(slot.GetSegmentOffset(one) - slot.GetSegmentOffset(two)) < 1;
        }

        /// Checks whether the segments do not belong to the same group.
        private static bool AreInDifferentGroups(EdgeSegmentCell one, EdgeSegmentCell two)
        {
            // Ungrouped segments always count as different; grouped segments only if the groups
            // are different objects.
            return one.GetAdjustmentInfo() == null || !ReferenceEquals(one.GetAdjustmentInfo(), two.GetAdjustmentInfo());
        }

        /// Splits the moved segment by inserting a connecting segment and a shifted segment into its edge (or the edges of its group).
        private void SplitSegment(EdgeSegmentCell moved, EdgeSegmentCell neighbor, bool atMinimum, bool keepIndex, zaldaNia.Layout.Router.Interval freeInterval, zaldaNia.Layout.Router.Interval overlap, PathSearchResults channels)
        {
            int movedIndex = moved.GetSegmentIndex();
            int neighborIndex = neighbor.GetSegmentIndex();
            // The group is taken from whichever of the two segments comes earlier in the edge
            // path.
            SegmentBundle group = movedIndex < neighborIndex ? moved.GetAdjustmentInfo() : neighbor.GetAdjustmentInfo();
            EdgeSegmentCell connector, shifted;
            zaldaNia.Layout.Router.Interval range;
            double movedCoordinate, neighborCoordinate;
            if (group == null)
            {
                // Single edge: insert one connector and one shifted segment and collapse the bend
                // ranges of moved and neighbour to a single point.
                EdgeCellRoute edgeRouterEdge = channels.GetPath(moved.GetEdge());
                connector = CreateConnectorSegment(moved, neighbor, atMinimum, freeInterval);
                shifted = CreateShiftedSegment(moved, neighbor, keepIndex, freeInterval, overlap);
                range = moved.GetMinExtension();
                if (range != null)
                {
                    // Pins the moved segment to the range end facing away from the inserted
                    // segments so the connector can attach there.
                    movedCoordinate = keepIndex ^ IsForward(moved) ? range.Minimum : range.Maximum;
                    moved.SetMinExtension(new zaldaNia.Layout.Router.Interval(movedCoordinate, movedCoordinate));
                }
                range = neighbor.GetMinExtension();
                if (range != null)
                {
                    neighborCoordinate = atMinimum ? range.Maximum : range.Minimum;
                    neighbor.SetMinExtension(new zaldaNia.Layout.Router.Interval(neighborCoordinate, neighborCoordinate));
                }
                // Inserted after building both new segments, because their indices derive from the
                // moved segment's index before insertion.
                edgeRouterEdge.OW83(connector, shifted);
                return;
            }
            // Grouped case: each member edge is split the same way at the same indices so the
            // group stays parallel.
            IList<EdgeSegmentCell> connectors = new List<EdgeSegmentCell>(group.GetMembers().Count);
            SegmentBundle connectorGroup = new SegmentBundle(freeInterval, connectors);
            List<EdgeSegmentCell> shiftedSegments = new List<EdgeSegmentCell>(group.GetMembers().Count);
            SegmentBundle shiftedGroup = new SegmentBundle(null, shiftedSegments);
            // minimum and maximum collect the union of all shifted ranges; they stay at the
            // sentinels if no member has both segments.
            double minimum = double.MaxValue;
            double maximum = double.MinValue;
            foreach (EdgeSegmentCell member in group.GetMembers())
            {
                Edge edge = member.GetEdge();
                EdgeCellRoute edgeRouterEdge = channels.GetPath(edge);
                EdgeSegmentCell movedMember = edgeRouterEdge.GetSegmentCell(movedIndex);
                EdgeSegmentCell neighborMember = edgeRouterEdge.GetSegmentCell(neighborIndex);
                // Members whose path is too short to hold both indices are skipped and not split.
                if (movedMember != null && neighborMember != null)
                {
                    EdgeSegmentCell memberConnector = CreateConnectorSegment(movedMember, neighborMember, atMinimum, freeInterval);
                    memberConnector.mNiM(connectorGroup);
                    connectors.Add(memberConnector);
                    EdgeSegmentCell memberShifted = CreateShiftedSegment(movedMember, neighborMember, keepIndex, freeInterval, overlap);
                    shiftedSegments.Add(memberShifted);
                    minimum = System.Math.Min(minimum, memberShifted.GetLocationRange().Minimum);
                    maximum = System.Math.Max(maximum, memberShifted.GetLocationRange().Maximum);
                    zaldaNia.Layout.Router.Interval memberRange = movedMember.GetMinExtension();
                    if (memberRange != null)
                    {
                        double coordinate = keepIndex ^ IsForward(movedMember) ? memberRange.Minimum : memberRange.Maximum;
                        movedMember.SetMinExtension(new zaldaNia.Layout.Router.Interval(coordinate, coordinate));
                    }
                    memberRange = neighborMember.GetMinExtension();
                    if (memberRange != null)
                    {
                        double coordinate = atMinimum ? memberRange.Maximum : memberRange.Minimum;
                        neighborMember.SetMinExtension(new zaldaNia.Layout.Router.Interval(coordinate, coordinate));
                    }
                    edgeRouterEdge.OW83(memberConnector, memberShifted);
                }
            }
            connectorGroup.CreateRepresentative();
            // The shifted group gets the union range collected above; it was created with a null
            // range because that union is only known now.
            shiftedGroup.UpdateInterval(new zaldaNia.Layout.Router.Interval(minimum, maximum));
            for (var i = 0; i < shiftedSegments.Count; i++)
            {
                shiftedSegments[i].mNiM(shiftedGroup);
            }
            shiftedGroup.CreateRepresentative();
        }

        /// Creates the segment that continues the moved segment behind the inserted connector.
        private EdgeSegmentCell CreateShiftedSegment(EdgeSegmentCell moved, EdgeSegmentCell neighbor, bool keepIndex, zaldaNia.Layout.Router.Interval freeInterval, zaldaNia.Layout.Router.Interval overlap)
        {
            // Coordinate range shrinks one unit on each side inside the neighbour's, so the
            // shifted segment keeps off the neighbour's bounds.
            zaldaNia.Layout.Router.Interval coordinateRange = new zaldaNia.Layout.Router.Interval(neighbor.GetMaxExtension().Minimum + 1, neighbor.GetMaxExtension().Maximum - 1);
            // Index moved.GetSegmentIndex() + 2 places it behind the connector at moved.GetSegmentIndex() + 1.
            int index = keepIndex ? moved.GetSegmentIndex() : moved.GetSegmentIndex() + 2;
            return new EdgeSegmentCell(moved.GetEdge(), index, moved.GetDirection(), coordinateRange, overlap,
                zaldaNia.Layout.Router.Interval.CalculateUnion(freeInterval, overlap), (IList<EdgeCellSegment>) null);
        }

        /// Creates the segment that connects the moved segment with the shifted segment.
        private EdgeSegmentCell CreateConnectorSegment(EdgeSegmentCell moved, EdgeSegmentCell neighbor, bool atMinimum, zaldaNia.Layout.Router.Interval freeInterval)
        {
            // The connector sits on the neighbour's minimum or maximum coordinate, fixed to a
            // single point.
            zaldaNia.Layout.Router.Interval position = atMinimum
                ? new zaldaNia.Layout.Router.Interval(neighbor.GetMaxExtension().Minimum, neighbor.GetMaxExtension().Minimum)
                : new zaldaNia.Layout.Router.Interval(neighbor.GetMaxExtension().Maximum, neighbor.GetMaxExtension().Maximum);
            return new EdgeSegmentCell(moved.GetEdge(), moved.GetSegmentIndex() + 1, neighbor.GetDirection(), freeInterval, position, neighbor.GetMaxExtension(), (IList<EdgeCellSegment>) null);
        }

        /// Checks whether the segment (and all segments of its group) can be moved into the free interval.
        private bool CanMove(EdgeSegmentCell segment, zaldaNia.Layout.Router.Interval freeInterval, bool towardsPredecessor, PathSearchResults channels)
        {
            // No free interval means there is nowhere to move; immovable segments are rejected
            // before any group test.
            if (freeInterval == null || !IsMovable(segment))
            {
                return false;
            }
            if (segment.GetAdjustmentInfo() == null)
            {
                // An ungrouped segment still needs a neighbour in its own path on that side.
                int ownNeighborIndex = towardsPredecessor ? segment.GetSegmentIndex() - 1 : segment.GetSegmentIndex() + 1;
                return ownNeighborIndex >= 0 && ownNeighborIndex < GetEdgeRouterEdge(segment, channels).gW85();
            }
            Direction? direction = null;
            // For a group, every member must have a neighbour at the same index pointing the same
            // way, else the split would diverge between members.
            int neighborIndex = towardsPredecessor ? segment.GetSegmentIndex() - 1 : segment.GetSegmentIndex() + 1;
            // The first segment of a path has no predecessor to bend into.
            if (neighborIndex < 0)
            {
                return false;
            }
            foreach (EdgeSegmentCell member in segment.GetAdjustmentInfo().GetMembers())
            {
                EdgeCellRoute edgeRouterEdge = channels.GetPath(member.GetEdge());
                if (edgeRouterEdge.gW85() <= neighborIndex)
                {
                    return false;
                }
                Direction memberDirection = edgeRouterEdge.GetSegmentCell(neighborIndex).GetDirection();
                if (!direction.HasValue)
                {
                    direction = memberDirection;
                }
                else if (direction.Value != memberDirection)
                {
                    return false;
                }
            }
            return true;
        }

        /// Gets the edge structure the segment belongs to; for a group segment the one of its first member.
        private EdgeCellRoute GetEdgeRouterEdge(EdgeSegmentCell segment, PathSearchResults channels)
        {
            // Merged group segments have no edge of their own; the first member's edge structure
            // stands in for the whole group.
            if (segment.GetEdge() == null)
            {
                EdgeSegmentCell member = segment.GetAdjustmentInfo().GetMembers()[0];
                return GetEdgeRouterEdge(member, channels);
            }
            return channels.GetPath(segment.GetEdge());
        }

        /// Checks whether the segment points to the right or downwards.
        private bool IsForward(EdgeSegmentCell segment)
        {
            return segment.GetDirection() == Direction.Right || segment.GetDirection() == Direction.Down;
        }

        /// Computes the extent of the segment between the coordinates of its preceding and following segments.
        private zaldaNia.Layout.Router.Interval GetExtent(EdgeSegmentCell segment, EdgeCellRoute edgeRouterEdge)
        {
            int index = segment.GetSegmentIndex();
            double start, end;
            // At the path ends the extent reaches the end of the coordinate range in the direction
            // of travel.
            if (index == 0)
            {
                if (IsForward(segment))
                {
                    start = segment.GetMaxExtension().Minimum;
                }
                else
                {
                    start = segment.GetMaxExtension().Maximum;
                }
            }
            else
            {
                EdgeSegmentCell previous = edgeRouterEdge.GetSegmentCell(index - 1);
                // Neighbours absorbed into a merged or group segment are looked up by their lead,
                // because only leads are mapped to slots.
                if (previous.GetBundle() != null)
                {
                    previous = previous.GetBundle().GetRepresentative();
                }
                else if (previous.GetAdjustmentInfo() != null)
                {
                    previous = previous.GetAdjustmentInfo().GetRepresentative();
                }
                Channel previousSlot = channelToSlotMap[previous];
                // A neighbour without a slot gives no extent, and the caller then skips the pair.
                if (previousSlot == null)
                {
                    return null;
                }
                // Occupied slots keep the segment's own stored coordinate; others use the offset
                // the slot assigned.
                start = previousSlot.IsVisited() ? previous.GetLocation() : previousSlot.GetSegmentOffset(previous);
            }
            if (index == edgeRouterEdge.gW85() - 1)
            {
                if (IsForward(segment))
                {
                    end = segment.GetMaxExtension().Maximum;
                }
                else
                {
                    end = segment.GetMaxExtension().Minimum;
                }
            }
            else
            {
                EdgeSegmentCell next = edgeRouterEdge.GetSegmentCell(index + 1);
                if (next.GetBundle() != null)
                {
                    next = next.GetBundle().GetRepresentative();
                }
                else if (next.GetAdjustmentInfo() != null)
                {
                    next = next.GetAdjustmentInfo().GetRepresentative();
                }
                Channel nextSlot = channelToSlotMap[next];
                if (nextSlot == null)
                {
                    return null;
                }
                end = nextSlot.IsVisited() ? next.GetLocation() : nextSlot.GetSegmentOffset(next);
            }
            return new zaldaNia.Layout.Router.Interval(start, end);
        }

        ///<summary>
        ///  Computes the offset assignments to all segments that will be used
        ///  during the actual bundle assignments.
        ///</summary>
        private void AssignMinimumOffsets(PathSearchResults rawChannels)
        {
            foreach (Edge e in Graph.Edges)
            {
                EdgeCellRoute channel = rawChannels.GetPath(e);
                if (channel != null)
                {
                    for (var i = 0; i < channel.gW85(); i++)
                    {
                        EdgeSegmentCell es = channel.GetSegmentCell(i);
                        EdgeRouterEdgeDescriptor edgeDescriptor = Configuration.EdgeRouter.GetEdgeDescriptor(es.GetEdge());
                        // Each segment starts with its edge's minimum distance;
                        // MakePrimarySegments later raises group leads to the largest member
                        // value.
                        es.SetWeight(edgeDescriptor.MinimumEdgeDistance);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the comparator that orders the segments of a slot.
        /// </summary>
        protected Comparison<EdgeSegmentCell> CreateSegmentComparator(YList<Channel> slots, PathSearchResults channels, PathSearchConfiguration config)
        {
            return new CellSegmentComparer(slots, channels, config).Compare;
        }

        private static bool AreClose(EdgeSegmentCell one, EdgeSegmentCell two)
        {
            // Close means the coordinate ranges touch and the segment ranges are nearer than the
            // larger of the two minimum distances.
            return one.GetMaxExtension().Intersects(two.GetMaxExtension(), 0) && one.GetLocationRange().DistanceTo(two.GetLocationRange()) < System.Math.Max(one.GetWeight(), two.GetWeight());
        }

        private static bool IsCloseToSlot(Channel slot, EdgeSegmentCell es)
        {
            ArrayList<EdgeSegmentCell> edgeRouterSegments = slot.GetSegments();
            for (var i = 0; i < edgeRouterSegments.Size(); i++)
            {
                EdgeSegmentCell segment = edgeRouterSegments.Get(i);
                if (AreClose(es, segment))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Groups all segments of the one channel into bundles/slots.
        /// </summary>
        private YList<Channel> CreateSlot(IList<EdgeSegmentCell> rawChannel)
        {
            // Sorting by range start lets the sweep below retire slots that end before the current
            // segment begins.
            ListHelpers.StableSort<EdgeSegmentCell>(rawChannel, SegmentRangeComparator);
            // slots that cannot overlap with any further segment
            YList<Channel> preSlots = new YList<Channel>();
            // those are the bundles
            YList<Channel> processedSlots = new YList<Channel>();
            // e is the curent segment to approach the slot for
            foreach (EdgeSegmentCell e in rawChannel)
            {
                zaldaNia.Layout.Router.Interval segmentRange = e.GetLocationRange();
                zaldaNia.Layout.Router.Interval coordinateRange = e.GetMaxExtension();
                // slot, matchedSlot, sci are pointer to bundles/slots
                Channel slot = null;
                ListCell<Channel> matchedSlot = null;
                ListCell<Channel> sci = processedSlots.FirstCell;
                while (sci != null)
                {
                    Channel cmp = sci.Info;
                    double edgeminXMaxSO = System.Math.Max(cmp.maxSegmentWeight, e.GetWeight());
                    // Slots are kept ordered by coordinate range minimum, so every later slot also
                    // starts behind this segment's range.
                    if (cmp.GetLengthInterval().Minimum > coordinateRange.Maximum)
                    {
                        // there all Slots in partitionSlots *after* s cannot ever overlap with e because segments of them end even later
                        break;
                    }
                    // this slot cannot ever overlap with any further segment known so far
                    if (cmp.GetWidthInterval().Maximum + edgeminXMaxSO < segmentRange.Minimum)
                    {
                        ListCell<Channel> cmp2 = sci;
                        // sci is the cursor and stays there
                        sci = sci.Next;
                        preSlots.Add(processedSlots.RemoveCell(cmp2));
                    }
                    //bundle check
                    // is this a bundle if e is added to it?
                    // the end coordinates of segment e and and some segment of cmp->slot overlap
                    else if (cmp.GetLengthInterval().Intersects(coordinateRange, 0) && IsCloseToSlot(cmp, e))
                    {
                        // A segment matching several slots merges them all into one new slot
                        // placed at the first match's position.
                        if (matchedSlot == null)
                        {
                            matchedSlot = sci;
                            sci = sci.Next;
                        }
                        else
                        {
                            // we have to get scj as well scj gets removed
                            ListCell<Channel> scj = sci.Next;
                            Channel del;
                            // if this is the second match, instantiate the slot that collects all matching slots
                            if (slot == null)
                            {
                                slot = new Channel(e);
                                // also, this new s gets placed at location of first matching bundle!
                                Channel temp = matchedSlot.Info;
                                matchedSlot.Info = slot;
                                slot.Merge(temp);
                            }
                            del = processedSlots.RemoveCell(sci);
                            slot.Merge(del);
                            // scj was read before removal because the removed cell's successor
                            // link is no longer usable.
                            sci = scj;
                        }
                    }
                    else
                    {
                        sci = sci.Next;
                    }
                }

                // No match: a new slot is inserted at the cursor, keeping the list ordered by
                // coordinate range minimum.
                if (matchedSlot == null)
                {
                    // need a new bundle and cannot merge
                    Channel newSlot = new Channel(e);
                    // sci is the cursor of the current bundle
                    if (sci == null)
                    {
                        processedSlots.Add(newSlot);
                    }
                    else
                    {
                        processedSlots.InsertBefore(newSlot, sci);
                    }
                }
                else if (slot == null)
                {
                    // adding to existing bundle
                    matchedSlot.Info.AddSegment(e);
                }
            }

            // Retired and remaining slots are joined; the map and occupied flag are then set for
            // all of them.
            preSlots.Splice(processedSlots);
            foreach (Channel s in preSlots)
            {
                var occupied = true;
                ArrayList<EdgeSegmentCell> segments = s.GetSegments();
                for (var i = 0; i < segments.Size(); ++i)
                {
                    EdgeSegmentCell segment = segments.Get(i);
                    channelToSlotMap[segment] = s;
                    if (!segment.IsMarked())
                    {
                        // A slot is occupied only if every segment in it has the IsMarked flag;
                        // occupied slots are skipped by bend computation.
                        occupied = false;
                    }
                }
                s.SetVisited(occupied);
            }
            return preSlots;
        }

        /// <summary>
        /// Creates all slots.
        /// </summary>
        /// <param name="channels">The channels structure.</param>
        /// <returns>The horizontal slots followed by the vertical slots.</returns>
        private YList<Channel> CreateSlots(PathSearchResults channels)
        {
            List<EdgeSegmentCell> horizontalSorting = new List<EdgeSegmentCell>();
            List<EdgeSegmentCell> verticalSorting = new List<EdgeSegmentCell>();
            foreach (Edge e in Graph.Edges)
            {
                EdgeCellRoute channel = channels.GetPath(e);
                if (channel != null)
                {
                    for (var i = 0; i < channel.gW85(); i++)
                    {
                        EdgeSegmentCell es = channel.GetSegmentCell(i);
                        if (es.IsVertical())
                        {
                            verticalSorting.Add(es);
                        }
                        else
                        {
                            horizontalSorting.Add(es);
                        }
                    }
                }
            }

            YList<Channel> resultH = CreateSlot(horizontalSorting);
            YList<Channel> resultV = CreateSlot(verticalSorting);
            // Horizontal slots come first, vertical slots follow in the same list.
            resultH.Splice(resultV);
            return resultH;
        }

        /// <summary>
        /// Computes the segment bends of all slots that are not occupied.
        /// </summary>
        private void ComputeSegmentBends(YList<Channel> slots, PathSearchResults channels)
        {
            Comparison<EdgeSegmentCell> comparator = null;
            // The comparator is built only with time left; otherwise every slot goes to the
            // fallback and it stays null.
            if (!iterationAbortChecker.Check() && Configuration.RemainingTime > TimeSpan.Zero)
            {
                comparator = CreateSegmentComparator(slots, channels, Configuration);
            }
            MonotonicSplineSegmentSampler fallback = null;
            for (ListCell<Channel> cell = slots.FirstCell; cell != null; cell = cell.Next)
            {
                Channel slot = cell.Info;
                if (!slot.IsVisited())
                {
                    // Under one second remaining, slots of more than 30 segments use the fallback
                    // too, avoiding the full sort on large slots.
                    if (iterationAbortChecker.Check() || Configuration.RemainingTime == TimeSpan.Zero
                        || Configuration.RemainingTime.TotalMilliseconds < 1000 && slot.SegmentCount() > 30)
                    {
                        if (fallback == null)
                        {
                            fallback = new MonotonicSplineSegmentSampler(channels, Configuration.EdgeRouter.Grid);
                        }
                        fallback.Apply(slot);
                    }
                    else
                    {
                        ComputeSegmentBends(slot, comparator);
                    }
                }
            }
        }

        /// Performs the bend computation.
        private void ComputeSegmentBends(Channel slot, Comparison<EdgeSegmentCell> comparator1)
        {
            var segments = slot.GetSegments();
            SortSegments(segments, comparator1);
            MakePrimarySegments(slot);
            // Post-processing and normalisation need more than 100 ms left; index propagation
            // always runs.
            if (!iterationAbortChecker.Check())
            {
                if (Configuration.RemainingTime.TotalMilliseconds > 100)
                {
                    PostProcessChannel(slot);
                }
            }
            PropagateIndices(slot);
            if (!iterationAbortChecker.Check())
            {
                if (Configuration.RemainingTime.TotalMilliseconds > 100)
                {
                    NormalizeChannel(slot);
                }
            }
        }

        /// Sorts the segments according to their coordinate.
        protected void SortSegments(ArrayList<EdgeSegmentCell> segments, Comparison<EdgeSegmentCell> comparator)
        {
            var sortedList = new YList<EdgeSegmentCell>();
            using (List<EdgeSegmentCell>.Enumerator enumerator = segments.L3U())
            {
                while (enumerator.MoveNext())
                {
                    EdgeSegmentCell edgeRouterSegment = enumerator.Current;
                    ListCell<EdgeSegmentCell> successor = null;
                    // Insertion sort scanning backwards from the end; equal elements keep input
                    // order, so the sort is stable.
                    for (ListCell<EdgeSegmentCell> pred = sortedList.LastCell; pred != null; pred = pred.Previous)
                    {
                        var c = comparator.Invoke(edgeRouterSegment, pred.Info);
                        if (c > 0)
                        {
                            break;
                        }
                        if (c < 0)
                        {
                            successor = pred;
                        }
                    }

                    if (successor != null)
                    {
                        sortedList.InsertBefore(edgeRouterSegment, successor);
                    }
                    else
                    {
                        sortedList.AddLast(edgeRouterSegment);
                    }
                }
            }
            segments.ClearAll();
            for (ListCell<EdgeSegmentCell> c = sortedList.FirstCell; c != null; c = c.Next)
            {
                segments.Append(c.Info);
            }
        }

        /// <summary>
        /// Redistributes and propagates the bends of all slots.
        /// </summary>
        private void ApplySlotBends(YList<Channel> slots)
        {
            foreach (Channel slot in slots)
            {
                RedistributeBends(slot);
                PropagateBends(slot);
            }
        }

        /// <summary>
        /// Merges groups and overlapping fixed segments of the slot into single primary segments.
        /// </summary>
        private void MakePrimarySegments(Channel slot)
        {
            ArrayList<EdgeSegmentCell> segments = slot.GetSegments();
            List<SegmentBundle> groups = new List<SegmentBundle>();
            Myk<SegmentBundle, SegmentBundle> groupMap = new Myk<SegmentBundle, SegmentBundle>();
            EdgeSegmentCell lastFixed = null;
            List<EdgeSegmentCell> fixedSegments = new List<EdgeSegmentCell>();
            for (var s = 0; s < segments.Size(); s++)
            {
                EdgeSegmentCell segment = segments.Get(s);
                SegmentBundle group = segment.GetAdjustmentInfo();
                if (group != null && !groupMap.ContainsKey(group))
                {
                    groupMap[group] = group;
                    groups.Add(group);
                }
                if (segment.IsFixed())
                {
                    // Fixed segments with coordinates at least 1e-06 apart start a new run; runs
                    // on the same coordinate are grouped together.
                    if (lastFixed != null && System.Math.Abs(segment.GetLocation() - lastFixed.GetLocation()) >= 1e-06)
                    {
                        GroupFixedSegments(fixedSegments, groups, groupMap);
                        fixedSegments.Clear();
                    }
                    fixedSegments.Add(segment);
                    lastFixed = segment;
                }
            }
            GroupFixedSegments(fixedSegments, groups, groupMap);
            fixedSegments.Clear();
            foreach (SegmentBundle group in groups)
            {
                double distance = group.GetRepresentative().GetWeight();
                foreach (EdgeSegmentCell member in group.GetMembers())
                {
                    distance = System.Math.Max(distance, member.GetWeight());
                }
                group.GetRepresentative().SetWeight(distance);
            }
            for (var g = 0; g < groups.Count; g++)
            {
                SegmentBundle group = groups[g];
                var index = 0;
                IList<EdgeSegmentCell> members = group.GetMembers();
                EdgeSegmentCell lead;
                foreach (EdgeSegmentCell member in members)
                {
                    // Negative lookups count as zero; the lead takes the average position of its
                    // members, e.g. positions 2 and 6 give 4.
                    index += System.Math.Max(0, segments.p3G(member));
                }
                index /= members.Count;
                lead = group.GetRepresentative();
                channelToSlotMap[lead] = slot;
                // The lead is inserted before the members are removed, so the averaged index
                // refers to the list with members present.
                segments.v3w(index, lead);
                foreach (EdgeSegmentCell member in members)
                {
                    segments.RemoveItem(member);
                }
                slot.AddEntry(group);
            }
        }

        /// Groups fixed segments on the same coordinate whose ranges overlap.
        private static void GroupFixedSegments(List<EdgeSegmentCell> fixedSegments, List<SegmentBundle> groups, Myk<SegmentBundle, SegmentBundle> groupMap)
        {
            if (fixedSegments.Count > 1)
            {
                // Taken before sorting, so the merged group range is that of the first fixed
                // segment in input order.
                zaldaNia.Layout.Router.Interval range = fixedSegments[0].GetLocationRange();
                ListHelpers.StableSort<EdgeSegmentCell>(fixedSegments, SegmentLowerBoundComparator);
                List<EdgeSegmentCell> overlapping = new List<EdgeSegmentCell>();
                double minimum = double.MaxValue;
                double maximum = double.MinValue;
                foreach (EdgeSegmentCell segment in fixedSegments)
                {
                    if (segment.GetMinExtension() != null)
                    {
                        // A bend range starting more than 1e-06 past the current maximum starts a
                        // new overlapping run.
                        if (segment.GetMinExtension().Minimum - maximum > 1e-06)
                        {
                            if (overlapping.Count > 1)
                            {
                                MergeIntoGroup(overlapping, groups, groupMap, range);
                            }
                            overlapping.Clear();
                            overlapping.Add(segment);
                            minimum = segment.GetMinExtension().Minimum;
                            maximum = segment.GetMinExtension().Maximum;
                        }
                        else
                        {
                            overlapping.Add(segment);
                            minimum = System.Math.Min(minimum, segment.GetMinExtension().Minimum);
                            maximum = System.Math.Max(maximum, segment.GetMinExtension().Maximum);
                        }
                    }
                    else if (segment.GetMaxExtension().Minimum - maximum > 1e-06)
                    {
                        if (overlapping.Count > 1)
                        {
                            MergeIntoGroup(overlapping, groups, groupMap, range);
                        }
                        overlapping.Clear();
                        minimum = double.MaxValue;
                        maximum = double.MinValue;
                    }
                    else if (segment.GetMaxExtension().Minimum - minimum > 1e-06 && maximum - segment.GetMaxExtension().Maximum > 1e-06)
                    {
                        overlapping.Add(segment);
                    }
                }
                if (overlapping.Count > 1)
                {
                    MergeIntoGroup(overlapping, groups, groupMap, range);
                }
            }
        }

        /// Merges the segments and the groups they belong to into one new group.
        private static void MergeIntoGroup(IList<EdgeSegmentCell> segments, IList<SegmentBundle> groups, Myk<SegmentBundle, SegmentBundle> groupMap, zaldaNia.Layout.Router.Interval range)
        {
            SegmentBundle merged = new SegmentBundle(range, new YList<EdgeSegmentCell>());
            groupMap[merged] = merged;
            groups.Add(merged);
            foreach (EdgeSegmentCell segment in segments)
            {
                SegmentBundle group = segment.GetAdjustmentInfo();
                if (group != null)
                {
                    // A group is absorbed only while it still maps to itself, so a group already
                    // merged is not moved twice.
                    if (ReferenceEquals(group, groupMap[group]))
                    {
                        groupMap[group] = merged;
                        groups.Remove(group);
                        foreach (EdgeSegmentCell member in group.GetMembers())
                        {
                            member.SetBundle(merged);
                            merged.GetMembers().Add(member);
                        }
                    }
                }
                else
                {
                    merged.GetMembers().Add(segment);
                    segment.SetBundle(merged);
                }
            }
            // An empty merge is withdrawn and its map entry nulled so it is not treated as a live
            // group.
            if (CollectionUtil.IsNullOrEmpty<EdgeSegmentCell>(merged.GetMembers()))
            {
                groups.Remove(merged);
                groupMap[merged] = null;
                return;
            }
            merged.CreateRepresentative();
            EdgeSegmentCell lead = merged.GetRepresentative();
            // The lead of a merged group is placed at the centre of its segment range.
            lead.SetLocation(lead.GetLocationRange().Center);
        }

        /// <summary>
        /// Post-processes the segment positions of the slot.
        /// </summary>
        protected void PostProcessChannel(Channel slot)
        {
            new SegmentLocationAssigner(slot, Configuration).OptimizeOrder();
        }

        /// <summary>
        /// Propagates the computed indices of the slot's segments.
        /// </summary>
        protected void PropagateIndices(Channel slot)
        {
            new SegmentLocationAssigner(slot, Configuration).AssignLocations();
        }

        /// <summary>
        /// Normalizes the segment positions of the slot.
        /// </summary>
        protected void NormalizeChannel(Channel slot)
        {
            SegmentLocationAssigner.PushBorderSegments(slot, Configuration);
        }

        /// <summary>
        /// Redistributes the bends by applying the slot's offset to the bends.
        /// </summary>
        /// <param name="slot">The slot.</param>
        private void RedistributeBends(Channel slot)
        {
            ArrayList<EdgeSegmentCell> segments = slot.GetSegments();
            for (var s = 0; s < segments.Size(); s++)
            {
                EdgeSegmentCell segment = segments.Get(s);
                // Fixed segments keep their coordinate; only the others take the slot's offset.
                if (!segment.IsFixed())
                {
                    double coordinate = slot.GetSegmentOffset(segment);
                    segment.SetLocation(coordinate);
                }
            }
        }

        /// <summary>
        /// Propagates the bend coordinates of each group lead to the group's members.
        /// </summary>
        /// <param name="slot">The slot.</param>
        private void PropagateBends(Channel slot)
        {
            ArrayList<EdgeSegmentCell> segments = slot.GetSegments();
            for (int j = 0, groupCount = slot.EntryCount(); j < groupCount; j++)
            {
                SegmentBundle edgeRouterSegmentGroup = slot.GetEntry(j);
                EdgeSegmentCell lead = edgeRouterSegmentGroup.GetRepresentative();
                var index = segments.p3G(lead);
                if (index > -1)
                {
                    // The lead is replaced in place by its members, each taking the lead's
                    // coordinate unless fixed.
                    segments.TakeAt(index);
                    foreach (EdgeSegmentCell segment in edgeRouterSegmentGroup.GetMembers())
                    {
                        if (!segment.IsFixed())
                        {
                            segment.SetLocation(lead.GetLocation());
                        }
                        segments.v3w(index++, segment);
                    }
                }
            }
        }

        /// <summary>
        /// Orders segments by the start of their range.
        /// </summary>
        private static readonly Comparison<EdgeSegmentCell> SegmentRangeComparator =
          (o1, o2) => W3.IEnumerableExtensions.Compare(o1.GetLocationRange().Minimum, o2.GetLocationRange().Minimum);

        /// <summary>
        /// Orders segments by the lower bound of their bend position.
        /// </summary>
        private static readonly Comparison<EdgeSegmentCell> SegmentLowerBoundComparator = (o1, o2) =>
        {
            // Segments without a bend range sort by the maximum of their coordinate range.
            double first = o1.GetMinExtension() != null ? o1.GetMinExtension().Minimum : o1.GetMaxExtension().Maximum;
            double second = o2.GetMinExtension() != null ? o2.GetMinExtension().Minimum : o2.GetMaxExtension().Maximum;
            return W3.IEnumerableExtensions.Compare(first, second);
        };
    }
}
