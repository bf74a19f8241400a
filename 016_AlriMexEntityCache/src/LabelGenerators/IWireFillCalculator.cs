namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Diagnostics;

#region Interfaces

/// <summary>
/// Calculator for wire fill percentage labels.
/// Formula: wireAmps / 80% * 100, rounded
/// </summary>
public interface IWireFillCalculator
{
    /// <summary>
    /// Calculates the wire fill percentage for a segment's conduit.
    /// </summary>
    /// <param name="segmentId">The segment ID</param>
    /// <returns>Fill result containing the calculated values</returns>
    WireFillResult CalculateWireFill(Guid segmentId);

    /// <summary>
    /// Invalidates cached fill calculation for a segment.
    /// </summary>
    void InvalidateSegment(Guid segmentId);

    /// <summary>
    /// Invalidates all cached fill calculations.
    /// </summary>
    void InvalidateAll();
}
#endregion
