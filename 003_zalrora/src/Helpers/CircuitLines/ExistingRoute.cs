using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines
{
    /// <summary>
    /// The join rule for live existing wires, as data.
    /// 
    /// A live wire may be used only when its circuit filter admits the new
    /// leg's circuit and its type filter admits the leg's type; an empty or
    /// absent filter admits everything.
    /// </summary>
    public static class ExistingRoute
    {
        /// <summary>
        /// The *identity* part of the join filter, as data.  Geometry and
        /// existing obstacles are enforced elsewhere - this decides only
        /// whether a given wire is eligible to be followed at all.
        ///
        /// Do NOT "simplify" an empty/absent key to "nothing matches": an empty
        /// circuit list is material that carries no circuit (auto-detected /
        /// unassigned), and an empty type list is the generic wire type.
        /// Rejecting those would leave every such endpoint unable to join an
        /// existing wire of the same circuit.
        /// </summary>
        public static bool Allows(
            IReadOnlyCollection<Guid> allowedCircuitIds,
            IReadOnlyCollection<Guid> allowedTypes,
            Guid circuitId,
            Guid typeId)
            => (allowedCircuitIds == null || allowedCircuitIds.Count == 0
                || allowedCircuitIds.Contains(circuitId))
               && (allowedTypes == null || allowedTypes.Count == 0
                   || allowedTypes.Contains(typeId));
 
		/// <summary>
		/// One wirefill path's stored form, and whether that row may be trusted.
		/// A dead or unresolved segment proves nothing, so it can never serve
		/// anyone. <see cref="Circuits"/> and <see cref="Types"/> are the
		/// filter the path was wired with: <see langword="null"/> there is
		/// unrestricted.
		/// </summary>
		public sealed class PathSegment
        {
            public bool Alive { get; set; }
            public string DeviceA { get; set; }
            public string DeviceB { get; set; }
            public IReadOnlyCollection<Guid> Circuits { get; set; }
            public IReadOnlyCollection<Guid> Types { get; set; }
        }

        /// <summary>
        /// Whether a stored wirefill path serves the two devices. Only a fill
        /// that covers both devices counts: one that reaches one end and falls
        /// short of the other does not.
        /// </summary>
        public static bool ServedByWirefillPath(IEnumerable<(Guid SegmentId, bool Forward)> pathRows, IReadOnlyDictionary<Guid, PathSegment> segments, string deviceA, string deviceB, Guid circuitId, Guid typeId, ICollection<Guid> replaced = null)
        {
            // Blank segment ids are dropped and repeats collapse, so a path listing one segment
            // twice is checked once; a path with no real ids proves nothing.
            var ids = pathRows.Where(r => r.SegmentId != Guid.Empty).Select(r => r.SegmentId).Distinct().ToList();
			if (ids.Count == 0 || string.IsNullOrEmpty(deviceA)
				|| string.IsNullOrEmpty(deviceB))
			{
				return false;
			}

			PathSegment row;
            bool hitA = false, hitB = false;
            foreach (var id in ids)
            {
                // One missing, dead or refused segment fails the whole path, because a fill with a
                // gap cannot be shown to connect the devices.
                if (!segments.TryGetValue(id, out row) || !row.Alive)
					return false;
                // A segment that is already being replaced is no proof: it can
                // be removed without being reconsidered.
                if (replaced != null && replaced.Contains(id)) return false;
                if (!Allows(row.Circuits, row.Types, circuitId, typeId)) return false;
                // Either end of a segment may touch either device, since a row's stored direction
                // says nothing about which device it reaches first.
                hitA |= SameDevice(row.DeviceA, deviceA) || SameDevice(row.DeviceB, deviceA);
                hitB |= SameDevice(row.DeviceA, deviceB) || SameDevice(row.DeviceB, deviceB);
            }
            // Both devices must be touched somewhere along the path; touching one only is a fill
            // that stops short.
            return hitA && hitB;
        }
 
        /// <summary>
        /// An empty stored id never matches, so two blank device ids are not taken as the same
        /// device.
        /// </summary>
        static bool SameDevice(string a, string b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
 
        /// <summary>
        /// Whether <paramref name="to"/> is reachable from <paramref name="from"/>
        /// over usable edges only.
        /// </summary>
        public static bool Serves<TNode>(TNode from, TNode to, IReadOnlyDictionary<TNode, List<(TNode Other, bool Usable)>> adjacency)
        {
			// A node always serves itself, even when it has no edges at all.
			if (EqualityComparer<TNode>.Default.Equals(from, to))
				return true;

			// The start is marked seen before the search begins, so a cycle back to it is never
			// queued again.
			var seen = new HashSet<TNode> { from };
			var queue = new Queue<TNode>();
			queue.Enqueue(from);
			while (queue.Count > 0)
			{
				var here = queue.Dequeue();
				if (!adjacency.TryGetValue(here, out var out_))
					continue;
				foreach (var (other, usable) in out_)
				{
					// Unusable edges are skipped rather than removed, so a wire of another circuit
					// still sits in the graph but cannot be walked.
					if (!usable || !seen.Add(other))
						continue;
					// The target is tested when it is first discovered, not when it is dequeued,
					// which returns as soon as any usable route reaches it.
					if (
						EqualityComparer<TNode>.Default.Equals(other, to)
					)
						return true;
					queue.Enqueue(other);
				}
			}
			return false;
		}
 
        public static Dictionary<TNode, List<(TNode Other, bool Usable)>> Adjacency<TNode>(IEnumerable<(TNode A, TNode B, IReadOnlyCollection<Guid> Circuits, IReadOnlyCollection<Guid> Types)> wires, Guid circuitId, Guid typeId)
        {
            var adj = new Dictionary<TNode, List<(TNode Other, bool Usable)>>();
            foreach (var (a, b, circuits, types) in wires)
            {
				// A wire whose two ends are the same node adds no reachability and is left out.
				if (EqualityComparer<TNode>.Default.Equals(a, b))
					continue;
				// Usability is decided once per wire and copied to both directions, so every edge
				// is undirected.
				var usable = Allows(circuits, types, circuitId, typeId);
                if (!adj.TryGetValue(a, out var fromA)) adj[a] = fromA = new List<(TNode, bool)>();
                if (!adj.TryGetValue(b, out var fromB)) adj[b] = fromB = new List<(TNode, bool)>();
                fromA.Add((b, usable));
                fromB.Add((a, usable));
            }
            return adj;
        }
    }
}
