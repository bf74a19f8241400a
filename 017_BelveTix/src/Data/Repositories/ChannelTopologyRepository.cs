using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using jalnenex.workingdb;
using BelveTix.DesignAssistant.Topology;

namespace BelveTix.Data.Repositories;

/// <summary>
/// Builds a CircuitGuid -> ChannelTopology map from a Working Drawing (DWG) database: one node per
/// powered device, together with the circuit's limits, caps and cable resistance.
///
/// This is the one place in the DWG pane that reads circuit topology off the drawing; everything
/// downstream works off the typed <see cref="ChannelTopology"/>.
///
/// LengthFromPrevious is injectable; when it is not set a placeholder returning 0 ft is used.
/// </summary>
public sealed class ChannelTopologyRepository : IChannelTopologyRepository
{
    public Func<Guid, double> LengthFromPrevious { get; init; }

    // Device EntityHandle is handle-unique only inside its drawing. Topology lookups must use the
    // same composite mirror key as existing rows, never the bare handle.
    private static string EntityKey(Guid? drawingId, string entityHandle) =>
        $"{drawingId}::{entityHandle}";

    /// <summary>
    /// True when the drawing's authored length units are metric.
    /// </summary>
    public static bool LengthsInMeters(int? units) => units is 4 or 5 or 6;

