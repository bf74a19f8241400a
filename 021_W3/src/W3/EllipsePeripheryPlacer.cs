using System;
using System.Linq;

using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// Places periphery nodes on an ellipse with semi-axes b and c around center a.
    /// </summary>
    internal class EllipsePeripheryPlacer : ShapeArrangementConstraint.PeripheryShapeConstraint
    {

        // Places a set of periphery nodes on an ellipse around a given center.
        // The ellipse itself is described by its semi-axes and is centered at the center.
        internal EllipsePeripheryPlacer(Containment.RatioContainment a, ShapeArrangementConstraint.IShapeContext b) : base(a, b)
        {
        }

        protected override ArrayList<PointD> aNDr(PointD a, double b, double c, sbyte d)
        {
            var positions = new ArrayList<PointD>();

            // equal distance
            if (((Containment.UnconstrainedContainment)KyNt).IsFixOutputRatio())
            {
                // Equal spacing divides the full circle by the node count; with an empty node list
                // this divides by zero.
                var angleStep = 2 * Math.PI / wgP7.Count;

                // orientation, i.e. the angle between dx=(center-first) and the horizontal axis
                var first = dgPW(wgP7.First);
                var dx = first.AydM - a.X;
                var startAngle = Math.Atan2(first.bydx - a.Y, dx);
                // Normalized to the range 0 to 2π; the step positions then follow the order of
                // wgP7 from the first node.
                if (startAngle < 0)
                {
                    startAngle = startAngle + 2 * Math.PI;
                }

                for (int j = 0; j < wgP7.Count; j++)
                {
                    // The angles are equal, but arc lengths between neighbours differ unless b
                    // equals c.
                    double offsetX = b * Math.Cos(angleStep * j + startAngle);
                    double offsetY = c * Math.Sin(angleStep * j + startAngle);
                    positions.Append(new PointD(a.X + offsetX, a.Y + offsetY));
                }

                return positions;
            }

            // polar
            foreach (var node in wgP7)
            {
                var nodeInfo = dgPW(node);

                // converting to polar coordinates
                MutableVector2D g = new MutableVector2D(new PointD(nodeInfo.AydM, nodeInfo.bydx), a);
                // Each node keeps its current direction from the center and only its distance
                // changes.
                double angle = Math.Atan2(g.GetY(), g.GetX());

                double cosine = Math.Cos(angle);
                double sine = Math.Sin(angle);

                // calculating the node's position
                double p = b * c / Math.Sqrt(c * c * cosine * cosine + b * b * 
                sine * sine);
                PointD q = new PointD(a.X + p * cosine, a.Y + p * sine);
                positions.Append(q);
            }

            return positions;
        }
    }
}
