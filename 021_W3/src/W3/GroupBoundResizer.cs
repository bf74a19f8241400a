/*
 * Keeps a group of nodes tied to a rectangle described by two ControlPoint corners, which accept
 * new locations through CNwj. The constructor records the original bounds, places the corners on
 * them and copies the member list. SetNodeInfos must then supply the per-node info array that
 * ControlPoint.MoveNodes reads. During layout, MoveByMeanOffset and AlignNodesToBounds shift the
 * members whose eydn.dgLx is set, together with the corners. SaveBounds copies the corners back
 * into groupLeft, groupTop, groupWidth and groupHeight. IsInvalidated compares the result with the
 * original rectangle and flags the owner under StructureChangedKey when the group moved, a member
 * left it or scaled members overlap.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using System;

namespace W3
{
    /// <summary>
    /// Helper class for resizing group bounds during layout.
    /// </summary>
    sealed class GroupBoundResizer
    {
        /// <summary>
        /// Port representing the fixed bounds of the group
        /// </summary>
        internal GroupBoundResizer.FixedBoundsPort boundsPort;

        /// <summary>
        /// List of group nodes
        /// </summary>
        internal YList<Node> groupNodes = new YList<Node>();

        /// <summary>
        /// list of Ports for the bounds of this group
        /// </summary>
        private readonly GroupBoundResizer.ControlPoint[] controlPoints;

        /// <summary>
        /// The group bounds width before resizing
        /// </summary>
        internal double groupWidth;

        /// <summary>
        /// The group bounds hight before resizing
        /// </summary>
        internal double groupHeight;

        /// <summary>
        /// Fixed at construction from the clamped width and never changed afterwards, while
        /// groupWidth follows SaveBounds; MoveByMeanOffset uses it as the horizontal size cap.
        /// </summary>
        private readonly double originalWidth;

        /// <summary>
        /// Height counterpart of originalWidth, capping the corner span vertically in
        /// MoveByMeanOffset.
        /// </summary>
        private readonly double originalHeight;

        /// <summary>
        /// The last x coordinate of the group bounds after resizing
        /// </summary>
        internal double groupLeft;

        /// <summary>
        /// The last y coordinate of the group bounds after resizing
        /// </summary>
        internal double groupTop;

        /// <summary>
        /// Reference left edge for IsInvalidated: once groupLeft drifts more than 1E-3 away from
        /// it, the resizer reports itself invalid.
        /// </summary>
        private readonly double originalLeft;

        /// <summary>
        /// Reference top edge, checked against groupTop with the same 1E-3 tolerance.
        /// </summary>
        private readonly double originalTop;

        /// <summary>
        /// create a macro node for the circular drawing
        /// </summary>
        internal bool generateMacroNode;

        /// <summary>
        /// Whether the bounds are kept unchanged when the control points are moved
        /// </summary>
        internal bool deferBoundsUpdate;

        /// <summary>
        /// Owner node for this instance.
        /// </summary>
        private readonly Node owner;

        /// <summary>
        /// Running weighted sum that MoveByMeanOffset adds to and then halves on each call. A
        /// contribution therefore counts fully in its own call, half in the next call, a quarter in
        /// the one after, and so on.
        /// </summary>
        internal OrganicLayoutCore.Vector3D meanOffset = new OrganicLayoutCore.Vector3D();

        /// <summary>
        /// Per-node flag map fetched from the graph context under StructureChangedKey; it may be
        /// null, in which case Invalidate records nothing.
        /// </summary>
        private readonly IMapper<Node, bool> structureChangedMap;

        /// <summary>
        /// Convenience form with no owner, origin at (0, 0) and no macro node; because the owner is
        /// null, Invalidate never marks anything for resizers built this way.
        /// </summary>
        internal GroupBoundResizer(LayoutGraph graph, YList<Node> group, double width, double height) : this(null, graph, group, 0d, 0d, width, height, false) { }

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        /// <param name="owner">the owner node of the group</param>
        /// <param name="graph">the graph</param>
        /// <param name="group">list of nodes of the group</param>
        /// <param name="left">the last x coordinate of the group</param>
        /// <param name="top">the last y coordinate of the group</param>
        /// <param name="width">the width of the group</param>
        /// <param name="height">the height of the group</param>
        /// <param name="generateMacroNode">whether a macro node is created</param>
        internal GroupBoundResizer(Node owner, LayoutGraph graph, YList<Node> group, double left, double top, double width, double height, bool generateMacroNode)
        {
            // Negative sizes are clamped to zero here, but CreateControlPoints below still
            // receives the raw values; the MoveTo call afterwards overwrites both corners using
            // the clamped size, so the corners end up consistent with groupWidth and groupHeight.
            groupWidth = Math.Max(0.0, width);
            groupHeight = Math.Max(0.0, height);
            originalHeight = groupHeight;
            originalWidth = groupWidth;

            // x and y coordinates must not be relaxed because of wrong bounds calculation
            groupLeft = left;
            groupTop = top;
            originalLeft = left;
            originalTop = top;
            // Starting with true means ControlPoint.CNwj ignores requested corner moves, outside
            // the macro-node case, until something clears this flag.
            deferBoundsUpdate = true;

            this.owner = owner;

            // Corners start at (left, top) and (left + width, top + height). MoveTo below
            // recomputes them from the center, so for non-negative sizes groupLeft and groupTop
            // come back to left and top within the 1E-3 tolerance that IsInvalidated allows.
            controlPoints = CreateControlPoints(left, top, width, height);

            this.generateMacroNode = generateMacroNode;

            // set start coordinates
            MoveTo(left + (0.5 * width), top + (0.5 * height));
            AddNodes(group);

            // Looked up last; the result can be null, which Invalidate checks for.
            structureChangedMap = graph.Context.GetItemData(StructureChangedKey);
        }

        /// <summary>
        /// Creates the port for the fixed group bounds.
        /// </summary>
        /// <param name="x">The left.</param>
        /// <param name="y">The top.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        internal void CreateBoundsPort(double x, double y, double width, double height)
        {
            // The port's location is always this rectangle, and its CNwj ignores requests, so CNwj
            // never changes it.
            boundsPort = new GroupBoundResizer.FixedBoundsPort(new RectD(x, y, width, height));
        }

        /// <summary>
        /// Assigns info to the nodes of that group.
        /// </summary>
        /// <param name="infos">info mapping</param>
        internal void SetNodeInfos(OrganicLayoutCore.OrganicNodeInfo[] infos)
        {
            // Shared with every ControlPoint through its resizer reference. MoveNodes indexes it
            // by node.Index, so it must be set, covering every member's index, before a macro-node
            // CNwj moves nodes.
            nodeInfos = infos;
        }

        private OrganicLayoutCore.OrganicNodeInfo[] nodeInfos;

        /// <summary>
        /// centers the group bounds on the bounds of its nodes
        /// </summary>
        /// <param name="infos">nodeinfos that contains position infos</param>
        internal void CenterOnNodes(OrganicLayoutCore.OrganicNodeInfo[] infos)
        {
            // Uses every member regardless of eydn.dgLx, and only the center moves while the size
            // is kept. With an empty group the result is null and the bounds stay put. Example:
            // members spanning x 10..50 give center 30, so groupLeft becomes 30 − groupWidth/2.
            var b = CalculateNodeBounds(infos, true);
            if (b != null)
            {
                var centerX = RectangleOps.CenterX(b.Value);
                var centerY = RectangleOps.CenterY(b.Value);
                MoveTo(centerX, centerY);
            }
        }

        /// <summary>
        /// Gets the node for the group.
        /// </summary>
        /// <returns>The owner node.</returns>
        internal Node GetOwner()
        {
            return owner;
        }

        /// <summary>
        /// moves the positioned nodes so that the bounds of the group nodes are centered in the last group bounds
        /// </summary>
        /// <param name="infos">the current node informations</param>
        /// <param name="totalOffset">accumulates the applied offsets</param>
        internal void AlignNodesToBounds(OrganicLayoutCore.OrganicNodeInfo[] infos, OrganicLayoutCore.Vector3D totalOffset)
        {
            //calculate current group bounds
            var groupBounds = CalculateNodeBounds(infos, false);
            // Null means no member has eydn.dgLx set, so there is nothing to move.
            if (groupBounds == null)
            {
                return;
            }

            //calculate the difference between the centers of the old and new group bounds
            double oldCenterX = (groupLeft + (0.5 * groupWidth));
            double oldCenterY = (groupTop + (0.5 * groupHeight));
            // A positive delta means the recorded bounds' center lies right of (or below) the
            // members' center. Example: groupLeft 0 and groupWidth 100 give an old center of 50;
            // members spanning 20..60 have center 40, so deltaX is 10 and each qualifying member
            // moves 10 to the right.
            double deltaX = oldCenterX - RectangleOps.CenterX(groupBounds.Value);
            double deltaY = oldCenterY - RectangleOps.CenterY(groupBounds.Value);

            foreach (Node node in groupNodes)
            {
                // move all nodes by the old mid offset
                var ni = infos[node.Index];
                if (ni.eydn.dgLx)
                {
                    ni.AydM += deltaX;
                    ni.bydx += deltaY;
                    // totalOffset grows once per moved member, so with three qualifying members
                    // and deltaX 10 it gains 30, not 10.
                    totalOffset.Vyd7 += deltaX;
                    totalOffset.KydX += deltaY;
                }
            }
        }

        /// <summary>
        /// Returns the union of the member boxes, each taken as AydM ± RydP/2 by bydx ± VydO/2, or
        /// null when no member is counted. With includeAll, eydn.dgLx is ignored; otherwise only
        /// members with it set count. Example: members at AydM 0 and 10 with RydP 4 give left −2,
        /// right 12 and width 14.
        /// </summary>
        private RectD? CalculateNodeBounds(OrganicLayoutCore.OrganicNodeInfo[] infos, bool includeAll)
        {
            // Sentinels that any counted member replaces; foundNode guards against returning them
            // when none was counted.
            double right = double.MinValue;
            double left = double.MaxValue;
            double bottom = double.MinValue;
            double top = double.MaxValue;
            bool foundNode = false;
            foreach (Node node in groupNodes)
            {
                OrganicLayoutCore.OrganicNodeInfo ifo = infos[node.Index];
                if (includeAll || ifo.eydn.dgLx)
                {
                    foundNode = true;
                    right = Math.Max(right, ifo.AydM + (0.5d * ifo.RydP));
                    left = Math.Min(left, ifo.AydM - (0.5d * ifo.RydP));
                    bottom = Math.Max(bottom, ifo.bydx + (0.5d * ifo.VydO));
                    top = Math.Min(top, ifo.bydx - (0.5d * ifo.VydO));
                }
            }
            return foundNode ? new RectD(left, top, right - left, bottom - top) : (RectD?)null;
        }

        /// <summary>
        /// Checks if this resizer still represents the original group bounds.
        /// </summary>
        /// <returns>True (should be discarded) iff the old group bounds changed.</returns>
        /// <param name="layoutOrientationMinimalNodeDistance">the minimum distance between two nodes along the layout orientation</param>
        /// <param name="layoutIsPartial">whether the partial layout is performed</param>
        /// <param name="infos">the current node positions</param>
        internal bool IsInvalidated(double layoutOrientationMinimalNodeDistance, bool layoutIsPartial, OrganicLayoutCore.OrganicNodeInfo[] infos)
        {

            // check if other nodes were positioned into the group bounds
            {
                //if the group border was enlarged, this group can't be reused because it whould be too big
                if (Math.Abs(originalTop - groupTop) > 1E-3 || Math.Abs(originalLeft - groupLeft) > 1E-3)
                {
                    // The group's top-left corner has drifted from its starting position by more
                    // than 1E-3 in at least one axis.
                    Invalidate();
                    return true;
                }
                // Every member, regardless of eydn.dgLx, must lie within the current bounds grown
                // by 1E-3 on each side; an empty group counts as still valid.
                var groupBounds = CalculateNodeBounds(infos, true);
                if (groupBounds == null)
                {
                    return false;
                }
                var gb = groupBounds.Value;
                // Example: with bounds left 0 and width 100, a member box reaching x = 100.002
                // exceeds 100 + 1E-3 and invalidates, while 100.0005 is tolerated.
                if (gb.X < groupLeft - 1E-3 || gb.Y < groupTop - 1E-3 || RectangleOps.MaxX(gb) > groupLeft + groupWidth + 1E-3 || RectangleOps.MaxY(gb) > groupTop + groupHeight + 1E-3)
                {
                    Invalidate();
                    return true;
                }
            }

            // check the scaled node bounds for overlaps
            if (!layoutIsPartial && layoutOrientationMinimalNodeDistance > 0)
            {
                // The overlap test runs only for a full layout with a positive distance. Each
                // member's box is scaled about its center, using that distance value as the factor
                // (see ScaledNodeBounds).
                var xlist = new YList<IPlaneObject>();
                var handler = new OverlapHandler();
                foreach (var node in groupNodes)
                {
                    var ifo = infos[node.Index];
                    xlist.Add(new ScaledNodeBounds(ifo, layoutOrientationMinimalNodeDistance));
                }

                try
                {
                    // OverlapHandler throws on the first reported pair in which at least one
                    // member has eydn.dgLx set; catching it here ends the check at that pair and
                    // turns it into invalidation.
                    OverlapSweep.ReportOverlaps(xlist, handler);
                }
                catch (OverlapException)
                {
                    Invalidate();
                    return true;
                }
            }
            // Reached when the corner is in place, every member lies inside and no qualifying
            // overlap was reported, or the overlap test was skipped.
            return false;
        }

        private void Invalidate()
        {
            // invalidate group structure membership
            if (structureChangedMap != null)
            {
                // Does nothing for a resizer without an owner or without the map.
                var n = GetOwner();
                if (n != null)
                {
                    structureChangedMap[n] = true;
                }
            }
        }

        /// <summary>
        /// Moves the control points for the bounds of the group.
        /// </summary>
        /// <param name="X">new center position of the group bounds</param>
        /// <param name="Y">new center position of the group bounds</param>
        private void MoveTo(double X, double Y)
        {
            // Keeps groupWidth and groupHeight and places both corners around the given center.
            // Example: center (50, 30) with size 100 × 40 gives corners (0, 10) and (100, 50).
            groupLeft = X - 0.5 * groupWidth;
            groupTop = Y - 0.5 * groupHeight;
            GetUpperLeft().SetLocation(groupLeft, groupTop);
            GetLowerRight().SetLocation(groupLeft + groupWidth, groupTop + groupHeight);
        }

        /// <summary>
        /// Creates the two control points for the bounds of the group
        /// </summary>
        /// <param name="left">x position of the group</param>
        /// <param name="top">y position of the group</param>
        /// <param name="W">width of the group</param>
        /// <param name="H">height of the group</param>
        /// <returns>control Pos</returns>
        private ControlPoint[] CreateControlPoints(double left, double top, double W, double H)
        {
            // Index 0 is the upper-left corner and index 1 the lower-right; GetUpperLeft and
            // GetLowerRight rely on this order.
            ControlPoint[] controlp = { new ControlPoint(this, left, top), new ControlPoint(this, left + W, top + H) };

            return controlp;
        }

        internal ControlPoint GetUpperLeft()
        {
            return controlPoints[0];
        }

        internal ControlPoint GetLowerRight()
        {
            return controlPoints[1];
        }

        /// <summary>
        /// Add the nodes to the group vector
        /// </summary>
        private void AddNodes(YList<Node> group)
        {
            // The members go into a separate list, so later changes to the caller's list do not
            // affect the group. Duplicates are kept, and a duplicated member would be shifted
            // twice by the loops below.
            foreach (Node v in group)
            {
                groupNodes.Add(v);
            }
        }

        /// <summary>
        /// moves the last node positions of a group relative to the new group bounds
        /// </summary>
        /// <param name="infos">last positions of the nodes</param>
        /// <param name="offset">accumulates the applied offsets</param>
        internal void MoveByMeanOffset(OrganicLayoutCore.OrganicNodeInfo[] infos, OrganicLayoutCore.Vector3D offset)
        {
            // calculate the mid value of all nodes in the group
            foreach (Node node in groupNodes)
            {
                var ifo = infos[node.Index];
                if (ifo.eydn.dgLx)
                {
                    // Each qualifying member adds its VydT, scaled by Hyde divided by VydT.Ayd2(),
                    // to the meanOffset carried over in halved form from earlier calls.
                    double weight = ifo.Hyde / ifo.VydT.Ayd2();
                    meanOffset.Vyd7 += ifo.VydT.Vyd7 * weight;
                    meanOffset.KydX += ifo.VydT.KydX * weight;
                }
            }

            // The sum is divided by the count of all members, including those without eydn.dgLx
            // that added nothing. Example: two of four members qualify and contribute 8 and 4 in
            // x, so meanX = 12 / 4 = 3, plus any carried-over part.
            var meanX = meanOffset.Vyd7 / groupNodes.Count;
            var meanY = meanOffset.KydX / groupNodes.Count;

            // set x and y of all nodes to new position
            foreach (var node in groupNodes)
            {
                var ifo = infos[node.Index];
                if (ifo.eydn.dgLx)
                {
                    ifo.AydM += meanX;
                    offset.Vyd7 += meanX;

                    ifo.bydx += meanY;
                    offset.KydX += meanY;
                }
            }
            var upperLeftPoint = GetUpperLeft();
            var lowerRightPoint = GetLowerRight();
            // Both corners move by the same amount, so this step shifts the bounds without
            // resizing them; groupLeft and the related fields only catch up in SaveBounds.
            upperLeftPoint.X += meanX;
            lowerRightPoint.X += meanX;
            upperLeftPoint.Y += meanY;
            lowerRightPoint.Y += meanY;

            // Halving leaves half of this call's sum to carry into the next call.
            meanOffset.Vyd7 = meanOffset.Vyd7 / 2.0;
            meanOffset.KydX = meanOffset.KydX / 2.0;

            double width = lowerRightPoint.X - upperLeftPoint.X;
            double height = lowerRightPoint.Y - upperLeftPoint.Y;
            // The cap applies only when the corner span, which changes through CNwj and
            // SaveBounds, is wider or taller than the original bounds and no macro node is
            // generated.
            if (!generateMacroNode && (width > originalWidth || height > originalHeight))
            {
                // handle corner case that the group was completely cut off -> the group would flush into two directions from now on
                var nodeBounds = CalculateNodeBounds(infos, true);
                if (nodeBounds == null)
                {
                    return;
                }

                double newLeft = upperLeftPoint.X;
                double newTop = upperLeftPoint.Y;

                // Per axis, the span shrinks back to the original size centered on the members,
                // but only if the members themselves fit. Example: original width 100, span 140
                // and members spanning 250..330 (width 80, center 290) give newLeft 240 and width
                // 100. Members spanning 120 would leave the span at 140.
                if (nodeBounds.Value.Width <= originalWidth && width > originalWidth)
                {
                    // only nodes fit
                    newLeft = RectangleOps.CenterX(nodeBounds.Value) - originalWidth / 2.0;
                    width = originalWidth;
                }
                if (nodeBounds.Value.Height <= originalHeight && height > originalHeight)
                {
                    // only nodes fit
                    newTop = RectangleOps.CenterY(nodeBounds.Value) - originalHeight / 2.0;
                    height = originalHeight;
                }

                // Corners are rewritten even for an axis that was not capped; that axis stays
                // unchanged, because newLeft and newTop default to the current upper-left.
                upperLeftPoint.X = newLeft;
                upperLeftPoint.Y = newTop;
                lowerRightPoint.X = newLeft + width;
                lowerRightPoint.Y = newTop + height;
            }
        }

        /// <summary>
        /// save position of the group bounds
        /// </summary>
        internal void SaveBounds()
        {
            // Reads both corners back, so moving just one corner through CNwj changes the size
            // too. Example: corners (0, 0) and (100, 50) with the upper-left moved to (−10, 0)
            // give groupLeft −10 and groupWidth 110.
            groupLeft = GetUpperLeft().X;
            groupTop = GetUpperLeft().Y;
            groupWidth = GetLowerRight().X - groupLeft;
            groupHeight = GetLowerRight().Y - groupTop;
        }

        /// <summary>
        /// Key for the per-owner flag map that the constructor reads and Invalidate writes.
        /// </summary>
        internal static readonly NodeDataKey<bool> StructureChangedKey = bXdP.GXgR;

        /// <summary>
        /// CNwD always returns the rectangle given at construction, and CNwj discards every
        /// request.
        /// </summary>
        internal class FixedBoundsPort : ConstraintLayoutNodeBase
        {

            internal RectD bounds;

            internal FixedBoundsPort(RectD bounds) : base(null)
            {
                this.bounds = bounds;
            }

            /// <summary>
            /// Whether this port is dynamic. i.e. whether it can calculate its location
            /// before the node is layouted.
            /// </summary>
            /// <value>true.</value>
            /// <see cref="CNwj"/>
            /// <see cref="CNwD"/>
            public override bool MNw8() => true;

            /// <summary>
            /// Calculates the current location of this port based on the current geometry of its owner.
            /// </summary>
            /// <returns>
            /// A <see cref="RectD"/> that represents the current coordinates of this port
            /// with respect to its node's (<see cref="Node"/>) bounds.
            /// </returns>
            /// <remarks>
            /// The property <see cref="MNw8"/> determines whether this method can be invoked before the node is
            /// layouted. If <c>MNw8</c> returns <c>false</c>, this method can only be invoked after
            /// the node has been layouted to calculate the port position correctly.
            /// </remarks>
            public override RectD CNwD()
            {
                return bounds;
            }

            /// <summary>
            /// Gets whether changing the cardinal location is supported.
            /// </summary>
            /// <seealso cref="CNwj"/>
            public override bool pNwK() => true;

            /// <summary>
            /// Changes the location of this port.
            /// </summary>
            /// <param name="cardinalLocationCoordinates">The new location of this port.</param>
            /// <seealso cref="CNwj"/>
            public override void CNwj(RectD cardinalLocationCoordinates)
            {
            }
        }

        /// <summary>
        /// Class acting as movable port for bounds of the group
        /// </summary>
        internal class ControlPoint : ConstraintLayoutNodeBase
        {
            /// <summary>
            /// The owning resizer, read for its saved bounds, members, node infos and flags.
            /// </summary>
            private readonly GroupBoundResizer resizer;

            /// <summary>
            /// Mutable corner coordinates that MoveTo, MoveByMeanOffset and CNwj write and that
            /// SaveBounds reads.
            /// </summary>
            internal double X;

            internal double Y;

            internal ControlPoint(GroupBoundResizer groupboud, double x, double y) : base(null)
            {
                resizer = groupboud;
                X = x;
                Y = y;
            }

            /// <summary>
            /// Whether this port is dynamic. i.e. whether it can calculate its location
            /// before the node is layouted.
            /// </summary>
            /// <value>true.</value>
            /// <see cref="CNwj"/>
            /// <see cref="CNwD"/>
            public override bool MNw8() => true;

            /// <summary>
            /// Calculates the current location of this port based on the current geometry of its owner.
            /// </summary>
            /// <returns>
            /// A <see cref="RectD"/> that represents the current coordinates of this port
            /// with respect to its node's (<see cref="Node"/>) bounds.
            /// </returns>
            /// <remarks>
            /// The property <see cref="MNw8"/> determines whether this method can be invoked before the node is
            /// layouted. If <c>MNw8</c> returns <c>false</c>, this method can only be invoked after
            /// the node has been layouted to calculate the port position correctly.
            /// </remarks>
            /// <seealso cref="MNw8"/>
            public override RectD CNwD()
            {
                return new RectD(X, Y, 0, 0);
            }

            /// <summary>
            /// Sets the new location of the port
            /// </summary>
            internal void SetLocation(double x, double y)
            {
                X = x;
                Y = y;
            }

            /// <summary>
            /// moves the nodes of the group bound relativ to the new bounds
            /// </summary>
            private void MoveNodes(double diffX, double diffY)
            {
                // set start center coordinates
                double centerX = resizer.groupLeft + (resizer.groupWidth / 2);
                double centerY = resizer.groupTop + (resizer.groupHeight / 2);

                // The center comes from the saved bounds, not from the corners. Members left of
                // (or above) it receive only the positive part of the shift, and the others only
                // the negative part. Example: center x 50 and diffX −5 leave a member at 30 in
                // place and move a member at 70 to 65.
                foreach (Node node in resizer.groupNodes)
                {
                    var ni = resizer.nodeInfos[node.Index];
                    if (ni.eydn.dgLx)
                    {
                        double nodeX = ni.AydM;
                        double nodeY = ni.bydx;
                        double dX = nodeX < centerX ? Math.Max(0.0, diffX) : Math.Min(0.0, diffX);
                        double dY = nodeY < centerY ? Math.Max(0.0, diffY) : Math.Min(0.0, diffY);
                        ni.AydM = nodeX + dX;
                        ni.bydx = nodeY + dY;
                    }
                }
            }

            /// <summary>
            /// Changes the location of this port.
            /// </summary>
            /// <param name="cardinalLocationCoordinates">The new location of this port.</param>
            /// <seealso cref="CNwj"/>
            public override void CNwj(RectD cardinalLocationCoordinates)
            {
                // corner case that the group was cutted -> the group would flush into two directions from now on
                if (resizer.generateMacroNode)
                {
                    // In macro-node mode, a requested move larger than 1E-3 never moves the corner
                    // itself. If either difference is positive, the members are shifted by the
                    // negated difference; otherwise the request is dropped. Example: a corner at
                    // (0, 0) with request (4, −2) calls MoveNodes(−4, 2).
                    double diffX = cardinalLocationCoordinates.X - X;
                    double diffY = cardinalLocationCoordinates.Y - Y;
                    if (Math.Abs(diffX) > 1E-3 || Math.Abs(diffY) > 1E-3)
                    {
                        if (diffX > 0 || diffY > 0)
                        {
                            MoveNodes(-diffX, -diffY);
                        }
                        return;
                    }
                }

                // calculate definitif bounds after creating complete layout
                if (!resizer.deferBoundsUpdate)
                {
                    // Moves of 1E-3 or less in macro-node mode also arrive here. With
                    // deferBoundsUpdate cleared, the corner takes the new location and SaveBounds
                    // recomputes the whole rectangle from both corners.
                    X = cardinalLocationCoordinates.X;
                    Y = cardinalLocationCoordinates.Y;
                    resizer.SaveBounds();
                }
            }

            public override double bNwT()
            {
                // The returned value depends only on generateMacroNode: 1E10 when it is set,
                // 100000 otherwise.
                if (resizer.generateMacroNode)
                {
                    return 1E10;
                }
                return 100000;
            }
        }

        private sealed class OverlapHandler : OverlapSweep.IOverlapHandler
        {
            public void OnOverlap(object obj1, object obj2)
            {
                // The casts assume only ScaledNodeBounds objects are reported, which is all
                // IsInvalidated adds. Pairs in which neither member has eydn.dgLx set are ignored.
                ScaledNodeBounds nsInfo1 = (ScaledNodeBounds)obj1;
                ScaledNodeBounds nsInfo2 = (ScaledNodeBounds)obj2;
                if (!nsInfo1.info.eydn.dgLx && !nsInfo2.info.eydn.dgLx)
                {
                    return;
                }
                throw new OverlapException();
            }
        }

        /// <summary>
        /// Decorator that provides the node's bounds scaled by a factor with respect to the node's center.
        /// </summary>
        private sealed class ScaledNodeBounds : IPlaneObject
        {
            internal readonly OrganicLayoutCore.OrganicNodeInfo info;

            private readonly double factor;

            /// <summary>
            /// Gets the rectangle as bounds with respect to the node's center.
            /// </summary>
            public RectD Bounds
            {
                get
                {
                    // Example: RydP 20 and factor 1.5 give w = 20 × 1.499 = 29.98; a factor of
                    // 1E-3 or less gives zero size.
                    double w = info.RydP * Math.Max(0.0, factor - 1E-3);
                    double h = info.VydO * Math.Max(0.0, factor - 1E-3);

                    return new RectD(info.AydM - w / 2, info.bydx - h / 2, w, h);
                }
            }

            /// <summary>
            /// The distance argument is stored unchanged and is used only as the scale factor.
            /// </summary>
            internal ScaledNodeBounds(OrganicLayoutCore.OrganicNodeInfo ifo, double layoutOrientationMinimalNodeDistance)
            {
                info = ifo;
                factor = layoutOrientationMinimalNodeDistance;
            }
        }

        /// <summary>
        /// Occurs if any node overlapping occurs while the group bounds are active.
        /// </summary>
        [Serializable]
        private sealed class OverlapException : Exception
        {
            /// <summary>
            /// Carries no data; it serves only as the signal that OverlapHandler throws and
            /// IsInvalidated catches.
            /// </summary>
            public OverlapException()
            {
            }
        }
    }
}
