/*
 * Declares operations over ExactPoint and ExactSegment values. They convert from double
 * coordinates or a PointD and back to a PointD, and supply comparers for ordering points and
 * segments. They also run integer and boolean tests on three points, on a segment and a point, or
 * on a point array and a point. Every reference-typed parameter and result is annotated NotNull.
 */
namespace W3
{
    using System.Collections.Generic;
    using zaldaNia.Geometry;

    internal interface IExactGeometryKernel
    {
        /// <summary>
        /// Takes one ExactPoint and gives a plain double; UNSX has the same shape.
        /// </summary>
        double pNS7([zaldaNia.Annotations.NotNull] ExactPoint p);

        double UNSX([zaldaNia.Annotations.NotNull] ExactPoint p);

        /// <summary>
        /// Goes the opposite way from the ToExactPoint overloads, from an ExactPoint back to a
        /// PointD.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        PointD vNSl([zaldaNia.Annotations.NotNull] ExactPoint p);

        [zaldaNia.Annotations.NotNull]
        ExactPoint ToExactPoint(double x, double y);

        [zaldaNia.Annotations.NotNull]
        ExactPoint ToExactPoint([zaldaNia.Annotations.NotNull] PointD p);

        /// <summary>
        /// A third point comparer beside YComparer and XComparer, so callers pick an ordering by
        /// choosing the property.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        IComparer<ExactPoint> XNSy { get; }

        [zaldaNia.Annotations.NotNull]
        IComparer<ExactPoint> YComparer { get; }

        [zaldaNia.Annotations.NotNull]
        IComparer<ExactPoint> XComparer { get; }

        int gNSm([zaldaNia.Annotations.NotNull] ExactPoint p,
                 [zaldaNia.Annotations.NotNull] ExactPoint q,
                 [zaldaNia.Annotations.NotNull] ExactPoint r);

        /// <summary>
        /// Overload of the three-point gNSm over a segment and a point; both overloads return int.
        /// </summary>
        int gNSm([zaldaNia.Annotations.NotNull] ExactSegment s,
                 [zaldaNia.Annotations.NotNull] ExactPoint p);

        bool FNS3([zaldaNia.Annotations.NotNull] ExactPoint p,
                  [zaldaNia.Annotations.NotNull] ExactPoint q,
                  [zaldaNia.Annotations.NotNull] ExactPoint r);

        bool MNSY([zaldaNia.Annotations.NotNull] ExactPoint p,
                  [zaldaNia.Annotations.NotNull] ExactPoint q,
                  [zaldaNia.Annotations.NotNull] ExactPoint r);

        bool xNS1([zaldaNia.Annotations.NotNull] ExactPoint p,
                  [zaldaNia.Annotations.NotNull] ExactPoint q,
                  [zaldaNia.Annotations.NotNull] ExactPoint r);

        /// <summary>
        /// Creates an ExactSegment from a start point and an end point.
        /// </summary>
        [zaldaNia.Annotations.NotNull]
        ExactSegment CNSA([zaldaNia.Annotations.NotNull] ExactPoint sp,
                  [zaldaNia.Annotations.NotNull] ExactPoint tp);

        [zaldaNia.Annotations.NotNull]
        IComparer<ExactSegment> SlopeComparer { get; }

        /// <summary>
        /// The only member that takes a whole array of points.
        /// </summary>
        bool YNSg([zaldaNia.Annotations.NotNull] ExactPoint[] points,
                  [zaldaNia.Annotations.NotNull] ExactPoint point);
    }
}
