/*
 * Reads erased or missing entity rows and groups them for a purge preview. Circuit anchors,
 * structural entities, part numbers and live dependents are all loaded into memory up front, then
 * looked up per entity. Each structural entity gets its own group. Every other entity is pooled by
 * part number, with live circuit and device counts summed per group. Groups that anchor live
 * devices are then switched to Disconnect, and the list comes back with structural groups first.
 */
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using SytaRa.Purge;
using Microsoft.EntityFrameworkCore;

namespace CircuitTools.Data
{
    /// <summary>
    /// Builds the device-centric records for a purge preview: one
    /// <see cref="PurgeCandidateGroup"/> per part number of purgeable
    /// <c>EntitiesTable</c> rows, plus one structural group per structural
    /// entity, with live circuit facts computed by
    /// <see cref="PhantomCircuitHelper.FindLiveDependents"/>.
    /// </summary>
    public static class PurgePreviewHelper
    {
        public static List<PurgeCandidateGroup> BuildPreview(
            WorkingDbModel dc, System.Guid activeDrawingId)
        {
            // Rows flagged either erased or missing qualify, and only the four columns used below
            // are fetched.
            var purgeable = dc.EntitiesTables.AsNoTracking()
                .Where(x => x.IsErased == true || x.IsMissing == true)
                .Select(x => new { x.DrawingId, x.EntityHandle, x.DeviceId, x.Label })
                .ToList();
            // With nothing to purge, the function returns before running any other query.
            if (purgeable.Count == 0)
                return new List<PurgeCandidateGroup>();

            // Rows with a null drawing or handle are filtered out in the query, which is what
            // makes the non-null assertions in the later in-memory tuple projection hold.
            var anchors = dc.Circuits.AsNoTracking()
                .Where(x => x.DrawingId != null && x.EntityHandle != null)
                .Select(x => new { x.DrawingId, x.EntityHandle })
                .ToList().Select(x => (x.DrawingId!.Value, x.EntityHandle!)).ToHashSet();

            var structuralEntities = dc.AssemblyConfigurations.AsNoTracking()
                .Select(x => new { x.DrawingId, x.EntityHandle })
                .ToList().Select(x => (x.DrawingId, x.EntityHandle!)).ToHashSet();

            // A device id can appear on several rows, and the first row's part number is the one
            // kept.
            var partByDevice = dc.DeviceTables.AsNoTracking()
                .Select(x => new { x.DeviceId, x.PartNo })
                .ToList().GroupBy(x => x.DeviceId)
                .ToDictionary(g => g.Key, g => g.First().PartNo);

            var dependents = PhantomCircuitHelper.FindLiveDependents(dc);

            var structural = new List<PurgeCandidateGroup>();
            // Part numbers are compared case-insensitively, so "ABC-1" and "abc-1" land in one
            // group.
            var groups = new Dictionary<string, PurgeCandidateGroup>(
                System.StringComparer.OrdinalIgnoreCase);

            foreach (var entity in purgeable)
            {
                var id = (entity.DrawingId, entity.EntityHandle);
                var key = PhantomCircuitAnalyzer.Key(entity.DrawingId, entity.EntityHandle);
                var partNo = partByDevice.TryGetValue(entity.DeviceId, out var p) ? p : string.Empty;
                dependents.TryGetValue(key, out var live);

                // Structural entities never join a part-number group, so their live counts stay
                // per entity rather than being summed.
                if (structuralEntities.Contains(key))
                {
                    // One group per structural (controller) entity.
                    var display = !string.IsNullOrWhiteSpace(entity.Label)
                        ? entity.Label.Replace('\n', ' ').Trim()
                        : (string.IsNullOrWhiteSpace(partNo) ? entity.EntityHandle : partNo);
                    // The display name falls back from the label, with newlines turned into
                    // spaces, to the part number, then to the entity handle; for example, the
                    // label "PLC\nMain" becomes "PLC Main".
                    var controller = new PurgeCandidateGroup
                    {
                        DisplayName = display,
                        PartNo = partNo,
                        IsStructural = true,
                        ActiveDrawingId = activeDrawingId,
                        LiveCircuitCount = live?.CircuitCount ?? 0,
                        LiveDeviceCount = live?.DeviceCount ?? 0
                    };
                    controller.Entities.Add(id);
                    structural.Add(controller);
                    continue;
                }

                // All entities without a part number share a single group under this placeholder
                // name.
                var device = string.IsNullOrWhiteSpace(partNo) ? "(no part number)" : partNo;
                if (!groups.TryGetValue(device, out var group))
                {
                    group = new PurgeCandidateGroup
                    {
                        DisplayName = device,
                        PartNo = device,
                        IsStructural = false,
                        ActiveDrawingId = activeDrawingId
                    };
                    groups[device] = group;
                }
                group.Entities.Add(id);
                // A single circuit-anchoring entity is enough to mark its whole group.
                if (anchors.Contains(key)) group.OriginatesCircuits = true;
                if (live != null)
                {
                    // Counts add up across the group, so two entities with 3 and 2 live circuits
                    // give 5.
                    group.LiveCircuitCount += live.CircuitCount;
                    group.LiveDeviceCount += live.DeviceCount;
                }
            }

            // Groups that still anchor live devices are disconnected.
            foreach (var group in structural.Concat(groups.Values))
            {
                // This runs after every entity is placed, so the check sees each group's final
                // totals.
                if (group.AnchorsLiveDevices) group.Action = PurgeAction.Disconnect;
            }

            // Part-number groups with the most missing entities come first, and ties are broken by
            // name.
            return structural.OrderBy(x => x.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                .Concat(groups.Values.OrderByDescending(x => x.MissingCount)
                    .ThenBy(x => x.DisplayName, System.StringComparer.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
