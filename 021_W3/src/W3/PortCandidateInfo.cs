/*
 * Pairs a reservation area rectangle with a port point, as returned by CreateClosure. The
 * rectangle is fixed at construction, while the point can be reassigned.
 */
using zaldaNia.Geometry;

namespace W3
{
    internal sealed class PortCandidateInfo : IPlaneObject
    {
        private PointD portPoint;
        private readonly RectD bounds;

        public PortCandidateInfo(double x, double y, double width, double height, PointD location)
        {
            PortPoint = location;
            bounds = new RectD(x, y, width, height);
        }

        public PointD PortPoint
        {
            set { portPoint = value; }
            get { return portPoint; }
        }

        public RectD Bounds
        {
            get { return bounds; }
        }
    }
}
