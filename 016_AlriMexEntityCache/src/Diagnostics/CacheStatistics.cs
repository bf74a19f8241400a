namespace AlriMex.EntityCache.Diagnostics;

/// <summary>
/// Statistics for the entity cache system
/// </summary>
public class CacheStatistics
{
    /// <summary>
    /// Total number of entities in cache
    /// </summary>
    public int TotalEntities { get; set; }

    /// <summary>
    /// Number of entities marked as dirty
    /// </summary>
    public int DirtyEntities { get; set; }

    /// <summary>
    /// Number of clean entities
    /// </summary>
    public int CleanEntities => TotalEntities - DirtyEntities;

    /// <summary>
    /// Number of cache hits
    /// </summary>
    public long CacheHits { get; set; }

    /// <summary>
    /// Number of cache misses
    /// </summary>
    public long CacheMisses { get; set; }

    /// <summary>
    /// Cache hit rate percentage
    /// </summary>
    public double HitRate => CacheHits + CacheMisses > 0
        ? (double)CacheHits / (CacheHits + CacheMisses) * 100
        : 0;

    /// <summary>
    /// Approximate memory usage in bytes
    /// </summary>
    public long ApproximateMemoryUsageBytes { get; set; }

    /// <summary>
    /// Approximate memory usage in megabytes
    /// </summary>
    public double ApproximateMemoryUsageMB => ApproximateMemoryUsageBytes / (1024.0 * 1024.0);

    /// <summary>
    /// When the cache was initialized
    /// </summary>
    public DateTime InitializationTime { get; set; }

    /// <summary>
    /// How long the cache has been running
    /// </summary>
    public TimeSpan Uptime => DateTime.UtcNow - InitializationTime;

    /// <summary>
    /// Number of times cache was marked dirty
    /// </summary>
    public long DirtyMarkCount { get; set; }

    /// <summary>
    /// Per-entity-type statistics
    /// </summary>
    public Dictionary<string, EntityTypeStatistics> EntityTypeStats { get; set; } = new();

    /// <summary>
    /// Uptime is measured against DateTime.UtcNow, so InitializationTime must be set in UTC or the
    /// reported uptime is shifted by the local offset.
    /// </summary>
    public override string ToString()
    {
        // HitRate and memory are formatted with two decimals, for example 3 hits and 1 miss prints
        // "75.00%" and 1572864 bytes prints "1.50 MB".
        return $"Cache Statistics:\n" +
               $"  Total Entities: {TotalEntities}\n" +
               $"  Dirty Entities: {DirtyEntities}\n" +
               $"  Clean Entities: {CleanEntities}\n" +
               $"  Hit Rate: {HitRate:F2}% ({CacheHits} hits, {CacheMisses} misses)\n" +
               $"  Memory Usage: {ApproximateMemoryUsageMB:F2} MB\n" +
               $"  Uptime: {Uptime}\n" +
               $"  Dirty Mark Count: {DirtyMarkCount}";
    }
}
