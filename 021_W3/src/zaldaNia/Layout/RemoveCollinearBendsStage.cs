using System;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Annotations;

namespace zaldaNia.Layout
{
    /// <summary>
    /// A <see cref="T:zaldaNia.Layout.ILayoutStage" /> that removes collinear bends from every edge.
    /// </summary>
    public class RemoveCollinearBendsStage : LayoutStageBase
    {
        private double scale = 2D;

        /// <summary>
        /// Creates a new RemoveCollinearBendsStage that uses <see cref="P:zaldaNia.Layout.RemoveCollinearBendsStage.Scale" /> 2 and
        /// <see cref="P:zaldaNia.Layout.RemoveCollinearBendsStage.RemoveStraightOnly" /> <c>false</c>.
        /// </summary>
        public RemoveCollinearBendsStage() : base(null)
        {
        }

        /// <summary>
        /// Gets or sets the scale of the coordinates used for comparisons.
        /// </summary>
        /// <value>The scale must be non-negative. Defaults to 2.</value>
        public double Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether to remove only straight (180 degree) collinear bends.
        /// </summary>
        /// <value>Defaults to false.</value>
        public bool RemoveStraightOnly { get; set; }

        /// <summary>
        /// Perform the layout on the given graph.
        /// </summary>
        /// <param name="graph">the graph to be layouted; a LayoutGraph instance into which this
        /// layout shall be applied</param>
        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            // The core layout runs first so that bends are cleaned on the paths it produced, not
            // on the input paths.
            ApplyCoreLayout(graph);

            foreach (Edge edge in graph.Edges)
            {
                if (edge.Bends.Count >= 1)
                {
                    // setup list with source port location, target port location and all bends in between
                    var points = new YList<PointD>();
                    // The port locations frame the bend list so the first and last bends can be
                    // tested against the segment ends; they are popped again before the path is
                    // written back.
                    points.Add(edge.SourcePortLocation);
                    foreach (Bend bend in edge.Bends)
                    {
                        points.Add(bend.Location);
                    }
                    points.Add(edge.TargetPortLocation);

                    // Comparing against this count later is the only signal that any bend was
                    // removed.
                    int startPointCount = points.Count;

                    if (!RemoveStraightOnly)
                    {
                        // if not removing straight bends only all bends that coincide with a previous or succeeding point
                        // should be removed as well, otherwise overlapping bends will remain
                        // NOTE make sure to not remove the first or last element
                        RemoveCoinciding(points);
                    }

                    // With at least one bend the list holds three or more points, so c2 and its
                    // successor exist.
                    var c1 = points.FirstCell;
                    var c2 = c1.Next;
                    var p1 = c1.Info;
                    var p2 = c2.Info;
                    // iterate through the path and check for adjacent segments whose direction is equal
                    // remove a bend that lies at the end of such a segment
                    for (var c3 = c2.Next; c3 != null; c3 = c3.Next)
                    {
                        var p3 = c3.Info;
                        // On removal p1 stays put, so the next test runs from the last kept point;
                        // three successive collinear bends collapse into one segment.
                        if (AreCollinear(p1, p2, p3))
                        {
                            points.RemoveCell(c2);
                        }
                        else if (AreCollinear(Scaled(p1), Scaled(p2), Scaled(p3)))
                        {
                            points.RemoveCell(c2);
                        }
                        else
                        {
                            // Only a kept bend becomes the new anchor of the next test.
                            p1 = p2;
                        }
                        c2 = c3;
                        p2 = p3;
                    }

                    // if any bends were removed, update the path
                    if (startPointCount != points.Count)
                    {
                        // Removes the source and target port locations added above so that only
                        // bends reach setEdgePath.
                        points.Pop();
                        points.PopLast();
                        LayoutGraphHelper.SetBends(edge, points);
                    }
                }
            }
        }

        /// <summary>
        /// Removes all but one occurrence of coinciding path points.
        /// </summary>
        /// <remarks>If any points are removed the number of points will change.</remarks>
        private static void RemoveCoinciding(YList<PointD> points)
        {
            // With only the two port locations there are no bends to remove.
            if (points.Count <= 2)
            {
                return;
            }
            var last = points.LastCell;
            var c1 = points.FirstCell;
            var p1 = c1.Info;
            // for all path points
            for (ListCell<PointD> path = c1.Next; path != null; path = path.Next)
            {
                var p2 = path.Info;
                // remove points that have a distance of less than 1E-6 to their preceding points
                // except the last point
                if (!path.Equals(last) && PointD.Distance(p1, p2) < 1E-6)
                {
                    points.RemoveCell(path);
                }
                else
                {
                    p1 = p2;
                }
            }
        }

        private bool AreCollinear(PointD a, PointD b, PointD c)
        {
            return GeometryUtilities.AreCollinear(a, b, c) && (!RemoveStraightOnly || AreStraight(a, b, c));
        }

        private bool AreStraight(PointD a, PointD b, PointD c)
        {
            // True when b lies between a and c on both axes, so the path continues past b without
            // turning back; a 180 degree reversal fails this test.
            return a.X > b.X == b.X > c.X && a.Y > b.Y == b.Y > c.Y;
        }

        private PointD Scaled(PointD p)
        {
            // Scale acts as a decimal digit count: 10 to the power of Scale, so Scale 2 gives a
            // factor of 100.
            var exponent = Math.Pow(10, Scale);
            var x = Math.Round(p.X * exponent) / exponent;
            var y = Math.Round(p.Y * exponent) / exponent;
            return new PointD(x, y);
        }
    }
}
