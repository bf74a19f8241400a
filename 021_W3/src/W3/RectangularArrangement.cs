/*
 * Places the nodes of a periphery arrangement on the outline of a rectangle centred on an origin,
 * where width and height act as half-extents. HNDS fixes the node order in wgP7 by rotating and
 * sorting the angles from kyNa. DistributeToSides cuts that order into four sides by perimeter
 * position, and FillEmptySides gives every side at least one node. aNDr then walks the sides with
 * spacing derived from node sizes (PlaceBySize), which after its first call rescales the rectangle
 * from current node offsets and fyNq, or with even spacing (PlaceUniformly).
 */
using zaldaNia.Algorithms.Util;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal class RectangularArrangement : ShapeArrangementConstraint.PeripheryShapeConstraint
    {
        private bool isFirstRun = true;

        internal RectangularArrangement(Containment.RatioContainment aspectRatio, ShapeArrangementConstraint.IShapeContext outputRestrictions) : base(aspectRatio, outputRestrictions)
        {
        }

        /// <summary>
        /// The entry whose angle is closest to 2π minus the incoming boundingCircleWidth becomes
        /// the anchor. The parameter is then reused as a rotation that moves the anchor to 2π −
        /// 0.01 and wraps the others into [0, 2π). Example: an anchor at 1.0 gives a shift of about
        /// 5.273, so 1.0 becomes about 6.273 and 2.0 wraps to about 0.99.
        /// </summary>
        protected override void HNDS(PointD originVector, double boundingCircleWidth)
        {
            ShapeArrangementConstraint.PeripheryShapeConstraint.AngularNode[] entries = kyNa(originVector);
            var closestAngle = 0.0;
            for (int i = 0; i < entries.Length; i++)
            {
                ShapeArrangementConstraint.PeripheryShapeConstraint.AngularNode entry = entries[i];
                if (i == 0)
                {
                    closestAngle = entry.aNxN;
                }
                else if (System.Math.Abs(System.Math.PI * 2.0 - boundingCircleWidth - entry.aNxN) <
                         System.Math.Abs(System.Math.PI * 2.0 - boundingCircleWidth - closestAngle))
                {
                    closestAngle = entry.aNxN;
                }
            }

            boundingCircleWidth = System.Math.PI * 2.0 - closestAngle - 0.01;
            for (int i = 0; i < entries.Length; i++)
            {
                ShapeArrangementConstraint.PeripheryShapeConstraint.AngularNode entry = entries[i];
                var angle = entry.aNxN;
                angle += boundingCircleWidth;
                angle = angle >= System.Math.PI * 2.0 ? angle - System.Math.PI * 2.0 : angle;
                entry.aNxN = angle;
            }

            // Sorting by descending angle puts the anchor first, and the stable sort keeps equal
            // angles in their kyNa order; wgP7 is then rebuilt from scratch in this order.
            ArrayOps.StableSort<ShapeArrangementConstraint.PeripheryShapeConstraint.AngularNode>(entries, (ShapeArrangementConstraint.PeripheryShapeConstraint.AngularNode o1, ShapeArrangementConstraint.PeripheryShapeConstraint.AngularNode o2) => IEnumerableExtensions.Compare(o2.aNxN, o1.aNxN));
            wgP7 = new YList<Node>();
            for (int i = 0; i < entries.Length; i++)
            {
                wgP7.Add(entries[i].WNxL);
            }
        }

        /// <summary>
        /// Each node owns one step of perimeter / count. Side 0 takes positions below 2*width, side
        /// 1 the next 2*height, side 2 the next 2*width and side 3 the rest. Example: width 10,
        /// height 5 and 6 nodes give perimeter 60, step 10 and side sizes 2, 1, 2, 1.
        /// </summary>
        internal YList<Node>[] DistributeToSides(double width, double height)
        {
            var sides = new YList<Node>[]
                {new YList<Node>(), new YList<Node>(), new YList<Node>(), new YList<Node>()};
            var horizontalLength = 2.0 * width;
            var verticalLength = 2.0 * height;
            var perimeter = 2.0 * horizontalLength + 2.0 * verticalLength;
            var position = 0.0;
            var step = perimeter / (double)this.wgP7.Count;
            foreach (var current in this.wgP7)
            {
                if (position < horizontalLength)
                {
                    sides[0].Add(current);
                }
                else if (position < verticalLength + horizontalLength)
                {
                    sides[1].Add(current);
                }
                else if (position < verticalLength + 2.0 * horizontalLength)
                {
                    sides[2].Add(current);
                }
                else
                {
                    sides[3].Add(current);
                }

                position += step;
            }

            this.FillEmptySides(sides);
            return sides;
        }

        /// <summary>
        /// Empty sides are flagged before any node moves. An empty side borrows from a neighbour
        /// holding more than one node: the previous side gives its last node via PopLast when it
        /// holds at least as many as the next side, otherwise the next side gives its Pop result.
        /// If neither neighbour can give, the opposite side's last node is appended to the previous
        /// side, and the previous side's Pop result fills the gap.
        /// </summary>
        private void FillEmptySides(YList<Node>[] sides)
        {
            var emptySides = new bool[4];
            var hasEmptySide = false;
            for (int i = 0; i < sides.Length; i++)
            {
                if (sides[i].Count == 0)
                {
                    emptySides[i] = true;
                    hasEmptySide = true;
                }
            }

            if (!hasEmptySide)
            {
                return;
            }

            for (int i = 0; i < emptySides.Length; i++)
            {
                if (emptySides[i])
                {
                    YList<Node> side = sides[i];
                    YList<Node> previousSide = sides[(i + 3) % 4];
                    YList<Node> nextSide = sides[(i + 1) % 4];
                    if (previousSide.Count >= nextSide.Count && previousSide.Count > 1)
                    {
                        Node node = previousSide.PopLast();
                        side.Add(node);
                    }
                    else if (nextSide.Count > 1)
                    {
                        Node node = nextSide.Pop();
                        side.Add(node);
                    }
                    else
                    {
                        YList<Node> oppositeSide = sides[(i + 2) % 4];
                        Node movedNode = oppositeSide.PopLast();
                        previousSide.Add(movedNode);
                        Node node = previousSide.Pop();
                        side.Add(node);
                    }
                }
            }
        }

        /// <summary>
        /// Vertical sides 1 and 3 contribute the X distance from origin, and horizontal sides 0 and
        /// 2 the Y distance, each read from dgPW(node). The result is {average X distance, average
        /// Y distance}, with 0 for a pair of sides holding no nodes.
        /// </summary>
        private double[] GetAverageOffsets(PointD origin, YList<Node>[] newSides)
        {
            int widthCount = 0;
            int heightCount = 0;
            var widthSum = 0.0;
            var heightSum = 0.0;
            for (int i = 0; i < 4; i++)
            {
                foreach (Node node in newSides[i])
                {
                    if (i == 1 || i == 3)
                    {
                        widthSum += System.Math.Abs(origin.X - this.dgPW(node).AydM);
                        widthCount++;
                    }
                    else
                    {
                        heightSum += System.Math.Abs(origin.Y - this.dgPW(node).bydx);
                        heightCount++;
                    }
                }
            }

            widthSum = ((widthCount == 0) ? 0.0 : (widthSum / (double)widthCount));
            heightSum = ((heightCount == 0) ? 0.0 : (heightSum / (double)heightCount));
            return new double[] {widthSum, heightSum};
        }

        /// <summary>
        ///     Calculates the positions of the nodes on a rectangle around the given origin.
        /// </summary>
        /// <param name="origin">The middle point we use for the layout.</param>
        /// <param name="width">The width we should use.</param>
        /// <param name="height">The height we should use.</param>
        /// <param name="dir">The direction of the layout.</param>
        protected override ArrayList<PointD> aNDr(PointD origin, double width, double height, sbyte dir)
        {
            // Four nodes is the least that lets FillEmptySides give each of the four sides a node.
            if (wgP7.Count < 4)
            {
                throw new System.InvalidOperationException(
                    "Rectangle structure may not be defined on less than four nodes");
            }

            if (((Containment.CircularContainment)KyNt).IsCircular())
            {
                return PlaceBySize(origin, width, height, dir);
            }

            return PlaceUniformly(origin, width, height);
        }

        /// <summary>
        /// Walks the perimeter from corner (width, −height) along the top to −width, down the left
        /// edge to +height, along the bottom to +width and back up the right edge. Example: width
        /// 10, height 5 and 6 nodes give offsets (10,−5), (0,−5), (−10,−5), (−10,5), (0,5), (10,5).
        /// </summary>
        internal ArrayList<PointD> PlaceUniformly(PointD origin, double width, double height)
        {
            double horizontalLength = 2.0 * width;
            double verticalLength = 2.0 * height;
            var perimeter = 2.0 * horizontalLength + 2.0 * verticalLength;

            var position = 0.0;
            var dx = 0.0;
            var dy = 0.0;
            var positions = new ArrayList<PointD>();
            var step = perimeter / (double)this.wgP7.Count;
            for (int i = 0; i < this.wgP7.Count; i++)
            {
                if (position < horizontalLength)
                {
                    dx = width - position;
                    dy = -height;
                }
                else if (position < verticalLength + horizontalLength)
                {
                    dx = -width;
                    dy = -height + (position - horizontalLength);
                }
                else if (position < verticalLength + 2.0 * horizontalLength)
                {
                    dx = -width + (position - verticalLength - horizontalLength);
                    dy = height;
                }
                else
                {
                    dx = width;
                    dy = height - (position - verticalLength - horizontalLength * 2.0);
                }

                positions.Append(origin.CXw3(dx, dy));
                position += step;
            }

            return positions;
        }

        internal ArrayList<PointD> PlaceBySize(PointD origin, double width, double height, sbyte dir)
        {
            var positions = new ArrayList<PointD>();
            YList<Node>[] sides = this.DistributeToSides(width, height);
            // Only calls after the first on this instance replace width and height by the average
            // offsets, where these are positive, and then restore the ratio fyNq. With dir 0 the
            // width is kept and height = width / fyNq; with any other dir the height is kept and
            // width = height * fyNq.
            if (!this.isFirstRun)
            {
                double[] offsets = this.GetAverageOffsets(origin, sides);
                width = ((offsets[0] > 0.0) ? offsets[0] : width);
                height = ((offsets[1] > 0.0) ? offsets[1] : height);
                if (dir == 0)
                {
                    height = width / this.fyNq;
                }
                else
                {
                    width = height * this.fyNq;
                }
            }
            else
            {
                this.isFirstRun = false;
            }

            var horizontalLength = 2.0 * width;
            var verticalLength = 2.0 * height;
            for (int i = 0; i < sides.Length; i++)
            {
                // Occupied length sums the widths of nodes on sides 0 and 2, or the heights on
                // sides 1 and 3, plus half the matching extent of the next side's first node. The
                // rest of the side length is split into one gap per node.
                var occupiedLength = 0.0;
                YList<Node> side = sides[i];
                foreach (Node current in side)
                {
                    RectD layoutRectSide = this.IgP2(current).CNwD();
                    occupiedLength += ((i % 2 == 0) ? layoutRectSide.Width : layoutRectSide.Height);
                }

                Node node = (i == 3) ? sides[0].First : sides[i + 1].First;
                RectD layoutRectSide2 = this.IgP2(node).CNwD();
                occupiedLength += (((i % 2 == 0) ? layoutRectSide2.Width : layoutRectSide2.Height) / 2.0);
                var gap = (((i % 2 == 0) ? horizontalLength : verticalLength) - occupiedLength) / (double)side.Count;
                // Each side starts at its corner: side 0 at (width, −height), 1 at (−width,
                // −height), 2 at (−width, height), 3 at (width, height).
                double x = ((i == 0 || i == 3) ? width : (-width));
                double y = (((i == 0 || i == 1) ? (-height) : height));
                Node[] sideNodes = side.ToArray();
                for (int j = 0; j < sideNodes.Length; j++)
                {
                    Node current2 = sideNodes[j];
                    positions.Append(origin.CXw3(x, y));
                    // Neighbours are spaced by half of each node's extent plus the gap. Example on
                    // side 0 with width 10: nodes 4 and 6 wide and a next-side first node 2 wide
                    // give occupied length 11 and gap 4.5, so x goes from 10 to 10 − 2 − 4.5 − 3 =
                    // 0.5.
                    if (j + 1 < sideNodes.Length)
                    {
                        Node node2 = sideNodes[j + 1];
                        RectD layoutRectSide3 = this.IgP2(current2).CNwD();
                        RectD layoutRectSide4 = this.IgP2(node2).CNwD();
                        if (i == 0)
                        {
                            x -= (layoutRectSide3.Width / 2.0);
                            x -= gap;
                            x -= (layoutRectSide4.Width / 2.0);
                        }
                        else if (i == 1)
                        {
                            y += (layoutRectSide3.Height / 2.0);
                            y += gap;
                            y += (layoutRectSide4.Height / 2.0);
                        }
                        else if (i == 2)
                        {
                            x += (layoutRectSide3.Width / 2.0);
                            x += gap;
                            x += (layoutRectSide4.Width / 2.0);
                        }
                        else
                        {
                            y -= (layoutRectSide3.Height / 2.0);
                            y -= gap;
                            y -= (layoutRectSide4.Height / 2.0);
                        }
                    }
                }
            }

            return positions;
        }
    }
}
