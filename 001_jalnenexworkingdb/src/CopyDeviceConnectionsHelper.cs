using System;
using System.Collections.Generic;
using System.Linq;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Mirror-copies the circuit assignments of a source device onto its copies (the
    /// <c>EntityValidationTable</c> rows whose original lives at another drawing / handle).
    ///
    /// Circuits owned by a source device are cloned for each copy, together with their
    /// limits and the memberships of the copied devices. The copies are also added as
    /// members of the circuits their source devices belong to.
    /// </summary>
    internal static class CopyDeviceConnectionsHelper
    {
        private readonly struct CopyDest
        {
            public CopyDest(Guid drawingId, string entityHandle, Guid deviceId)
            {
                DrawingId = drawingId;
                EntityHandle = entityHandle;
                DeviceId = deviceId;
            }

            public Guid DrawingId { get; }
            public string EntityHandle { get; }
            public Guid DeviceId { get; }
        }

        /// <summary>
        /// Mirrors circuits in two passes. First it clones the circuits owned by source devices for
        /// each copy group. Then it adds the copies as members of the other circuits their sources
        /// belong to. When scopeDrawingId is given, only copies on that drawing are handled. The id
        /// maps are keyed by the copy's drawing, the copy's handle and the source id.
        /// </summary>
        public static void CopyConnections(WorkingDbModel dc,
            Dictionary<(Guid SourceDrawingId, string SourceHandle, Guid OriginalDeviceId), Guid> deviceTypeIdMap,
            Dictionary<(Guid SourceDrawingId, string SourceHandle, Guid OriginalDeviceId), Guid> assemblyConfigIdMap,
            Guid? scopeDrawingId = null)
        {
            // Find every copy (EntityValidationTable row) of a sourced device. The copy's
            // original lives at the row's OriginalDrawingId / OriginalEntityHandle.
            var copyRows = dc.EntityValidationTables
                .Where(v => v.EntityType == "2-Device"
                            && v.OriginalDrawingId != null
                            && v.OriginalEntityHandle != null
                            // copy rows have their own drawing-member location; the row that
                            // defines the original has DrawingId == OriginalDrawingId
                            && (v.DrawingId != v.OriginalDrawingId || v.EntityHandle != v.OriginalEntityHandle))
                .ToList();

            // The scope filter runs in memory after the query, so every copy row is still loaded
            // first.
            if (scopeDrawingId.HasValue)
            {
                // Only copies on the given drawing.
                copyRows = copyRows.Where(v => v.DrawingId == scopeDrawingId.Value).ToList();
            }

            // With no copies there is nothing to mirror and no save is made.
            if (!copyRows.Any())
            {
                return;
            }

            // group copy rows by their shared original
            var copyTargetsBySource =
                new Dictionary<(Guid SourceDrawingId, string SourceHandle), List<CopyDest>>();
            foreach (var r in copyRows)
            {
                // The .Where() filter above guarantees OriginalDrawingId is non-null.
                var key = (r.OriginalDrawingId!.Value, r.OriginalEntityHandle!);
                if (!copyTargetsBySource.TryGetValue(key, out var dests))
                {
                    dests = new List<CopyDest>();
                    copyTargetsBySource[key] = dests;
                }
                // A copy with no DeviceId is carried as Guid.Empty.
                dests.Add(new CopyDest(r.DrawingId, r.EntityHandle, r.DeviceId ?? Guid.Empty));
            }

            var copiedSourceKeys = new HashSet<(Guid SourceDrawingId, string SourceHandle)>(copyTargetsBySource.Keys);

            var allCircuits = dc.Circuits.ToList();
            var circuitById = allCircuits.ToDictionary(c => c.CircuitId);
            var limitsAllByCircuit = dc.CircuitLimits.ToList()
                .GroupBy(l => l.CircuitId).ToDictionary(g => g.Key, g => g.ToList());

            // Source-side circuit-device memberships of the copied devices.
            var drawingIdsToScan = copyTargetsBySource.Keys.Select(k => k.SourceDrawingId).Distinct().ToList();
            var allMemberships = new List<CircuitDevice>();
            foreach (var did in drawingIdsToScan)
            {
                allMemberships.AddRange(dc.CircuitDevices.Where(cd => cd.DrawingId == did).ToList());
            }
            // Only memberships of devices that actually have copies are kept. Both passes draw
            // from this list.
            var copiedSourceMemberships = allMemberships
                .Where(cd => copiedSourceKeys.Contains((cd.DrawingId, cd.EntityHandle))).ToList();

            // Devices that already own a circuit on their own drawing.
            var ownDrawingCircuitSources = new HashSet<(Guid SourceDrawingId, string SourceHandle)>(
                allCircuits
                    .Where(c => c.DrawingId.HasValue && c.EntityHandle != null)
                    .Select(c => (c.DrawingId!.Value, c.EntityHandle)));

            // Drawings the copies live on.
            var targetDrawingIds = copyTargetsBySource.Values
                .SelectMany(l => l)
                .Select(d => d.DrawingId)
                .Distinct()
                .ToList();

            // Memberships that already exist on the copies' drawings, used to avoid double-adding.
            var existingMembershipKeys = new HashSet<(Guid DrawingId, string EntityHandle, Guid CircuitId)>();
            // Loaded once, then updated as rows are queued, so duplicates within this run are
            // caught as well as those already stored.
            foreach (var did in targetDrawingIds)
            {
                foreach (var existing in dc.CircuitDevices.Where(cd => cd.DrawingId == did).ToList())
                {
                    existingMembershipKeys.Add((existing.DrawingId, existing.EntityHandle, existing.CircuitId));
                }
            }

            // Device-type ids that exist on the copies' drawings. A mapped DeviceTypeId that is
            // not among them is dropped rather than inserted as a dangling reference.
            var validDeviceTypeIds = new HashSet<Guid>();
            // Device types are collected from the copies' drawings only. A mapped id pointing
            // elsewhere counts as missing.
            foreach (var did in targetDrawingIds)
            {
                foreach (var t in dc.DeviceTypes.Where(dt => dt.DrawingId == did).Select(dt => dt.DeviceTypeId).ToList())
                {
                    validDeviceTypeIds.Add(t);
                }
            }

            // Entity locations on the source drawings, used to group copies by their offset
            // from the source device.
            var locationBySource = new Dictionary<(Guid DrawingId, string EntityHandle), (decimal LocX, decimal LocY)>();
            foreach (var did in drawingIdsToScan)
            {
                var entities = dc.EntitiesTables.Where(e => e.DrawingId == did)
                    .Select(e => new { e.DrawingId, e.EntityHandle, e.LocX, e.LocY }).ToList();
                foreach (var e in entities)
                {
                    locationBySource[(e.DrawingId, e.EntityHandle)] = (e.LocX, e.LocY);
                }
            }

            // Build groups: list of (sourceKey -> CopyDest)
            var groups = new List<Dictionary<(Guid SourceDrawingId, string SourceHandle), CopyDest>>();
            // Copies are grouped by target drawing plus their offset from their source device,
            // rounded to three decimals. Devices copied together in one operation share an offset,
            // so they fall into one group and their circuits are cloned together. Example: a
            // source at (10, 5) and a copy at (110.0004, 5) give the key (drawing, 100.000,
            // 0.000).
            var groupIndex = new Dictionary<(Guid DrawingId, decimal X, decimal Y), int>();
            foreach (var row in copyRows)
            {
                var sourceKey = (row.OriginalDrawingId!.Value, row.OriginalEntityHandle!);
                // When the source has no entity location, the offset stays (0, 0), so all such
                // copies on one drawing share a single group.
                decimal relX = 0, relY = 0;
                if (locationBySource.TryGetValue(sourceKey, out var sourceLoc))
                {
                    relX = Math.Round((row.LocX ?? 0) - sourceLoc.LocX, 3);
                    relY = Math.Round((row.LocY ?? 0) - sourceLoc.LocY, 3);
                }
                var groupKey = (row.DrawingId, relX, relY);
                if (!groupIndex.TryGetValue(groupKey, out var gi))
                {
                    gi = groups.Count;
                    groupIndex[groupKey] = gi;
                    groups.Add(new Dictionary<(Guid, string), CopyDest>());
                }
                // Within a group, each source maps to one copy. If a source has several copies at
                // the same offset on the same drawing, the later row replaces the earlier one.
                groups[gi][sourceKey] = new CopyDest(row.DrawingId, row.EntityHandle, row.DeviceId ?? Guid.Empty);
            }

            var circuitsMirrored = 0;
            var membersMirrored = 0;

            // Clone every circuit owned by a source device for each of its copies, unless the
            // copy already owns a circuit on its own drawing.
            foreach (var group in groups)
            {
                foreach (var kv in group)
                {
                    var sourceKey = kv.Key;
                    var originDest = kv.Value;
                    // This query is evaluated against the in-memory circuit list, so circuits
                    // cloned during this loop are not picked up as owned circuits.
                    var ownedCircuits = allCircuits
                        .Where(c => c.DrawingId == sourceKey.SourceDrawingId && c.EntityHandle == sourceKey.SourceHandle)
                        .ToList();
                    if (ownedCircuits.Count == 0) continue;
                    // A copy that already owns a circuit on its own drawing is not given another
                    // clone. This keeps a re-run from duplicating circuits.
                    if (ownDrawingCircuitSources.Contains((originDest.DrawingId, originDest.EntityHandle))) continue;

                    foreach (var sourceCircuit in ownedCircuits)
                    {
                        if (MirrorCircuit(dc, sourceCircuit, originDest, group,
                            copiedSourceMemberships, limitsAllByCircuit,
                            deviceTypeIdMap, assemblyConfigIdMap, validDeviceTypeIds, ref membersMirrored))
                        {
                            circuitsMirrored++;
                        }
                    }
                }
            }

            // The cloned circuits are committed before the membership pass. MirrorCircuit already
            // saves after each step, so this call covers any pending tracked changes.
            if (circuitsMirrored > 0)
            {
                dc.SaveChanges();
            }

            // Then mirror memberships. Compute the next member sequence per circuit lazily for
            // circuits we touch.
            var nextMemberSeqByCircuit = new Dictionary<Guid, int>();
            var membersToInsert = new List<CircuitDevice>();

            foreach (var group in groups)
            {
                // Determine the set of circuits the source devices in this group belong to.
                var circuitsInGroup = new List<(Circuit Circuit, CircuitDevice SourceMember, CopyDest Target)>();
                foreach (var (sourceKey, dest) in group)
                {
                    foreach (var m in copiedSourceMemberships)
                    {
                        // Origin rows are never mirrored here. Only ordinary membership rows carry
                        // over to the copy.
                        if (m.IsOrigin) continue; // origin rows belong to the master, not the copy
                        if (m.DrawingId != sourceKey.SourceDrawingId) continue;
                        if (m.EntityHandle != sourceKey.SourceHandle) continue;
                        if (!circuitById.TryGetValue(m.CircuitId, out var c)) continue;
                        // Skip circuits owned by a source device of this group; those were cloned above.
                        if (c.DrawingId != null && c.EntityHandle != null
                            && group.ContainsKey((c.DrawingId.Value, c.EntityHandle))) continue;
                        circuitsInGroup.Add((c, m, dest));
                    }
                }
                if (circuitsInGroup.Count == 0) continue;

                // Add one member row per copy to each circuit, at the next free sequence.
                var byCircuit = circuitsInGroup.GroupBy(x => x.Circuit.CircuitId);
                foreach (var g2 in byCircuit)
                {
                    var circuit = circuitById[g2.Key];
                    var circuitLimits = limitsAllByCircuit.TryGetValue(circuit.CircuitId, out var ll) ? ll : null;

                    // The next sequence is computed once per circuit, then carried across groups
                    // in nextMemberSeqByCircuit, so two groups adding to the same circuit never
                    // reuse a number.
                    if (!nextMemberSeqByCircuit.TryGetValue(circuit.CircuitId, out var seq))
                    {
                        var existingMembers = dc.CircuitDevices
                            .Where(cd => cd.CircuitId == circuit.CircuitId && !cd.IsOrigin).ToList();
                        // Reserve past max(Sequence, MasterSequence) so sub-device members are
                        // accounted for as well.
                        seq = existingMembers.Count == 0
                            ? 1
                            : existingMembers.Max(cd => Math.Max(cd.Sequence, cd.MasterSequence)) + 1;
                    }

                    // Walk target copies in a deterministic order.
                    var nextSeq = seq;
                    // Copies are numbered in the order their source members hold on the source
                    // circuit, by MasterSequence and then Sequence, so re-running over the same
                    // data gives the same sequence layout.
                    foreach (var entry in g2.OrderBy(x => x.SourceMember.MasterSequence)
                                            .ThenBy(x => x.SourceMember.Sequence))
                    {
                        var m = entry.SourceMember;
                        var dest = entry.Target;

                        // Dedup: skip if the copy is already a member of this circuit.
                        if (existingMembershipKeys.Add((dest.DrawingId, dest.EntityHandle, circuit.CircuitId)))
                        {
                            // limit mapping: first limit of the circuit with a matching TypeId
                            Guid? mappedLimitId = circuitLimits?.FirstOrDefault(l => l.TypeId == m.TypeId)?.LimitId;

                            // The mapped DeviceTypeId is only used when it exists on the copies' drawings.
                            Guid? mappedDeviceTypeId = null;
                            // A DeviceTypeId is kept only when the map has an entry for this copy
                            // and that entry exists on a target drawing. Otherwise the new member
                            // gets a null type.
                            if (m.DeviceTypeId != null
                                && deviceTypeIdMap.TryGetValue(
                                    (dest.DrawingId, dest.EntityHandle, m.DeviceTypeId.Value), out var mappedType)
                                && validDeviceTypeIds.Contains(mappedType))
                            {
                                mappedDeviceTypeId = mappedType;
                            }

                            membersToInsert.Add(new CircuitDevice
                            {
                                CircuitDeviceId = Guid.NewGuid(),
                                CircuitId = circuit.CircuitId,
                                DrawingId = dest.DrawingId,
                                EntityHandle = dest.EntityHandle,
                                DeviceId = dest.DeviceId,
                                DeviceTypeId = mappedDeviceTypeId,
                                TypeId = m.TypeId,
                                LimitId = mappedLimitId,
                                Sequence = nextSeq,
                                MasterSequence = nextSeq,
                                IsOrigin = false,
                                IsEol = false,
                                OverideAddress = false,
                                OverrideLength = false,
                                PrevLength = 0,
                                BranchNo = null,
                                BranchCircuitDeviceId = null,
                            });
                            membersMirrored++;
                            nextSeq++;
                        }
                    }

                    nextMemberSeqByCircuit[circuit.CircuitId] = nextSeq;
                }
            }

            // All second-pass rows are inserted in one save, after every sequence number has been
            // assigned.
            if (membersToInsert.Any())
            {
                dc.CircuitDevices.AddRange(membersToInsert);
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Mirror a single source circuit for a target copy: materialize a brand-new circuit
        /// row (fresh guid, source circuit's settings), stamp it with the copy's drawing
        /// identity, and clone the source circuit's CircuitLimit rows and the member
        /// CircuitDevice rows of the group's devices onto it, repointing each member at the copy.
        ///
        /// Returns false (skipping this copy) when the source circuit's assembly configuration
        /// has no equivalent for the copy, so the cloned circuit never carries a
        /// dangling AssemblyConfigurationId.
        /// </summary>
        private static bool MirrorCircuit(WorkingDbModel dc,
            Circuit sourceCircuit,
            CopyDest originDest,
            Dictionary<(Guid SourceDrawingId, string SourceHandle), CopyDest> group,
            List<CircuitDevice> copiedSourceMemberships,
            Dictionary<Guid, List<CircuitLimit>> limitsByCircuit,
            Dictionary<(Guid SourceDrawingId, string SourceHandle, Guid OriginalDeviceId), Guid> deviceTypeIdMap,
            Dictionary<(Guid SourceDrawingId, string SourceHandle, Guid OriginalDeviceId), Guid> assemblyConfigIdMap,
            HashSet<Guid> validDeviceTypeIds,
            ref int mirroredMembers)
        {
            Guid? mappedAssemblyConfigurationId = null;
            if (sourceCircuit.AssemblyConfigurationId != null)
            {
                // The map is keyed by the copy's location and the source configuration id. A miss
                // means no configuration was copied for this copy.
                if (!assemblyConfigIdMap.TryGetValue(
                    (originDest.DrawingId, originDest.EntityHandle, sourceCircuit.AssemblyConfigurationId.Value),
                    out var mappedConfig))
                {
                    // Skip mirroring rather than persist a dangling reference.
                    Log.Warning(
                        "CopyDeviceConnections: skipping mirror of assembly circuit {CircuitId} — source assembly config not copied.",
                        sourceCircuit.CircuitId);
                    // Returning false here means nothing has been added or saved for this copy, so
                    // the caller does not count it.
                    return false;
                }
                mappedAssemblyConfigurationId = mappedConfig;
            }

            // Materialize a brand-new circuit for THIS copy rather than reusing the source
            // circuit's identity.
            var newCircuitId = Guid.NewGuid();
            var newCircuit = new Circuit
            {
                CircuitId = newCircuitId,
                CircuitName = sourceCircuit.CircuitName,
                CircuitLabel = sourceCircuit.CircuitLabel,
                CableId = sourceCircuit.CableId,
                CircuitLimit = sourceCircuit.CircuitLimit,
                ClassId = sourceCircuit.ClassId,
                CurrentLimit = sourceCircuit.CurrentLimit,
                Voltage = sourceCircuit.Voltage,
                Watts = sourceCircuit.Watts,
                GenerateCircuitReport = sourceCircuit.GenerateCircuitReport,
                Panel = sourceCircuit.Panel,
                Building = sourceCircuit.Building,
                ReportOrder = sourceCircuit.ReportOrder,
                IncludeInDeviceScheduleReport = sourceCircuit.IncludeInDeviceScheduleReport,
                IncludeInDecibelLossReport = sourceCircuit.IncludeInDecibelLossReport,
                TTapWirefill = sourceCircuit.TTapWirefill,
                MaxCircuitLength = sourceCircuit.MaxCircuitLength,
                MinVoltage = sourceCircuit.MinVoltage,
                CurrentThreshhold = sourceCircuit.CurrentThreshhold,
                WattThreshhold = sourceCircuit.WattThreshhold,
                LockAddresses = sourceCircuit.LockAddresses,
                ShowEOL = sourceCircuit.ShowEOL,
                EOLValueString = sourceCircuit.EOLValueString,
                CircuitTemplateId = sourceCircuit.CircuitTemplateId,
                DrawingId = originDest.DrawingId,
                EntityHandle = originDest.EntityHandle,
                AssemblyConfigurationId = mappedAssemblyConfigurationId,
                ClassGuid = sourceCircuit.ClassGuid,
                IsHidden = sourceCircuit.IsHidden,
                IsLocked = sourceCircuit.IsLocked,
                UseSubPointAddressing = sourceCircuit.UseSubPointAddressing,
                DefaultLayer = sourceCircuit.DefaultLayer,
                DefaultColorIndex = sourceCircuit.DefaultColorIndex,
                UsePowerLimitedCurrent = sourceCircuit.UsePowerLimitedCurrent,
                PowerLimitedCurrent = sourceCircuit.PowerLimitedCurrent,
                PowerLimitedStandbyCurrent = sourceCircuit.PowerLimitedStandbyCurrent,
                UsePowerLimitedStandbyCurrent = sourceCircuit.UsePowerLimitedStandbyCurrent,
            };
            // Persist this circuit on its own BEFORE cloning its limits and memberships, so the
            // child rows are only ever committed after their parent exists.
            dc.Circuits.Add(newCircuit);
            // The parent circuit is saved first, so the limit and member rows that reference its
            // id are inserted only after the circuit row exists.
            dc.SaveChanges();

            // Clone the source circuit's limits onto the new circuit, each with a fresh LimitId.
            var mappedLimitIdBySourceLimitId = new Dictionary<Guid, Guid>();
            if (limitsByCircuit.TryGetValue(sourceCircuit.CircuitId, out var sourceLimits))
            {
                foreach (var sl in sourceLimits)
                {
                    var mappedLimitId = Guid.NewGuid();
                    // The mapping from old limit id to new limit id lets the cloned members below
                    // repoint their LimitId onto this circuit's limits rather than the source's.
                    mappedLimitIdBySourceLimitId[sl.LimitId] = mappedLimitId;
                    dc.CircuitLimits.Add(new CircuitLimit
                    {
                        LimitId = mappedLimitId,
                        CircuitId = newCircuitId,
                        TypeId = sl.TypeId,
                        QuantityLimit = sl.QuantityLimit,
                        QuantityThreshhold = sl.QuantityThreshhold,
                        LimitTemplateId = sl.LimitTemplateId,
                        AddressStartOverride = sl.AddressStartOverride,
                        IsHidden = sl.IsHidden,
                        IsLocked = sl.IsLocked,
                    });
                }
                dc.SaveChanges();
            }

            var srcMembersOfCircuit = copiedSourceMemberships
                .Where(cd => cd.CircuitId == sourceCircuit.CircuitId).ToList();

            // Pre-allocate the new member ids so branch parents can be remapped directly.
            var preAllocatedByOldMemberId = new Dictionary<Guid, Guid>();
            foreach (var m in srcMembersOfCircuit)
            {
                if (!group.ContainsKey((m.DrawingId, m.EntityHandle))) continue;
                preAllocatedByOldMemberId[m.CircuitDeviceId] = Guid.NewGuid();
            }

            foreach (var m in srcMembersOfCircuit)
            {
                // Only members whose device is part of this copy group are cloned. Members on
                // other devices stay on the source circuit alone.
                if (!group.TryGetValue((m.DrawingId, m.EntityHandle), out var dest)) continue;

                // Map the DeviceTypeId to the copy; a miss, or an id that does not exist on the
                // copies' drawings, falls through to null.
                Guid? mappedDeviceTypeId = null;
                if (m.DeviceTypeId != null
                    && deviceTypeIdMap.TryGetValue(
                        (dest.DrawingId, dest.EntityHandle, m.DeviceTypeId.Value),
                        out var mappedType)
                    && validDeviceTypeIds.Contains(mappedType))
                {
                    mappedDeviceTypeId = mappedType;
                }

                // Remap the member's LimitId onto the limit cloned for the new circuit.
                Guid? mappedLimitId = null;
                // A source LimitId that is not among this circuit's limits becomes null rather
                // than pointing at a limit of a different circuit.
                if (m.LimitId != null
                    && mappedLimitIdBySourceLimitId.TryGetValue(m.LimitId.Value, out var mappedLimit))
                {
                    mappedLimitId = mappedLimit;
                }

                dc.CircuitDevices.Add(new CircuitDevice
                {
                    CircuitDeviceId = preAllocatedByOldMemberId[m.CircuitDeviceId],
                    CircuitId = newCircuitId,
                    DrawingId = dest.DrawingId,
                    EntityHandle = dest.EntityHandle,
                    DeviceId = dest.DeviceId,
                    DeviceTypeId = mappedDeviceTypeId,
                    TypeId = m.TypeId,
                    LimitId = mappedLimitId,
                    Sequence = m.Sequence,
                    MasterSequence = m.MasterSequence,
                    IsOrigin = m.IsOrigin,
                    IsEol = m.IsEol,
                    OverideAddress = m.OverideAddress,
                    OverrideLength = m.OverrideLength,
                    PrevLength = m.PrevLength,
                    Address = m.Address,
                    BranchNo = m.BranchNo,
                    BranchCircuitDeviceId = m.BranchCircuitDeviceId == null ? null
                        : (preAllocatedByOldMemberId.TryGetValue(
                              m.BranchCircuitDeviceId.Value, out var mappedParentId)
                            ? mappedParentId
                            : (Guid?)null),
                });
                mirroredMembers++;
            }
            dc.SaveChanges();

            return true;
        }
    }
}
