using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines
{
    /// <summary>
    /// What an already-drawn wire looks like to the router: its points and
    /// the circuits and wire types it may carry.
    /// </summary>
	public sealed class ExistingSegment
    {
        private readonly IReadOnlyList<P> _points;
        private readonly IReadOnlyCollection<Guid> _circuitIds;
        private readonly IReadOnlyCollection<Guid> _typeIds;

        public ExistingSegment(
            IEnumerable<P> points,
            IEnumerable<Guid> allowedCircuitIds = null,
            IEnumerable<Guid> allowedTypeIds = null)
        {
            _points = points.ToList();
            // Empty ids are stripped on the way in, so a filter made only of empty ids reads as
            // unrestricted.
            _circuitIds = (allowedCircuitIds ?? Enumerable.Empty<Guid>()).Where(g => g != Guid.Empty).ToList();
            _typeIds = (allowedTypeIds ?? Enumerable.Empty<Guid>()).Where(g => g != Guid.Empty).ToList();
        }

        public IReadOnlyList<P> Points => _points;

		/// <summary>
		/// The circuits this wire may carry. An empty collection is an
		/// unrestricted wire.
		/// </summary>
		public IReadOnlyCollection<Guid> AllowedCircuitIds
			=> _circuitIds;

		/// <summary>
		/// The wire types this wire may carry. An empty collection is
		/// unrestricted, as with the circuits.
		/// </summary>
		public IReadOnlyCollection<Guid> AllowedTypeIds
			=> _typeIds;

		/// <summary>
		/// True when this wire carries its own filter, so a leg may use it only
		/// when the filter admits the leg.  Unfiltered wires are shared by every
		/// circuit.
		/// </summary>
		public bool IsFiltered =>
            AllowedCircuitIds.Count > 0 || AllowedTypeIds.Count > 0;

        /// <summary>
        /// The endpoint side of the join rule: an unfiltered wire is usable by
        /// anyone; a filtered one when either the circuit or one of the types
        /// is admitted.
        /// </summary>
		public bool UsableBy(Guid? circuitId, IReadOnlyCollection<Guid> typeIds)
		{
			// An unfiltered wire admits every leg, including one with no circuit and no types.
			if (!IsFiltered)
				return true;  // shared wire, but unowned

			// A null circuit never matches here; such a leg can reach a filtered wire only through
			// its types.
			if (
				circuitId.HasValue
				&& AllowedCircuitIds.Contains(circuitId.Value)
			)
				return true;
			// On equal terms with the circuit key: a filtered segment may be
			// reached by type alone.
			return typeIds != null && typeIds.Any(AllowedTypeIds.Contains);
		}
	}
}
