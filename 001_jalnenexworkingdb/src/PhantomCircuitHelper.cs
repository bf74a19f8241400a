using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Phantom circuits — circuits that are actually spare devices in disguise.
    /// An erased / GUID-less entity carries a part number, two Type numbers and
    /// two short codes, all of them device data.  A genuine circuit carries none
    /// of it.
    /// This helper finds the *candidates*; cable work should be scheduled only
    /// after they have been reviewed.
    /// </summary>
    public static class PhantomCircuitHelper
    {
        public static Dictionary<Guid, PhantomOrigin> FindPhantomCircuits(WorkingDbModel dc)
        {
            // Each public call runs the whole analysis against the database again. Calling several
            // of them repeats every query.
            return Analyse(dc).Phantoms;
        }

        public static PhantomOrigin GetPhantomOrigin(WorkingDbModel dc, Guid circuitId)
        {
            // Returns null when the circuit is not a phantom candidate or does not exist.
            return Analyse(dc).Phantoms.TryGetValue(circuitId, out var origin) ? origin : null;
        }

        /// <summary>
        /// Devices destroyed by a module clean-up would be left dangling — they
        /// would keep <c>ActiveAssemblyConfigurationId</c> and no live host.  The
        /// deletion tool must remove their wire endpoints and entity links first.
        /// </summary>
        public static Dictionary<(Guid DrawingId, string EntityHandle), LiveDependents> FindLiveDependents(WorkingDbModel dc)
        {
            return Analyse(dc).Dependents;
        }

        /// <summary>
        /// All reads are no-tracking, so the analysis never changes the context's change tracker.
        /// </summary>
        private static PhantomAnalysis Analyse(WorkingDbModel dc)
        {
            // The flags are nullable, so a null flag counts as neither erased nor missing.
            var phantomEntities = dc.EntitiesTables.AsNoTracking()
                .Where(e => e.IsErased == true || e.IsMissing == true)
                .Select(e => new PhantomEntityRow(
                    e.DrawingId, e.EntityHandle, e.DeviceId, e.Label,
                    e.IsErased == true, e.IsMissing == true))
                .ToList();
            // With no erased or missing entities there is nothing to match, so the circuit, host
            // and lookup tables are never loaded.
            if (phantomEntities.Count == 0)
                return new PhantomAnalysis();

            var circuits = dc.Circuits.AsNoTracking()
                .Select(c => new PhantomCircuitRow(
                    c.CircuitId, c.DrawingId, c.EntityHandle, c.AssemblyConfigurationId))
                .ToList();

            var hosts = dc.AssemblyConfigurations.AsNoTracking()
                .Select(a => new PhantomHostRow(a.AssemblyConfigurationId, a.DrawingId, a.EntityHandle))
                .ToList();

            // (DeviceId → part number) for the part-number probe;
            // drawing path of the defining module for context.
            var partNumbersByDevice = dc.DeviceTables.AsNoTracking()
                .Select(d => new { d.DeviceId, d.PartNo })
                .ToList()
                .GroupBy(x => x.DeviceId)
                .ToDictionary(g => g.Key, g => g.First().PartNo);

            // Grouping in memory before ToDictionary keeps duplicate ids from throwing. Without an
            // ordering, which duplicate's path is kept is arbitrary. The same applies to part
            // numbers above.
            var drawingNamesById = dc.Drawings.AsNoTracking()
                .Select(d => new { d.DrawingId, d.Path })
                .ToList()
                .GroupBy(x => x.DrawingId)
                .ToDictionary(g => g.Key, g => g.First().Path);

            // Circuit devices are passed as a delegate, so that query runs only when the analyzer
            // invokes it, not up front with the other loads.
            return PhantomCircuitAnalyzer.Analyze(
                phantomEntities,
                circuits,
                hosts,
                () => dc.CircuitDevices.AsNoTracking()
                    .Select(w => new PhantomCircuitDeviceRow(
                        w.CircuitId, w.DrawingId, w.EntityHandle, w.IsOrigin))
                    .ToList(),
                partNumbersByDevice,
                drawingNamesById);
        }
    }
}
