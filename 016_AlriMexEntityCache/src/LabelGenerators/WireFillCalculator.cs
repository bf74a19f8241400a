namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.Core;
using global::jalnenex.workingdb;
using Microsoft.Extensions.Logging;

/// <summary>
/// Calculates wire fill percentages for conduits based on the cables that pass through them.
/// </summary>
public class WireFillCalculator : IWireFillCalculator
{
    private readonly ProjectCache _cache;
    private readonly ILogger<WireFillCalculator>? _logger;

    public WireFillCalculator(ProjectCache cache, ILogger<WireFillCalculator>? logger = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger;
    }

    /// <summary>
    /// Calculate wire fill data for a conduit given its SegmentId.
    /// </summary>
    public WireFillResult CalculateWireFill(Guid segmentId)
    {
        var segment = _cache.Segments.Get(segmentId);
        if (segment == null)
        {
            _logger?.LogWarning("[WireFill] Segment {SegmentId} not found in cache", segmentId);
            // A missing segment gives an all-zero result with an empty CableIdQty, the same shape
            // as a failed calculation.
            return new WireFillResult();
        }

        // The result is cached on the segment under the "WireFill" key, so changes to circuits,
        // cables or conduits show only after InvalidateSegment or InvalidateAll clears that key.
        return segment.GetOrCompute("WireFill", () => CalculateWireFillInternal(segment.Entity));
    }

    /// <summary>
    /// Invalidate the cached wire fill result for a conduit.
    /// </summary>
    public void InvalidateSegment(Guid segmentId)
    {
        _cache.Segments.Get(segmentId)?.InvalidateCache("WireFill");
    }

    /// <summary>
    /// Invalidate all cached wire fill results.
    /// </summary>
    public void InvalidateAll()
    {
        foreach (var segment in _cache.Segments.GetAll())
        {
            segment.InvalidateCache("WireFill");
        }
    }

    private WireFillResult CalculateWireFillInternal(SegmentTable segment)
    {
        // CableIdQty starts empty so each early return gives an empty string and zero areas.
        var result = new WireFillResult { CableIdQty = string.Empty };

        try
        {
            // Step 1: Get all previous segments that reference this conduit
            var previousSegments = _cache.PreviousSegments.GetAll()
                .Where(e => e.Entity.SegmentId == segment.SegmentId)
                .Select(e => e.Entity)
                .ToList();

            if (!previousSegments.Any())
                return result;

            // Step 2: Collect all Cable IDs from the circuits
            var cableIds = new List<Guid>();

            // Process circuits from previous segments
            foreach (var prevSeg in previousSegments.Where(ps => ps.CircuitDeviceId.HasValue))
            {
                // A previous segment may carry both a CircuitDeviceId and a CircuitId; it is then
                // visited by both loops, and its cable can be counted twice.
                var circuitDevice = _cache.CircuitDevices.Get(prevSeg.CircuitDeviceId!.Value)?.Entity;
                if (circuitDevice != null)
                {
                    // Check if the circuit device's entity is valid (not erased or missing)
                    var entity = _cache.Entities.Get((circuitDevice.DrawingId, circuitDevice.EntityHandle))?.Entity;
                    // A device whose drawing entity is absent from the cache is not skipped,
                    // because both checks are false when entity is null.
                    if (entity?.IsErased == true || entity?.IsMissing == true)
                    {
                        continue; // Skip this segment if entity is erased or missing
                    }

                    var circuit = _cache.Circuits.Get(circuitDevice.CircuitId)?.Entity;
                    if (circuit?.CableId.HasValue == true)
                    {
                        // Each reference adds one entry, so the same cable reached through several
                        // segments is counted once per reference.
                        cableIds.Add(circuit.CableId.Value);
                    }
                }
            }

            // Also process direct circuit references
            foreach (var prevSeg in previousSegments.Where(ps => ps.CircuitId.HasValue))
            {
                var circuit = _cache.Circuits.Get(prevSeg.CircuitId!.Value)?.Entity;
                if (circuit?.CableId.HasValue == true)
                {
                    cableIds.Add(circuit.CableId.Value);
                }
            }

            // Step 3: Group by CableId and count occurrences
            var cableGroups = cableIds
                .GroupBy(id => id)
                .Select(g => new { CableId = g.Key, Qty = g.Count() })
                .OrderBy(g => g.CableId) // Sort by CableId ascending
                .ToList();

            if (!cableGroups.Any())
                return result;

            // Step 4: Build CableIdQty string
            result.CableIdQty = string.Join(string.Empty, cableGroups.Select(g => $"{g.Qty}_{g.CableId}_"));

            // Step 5: Build CableSum - calculate total conductors and cable area
            decimal totalConductors = 0;
            decimal totalCableArea = 0;

            foreach (var group in cableGroups)
            {
                var cable = _cache.Cables.Get(group.CableId)?.Entity;
                // A cable ID missing from the cache still appears in CableIdQty but adds nothing
                // to the conductor count or area.
                if (cable != null)
                {
                    var conductorCount = cable.Conductors ?? 0;
                    totalConductors += conductorCount * group.Qty;

                    // Calculate cable area: 3.14159 * NominalOD² * Conductors / 4
                    var nominalOD = (double)cable.NominalOD.GetValueOrDefault();
                    // Area is pi times the squared diameter over four, multiplied by the conductor
                    // count; an OD of 0.5 with 3 conductors gives about 0.589. A missing OD or
                    // conductor count makes the area zero.
                    var cableArea = Math.PI * Math.Pow(nominalOD, 2) * conductorCount / 4.0;
                    // A double that is NaN, infinite or out of range for decimal throws here, and
                    // the catch then returns an empty result.
                    totalCableArea += (decimal)cableArea * group.Qty;
                }
            }

            result.ConductorCount = totalConductors;
            result.RequiredCableArea = totalCableArea;

            // Step 6: Calculate available conduit area
            if (segment.ConduitId.HasValue)
            {
                var conduit = _cache.Conduits.Get(segment.ConduitId.Value)?.Entity;
                if (conduit != null)
                {
                    result.AllowedCableArea = (decimal)(conduit.DynTotalArea ?? 0);
                    // Allowed and total area both come from DynTotalArea, so they are always
                    // equal.
                    result.TotalCableArea = (decimal)(conduit.DynTotalArea ?? 0);

                    // A zero or missing conduit area leaves the percentage at 0 rather than
                    // dividing by zero.
                    if (result.TotalCableArea > 0)
                    {
                        // For example, a required area of 0.589 in a conduit area of 2.0 gives
                        // 29.45 percent.
                        result.ConduitFillPercentage = (result.RequiredCableArea / result.TotalCableArea) * 100;
                    }
                }
            }

        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[WireFill] Error calculating for segment {SegmentId}", segment.SegmentId);
            // Any failure discards partial totals and returns an all-zero result instead of
            // throwing.
            return new WireFillResult();
        }

        return result;
    }
}

/// <summary>
/// Result of wire fill calculation for a conduit.
/// </summary>
public class WireFillResult
{
    public decimal ConductorCount { get; set; }
    public decimal RequiredCableArea { get; set; }
    public decimal AllowedCableArea { get; set; }
    public decimal TotalCableArea { get; set; }
    public decimal ConduitFillPercentage { get; set; }
    public string CableIdQty { get; set; } = string.Empty;
}
