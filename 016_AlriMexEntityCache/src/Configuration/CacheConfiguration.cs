namespace AlriMex.EntityCache.Configuration;

/// <summary>
/// Configuration options for the project entity cache system.
/// </summary>
public class CacheConfiguration
{
    /// <summary>
    /// Gets or sets whether to enable change tracking for entities.
    /// Default: true
    /// </summary>
    public bool EnableChangeTracking { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to enable dependency tracking.
    /// Default: true
    /// </summary>
    public bool EnableDependencyTracking { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to preload all entities during initialization.
    /// Default: true
    /// </summary>
    public bool PreloadAllEntities { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to enable performance monitoring.
    /// Default: false
    /// </summary>
    public bool EnablePerformanceMonitoring { get; set; } = false;

    /// <summary>
    /// Gets or sets the maximum cache size in MB.
    /// Default: 0
    /// </summary>
    public int MaxCacheSizeMB { get; set; }

    /// <summary>
    /// Gets or sets the cache expiration time.
    /// Default: null (entities don't expire)
    /// </summary>
    public TimeSpan? CacheExpiration { get; set; }

    /// <summary>
    /// Gets or sets the entity types to exclude from caching.
    /// </summary>
    public List<Type> ExcludedEntityTypes { get; set; } = new();

    /// <summary>
    /// Gets or sets whether to enable cache serialization for faster startup.
    /// Default: false
    /// </summary>
    public bool EnableCacheSerialization { get; set; } = false;

    /// <summary>
    /// Gets or sets the path for cache serialization.
    /// </summary>
    public string CacheSerializationPath { get; set; } = "cache.json";

    /// <summary>
    /// Gets or sets whether to include related entities in queries (eager loading).
    /// Default: true
    /// </summary>
    public bool IncludeRelatedEntities { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum depth for related entity loading.
    /// Default: 2
    /// </summary>
    public int MaxRelatedEntityDepth { get; set; } = 2;

    /// <summary>
    /// Gets or sets whether to validate entities on load.
    /// Default: false
    /// </summary>
    public bool ValidateOnInitialization { get; set; } = false;

    /// <summary>
    /// Gets or sets whether to enable logging.
    /// Default: false
    /// </summary>
    public bool EnableLogging { get; set; } = false;

    /// <summary>
    /// Gets or sets whether to skip address computation during cache initialization.
    /// Useful for testing scenarios or when addressing is not needed.
    /// Default: false
    /// </summary>
    public bool SkipAddressComputation { get; set; } = false;

    /// <summary>Gets or sets whether device address labels are cached. Default: true</summary>
    public bool EnableDeviceAddressCaching { get; set; } = true;

    /// <summary>Gets or sets whether wirepath labels are cached. Default: true</summary>
    public bool EnableWirePathCaching { get; set; } = true;

    /// <summary>Gets or sets whether related entities are loaded eagerly. Default: true</summary>
    public bool EnableEagerLoading { get; set; } = true;

    /// <summary>Gets or sets whether saved changes invalidate the cache. Default: true</summary>
    public bool EnableAutoCacheInvalidation { get; set; } = true;

    /// <summary>Gets or sets the eager-loading batch size. Default: 0</summary>
    public int EagerLoadingBatchSize { get; set; }

    /// <summary>Gets or sets the cache expiration in minutes. Default: 0</summary>
    public int CacheExpirationMinutes { get; set; }

    /// <summary>Gets or sets the maximum cache capacity. Default: 0</summary>
    public int MaxCacheCapacity { get; set; }
}
