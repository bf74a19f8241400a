namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.CircuitCalculations;
using AlriMex.EntityCache.Core;
using AlriMex.EntityCache.Diagnostics;

#region Interfaces

/// <summary>
/// Generator for conduit identifiers of segments.
/// </summary>
public interface IConduitIdGenerator
{
    /// <summary>
    /// Gets the conduit ID for a segment.
    /// </summary>
    /// <param name="segmentId">The segment ID</param>
    /// <returns>The conduit ID</returns>
    string GetConduitId(Guid segmentId);

    /// <summary>
    /// Invalidates all cached conduit IDs.
    /// </summary>
    void InvalidateAll();
}
#endregion
