/*
 * Moves every non-origin device from one circuit to another inside one database transaction, then
 * repairs the records that depended on the old circuit. Previous-segment rows of the moved devices
 * follow them, and branch references to the old circuit's origin device are repointed to the new
 * circuit's origin. Moved devices whose limit is not one of the new circuit's limits then get a
 * matching limit and type. Each step saves on its own, but nothing is committed until all steps
 * finish; an exception rolls everything back and is returned as a failed ValidationResult.
 */
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Data;

namespace jalnenex.workingdb
{
    public static class MoveCircuitDevicesHelper
    {
        public static ValidationResult MoveCircuitDevices(WorkingDbModel dc, Guid oldCircuitId, Guid newCircuitId)
        {
            // The transaction spans every SaveChanges call below, including the one in
            // OptimizeLimitAndTypeAfterMove, so a failure at any step undoes the earlier saves.
            using var transaction = dc.Database.BeginTransaction();

            try
            {
                var circuitDevicesOnOldCircuit = dc.CircuitDevices
                    .Where(cd => cd.CircuitId == oldCircuitId)
                    .Where(cd => cd.IsOrigin == null || cd.IsOrigin == false )
                    .ToList();

                // Ids are captured before CircuitId changes, because afterwards these devices can
                // no longer be found by oldCircuitId.
                var oldCircuitDeviceIds = circuitDevicesOnOldCircuit
                    .Select(cd => cd.CircuitDeviceId)
                    .ToHashSet();

                // Previous-segment rows that point at a moved device get the new circuit id, so
                // they stay on the same circuit as their device.
                foreach (var prevSeg in dc.PreviousSegmentsTables.Where(ps => ps.CircuitDeviceId != null && oldCircuitDeviceIds.Contains(ps.CircuitDeviceId.Value)).ToList())
                    prevSeg.CircuitId = newCircuitId;
                dc.SaveChanges();

                foreach (var cd in circuitDevicesOnOldCircuit)
                {
                    cd.CircuitId = newCircuitId;
                }
                dc.SaveChanges();

                // Origins were excluded from the move, so the old circuit's origin is still found
                // under oldCircuitId; AsNoTracking reads both without attaching them to the
                // context.
                var originOldCircuitDevice = dc.CircuitDevices.AsNoTracking().FirstOrDefault(cd => cd.CircuitId == oldCircuitId && cd.IsOrigin == true);
                var originNewCircuitDevice = dc.CircuitDevices.AsNoTracking().FirstOrDefault(cd => cd.CircuitId == newCircuitId && cd.IsOrigin == true);
                // Repointing happens only when both circuits have an origin; otherwise branch
                // references are left as they were.
                if (originOldCircuitDevice != null && originNewCircuitDevice != null)
                {
                    // Example: moved devices whose BranchCircuitDeviceId was the old origin O1 are
                    // set to the new origin O2, so their branch refers to a device on their own
                    // circuit.
                    var updatedDevices = dc.CircuitDevices.Where(cd => cd.CircuitId == newCircuitId && cd.BranchCircuitDeviceId == originOldCircuitDevice.CircuitDeviceId).ToList();
                    foreach (var cd in updatedDevices)
                    {
                        cd.BranchCircuitDeviceId = originNewCircuitDevice.CircuitDeviceId;
                    }
                    // Saving and logging are skipped when no device referenced the old origin.
                    if (updatedDevices.Any())                    
                    { 
                        dc.SaveChanges();
                        Log.Information("Updated {Count} BranchCircuitDeviceId references from circuit {NewCircuitId} to origin device {NewOriginDeviceId} on circuit {OldCircuitId}",
                            updatedDevices.Count, originOldCircuitDevice.CircuitDeviceId, originNewCircuitDevice.CircuitDeviceId);
                    }
                }

                // Runs before Commit so its saves belong to the same transaction; its count
                // becomes the value of the successful result.
                int normalizedCount = OptimizeLimitAndTypeAfterMove(dc, newCircuitId);

                transaction.Commit();
                return ValidationResult.Ok(normalizedCount);
            }
            catch (Exception ex)
            {
                // Rollback discards every save made above; the error is logged and returned rather
                // than rethrown, so callers must check the result.
                transaction.Rollback();
                Log.Error(ex,
                    "An error occurred while moving circuit devices from circuit {OldCircuitId} to {NewCircuitId}", oldCircuitId, newCircuitId);
                return ValidationResult.Fail(ex);
            }
        }

