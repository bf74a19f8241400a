using System;

namespace zalrora.Helpers.CircuitLines
{
    /// <summary>
    /// An undirected pair of device ids, stored in a fixed order.
    /// </summary>
	public readonly struct Leg : IEquatable<Leg>
    {
        public Leg(string a, string b)
        {
			// One device id is one device, whatever case it arrived in: a leg
			// that kept case would route the same run twice or never dedupe
			// its ends.
			a = (a ?? string.Empty).ToUpperInvariant();
			b = (b ?? string.Empty).ToUpperInvariant();
			// Ordering the ends makes Leg(x, y) equal Leg(y, x), so a leg dedupes whichever device
			// it was named from.
			if (string.CompareOrdinal(a, b) <= 0) { A = a; B = b; }
            else { A = b; B = a; }
        }

        public string A { get; }
        public string B { get; }
        /// <summary>
        /// Compared ignoring case because the handle passed in is not upper-cased like A and B.
        /// </summary>
        public bool Touches(string handle)
            => string.Equals(A, handle, StringComparison.OrdinalIgnoreCase)
               || string.Equals(B, handle, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Ordinal equality is enough since both ends were upper-cased in the constructor.
        /// </summary>
        public bool Equals(Leg other) => A == other.A && B == other.B;
        public override bool Equals(object obj) => obj is Leg l && Equals(l);
        public override int GetHashCode()
            => (StringComparer.Ordinal.GetHashCode(A) * 397)
               ^ StringComparer.Ordinal.GetHashCode(B);
        public override string ToString() => $"{A}~{B}";
    }
}
