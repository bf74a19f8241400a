/*
 * A tree node tied to one edge that stores an angle placed by interpolation. CalculateAngle reads
 * radii from a layout array by node index and sets this node's angle between its parent's center
 * angle and the center angle of the first reachable node with a nonzero sector.
 */
#pragma warning disable

using zaldaNia.Algorithms;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Radial;

namespace W3
{
    internal sealed class EdgeTreeNode : RadialTreeNode
    {
        private readonly Edge edge;
        private double angle;

        internal EdgeTreeNode(int index, int depth, Edge e) : base(depth, index)
        {
            edge = e;
        }

        internal Edge GetEdge()
        {
            return edge;
        }

        internal double GetAngle()
        {
            return angle;
        }

        public void CalculateAngle(RadialCircle[] nodeLayout)
        {
            double wedgeMin = nodeLayout[Index].GetRadius();
            double aMin = Parent.GetCenterAngle();
            double firstChildAng = nodeLayout[Parent.Index].GetRadius();
            RadialTreeNode firstChild = this;
            do
            {
                // The first step takes the first sibling when siblings exist and otherwise the
                // first child. Later steps go down through first children until a node with a
                // nonzero sector is found.
                firstChild = firstChild == this && firstChild.Siblings != null ? firstChild.Siblings.First : firstChild.Children.First;
            } while (firstChild.SectorSize == 0);

            double aMax = firstChild.GetCenterAngle();
            double lastChildAng = nodeLayout[firstChild.Index].GetRadius();
            bool a1v2 = zaldaNia.Layout.Radial.RadialLayout.PolarPoint.t5cl(aMin, aMax);
            double a1v = zaldaNia.Layout.Radial.RadialLayout.PolarPoint.AngleDifference(aMin, aMax, a1v2);
            // Uses zero when both layout values are equal.
            double etRange = lastChildAng - firstChildAng;
            // et is this node's radius as a fraction between the parent's radius and the found
            // node's radius. For example, radii 100, 200 and 150 give 0.5, which puts the angle
            // halfway along the angular difference from aMin.
            double et = etRange != 0 ? (wedgeMin - firstChildAng) / etRange : 0;
            angle = zaldaNia.Layout.Radial.RadialLayout.PolarPoint.m5cM(aMin + et * a1v);

        }
    }
}
