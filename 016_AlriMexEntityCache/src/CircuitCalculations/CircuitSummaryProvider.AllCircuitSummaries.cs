namespace AlriMex.EntityCache.CircuitCalculations;

using AlriMex.EntityCache.Core;
using System.Collections.Generic;

#region Public API

/// <summary>
/// Provides comprehensive summary of all circuits in the cache.
/// </summary>
public partial class CircuitSummaryProvider
{
    /// <summary>
    /// Gets summaries for all circuits in the cache.
    /// </summary>
    public IEnumerable<CircuitSummary> GetAllCircuitSummaries()
    {
        foreach (var circuit in cache.Circuits.GetAll())
        {
            // Lookup goes by id for each circuit, so summaries come out in the cache's GetAll
            // order. A null summary is dropped instead of being yielded.
            var summary = GetCircuitSummary(circuit.Entity.CircuitId);
            if (summary != null)
                yield return summary;
        }
    }
}
#endregion
