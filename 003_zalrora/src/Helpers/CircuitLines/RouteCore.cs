using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines
{
    /// <summary>
    /// One leg to wire.
    /// </summary>
	public sealed class LegRequest
    {
        public P Start { get; set; }
        public P End { get; set; }
        public string SourceDeviceId { get; set; }
        public string TargetDeviceId { get; set; }

        /// <summary>
        /// The key the wire is drawn with and joined by.  Empty means the device
        /// carries no circuit mark.
        /// </summary>
		public Guid? CircuitId { get; set; }
		public IReadOnlyCollection<Guid> TypeIds { get; set; }

		/// <summary>
		/// The directions allowed on this leg.
		/// </summary>
		public DirectionSet Directions { get; set; }

        /// <summary>
        /// The single key a leg is drawn and joined with: the first non-empty
        /// id of <paramref name="allowed"/>, else the first non-empty id of
        /// <paramref name="assigned"/>.  Null when neither names one.
        /// </summary>
        public static Guid? CircuitOf(
            IEnumerable<Guid> allowed,
            IEnumerable<Guid> assigned)
        {
            // Allowed ids take precedence over assigned ones; for example, allowed {empty, G1}
            // with assigned {G2} gives G1.
            foreach (var id in allowed ?? Enumerable.Empty<Guid>())
                if (id != Guid.Empty) return id;
            foreach (var id in assigned ?? Enumerable.Empty<Guid>())
                if (id != Guid.Empty) return id;
            return null;
        }
    }

    /// <summary>
    /// Outcome of wiring one leg.
    /// </summary>
	public sealed class LegResult
    {
        public bool Ok { get; init; }
        public IReadOnlyList<P> Points { get; init; } = Array.Empty<P>();
        /// <summary>
        /// The drawn wire: every point the router committed.
        /// </summary>
        public IReadOnlyList<P> Wire { get; init; } = Array.Empty<P>();
        public int DevicesCrossed { get; init; }
        public string Failure { get; init; }
        public List<string> Warnings { get; } = new();
    }
}
