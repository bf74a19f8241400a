/*
 * Holds a containment mode and, in the nested ratio subclasses, an aspect ratio kept in normalized
 * form together with the orientation it came from. The two factories reject negative ratios. One
 * builds an UnconstrainedContainment with mode Kg8F, which also carries a fix-output-ratio flag;
 * the other builds a CircularContainment with mode Wg8f. The ratio constructor picks the
 * orientation from the raw value and inverts ratios below 1, so GetRatio returns at least 1 for
 * any positive input and the orientation records which way it was turned.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;

namespace W3
{
    internal abstract class Containment
    {
        /// <summary>
        /// The only constructor assigns this field, so the initializer value is always replaced by
        /// the mode passed in.
        /// </summary>
        private readonly ContainmentMode mode = ContainmentMode.Kg8F;

        internal Containment(ContainmentMode containmentMode)
        {
            mode = containmentMode;
        }

        internal ContainmentMode GetMode()
        {
            return mode;
        }

        /// <summary>
        ///     Creates an unconstrained containment.
        /// </summary>
        /// <param name="fixOutputRatio">
        ///     whether to fix the aspect ratio of the nodes to the specified
        ///     <paramref name="ratio" />
        /// </param>
        /// <param name="ratio">the aspect ratio</param>
        /// <returns>The containment.</returns>
        [zaldaNia.Annotations.NotNull]
        internal static Containment CreateUnconstrained(bool fixOutputRatio, double ratio)
        {
            // Zero passes this check; RatioContainment then gives it orientation Mg5m and stores
            // it unchanged as 0.
            if (ratio < 0.0)
            {
                throw new System.ArgumentException("Aspect ratio must be non-negative");
            }

            UnconstrainedContainment compoundMode = new UnconstrainedContainment(ContainmentMode.Kg8F, ratio);
            compoundMode.SetFixOutputRatio(fixOutputRatio);
            return compoundMode;
        }

        /// <summary>
        ///     Creates a containment for circular nodelayouts.
        /// </summary>
        /// <param name="ratio">aspect ratio of the bounding shapes</param>
        /// <returns>The containment.</returns>
        [zaldaNia.Annotations.NotNull]
        internal static Containment CreateCircular(double ratio)
        {
            if (ratio < 0.0)
            {
                throw new System.ArgumentException("Aspect ratio must be non-negative");
            }

            return new CircularContainment(ContainmentMode.Wg8f, ratio);
        }

        internal class RatioContainment: Containment
        {
            private readonly double ratio;

            private readonly ShapeOrientation orientation;

            internal RatioContainment(ContainmentMode compoundMode, double ratio) : base(compoundMode)
            {
                // Orientation is decided from the raw ratio before inversion: 0.5 gives Rg5E and
                // is stored as 2.0, while 2.0 gives Tg5A and is also stored as 2.0, so both share
                // the stored ratio and differ only in orientation.
                orientation = DetermineOrientation(ratio);
                if (orientation == ShapeOrientation.Rg5E)
                {
                    ratio = 1.0 / ratio;
                }

                this.ratio = ratio;
            }

            /// <summary>
            /// A ratio of exactly 1.0 counts as Tg5A, and only values strictly between 0 and 1 give
            /// Rg5E. Zero, or any value failing both comparisons, gives Mg5m.
            /// </summary>
            private ShapeOrientation DetermineOrientation(double ratio)
            {
                if (ratio >= 1.0)
                {
                    return ShapeOrientation.Tg5A;
                }

                if (ratio > 0.0)
                {
                    return ShapeOrientation.Rg5E;
                }

                return ShapeOrientation.Mg5m;
            }

            internal ShapeOrientation GetOrientation()
            {
                return orientation;
            }

            internal double GetRatio()
            {
                return ratio;
            }
        }

        internal sealed class CircularContainment : RatioContainment
        {
            internal CircularContainment(ContainmentMode compoundMode, double ratio) : base(compoundMode, ratio)
            {
            }

            internal bool IsCircular()
            {
                return true;
            }
        }

        internal sealed class UnconstrainedContainment : RatioContainment
        {
            /// <summary>
            /// Defaults to true, but CreateUnconstrained always overwrites it with the caller's
            /// flag.
            /// </summary>
            private bool fixOutputRatio = true;

            internal UnconstrainedContainment(ContainmentMode compoundMode, double ratio) : base(compoundMode, ratio)
            {
            }

            internal void SetFixOutputRatio(bool value)
            {
                fixOutputRatio = value;
            }

            internal bool IsFixOutputRatio()
            {
                return fixOutputRatio;
            }
        }
    }
}
