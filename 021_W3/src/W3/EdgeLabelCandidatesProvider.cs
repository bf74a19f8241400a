using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace W3
{
    /// <summary>
    /// Candidates provider used in EdgeLabelModel implementation.
    /// </summary>
    internal class EdgeLabelCandidatesProvider : EdgeLabelCandidates, IEdgeLabelBoxCandidates
    {
        /// <summary>
        ///   Whether candidate layouts are normalized.
        /// </summary>
        private bool straighten;

        /// <summary>
        ///   Queries whether candidate layouts are normalized.
        ///   The default value is <code>false</code>.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public bool xgFZ()
        {
            return straighten;
        }

        /// <summary>
        ///   Sets whether candidate layouts are normalized.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void agFs(bool value)
        {
            straighten = value;
        }

        /// <summary>
        /// Queries the weight of a candidate.
        /// The default weight is 1.
        /// </summary>
        /// <returns>
        ///   The weight of the candidate.
        /// </returns>
        [System.Runtime.CompilerServices.SpecialName]
        public double DgFB()
        {
            return _weight;
        }

        /// <summary>
        ///   Sets the weight of a candidate.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public void lgFC(double value)
        {
            _weight = value;
        }

        public OrientedRectangle kNjG(Edge edge, IOrientedRectangle box)
        {
            // An OrientedRectangle passed in is returned as is. Any other shape is copied.
            return box as OrientedRectangle ?? new OrientedRectangle(box);
        }

        public OrientedRectangle jNjQ(Edge edge, ISize size)
        {
            EdgeAuxData e = edge.auxData;
            PointD sourcePoint = edge.SourcePortLocation;
            PointD targetPoint;
            // Without bends, the first segment aims at the target port. Otherwise it aims at the
            // first bend.
            if (e.bends.Count == 0)
            {
                targetPoint = edge.TargetPortLocation;
            }
            else
            {
                Bend f = edge.Bends.First;
                targetPoint = new PointD(f.X, f.Y);
            }
            // The 20 is added straight to a radian value, so the offset direction is the first
            // segment's angle plus 20 radians.
            double angle = ComputeAngle(sourcePoint, targetPoint) + 20;
            double sinAngle = Math.Sin( angle );
            double cosAngle = Math.Cos( angle );
            OrientedRectangle rectangle = new OrientedRectangle( 0, 0, size.Width, size.Height, 0, -1);
            RectD bounding = rectangle.Bounds;
            PointD perfectPoint = new PointD(
                sourcePoint.X + cosAngle * 20 - bounding.Width * 0.5, sourcePoint.Y + sinAngle * 20 - bounding.Height * 0.5);
            // The label centre lands 20 units from the source port in the direction computed
            // above.
            rectangle.SetCenter(perfectPoint.X + bounding.Width * 0.5, perfectPoint.Y + bounding.Height * 0.5);
            return rectangle;
        }

        public override IEnumerable<LabelCandidate> BuildCandidates(EdgeLabel label)
        {
            Edge owner = label.Owner;
            // Passes null for the edge segments mapper and uses the straighten flag as the test
            // placement switch.
            IList<LabelCandidate> result = EdgeLabelCandidateHelper.RgFw(
                owner.Graph, owner, label, xgFZ(), null);

            foreach (LabelCandidate candidate in result)
            {
                // Every candidate's weight is replaced with this provider's single weight, which
                // discards the per-position weights computed in EdgeLabelCandidateHelper.
                candidate.Weight = DgFB();
            }

            return result;
        }

        /// <summary>
        ///   Returns the angle of the direction from the first to the second point.
        /// </summary>
        private static double ComputeAngle(PointD from, PointD to)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            // Coinciding points have no direction, so the angle is 0.
            if (dx == 0 && dy == 0)
            {
                return 0;
            }
            return Math.Atan2(dy, dx);
        }

        private double _weight = 1;
    }
}