    public IReadOnlyDictionary<Guid, ChannelTopology> GetChannels(WorkingDbModel db, CancellationToken cancellationToken = default)
    {
        var typeById = db.LimitTypes.ToList().ToDictionary(t => t.TypeId);

        var caps = db.CircuitTemplates
            .Where(t => t.ChannelCaps != null || t.MaxBranchLength != null)
            .Select(t => new { t.CircuitTemplateId, t.ChannelCaps, t.MaxBranchLength })
            .ToList()
            .ToDictionary(
                t => t.CircuitTemplateId,
                t => (t.ChannelCaps, t.MaxBranchLength));

        // The early return happens only when no limit type has a positive isolator spacing,
        // repeater count or comms unit load and no template has caps or a branch length. In that
        // case the result is empty.
        if (typeById.Values.All(t => t.MaxDevicesBetweenIsolators is null or <= 0 &&
                               t.MaxRepeatersInSeries is null or <= 0 &&
                               t.CommsUnitLoadAmps is null or <= 0) &&
            caps.Count == 0)
        {
            return new Dictionary<Guid, ChannelTopology>();
        }

        cancellationToken.ThrowIfCancellationRequested();

        var circuits = db.Circuits.ToList();

        // All circuits are walked, not just layout-valid ones: the instrument has to see
        // the topology that fails as well as the topology that passes.
        var deviceGroups = db.CircuitDevices.ToList().GroupBy(cd => cd.CircuitId).ToDictionary(g => g.Key, g => g.ToList());

        var limitsByCircuit = db.CircuitLimits.Where(cl => cl.TypeId != null)
            .ToList()
            .GroupBy(cl => cl.CircuitId)
            .ToDictionary(g => g.Key, g => g.Select(cl => cl.TypeId!.Value).ToList());

        var deviceTables = db.DeviceTables
            .Select(d => new
            {
                d.DeviceId,
                d.UnitLoads,
                d.ChannelRole,
                d.PartNo,
            })
            .ToList()
            .ToDictionary(d => d.DeviceId);

        // AWG resistance per thousand feet -- the instrument's only path from a conductor entity to ohms.
        var cableOhmsPerKft = db.Cables
            .Select(cb => new { cb.CableId, cb.ResistanceMft })
            .ToList()
            .ToDictionary(cb => cb.CableId, cb => (double)cb.ResistanceMft);

        // Limit types that carry an active comms unit load.
        var singleLoadTypes = typeById.Values
            .Where(t => t.CommsUnitLoadAmps is > 0)
            .Select(t => t.TypeId)
            .ToHashSet();

        // Keys are built with EntityKey so that handles from different drawings cannot collide.
        // Types are filtered after ToList because the HashSet lookup runs in memory.
        var singleLoadKeys = db.DeviceTypes
            .Where(t => t.TypeId != null)
            .Select(t => new { t.DrawingId, t.EntityHandle, t.TypeId })
            .ToList()
            .Where(t => singleLoadTypes.Contains(t.TypeId!.Value))
            .Select(t => EntityKey(t.DrawingId, t.EntityHandle))
            .ToHashSet();

        // Unit codes 4, 5 and 6 count as metric. A missing Options row or a null Units value gives
        // feet.
        var metric = LengthsInMeters(db.Options.FirstOrDefault()?.Units);
        // When no length source is injected, every segment length from the previous device is 0
        // ft.
        var lengthFromPrevious = LengthFromPrevious ?? (_ => 0.0);

        var channels = new Dictionary<Guid, ChannelTopology>();

        foreach (var circuit in circuits)
        {
            // Cancellation is checked once per circuit, so a large drawing can be abandoned
            // between circuits.
            cancellationToken.ThrowIfCancellationRequested();

            // The channel limits are those of the first of the circuit's limit types that sets one.
            var limits = limitsByCircuit.GetValueOrDefault(circuit.CircuitId)?.Select(id => typeById.GetValueOrDefault(id))
                .FirstOrDefault(t => t is { MaxDevicesBetweenIsolators: > 0 } or { MaxRepeatersInSeries: > 0 } or { CommsUnitLoadAmps: > 0 });
            Guid? templateId = circuit.CircuitTemplateId;
            var circuitCaps = templateId is { } tid ? caps.GetValueOrDefault(tid) : (ChannelCaps: null, MaxBranchLength: null);

            // A circuit is skipped when it has neither limits nor any template caps. It is also
            // skipped when it has no devices, so it gets no entry in the result.
            if (limits is null && circuitCaps is { ChannelCaps: null, MaxBranchLength: null }) continue;
            if (!deviceGroups.TryGetValue(circuit.CircuitId, out var all)) continue;

            // The origin is the first powered device in stored order, not in sequence order. With
            // no powered device, the origin key is empty and the role is null.
            var representative = all.FirstOrDefault(cd => cd.InPowerLoop == true);
            var powered = all.Where(cd => cd.InPowerLoop == true).ToList();
            var nodes = BuildNodes(powered, info: GetNodeInfo);

            var childCircuitIds = limitsByCircuit.GetValueOrDefault(circuit.CircuitId) ?? [];

            ChannelTopology channel = new()
            {
                CircuitId = circuit.CircuitId,

                CircuitName = circuit.CircuitName ?? string.Empty,
                PanelName = circuit.DynPanel ?? string.Empty,

                OriginEntityKey = representative is null ? string.Empty : EntityKey(representative.DrawingId, representative.EntityHandle),
                OriginRole = representative is null ? null : deviceTables.GetValueOrDefault(representative.DeviceId)?.ChannelRole,

                Nodes = nodes,

                OhmsPerKft = circuit.CableId is { } cid ? cableOhmsPerKft.GetValueOrDefault(cid) : 0.0,

                MaxBranchLengthFeet = circuitCaps.MaxBranchLength,
                ChannelCaps = circuitCaps.ChannelCaps,

                MaxDevicesBetweenIsolators = limits?.MaxDevicesBetweenIsolators,
                MaxRepeatersInSeries = limits?.MaxRepeatersInSeries,

                CommsUnitLoadAmps = limits?.CommsUnitLoadAmps,
                CommsSourceOhms = limits?.CommsSourceOhms,
                CommsActiveAmps = limits?.CommsActiveAmps,
                CommsDropLimits = limits?.CommsDropLimits,

                ChildCircuitIds = childCircuitIds,
            };

            channels[circuit.CircuitId] = channel;
        }

        return channels;

        (double LengthFeet, int UnitLoads, string PartNo, bool Isolator, string NodeId) GetNodeInfo(CircuitDevice cd)
        {
            var deviceTable = deviceTables.GetValueOrDefault(cd.DeviceId);

            return (
                lengthFromPrevious(cd.CircuitDeviceId),
                deviceTable?.UnitLoads ?? 0,
                deviceTable?.PartNo ?? string.Empty,
                singleLoadKeys.Contains(EntityKey(cd.DrawingId, cd.EntityHandle)),
                $"{cd.DrawingId}:{cd.EntityHandle}:{cd.CircuitDeviceId}");
        }
    }