        /// <summary>
        /// Normalize LimitId and DeviceTypeId for the non-origin devices on a target circuit whose limit
        /// does not belong to that circuit. For each such device the first limit of the target circuit whose
        /// type is one of the device types of the same (DrawingId, EntityHandle) is assigned, together with
        /// that device type. Devices without a matching limit are left unchanged.
        /// Returns the number of devices that were normalized.
        /// </summary>
        private static int OptimizeLimitAndTypeAfterMove(WorkingDbModel dc, Guid targetCircuitId)
        {
            // Limit ids of the target circuit, used to tell which devices already hold a limit of
            // that circuit.
            var targetLimitIds = dc.CircuitLimits
                .Where(cl => cl.CircuitId == targetCircuitId)
                .Select(cl => cl.LimitId)
                .ToHashSet();

            // Candidates: non-origin devices on the target circuit without a limit of that circuit
            var candidates = dc.CircuitDevices
                .Include(d => d.DeviceType)
                .Where(d => d.CircuitId == targetCircuitId)
                .Where(d => d.IsOrigin == null || d.IsOrigin == false)
                .Where(d => d.LimitId == null || !targetLimitIds.Contains(d.LimitId.Value))
                .ToList();
            // With no candidates the method returns 0 without calling SaveChanges.
            if (!candidates.Any())
                return 0;

            var limits = dc.CircuitLimits.Where(cl => cl.CircuitId == targetCircuitId).ToList();

            var deviceKeys = candidates
                .Select(d => new { d.DrawingId, d.EntityHandle })
                .Distinct()
                .ToList();

            // Device types of the candidates' entities, grouped by (DrawingId, EntityHandle)
            var deviceTypesByEntity = dc.DeviceTypes
                .ToList()
                .Where(dt => deviceKeys.Any(dk => dk.DrawingId == dt.DrawingId && dk.EntityHandle == dt.EntityHandle))
                .GroupBy(dt => new { dt.DrawingId, dt.EntityHandle })
                .ToDictionary(grp => grp.Key, grp => grp.ToList());

            int normalizedCount = 0;

            foreach (var cand in candidates)
            {
                // The Guid? cast and the matching member names make this the same anonymous type
                // as the dictionary keys, which compare by value.
                var entityKey = new { DrawingId = (Guid?)cand.DrawingId, cand.EntityHandle };
                if (!deviceTypesByEntity.TryGetValue(entityKey, out var deviceTypesForThisEntity))
                    continue;

                var typeIds = deviceTypesForThisEntity.Select(dt => (Guid?)dt.DeviceTypeId).ToHashSet();
                // With no OrderBy, "first" follows the order in which the limits query returned
                // rows. Example: entity types {T1, T2} and limits L1 of type T3, L2 of type T2
                // give L2.
                var matchingLimit = limits.FirstOrDefault(l => typeIds.Contains(l.TypeId));
                if (matchingLimit == null)
                    continue;

                var matchingType = deviceTypesForThisEntity.FirstOrDefault(dt => dt.DeviceTypeId == matchingLimit.TypeId);
                if (matchingType != null)
                {
                    // TypeId and DeviceTypeId both receive the limit's type id.
                    cand.TypeId = matchingLimit.TypeId;
                    cand.LimitId = matchingLimit.LimitId;
                    cand.DeviceTypeId = matchingType.DeviceTypeId;
                    normalizedCount++;
                }
            }

            // Persist changes
            dc.SaveChanges();

            return normalizedCount;
        }
    }
}
