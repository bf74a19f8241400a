/*
 * Repairs circuit data in the working database. ValidateCircuits runs a fixed sequence of repair
 * steps inside one transaction. Each step reads current rows, works out what is missing or
 * dangling, and saves its own changes before the next step reads. New circuits come from matching
 * drawing entities to circuit templates through template devices; they then get limits copied from
 * limit templates and an origin device row. Limits and circuits that point at vanished templates
 * or template groups are deleted last. Automatic change detection is off throughout, so steps add,
 * remove or flag properties explicitly.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb
{
    public static partial class CircuitValidationHelper
    {
        /// <summary>
        /// Builds a new Circuit with a fresh CircuitId, copying every setting from the template;
        /// only the drawing, entity handle and assembly configuration come from the caller.
        /// </summary>
        private static Circuit CreateCircuit(CircuitTemplate circuitTemplate, Guid? drawingId, string entityHandle, Guid? assemblyConfigId)
        {
            return new Circuit
            {
                CircuitId = Guid.NewGuid(),
                CircuitName = circuitTemplate.CircuitName,
                CircuitLabel = circuitTemplate.CircuitLabel,
                CableId = circuitTemplate.CableId,
                CircuitLimit = circuitTemplate.CircuitLimit,
                ClassGuid = circuitTemplate.ClassGuid,
                CurrentLimit = circuitTemplate.CurrentLimit,
                Voltage = circuitTemplate.Voltage,
                Watts = circuitTemplate.Watts,
                GenerateCircuitReport = circuitTemplate.GenerateCircuitReport,
                Panel = circuitTemplate.Panel,
                Building = circuitTemplate.Building,
                ReportOrder = circuitTemplate.ReportOrder,
                IncludeInDeviceScheduleReport = circuitTemplate.IncludeInDeviceScheduleReport,
                IncludeInDecibelLossReport = circuitTemplate.IncludeInDecibelLossReport,
                TTapWirefill = circuitTemplate.TTapWirefill,
                MaxCircuitLength = circuitTemplate.MaxCircuitLength,
                MinVoltage = circuitTemplate.MinVoltage,
                CurrentThreshhold = circuitTemplate.CurrentThreshhold,
                WattThreshhold = circuitTemplate.WattThreshhold,
                LockAddresses = circuitTemplate.LockAddresses,
                ShowEOL = circuitTemplate.ShowEOL,
                EOLValueString = circuitTemplate.EOLValueString,
                CircuitTemplateId = circuitTemplate.CircuitTemplateId,
                DrawingId = drawingId,
                EntityHandle = entityHandle,
                AssemblyConfigurationId = assemblyConfigId,
                DefaultLayer = circuitTemplate.DefaultLayer,
                DefaultColorIndex = circuitTemplate.DefaultColorIndex,
                UsePowerLimitedCurrent = circuitTemplate.UsePowerLimitedCurrent,
                PowerLimitedCurrent = circuitTemplate.PowerLimitedCurrent,
                PowerLimitedStandbyCurrent = circuitTemplate.PowerLimitedStandbyCurrent,
                UsePowerLimitedStandbyCurrent = circuitTemplate.UsePowerLimitedStandbyCurrent
            };
        }

        /// <summary>
        /// Returns Fail with the caught exception rather than throwing, so callers must check the
        /// result. A failing step stops all later steps. Each step calls SaveChanges on its own,
        /// but every save goes through the same transaction.
        /// </summary>
        public static ValidationResult ValidateCircuits(WorkingDbModel dc)
        {
            // Begin transaction if not already in one
            var transaction = dc.Database.CurrentTransaction;
            var useExistingTransaction = transaction != null;
            // If the caller already has a transaction open, the steps join it and this method
            // neither commits nor rolls back, leaving the outcome to the caller; otherwise the
            // whole run is atomic here.
            var dbTransaction = transaction ?? dc.Database.BeginTransaction();

            // Track original state
            var originalChangeTrackingEnabled = dc.ChangeTracker.AutoDetectChangesEnabled;
            // With detection off, SaveChanges does not scan tracked entities for edits. Rows
            // passed to AddRange and RemoveRange are still saved because those calls mark them,
            // but property edits must be flagged by hand, as Part2 does. The original setting
            // comes back in finally, even on failure.
            dc.ChangeTracker.AutoDetectChangesEnabled = false;

            try
            {
                // Order matters: circuits created by Part1 get limit rows from Part2 and origin
                // devices from Part3 in the same run, and the deletions in Part6 run after all
                // inserts.
                Part7FixNullCircuitId(dc);
                Part1FixMissingCircuits(dc);
                Part2FixLimitTemplateIds(dc);
                Part3FixIsProductionFlag(dc);
                Part6SetSourceAddress(dc);

                // Only commit if we started the transaction
                if (!useExistingTransaction)
                {
                    dbTransaction.Commit();
                }

                return ValidationResult.Ok(0);
            }
            catch (Exception ex)
            {
                // Only rollback if we started the transaction
                if (!useExistingTransaction)
                {
                    // Rolling back here discards the saves of every step already run, since each
                    // step's SaveChanges went through this transaction.
                    dbTransaction.Rollback();
                }
                Log.Error(ex, $"An error occurred during circuit validation");
                return ValidationResult.Fail(ex);
            }
            finally
            {
                // Restore original change tracking
                dc.ChangeTracker.AutoDetectChangesEnabled = originalChangeTrackingEnabled;
            }
        }

        /// <summary>
        /// Creates a circuit for each pair of a drawing entity and a circuit template reachable
        /// through the entity's device. Only circuits with no assembly configuration and with
        /// drawing, handle and template all set count as already existing.
        /// </summary>
        private static void Part1FixMissingCircuits(WorkingDbModel dc)
        {
            // Find rows that are missing in the Circuit table
            // Gather up templates where there are entities but not circuits
            var missingCircuits = 
                (from existingCircuit in dc.Circuits
                 where existingCircuit.AssemblyConfigurationId == null
                     && existingCircuit.DrawingId != null
                     && existingCircuit.EntityHandle != null
                     && existingCircuit.CircuitTemplateId != null
                 select new ValueTuple<Guid, string, Guid>(
                     existingCircuit.DrawingId!.Value,
                     existingCircuit.EntityHandle!,
                     existingCircuit.CircuitTemplateId!.Value
                 )).ToHashSet();

            // The entity's DeviceId matches a CircuitTemplateDevices row, whose group ID matches
            // the template's group; a device in a group with three templates yields three rows per
            // entity.
            var missingCircuitQuery =
                from entity in dc.EntitiesTables
                join ctd in dc.CircuitTemplateDevices
                    on entity.DeviceId equals ctd.DeviceId
                join circuitTemplate in dc.CircuitTemplates
                    on ctd.CircuitTemplateGroupId equals circuitTemplate.CircuitTemplateGroupId
                select new
                {
                    DrawingId = entity.DrawingId,
                    EntityHandle = entity.EntityHandle,
                    Template = circuitTemplate
                };
            // The query is materialised before filtering, so the tuple lookup in the local set
            // runs in memory. Example: an entity with handle "1A" on drawing D, group templates T1
            // and T2, and an existing circuit keyed (D, "1A", T1) gives only a T2 circuit, with
            // null assembly configuration.
            var missingCircuitData = missingCircuitQuery
                .ToList()
                .Where(data =>
                    !missingCircuits.Contains(
                        (data.DrawingId, data.EntityHandle, data.Template.CircuitTemplateId)))
                .Select(data =>
                    CreateCircuit(
                        data.Template,
                        data.DrawingId,
                        data.EntityHandle,
                        null)
                )
                .ToList();

            if (missingCircuitData.Any())
            {
                dc.Circuits.AddRange(missingCircuitData);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Gives each templated circuit a CircuitLimit per limit template of its circuit template,
        /// then fills in missing UnitLoadLimit values. The join casts the template key to Guid? to
        /// compare it with the nullable CircuitTemplateId, so circuits without a template never
        /// match.
        /// </summary>
        private static void Part2FixLimitTemplateIds(WorkingDbModel dc)
        {
            // 1) Pull all CircuitLimits with a non-null LimitTemplateId
            var existingLimitPairs = dc.CircuitLimits
                .Where(l => l.LimitTemplateId != null)
                .Select(l => new ValueTuple<Guid, Guid>(
                    l.CircuitId,
                    l.LimitTemplateId!.Value))
                .ToHashSet();

            // 2) Find any missing (circuit, template) combos
            var missingData =
                (from c in dc.Circuits
                join lt in dc.CircuitLimitTemplates
                    on c.CircuitTemplateId equals (Guid?)lt.CircuitTemplateId
                select new
                {
                    CircuitId = c.CircuitId,
                    Template = lt
                })
                .ToList();

            // A pair counts as present when any limit row has that circuit and limit template ID;
            // other fields of existing rows are neither compared nor refreshed, except
            // UnitLoadLimit below.
            var toInsert = missingData
                .Where(data =>
                    // skip any combos we already have
                    !existingLimitPairs.Contains((data.CircuitId, data.Template.LimitTemplateId))
                )
                .Select(data => new CircuitLimit
                {
                    // assign a new primary key
                    LimitId = Guid.NewGuid(),

                    // the two keys we care about
                    CircuitId = data.CircuitId,
                    LimitTemplateId = data.Template.LimitTemplateId,

                    // copy over everything else:
                    TypeId = data.Template.TypeId,
                    QuantityLimit = data.Template.QuantityLimit,
                    QuantityThreshhold = data.Template.QuantityThreshhold,
                    AddressStartOverride = data.Template.AddressStartOverride,
                    UnitLoadLimit =
                        data.Template.UnitLoadLimit
                })
                .ToList();

            if (toInsert.Any())
            {
                dc.CircuitLimits.AddRange(toInsert);
                dc.SaveChanges();
            }

            // 3) Backfill UnitLoadLimit on all CircuitLimits that don’t already have one
            var unitLoadMap = missingData
                .Where(x => x.Template.UnitLoadLimit != null)
                .GroupBy(x => (x.CircuitId, x.Template.LimitTemplateId))
                .ToDictionary(
                    g => g.Key,
                    g => g.First().Template.UnitLoadLimit
                );

            // The map holds only templates whose UnitLoadLimit is set, keyed by (CircuitId,
            // LimitTemplateId); if a key repeats, the first row wins. An empty map means nothing
            // can be filled, so the query is skipped.
            if (unitLoadMap.Count > 0)
            {
                bool anyUpdated = false;

                // Rows inserted above already carry their template's value, so this mostly picks
                // up older rows whose UnitLoadLimit is null.
                var rowsToUpdate = dc.CircuitLimits
                    .Where(c =>
                        c.LimitTemplateId != null &&
                        c.UnitLoadLimit == null
                    )
                    .ToList();

                foreach (var cl in rowsToUpdate)
                {
                    if (unitLoadMap.TryGetValue(
                            (cl.CircuitId, cl.LimitTemplateId!.Value),
                            out var unitLoad))
                    {
                        cl.UnitLoadLimit = unitLoad;
                        // Change detection is off, so without flagging the property as modified,
                        // SaveChanges would not write the new value.
                        dc.Entry(cl)
                            .Property(x => x.UnitLoadLimit)
                            .IsModified = true;
                        anyUpdated = true;
                    }
                }

                if (anyUpdated)
                {
                    dc.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Gives each circuit that lacks an origin device one, built from the drawing entity whose
        /// drawing ID and handle match the circuit's.
        /// </summary>
        private static void Part3FixIsProductionFlag(WorkingDbModel dc)
        {
            // Despite the name, this holds circuit IDs, one per circuit with at least one origin
            // device.
            var originPairs = dc.CircuitDevices
                .Where(cd => cd.IsOrigin)
                .Select(cd => cd.CircuitId)
                .ToHashSet();

            var candidateCircuits =
                (from circuit in dc.Circuits
                where circuit.DrawingId != null
                    && circuit.EntityHandle != null
                    && !originPairs.Contains(circuit.CircuitId)
                select circuit)
                .ToList();

            // All entities are loaded because the join on a tuple built from the circuits'
            // nullable keys runs in memory against candidateCircuits, not in the database.
            var entities = dc.EntitiesTables.ToList();

            // A candidate with no matching entity gets no device; one matched by several entity
            // rows with the same drawing and handle gets one origin device per row.
            var missingCircuitDevices = 
                (from circuit in candidateCircuits
                join entity in entities
                    on (circuit.DrawingId!.Value, circuit.EntityHandle!)
                    equals (entity.DrawingId, entity.EntityHandle)
                select new CircuitDevice
                {
                    CircuitDeviceId    = Guid.NewGuid(),
                    CircuitId          = circuit.CircuitId,
                    DeviceId           = entity.DeviceId,
                    DrawingId          = circuit.DrawingId.Value,
                    EntityHandle       = circuit.EntityHandle,
                    IsOrigin           = true
                })
                .ToList();

            if (missingCircuitDevices.Any())
            {
                dc.CircuitDevices.AddRange(missingCircuitDevices);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes dangling rows in three rounds, each saved before the next set of IDs is read:
        /// first limits whose limit template is gone, then circuits whose circuit template is gone,
        /// then circuits whose template's group has no template devices.
        /// </summary>
        private static void Part6SetSourceAddress(WorkingDbModel dc)
        {
            // pull all existing circuit limit templates
            var validLimitTemplates = dc.CircuitLimitTemplates
                .Select(t => t.LimitTemplateId)
                .ToHashSet();
                
            // The null check runs in the database and the set lookup runs in memory after ToList;
            // rows with a null LimitTemplateId are kept.
            var invalidLimitRows = dc.CircuitLimits
                .Where(c => c.LimitTemplateId != null)
                .ToList()
                .Where(c => !validLimitTemplates.Contains(c.LimitTemplateId!.Value))
                .ToList();

            if (invalidLimitRows.Any())
            {
                dc.CircuitLimits.RemoveRange(invalidLimitRows);
                dc.SaveChanges();
            }

            // delete Circuits whose template no longer exists
            var validTemplates = dc.CircuitTemplates
                .Select(t => t.CircuitTemplateId)
                .ToHashSet();
            // Circuits with no CircuitTemplateId are never deleted by this round.
            var invalidTemplateRows = dc.Circuits
                .Where(c => c.CircuitTemplateId != null)
                .ToList()
                .Where(c => !validTemplates.Contains(c.CircuitTemplateId!.Value))
                .ToList();

            if (invalidTemplateRows.Any())
            {
                dc.Circuits.RemoveRange(invalidTemplateRows);
                dc.SaveChanges();
            }

            // delete mismatched Circuits in one round
            var validGroups = dc.CircuitTemplateDevices
                .Select(ctd => ctd.CircuitTemplateGroupId)
                .Distinct()
                .ToHashSet();

            // Example: a circuit on template T in group G is removed when no
            // CircuitTemplateDevices row has group G, even though T itself still exists.
            var mismatchedCircuits =
                (from c in dc.Circuits
                join t in dc.CircuitTemplates
                    on c.CircuitTemplateId equals (Guid?)t.CircuitTemplateId
                where !validGroups.Contains(t.CircuitTemplateGroupId)
                select c)
                .ToList();

            if (mismatchedCircuits.Any())
            {
                dc.Circuits.RemoveRange(mismatchedCircuits);
                dc.SaveChanges();
            }
        }
    }
}
