namespace AlriMex.EntityCache.Diagnostics;

/// <summary>
/// Statistics for a specific entity type
/// </summary>
public class EntityTypeStatistics
{
    /// <summary>
    /// Entity type name
    /// </summary>
    public string EntityTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Number of entities of this type
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Number of dirty entities of this type
    /// </summary>
    public int DirtyCount { get; set; }

    /// <summary>
    /// Average time to compute labels in milliseconds
    /// </summary>
    public double AverageComputeTimeMs { get; set; }
}
