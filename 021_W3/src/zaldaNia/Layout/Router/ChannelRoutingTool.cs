namespace zaldaNia.Layout.Router
{
	using System;
	using System.Collections.Generic;

	using NotNullAttribute = zaldaNia.Annotations.NotNullAttribute;

	using zaldaNia.Utils;

	using IPoint = zaldaNia.Geometry.IPoint;
	using PointD = zaldaNia.Geometry.PointD;

	using LayoutInternals;

	/// <summary>
	/// This tool computes an ordering of the segments that run through a channel.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Each segment is assigned to a subchannel. Overlapping segments get different subchannels, and the order of the
	/// subchannels depends on the side of the channel's center on which the segment ends lie, so that few crossings result.
	/// </para>
	/// <para>
	/// A simple use case for this tool is to order segments that run from left to right.
	/// By order of the sequence of steps involved this is:
	/// <ol>
	///   <li>
	///     The tool is created with the bounds of the channel area.
	///     By default the orientation is such that the ordering will be vertical.
	///   </li>
	///   <li>
	///     Each segment is added with a key using
	///     <see cref="M:zaldaNia.Layout.Router.ChannelRoutingTool.AddSegment(System.Object,zaldaNia.Geometry.PointD,zaldaNia.Geometry.PointD)" />.
	///   </li>
	///   <li>
	///     The actual ordering (from top to bottom) is calculated by calling <see cref="M:zaldaNia.Layout.Router.ChannelRoutingTool.Route" />.
	///   </li>
	///   <li>
	///     We then can query the positional rank in this order using <see cref="M:zaldaNia.Layout.Router.ChannelRoutingTool.GetSubchannelRank(System.Object)" />.
	///   </li>
	/// </ol>
	/// </para>
	/// </remarks>
	/// <example>
	/// This example shows how to proceed:
	/// <code>
	/// var grid = new ChannelRoutingTool( 10, 40 );
	/// grid.AddSegment( "a", new PointD( 0, 20 ), new PointD( 20, 15 ) );
	/// grid.AddSegment( "b", new PointD( 0, 30 ), new PointD( 20, 30 ) );
	/// grid.Route();
	/// Console.WriteLine(
	///     string.Format( "a:{0}, b:{1}", 
	///       grid.GetChannelCoordinate( "a" ), 
	///       grid.GetChannelCoordinate( "b" ) ) );
	/// </code>
	/// </example>
	public sealed class ChannelRoutingTool
	{
        /// <summary>
        /// Constructs the tool which will order inside channel area in orientation.
        /// </summary>
        /// <param name="min">
        /// The minimum coordinate has to be set in such a way that the channel is perpendicular
        /// to basic orientation and the coordinate is the smallest in basic orientation
        /// </param>
        /// <param name="max">
        /// The maximum coordinate has to be set in such a way that the channel is perpendicular
        /// to basic orientation and the coordinate is the biggest in basic orientation
        /// </param>
        /// <param name="orientation">the basic orientation in which subchannel ranks should be calculated</param>
        public ChannelRoutingTool(double min, double max, ChannelOrientation orientation = ChannelOrientation.Horizontal)
        {
            // Group segments are kept apart from allSegments until Route, where MergeGroups turns
            // each group into one merged segment keyed by its list.
            this.groupsById = new HashMap<object, YList<Segment>>();
            this.groups = new List<YList<Segment>>();
            this.groupsByKey = new HashMap<object, YList<Segment>>();
            this.keys = new HashSet<object>();
            // Plain segments are looked up here by key; merged group segments are stored under
            // their YList, so GetSegment can reach them through groupsByKey.
            this.segmentsByKey = new HashMap<object, Segment>(11);
            this.allSegments = new List<Segment>(62);
            SetChannel(min, max, orientation);
        }

        /// <summary>
        /// Sets the channel represented by this instance and removes all segments.
        /// </summary>
        /// <param name="min">
        /// The minimum coordinate has to be set in such a way that the channel is perpendicular
        /// to basic orientation and the min coordinate is the smallest in basic orientation
        /// </param>
        /// <param name="max">
        /// The maximum coordinate has to be set in such a way that the channel is perpendicular
        /// to basic orientation and the max coordinate is the biggest in basic orientation
        /// </param>
        /// <param name="orientation">the basic orientation in which subchannel ranks should be calculated</param>
        public void SetChannel(double min, double max, ChannelOrientation orientation = ChannelOrientation.Horizontal)
        {
            keys.Clear();
            groupsByKey.Clear();
            groups.Clear();
            groupsById.Clear();
            // min and max may be passed in either order; the range is normalized so that
            // GetChannelCoordinate always interpolates from the smaller to the larger value.
            minCoordinate = Math.Min(min, max);
            maxCoordinate = Math.Max(min, max);
            // The center decides for each segment end whether it lies below or above, which drives
            // both the sort order and the tube's side flags.
            centerCoordinate = (min + max) / 2.0;
            this.orientation = orientation;
            segmentsByKey.Clear();
            allSegments.Clear();
            // -1 marks that no rank has been assigned yet, so SubchannelCount is 0 before Route
            // has run.
            maxRank = -1;
        }

        /// <summary>
        /// Adds a new segment that will be ordered and associated with the given key.
        /// </summary>
        /// <param name="key">the corresponding key</param>
        /// <param name="p1">the first segment point</param>
        /// <param name="p2">the second segment point</param>
        public void AddSegment([NotNull] object key, PointD p1, PointD p2)
        {
            // In vertical mode the axes are swapped, so the ordering logic below always works on X
            // along the channel and Y across it.
            if (orientation == ChannelOrientation.Vertical)
            {
                p1 = PointD.Swap(p1);
                p2 = PointD.Swap(p2);
            }
            Segment data;
            // Endpoints are stored so that Start.X <= End.X; the comparer and the tube sweep both
            // rely on this order.
            if (p1.X > p2.X)
            {
                data = new Segment(key, p2, p1);
            }
            else
            {
                data = new Segment(key, p1, p2);
            }
            // Adding a key a second time replaces its lookup entry, but the earlier segment stays
            // in allSegments and is still routed.
            segmentsByKey[key] = data;
            allSegments.Add(data);
            keys.Add(key);
        }

        /// <summary>
        /// Adds a new segment that will be ordered and associated with the given key
        /// however assigned using a group key.
        /// </summary>
        /// <remarks>
        /// Whenever an orthogonal order is calculated, all keys grouped giving the same groupId
        /// share the same subchannel.
        /// </remarks>
        /// <param name="key">the corresponding key</param>
        /// <param name="groupId">
        /// all segments which share an equal identifier will be contracted
        /// into one subchannel, using a common coordinate
        /// </param>
        /// <param name="p1">the first segment point</param>
        /// <param name="p2">the second segment point</param>
        public void AddGroupSegment([NotNull] object key, [NotNull] object groupId, PointD p1, PointD p2)
        {
            if (orientation == ChannelOrientation.Vertical)
            {
                p1 = PointD.Swap(p1);
                p2 = PointD.Swap(p2);
            }
            // The indexer on this map returns null for an unknown id, which here means the group
            // is created on first use.
            YList<Segment> group = groupsById[groupId];
            if (group == null)
            {
                group = new YList<Segment>();
                groupsById[groupId] = group;
                groups.Add(group);
            }

            if (p1.X > p2.X)
            {
                group.Add(new Segment(key, p2, p1));
            }
            else
            {
                group.Add(new Segment(key, p1, p2));
            }
            // Group keys are added to keys only in MergeGroups, so ContainsKey reports them only
            // after Route.
            this.groupsByKey[key] = group;
        }

        /// <summary>
        /// Returns <c>true</c> if <paramref name="key"/> has been registered with this tool.
        /// </summary>
        /// <param name="key">
        /// The key.
        /// </param>
        public bool ContainsKey([NotNull] object key)
        {
            return keys.Contains(key);
        }

        /// <summary>
        /// Returns <c>true</c> if <paramref name="groupId"/> has been registered with this tool.
        /// </summary>
        /// <param name="groupId">
        /// The group key.
        /// </param>
        public bool ContainsGroupKey([NotNull] object groupId)
        {
            YList<Segment> group = groupsById[groupId];
            // The merged segment exists under the group list only after MergeGroups, so this
            // returns false until Route has run.
            return group != null && segmentsByKey.ContainsKey(group);
        }

        /// <summary>
        /// Processes the recently added keys and calculates the orthogonal order.
        /// </summary>
        public void Route()
        {
            // Merging has to happen first so that every group is sorted and placed as a single
            // segment that shares one subchannel.
            if (groupsById.Count > 0)
            {
                MergeGroups();
            }

            // Every registered segment is copied into an array and sorted; at the same time the X
            // range is found, which gives the tube its outer bounds.
            Segment[] keyArray = new Segment[allSegments.Count];
            double minX = Double.MaxValue;
            double maxX = Double.MinValue;
            for (int i = allSegments.Count - 1; i >= 0; i--)
            {
                keyArray[i] = allSegments[i];
                maxX = Math.Max(maxX, keyArray[i].End.X);
                minX = Math.Min(minX, keyArray[i].Start.X);
            }

            // The comparer orders segments by end-side class first, then by nesting and overlap,
            // so that inner segments are placed before outer ones.
            W3.ArrayOps.StableSortRange(keyArray, 0, keyArray.Length, new SegmentComparer(this));

            YList<TubePoint> channelTube = new YList<TubePoint>();
            // The tube starts as a single column at height -1 covering the whole X range; the
            // first segment placed in it gets rank 0.
            channelTube.AddFirst(new TubePoint(minX, -1));
            channelTube.AddLast(new TubePoint(maxX, -1));

            // add all keys to the channel tube and calculate the ordinates simultaneously
            for (int i = 0; i < keyArray.Length; i++)
            {
                AddSegment(channelTube, keyArray[i]);
            }
        }

	    /// <summary>
	    /// A column boundary in the tube: from X onward the occupied height is Y, and IsBelowCenter
	    /// records which side the segment end there lies on.
	    /// </summary>
	    private sealed class TubePoint : IPoint
	    {
	        internal readonly bool IsBelowCenter;
	        private readonly double x;
	        private readonly double y;

	        public double X { get { return this.x; } }

	        public double Y { get { return this.y; } }

            public TubePoint(double x, double y)
                : this(x, y, true)
            {}

	        internal TubePoint(double x, double y, bool isBelowCenter)
	        {
	            this.x = x;
	            this.y = y;
	            this.IsBelowCenter = isBelowCenter;
	        }
	    }

        private void MergeGroups()
        {
            // Each group becomes a single segment that spans from the smallest start X to the
            // largest end X of its members.
            for (int i = groups.Count - 1; i >= 0; i--)
            {
                double minX = Double.MaxValue;
                double maxX = Double.MinValue;
                // The Y extremes start from the opposite sentinels, so any real coordinate
                // replaces them on the first comparison.
                double mulMinY = minX;
                double mulMaxY = maxX;
                bool isMinXSource = true;
                bool isMaxXTarget = true;

                YList<Segment> segments = groups[i];
                // iterate through all segments of the group
                for (ListCell<Segment> n = segments.FirstCell; n != null; n = n.Next)
                {
                    var k = n.Info;

                    // calculate the minimum and maximum Y coordinates
                    if (k.Start.Y < mulMinY)
                    {
                        mulMinY = k.Start.Y;
                    }
                    if (k.End.Y < mulMinY)
                    {
                        mulMinY = k.End.Y;
                    }
                    if (k.Start.Y > mulMaxY)
                    {
                        mulMaxY = k.Start.Y;
                    }
                    if (k.End.Y > mulMaxY)
                    {
                        mulMaxY = k.End.Y;
                    }

                    // calculate the minimum X coordinate and whether its start lies below the center
                    if (k.Start.X < minX)
                    {
                        minX = k.Start.X;
                        // The side of the leftmost member sets whether the merged start uses the
                        // low or the high Y. For example, a start below the center uses mulMinY.
                        var r = k.GetSide(this.centerCoordinate);
                        isMinXSource = r == SegmentSide.StartBelow || r == SegmentSide.BothBelow;
                    }

                    // calculate the maximum X coordinate and whether its end lies below the center
                    if (k.End.X > maxX)
                    {
                        maxX = k.End.X;
                        var r = k.GetSide(this.centerCoordinate);
                        isMaxXTarget = r == SegmentSide.EndBelow || r == SegmentSide.BothBelow;
                    }
                    // Member keys are registered here so that ContainsKey and GetSegment work for
                    // them after Route.
                    this.keys.Add(k.Key);
                }

                // now create the "merged" segment for the subroute
                var p1 = new PointD(minX, isMinXSource ? mulMinY : mulMaxY);
                var p2 = new PointD(maxX, isMaxXTarget ? mulMinY : mulMaxY);
                // The group list itself serves as the key of the merged segment, and GetSegment
                // resolves member keys to it through groupsByKey.
                var segment = new Segment(segments, p1, p2);
                this.segmentsByKey[segments] = segment;
                this.allSegments.Add(segment);
            }
        }

        /// <summary>
        /// Returns the calculated coordinate of the subchannel referred by the given key.
        /// </summary>
        /// <param name="key">the subchannel key</param>
        public double GetChannelCoordinate([NotNull] object key)
        {
            // With a single subchannel, or when every segment was given rank 0, the lane goes to
            // the channel center, which also avoids dividing by zero.
            if (this.maxRank == 0)
            {
                return (this.minCoordinate + this.maxCoordinate) * 0.5;
            }
            int subchannelRank = GetSubchannelRank(key);
            // Ranks are spread evenly across the channel. For example, with min 10, max 40 and
            // maxRank 2, rank 1 maps to 25.
            return this.minCoordinate + subchannelRank / (double)this.maxRank * (this.maxCoordinate - this.minCoordinate);
        }

        /// <summary>
        /// Returns the number of subchannels.
        /// </summary>
        public int SubchannelCount { get { return this.maxRank + 1; } }

        /// <summary>
        /// Returns the calculated rank of the subchannel referred by the given key.
        /// </summary>
        /// <param name="key">the subchannel key</param>
        public int GetSubchannelRank([NotNull] object key)
        {
            return GetSegment(key).Rank;
        }

        /// <summary>
        /// Returns the calculated rank of the subchannel referred by the given group key.
        /// </summary>
        /// <param name="groupId">the group key</param>
        public int GetGroupSubchannelRank([NotNull] object groupId)
        {
            // Before Route, or for an unknown id, no segment is stored under this key and
            // GetSegment throws.
            return GetSubchannelRank(groupsById[groupId]);
        }

        /// <summary>
        /// Routes a new segment in the *already* routed tube of channels.
        /// Searches the first column of the tube that is covered by the segment.
        /// </summary>
        /// <param name="channelTube">tube of subchannels to which data should be added</param>
        /// <param name="segment">the new segment</param>
        private void AddSegment(YList<TubePoint> channelTube, Segment segment)
        {
            // Segments nearly as short as epsilon take no tube space and share rank 0, so they
            // never push other lanes apart.
            if (IgnoreEpsilonChannel && Math.Abs(segment.Start.X - segment.End.X) < this.epsilon)
            {
                segment.Rank = 0;
                return;
            }
            var s = segment.GetSide(centerCoordinate);

            var lastCol1 =
            new TubePoint(segment.Start.X, segment.Start.Y, (s == SegmentSide.BothBelow || s == SegmentSide.StartBelow ? true : false));

            var lastCol2 =
            new TubePoint(segment.End.X, segment.End.Y, (s == SegmentSide.EndBelow || s == SegmentSide.BothBelow ? true : false));

            // find first column that overlaps with this segment
            ListCell<TubePoint> searchCell = channelTube.FirstCell;
            TubePoint val = searchCell.Info;
            double prevY = val.Y;
            // The tube always ends with the column at maxX, so this scan stops before it runs past
            // the end of the list.
            while (lastCol1.X > val.X)
            {
                prevY = val.Y;
                searchCell = searchCell.Next;
                val = searchCell.Info;
            }

            // The new start column goes in before the first column it overlaps; its Info is
            // replaced below once the rank is known.
            ListCell<TubePoint> current = channelTube.InsertBefore(lastCol1, searchCell);

            double curY = prevY;
            // Every column the segment covers is removed while the highest occupied height is
            // tracked, so the segment is placed above all of them.
            while (lastCol2.X >= val.X)
            {
                curY = val.Y;
                prevY = Math.Max(curY, prevY);
                channelTube.RemoveCell(searchCell);

                // took all channels for this segment
                if ((searchCell = searchCell.Next) == null)
                {
                    break;
                }
                val = searchCell.Info;
            }

            var prevElement = current.Previous;
            if (prevElement != null)
            {
                var pj = prevElement.Info;
                // A neighbor closer than 5 units that ends on the other side of the center would
                // cross this segment when both sit at one height, so its height is counted as
                // well.
                if ((pj.X + 5) > lastCol1.X && pj.IsBelowCenter != lastCol1.IsBelowCenter)
                {
                    prevElement = prevElement.Previous;
                    if (prevElement != null)
                    {
                        pj = prevElement.Info;
                        prevY = Math.Max(prevY, pj.Y);
                    }
                }
            }
            var nextElement = current.Next;
            if (nextElement != null)
            {
                var pj = nextElement.Info;
                if ((pj.X - 5) < lastCol2.X && pj.IsBelowCenter != lastCol2.IsBelowCenter)
                {
                    prevY = Math.Max(prevY, pj.Y);
                }
            }

            // After this step the tube holds a column at height rank over the segment's span and
            // returns to curY at End.X.
            current.Info = new TubePoint(segment.Start.X, prevY + 1, lastCol1.IsBelowCenter);
            channelTube.InsertAfter(new TubePoint(segment.End.X, curY, lastCol2.IsBelowCenter), current);

            // Y values in the tube are whole numbers stored as doubles, so rounding only turns the
            // value back into an int.
            segment.Rank = (int)Math.Round(prevY + 1);
            maxRank = Math.Max(maxRank, segment.Rank);
        }

        private Segment GetSegment(object key)
        {
            // A null from the map means an unknown key; a group member's key is then resolved to
            // its merged segment.
            Segment segment = this.segmentsByKey[key];
            if (segment == null)
            {
                //it's not a standard key, but may be a group key
                var group = groupsByKey[key];
                if (group != null)
                {
                    return this.segmentsByKey[group];
                }

                throw new ArgumentException("No such key registered!");
            }
            return segment;
        }

        /// <summary>
        /// Gets or sets whether segments that are shorter than <see cref="Epsilon"/> are assigned to subchannel 0.
        /// </summary>
        public bool IgnoreEpsilonChannel
        {
            get { return this.ignoreEpsilonChannel; }
            set { this.ignoreEpsilonChannel = value; }
        }

        /// <summary>
        /// Default is <c>true</c>, so that segments shorter than the epsilon get subchannel 0.
        /// </summary>
        private bool ignoreEpsilonChannel = true;

        /// <summary>
        /// Gets or sets the Epsilon value for <see cref="IgnoreEpsilonChannel"/>.
        /// <value>default is <c>0.5</c></value>
        /// </summary>
        public double Epsilon
        {
            get { return this.epsilon; }
            set { this.epsilon = value; }
        }

        /// <summary>
        /// Default is 0.5.
        /// </summary>
        private double epsilon = 0.5;

        private readonly IDictionary<object, Segment> segmentsByKey;
        private readonly IList<Segment> allSegments;
        private double minCoordinate;
        private double centerCoordinate;
        private double maxCoordinate;
        private ChannelOrientation orientation;
        private int maxRank;

        /// <summary>
        /// Dictionary from group ids to lists of segments.
        /// Each list forms a group of keys that are to get the same row.
        /// Constructed by AddGroupSegment.
        /// First we have to aggregate all the rows corresponding
        /// to a group into one segment.
        /// </summary>
        private readonly IDictionary<object, YList<Segment>> groupsById;
        private readonly IList<YList<Segment>> groups;
        private readonly IDictionary<object, YList<Segment>> groupsByKey;
        private readonly ISet<object> keys;

        #region Nested type: Segment

        internal sealed class Segment
        {
            internal object Key;
            internal PointD Start;
            internal PointD End;
            internal int Rank;

            internal Segment(object key, PointD start, PointD end)
            {
                this.Key = key;
                this.Start = start;
                this.End = end;
            }

            /// <summary>
            /// A Y exactly on the center counts as above; only Y values strictly smaller than the
            /// center count as below.
            /// </summary>
            internal SegmentSide GetSide(double center)
            {
                if (this.Start.Y < center)
                {
                    if (this.End.Y < center)
                    {
                        return SegmentSide.BothBelow;
                    }
                    return SegmentSide.StartBelow;
                }
                if (this.End.Y < center)
                {
                    return SegmentSide.EndBelow;
                }
                return SegmentSide.BothAbove;
            }
        }

        #endregion

        #region Nested type: SegmentComparer

        private sealed class SegmentComparer : IComparer<Segment>
        {
            private readonly ChannelRoutingTool tool;

            public int Compare(Segment first, Segment second)
            {
                Segment s1 = first;
                Segment s2 = second;
                SegmentSide side1 = s1.GetSide(tool.centerCoordinate);
                SegmentSide side2 = s2.GetSide(tool.centerCoordinate);
                if (side1 != side2)
                {
                    // Classes are compared by their enum order, so every segment of one side class
                    // is placed before any segment of the next.
                    return side1 < side2 ? -1 : 1;
                }
                switch (side1)
                {
                    case SegmentSide.BothBelow:
                        // When both ends are below, a nested segment comes first, and so does a
                        // segment that ends before the other begins.
                        if (s1.Start.X > s2.Start.X && s1.End.X < s2.End.X)
                        {
                            return -1;
                        }
                        if (s2.Start.X > s1.Start.X && s2.End.X < s1.End.X)
                        {
                            return 1;
                        }
                        if (s1.End.X < s2.Start.X)
                        {
                            return -1;
                        }
                        if (s2.End.X < s1.Start.X)
                        {
                            return 1;
                        }
                        break;

                    case SegmentSide.StartBelow:
                        // For segments that start below and end above, the one that starts later
                        // and ends later comes first, so that they nest without crossing.
                        if (s1.Start.X > s2.Start.X && s1.End.X > s2.End.X)
                        {
                            return -1;
                        }
                        if (s2.Start.X > s1.Start.X && s2.End.X > s1.End.X)
                        {
                            return 1;
                        }
                        if (s1.Start.X == s2.Start.X)
                        {
                            if (s1.End.X > s2.End.X)
                            {
                                return -1;
                            }
                            return 1;
                        }
                        if (s1.End.X == s2.End.X)
                        {
                            if (s1.Start.X > s2.Start.X)
                            {
                                return -1;
                            }
                            return 1;
                        }
                        if (s1.Start.X <= s2.Start.X)
                        {
                            return -1;
                        }
                        return 1;

                    case SegmentSide.EndBelow:
                        if (s1.Start.X < s2.Start.X && s1.End.X < s2.End.X)
                        {
                            return -1;
                        }
                        if (s2.Start.X < s1.Start.X && s2.End.X < s1.End.X)
                        {
                            return 1;
                        }
                        if (s1.Start.X == s2.Start.X)
                        {
                            if (s1.End.X < s2.End.X)
                            {
                                return -1;
                            }
                            return 1;
                        }
                        if (s1.End.X == s2.End.X)
                        {
                            if (s1.Start.X < s2.Start.X)
                            {
                                return -1;
                            }
                            return 1;
                        }
                        if (s1.Start.X >= s2.Start.X)
                        {
                            return -1;
                        }
                        return 1;

                    case SegmentSide.BothAbove:
                        if (s1.Start.X < s2.Start.X && s1.End.X > s2.End.X)
                        {
                            return -1;
                        }
                        if (s2.Start.X < s1.Start.X && s2.End.X > s1.End.X)
                        {
                            return 1;
                        }
                        if (s1.End.X < s2.Start.X)
                        {
                            return -1;
                        }
                        if (s2.End.X < s1.Start.X)
                        {
                            return 1;
                        }
                        break;
                }
                // As a fallback, order by start X; when the starts are equal, use end X; when only
                // the ends are equal, reverse the start order.
                int num = Math.Sign(s1.Start.X - s2.Start.X);
                int num2 = Math.Sign(s1.End.X - s2.End.X);
                if (num == 0)
                {
                    return num2;
                }
                if (num2 == 0)
                {
                    return -num;
                }
                return num;
            }

            internal SegmentComparer(ChannelRoutingTool channelRoutingTool)
            {
                tool = channelRoutingTool;
            }
        }
        #endregion
    }
}
