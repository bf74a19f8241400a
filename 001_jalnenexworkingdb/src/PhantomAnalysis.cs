/*
 * Links phantom circuits to dead CADObject rows and summarizes them. Analyze indexes dead entities
 * by a case-normalized drawing/handle key and matches each circuit either directly by its own
 * drawing and handle or through the host row of its assembly configuration. It then loads circuit
 * devices lazily and counts the live ones per matched circuit. The result holds one PhantomOrigin
 * per matched circuit and, per dead origin key, the totals of circuits and live devices depending
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace jalnenex.workingdb
{
    /// <summary>The duplicate-upgrade analysis result, shared by every format.</summary>
    public sealed class PhantomAnalysis
    {
        public Dictionary<Guid, PhantomOrigin> Phantoms { get; } = [];
        /// <summary>Live objects keyed by origin drawing/handle, mirroring the delete guards' key.</summary>
        public Dictionary<(Guid DrawingId, string EntityHandle), LiveDependents> Dependents { get; } = [];
    }

    /// <summary>
    /// Finds phantom circuits whose originating entity was duplicated.
    /// </summary>
    public static class PhantomCircuitAnalyzer
    {
        /// <summary>Drawing/handle key with the handle normalized to upper case.</summary>
        public static (Guid DrawingId, string EntityHandle) Key(Guid drawingId, string entityHandle)
        {
            // A null handle becomes an empty string, and upper-casing makes "a1f" and "A1F" on the
            // same drawing one key.
            return (drawingId, (entityHandle ?? string.Empty).ToUpperInvariant());
        }

        /// <summary>
        /// Pairs dead CADObject rows with phantom circuits: primary by drawing+handle, fallback
        /// by the always-populated AssemblyConfigurationId. WCF circuits can carry a non-null
        /// but bogus DrawingId, so the fallback is decided only when the primary path found nothing.
        /// </summary>
        public static PhantomAnalysis Analyze(
            IReadOnlyCollection<PhantomEntityRow> deadEntities,
            IReadOnlyCollection<PhantomCircuitRow> circuits,
            IReadOnlyCollection<PhantomHostRow> hosts,
            Func<IReadOnlyCollection<PhantomCircuitDeviceRow>>? circuitDevices,
            IReadOnlyDictionary<Guid, string> partNos,
            IReadOnlyDictionary<Guid, string> drawingNames)
        {
            var analysis = new PhantomAnalysis();
            // Nothing can be matched without dead entities, so an empty result returns before
            // circuits or devices are looked at.
            if (deadEntities == null || deadEntities.Count == 0)
            {
                return analysis;
            }

            // Several dead rows with the same key collapse to the first one in input order.
            var deadByEntity = deadEntities
                .GroupBy(e => PhantomCircuitAnalyzer.Key(e.DrawingId, e.EntityHandle))
                .ToDictionary(g => g.Key, g => g.First());
            // Each assembly configuration maps to the key of its first host row; later host rows
            // for that configuration are ignored.
            var hostRefByConfig = (hosts ?? Array.Empty<PhantomHostRow>())
                .GroupBy(h => h.AssemblyConfigurationId)
                .ToDictionary(g => g.Key, g => PhantomCircuitAnalyzer.Key(g.First().DrawingId, g.First().EntityHandle));

            var candidate = new Dictionary<Guid, PhantomEntityRow>();
            foreach (var circuit in circuits ?? Array.Empty<PhantomCircuitRow>())
            {
                PhantomEntityRow? dead = null;

                if (circuit.DrawingId.HasValue
                    && !string.IsNullOrEmpty(circuit.EntityHandle)
                    && deadByEntity.TryGetValue(PhantomCircuitAnalyzer.Key(circuit.DrawingId.Value, circuit.EntityHandle), out var direct))
                {
                    dead = direct;
                }

                // The fallback runs only when the direct lookup missed, so a circuit matching both
                // ways keeps its direct entity.
                if (dead == null
                    && circuit.AssemblyConfigurationId.HasValue
                    && hostRefByConfig.TryGetValue(circuit.AssemblyConfigurationId.Value, out var hostRef)
                    && deadByEntity.TryGetValue(hostRef, out var host))
                {
                    dead = host;
                }

                if (dead != null)
                {
                    candidate[circuit.CircuitId] = dead;
                }
            }

            // Returning here also means the circuitDevices delegate is never invoked when no
            // circuit matched.
            if (candidate.Count == 0)
            {
                return analysis;
            }

            var devices = circuitDevices?.Invoke() ?? Array.Empty<PhantomCircuitDeviceRow>();
            // A device counts as live when it has a drawing and a handle whose key is not among
            // the dead entities; rows with an empty circuit id are dropped before grouping.
            var liveDevicesByCircuit = devices
                .Where(d => d.CircuitId != Guid.Empty)
                .GroupBy(d => d.CircuitId)
                .ToDictionary(g => g.Key, g => g
                    .Where(d => d.DrawingId != Guid.Empty && !string.IsNullOrEmpty(d.EntityHandle))
                    .Where(d => !deadByEntity.ContainsKey(PhantomCircuitAnalyzer.Key(d.DrawingId, d.EntityHandle)))
                    .Count());

            foreach (var (circuitId, dead) in candidate)
            {
                var partNo = partNos != null && partNos.TryGetValue(dead.DeviceId, out var pn) ? pn ?? string.Empty : string.Empty;
                // The label prefers the dead entity's own label with line breaks turned into
                // spaces, then the part number, then the bare handle; for example a blank label
                // with part number P-10 gives P-10.
                var label = !string.IsNullOrWhiteSpace(dead.Label)
                    ? dead.Label.Replace('\n', ' ').Trim()
                    : string.IsNullOrWhiteSpace(partNo) ? dead.EntityHandle : partNo;

                analysis.Phantoms[circuitId] = new PhantomOrigin
                {
                    CircuitId = circuitId,
                    OriginDrawingId = dead.DrawingId,
                    OriginDrawingName = drawingNames != null && drawingNames.TryGetValue(dead.DrawingId, out var dn) ? dn ?? string.Empty : string.Empty,
                    OriginEntityHandle = dead.EntityHandle,
                    OriginLabel = label,
                    OriginPartNo = partNo,
                    IsErased = dead.IsErased,
                    IsMissing = dead.IsMissing,
                    LiveDeviceCount = liveDevicesByCircuit.TryGetValue(circuitId, out var live) ? live : 0
                };
            }

            // Circuits that share one dead origin are summed: two circuits with 3 and 1 live
            // devices give CircuitCount 2 and DeviceCount 4.
            foreach (var group in analysis.Phantoms.Values.GroupBy(p => PhantomCircuitAnalyzer.Key(p.OriginDrawingId, p.OriginEntityHandle)))
            {
                analysis.Dependents[group.Key] = new LiveDependents
                {
                    CircuitCount = group.Count(),
                    DeviceCount = group.Sum(p => p.LiveDeviceCount)
                };
            }

            return analysis;
        }
    }
}
