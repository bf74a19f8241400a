/*
 * Represents a segment between two exact points that carry X, Y and W, which the code compares as
 * X/W and Y/W without dividing. The constructor precomputes the scaled coordinate differences,
 * which serve the degeneracy test and line intersection. It also stores the lower and upper
 * endpoint under XNSy, which serve range checks. b2xo tests a single point. s2xG and I2xQ share
 * one case analysis: degenerate segments, then collinear overlap, then a four-sign crossing test.
 * I2xQ hands proper crossings to O2xi for the exact point.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;

namespace W3
{
    internal class ExactSegment
    {
        [NotNull]
        private readonly IExactGeometryKernel kernel;

        [NotNull]
        private readonly ExactPoint lower;

        [NotNull]
        private readonly ExactPoint upper;

        private readonly ExactPoint source;

        private readonly ExactPoint target;

        private readonly IExactNumber deltaFirst;

        private readonly IExactNumber deltaSecond;

        public ExactSegment([NotNull] ExactPoint _source, [NotNull] ExactPoint _target, [NotNull] IExactGeometryKernel kernel)
        {
            source = _source;
            target = _target;
            // source and target must be set first, because the deltas read them through t2xD and
            // L2xw. deltaFirst is target.X*source.W - source.X*target.W, the X difference scaled
            // by both W values; deltaSecond does the same for Y.
            deltaFirst = L2xw.X.Multiply(t2xD.W).Subtract(t2xD.X.Multiply(L2xw.W));
            deltaSecond = L2xw.Y.Multiply(t2xD.W).Subtract(t2xD.Y.Multiply(L2xw.W));
            this.kernel = kernel;
            // Only a strictly smaller source becomes lower; on a tie under XNSy the target is
            // taken as lower. This needs kernel to be assigned first.
            if (this.kernel.XNSy.Compare(t2xD, L2xw) < 0) {
                lower = t2xD;
                upper = L2xw;
            } else {
                lower = L2xw;
                upper = t2xD;
            }
        }

        [NotNull]
        public ExactPoint t2xD => source;

        [NotNull]
        public ExactPoint L2xw => target;

        [NotNull]
        public IExactNumber DeltaFirst => deltaFirst;

        [NotNull]
        public IExactNumber DeltaSecond => deltaSecond;

        /// <summary>
        /// True when both scaled differences are zero, meaning both endpoints give the same X and Y
        /// ratios.
        /// </summary>
        public bool L2xn()
        {
            return DeltaFirst.GetSign() == 0 && DeltaSecond.GetSign() == 0;
        }

        /// <summary>
        /// A non-degenerate segment contains a point when gNSm gives 0 for it and it lies between
        /// lower and upper under XNSy, with the ends included. A degenerate segment matches only a
        /// point that Equals its source.
        /// </summary>
        public bool b2xo([NotNull] ExactPoint point)
        {
            if (L2xn()) {
                return t2xD.Equals(point);
            }
            ExactPoint start = t2xD;
            ExactPoint end = L2xw;
            if (kernel.gNSm(start, end, point) != 0) {
                return false;
            }
            IComparer<ExactPoint> comparer = kernel.XNSy;
            return comparer.Compare(lower, point) <= 0 && comparer.Compare(point, upper) <= 0;
        }

        /// <summary>
        /// Two segments meet when each one's endpoints get different signs from gNSm against the
        /// other. A 0 differs from a nonzero sign, so touching at an endpoint counts. When both of
        /// other's endpoints give 0 the segments are collinear, and they meet only if one contains
        /// an endpoint of the other.
        /// </summary>
        public bool s2xG([NotNull] ExactSegment other)
        {
            if (L2xn()) {
                return other.b2xo(t2xD);
            }
            if (other.L2xn()) {
                return b2xo(other.t2xD);
            }
            int otherSourceSide = kernel.gNSm(this, other.t2xD);
            int otherTargetSide = kernel.gNSm(this, other.L2xw);
            int sourceSide = kernel.gNSm(other, t2xD);
            int targetSide = kernel.gNSm(other, L2xw);
            if (otherSourceSide == 0 && otherTargetSide == 0) {
                return other.b2xo(t2xD) || other.b2xo(L2xw) || b2xo(other.t2xD) || b2xo(other.L2xw);
            }
            return otherSourceSide != otherTargetSide && sourceSide != targetSide;
        }

        [CanBeNull]
        public ExactPoint I2xQ([NotNull] ExactSegment other)
        {
            ExactPoint otherSource = other.t2xD;
            ExactPoint otherTarget = other.L2xw;
            if (L2xn()) {
                if (!other.b2xo(t2xD)) {
                    return null;
                }
                return t2xD;
            }
            if (other.L2xn()) {
                if (!b2xo(otherSource)) {
                    return null;
                }
                return otherSource;
            }
            int otherSourceSide = kernel.gNSm(this, other.t2xD);
            int otherTargetSide = kernel.gNSm(this, other.L2xw);
            int sourceSide = kernel.gNSm(other, t2xD);
            int targetSide = kernel.gNSm(other, L2xw);
            // For a collinear overlap, returns the first contained endpoint in the order: this
            // source, this target, other source, other target. So only one point of a shared
            // stretch is reported.
            if (otherSourceSide == 0 && otherTargetSide == 0) {
                if (other.b2xo(t2xD)) {
                    return t2xD;
                }
                if (other.b2xo(L2xw)) {
                    return L2xw;
                }
                if (b2xo(otherSource)) {
                    return otherSource;
                }
                if (b2xo(otherTarget)) {
                    return otherTarget;
                }
                return null;
            }
            // Equal signs on either side mean no crossing, so O2xi is reached only for segments
            // that do cross.
            if (otherSourceSide == otherTargetSide || sourceSide == targetSide) {
                return null;
            }
            return O2xi(other);
        }

        /// <summary>
        /// Intersects the two infinite lines by cross products and returns the result with
        /// denominator as W; parallel lines give a zero denominator and null. With W = 1,
        /// (0,0)-(2,2) against (0,2)-(2,0) gives cross 0 and otherCross 4. The denominator is 2*2 -
        /// (-2)*2 = 8, and first and second are both 4*2 = 8. The result is (8, 8, 8), that is (1,
        /// 1).
        /// </summary>
        [CanBeNull]
        public ExactPoint O2xi([NotNull] ExactSegment other)
        {
            ExactPoint otherSource = other.t2xD;
            ExactPoint otherTarget = other.L2xw;
            IExactNumber denominator = DeltaSecond.Multiply(other.DeltaFirst).Subtract(other.DeltaSecond.Multiply(DeltaFirst));
            if (denominator.GetSign() == 0) {
                return null;
            }
            IExactNumber cross = L2xw.X.Multiply(t2xD.Y).Subtract(t2xD.X.Multiply(L2xw.Y));
            IExactNumber otherCross = otherTarget.X.Multiply(otherSource.Y).Subtract(otherSource.X.Multiply(otherTarget.Y));
            IExactNumber first = otherCross.Multiply(DeltaFirst).Subtract(cross.Multiply(other.DeltaFirst));
            IExactNumber second = otherCross.Multiply(DeltaSecond).Subtract(cross.Multiply(other.DeltaSecond));
            return new ExactPoint(first, second, denominator);
        }

        /// <summary>
        /// Compares the endpoints in order, so a segment and its reverse are not equal. GetHashCode
        /// combines the same two points in the same order to stay consistent with this.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o == this) {
                return true;
            }
            if (!(o is ExactSegment)) {
                return false;
            }
            ExactSegment other = (ExactSegment)o;
            return other.t2xD.Equals(t2xD) && other.L2xw.Equals(L2xw);
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(t2xD, L2xw);
        }

        public override string ToString()
        {
            return "[S: " + t2xD + " - T:" + L2xw + "]";
        }
    }
}
