/*
 * An immutable 2D vector with vector arithmetic, a dot product, a scalar cross product, length, a
 * normalization that tolerates zero length, and exact value equality.
 */
using System;

namespace zalrora.Helpers.CircuitLines
{
    /// <summary>
    /// A plain 2D point.
    /// </summary>
    public readonly struct P : IEquatable<P>
    {
        public P(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public static P operator +(P a, P b) => new(a.X + b.X, a.Y + b.Y);
        public static P operator -(P a, P b) => new(a.X - b.X, a.Y - b.Y);
        public static P operator *(P a, double k) => new(a.X * k, a.Y * k);

        public double Dot(P o) => (X * o.X) + (Y * o.Y);
        /// <summary>
        /// The z component of the 3D cross product: (1,0) crossed with (0,1) gives 1, and swapping
        /// the operands gives -1.
        /// </summary>
        public double Cross(P o) => (X * o.Y) - (Y * o.X);
        public double Length => Math.Sqrt((X * X) + (Y * Y));

        /// <summary>Unit vector, or the zero vector for a degenerate input.</summary>
        public P Normalized()
        {
            double len = Length;
            // Any length under 1E-15 counts as zero, so this never divides by zero.
            return len < 1E-15 ? new P(0.0, 0.0) : new P(X / len, Y / len);
        }

        /// <summary>
        /// The comparison is exact, with no tolerance, so points that differ by rounding are
        /// unequal.
        /// </summary>
        public bool Equals(P o) => X.Equals(o.X) && Y.Equals(o.Y);
        public override bool Equals(object obj) => obj is P p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X:0.###}, {Y:0.###})";
    }
}