    /// <summary>
    /// Path-decomposition build of a circuit's branch tree. The visible devices are first walked in sequence
    /// order as a path, each one a child of the running tail; a device whose identity is already placed
    /// becomes a SplitterNode pointing at its first placement. Devices with a mirror parent are then grouped
    /// by that parent and placed, in sequence order, as a branch under it by a fixed-point sweep: groups whose
    /// parent is not yet placed are deferred, and when no group is ready the first remaining one is placed
    /// under the root.
    /// Held as a pure static seam so the segmentation algorithm is unit-testable without a WorkingDbModel.
    /// </summary>
    public static List<TopologyNode> BuildNodes(
        IReadOnlyList<CircuitDevice> cds,
        Func<CircuitDevice, (double LengthFeet, int UnitLoads, string PartNo, bool Isolator, string NodeId)> info)
    {
        List<TopologyNode> nodes = [];
        Dictionary<Guid, int> firstPlacement = [];

        var tail = -1;
        foreach (var cd in cds.Where(cd => cd.DeviceType is null || cd.DeviceType.IsHidden != true).OrderBy(cd => cd.Sequence))
        {
            PlaceDevice(cd, tail);
            // The tail is always the newest node, so the visible devices form one path in sequence
            // order, with the first device at parent -1.
            tail = nodes.Count - 1;
        }

        var unresolved = cds
            .Where(cd =>
                cd.DeviceType?.IsHidden != true &&
                CircuitDevicesRepository.MirrorParentKey(cd) is not null)
            .GroupBy(cd => CircuitDevicesRepository.MirrorParentKey(cd)!.Value)
            .Select(g => (ParentKey: g.Key.Item1, Devices: g.OrderBy(cd => cd.Sequence).ToList()))
            .ToList();

        while (unresolved.Count > 0)
        {
            // Groups are placed only once their parent identity has a node. A group placed here
            // can make another group ready on the next pass.
            var ready = unresolved.Where(group => firstPlacement.ContainsKey(group.ParentKey)).ToList();
            if (ready.Count == 0)
            {
                // When no group's parent has been placed, the first remaining group goes under the
                // root (parent index -1), so the loop always removes at least one group per pass
                // and ends.
                ready = unresolved.Take(1).ToList();
            }

            foreach (var group in ready)
            {
                // Ready groups attach to their parent's first placement; a group taken by the
                // fallback has no placement, so it starts at the root.
                var parentIndex = firstPlacement.TryGetValue(group.ParentKey, out var deepest)
                    ? deepest
                    : -1;

                foreach (var cd in group.Devices)
                {
                    PlaceDevice(cd, parentIndex);
                    // Each device in a group hangs under the one before it, so a branch forms a
                    // chain under its mirror parent rather than a fan.
                    parentIndex = nodes.Count - 1;
                }

                unresolved.Remove(group);
            }
        }

        return nodes;

        void PlaceDevice(CircuitDevice cd, int parentIndex)
        {
            var (length, unitLoads, part, isolator, nodeId) = info(cd);
            var identity = CircuitDevicesRepository.Identity(cd.DrawingId, cd.EntityHandle);
            // A device whose identity is already placed becomes a SplitterNode that refers back to
            // that first node instead of adding a second powered node.
            var index = firstPlacement.TryGetValue(identity, out var first) ? first : -1;

            nodes.Add(index < 0
                ? new FireChannelNode(parentIndex, length, unitLoads, part, isolator, nodeId)
                : new SplitterNode(index, cd.DrawingId, cd.EntityHandle));

            // TryAdd keeps the earliest index for an identity, so every later SplitterNode points
            // at the first placement and never at another splitter.
            firstPlacement.TryAdd(identity, nodes.Count - 1);
        }
    }
}
