using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines;

/// <summary>
/// Which runs a sync-created connection draw must replace, and the legs that
/// would replace them.
/// </summary>
public static class DrawReplacePlan
{
    /// <summary>
    /// Every protected run sharing a leg with the new connections,
    /// one per run: the run is the unit that is kept or replaced.
    /// </summary>
    public static List<ProtectedWire> Threatened(IEnumerable<Leg> newConnections, IEnumerable<ProtectedWire> wires)
    {
        var connected = new HashSet<Leg>(newConnections);
        // The first wire of each circuit that shares a leg stands for the whole circuit's run.
        return wires
            .Where(w => connected.Contains(w.Leg))
            .GroupBy(w => w.Circuit)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// Splits the threatened runs into legs the caller must replace and runs it
    /// keeps.
    /// </summary>
    public static (HashSet<Leg> Replace, HashSet<Guid> Keep) Resolve(IReadOnlyCollection<ProtectedWire> threatened, ICollection<Guid> keep)
    {
        // Only the representative leg of each replaced run is included, one per circuit.
        var replace = new HashSet<Leg>(threatened.Where(w => !keep.Contains(w.Circuit)).Select(w => w.Leg));
        // Only circuits both threatened and asked to keep appear here; keep entries with no
        // threatened run are dropped.
        var kept = threatened.Where(w => keep.Contains(w.Circuit)).Select(w => w.Circuit).ToHashSet();
        return (replace, kept);
    }

    /// <summary>
    /// Every leg a sync connect draw supplies: the user-routed segments and the
    /// segments drawn in place of erased wires.
    /// </summary>
    public static HashSet<Leg> ServedLegs(IEnumerable<SyncSegment> segments, ICollection<string> userRoutedHandles, ICollection<string> erasedHandles)
    {
        return segments
            .Where(s => s.UserCreated && (userRoutedHandles.Contains(s.Handle) || erasedHandles.Contains(s.Handle)))
            .Select(s => s.Leg)
            .ToHashSet();
    }
}
