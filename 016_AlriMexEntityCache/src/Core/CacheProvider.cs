namespace AlriMex.EntityCache.Core;

using jalnenex.workingdb;
using AlriMex.EntityCache.Diagnostics;
using Microsoft.EntityFrameworkCore;

#region Interfaces

/// <summary>
/// Provides entity caching for working database entities.
/// </summary>
public interface ICacheProvider : IDisposable
{
    /// <summary>
    /// Initializes the cache by loading all entities from the database.
    /// Must be called once before using the cache.
    /// </summary>
    /// <param name="dbContext">The working database context to load entities from</param>
    /// <param name="cancellationToken">Optional cancellation token</param>
    Task InitializeAsync(DbContext dbContext, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the cache for a specific entity type.
    /// </summary>
    /// <typeparam name="TEntity">The entity type</typeparam>
    /// <typeparam name="TKey">The key type</typeparam>
    /// <returns>The entity cache</returns>
    IEntityCache<TEntity, TKey> GetCache<TEntity, TKey>() where TEntity : class;

    /// <summary>
    /// Gets all dirty entities across all caches.
    /// Used by SynchronizeCache() to know which entities to persist.
    /// </summary>
    IEnumerable<(Type EntityType, object Entity)> GetAllDirty();

    /// <summary>
    /// Clears dirty flags across all caches after synchronization.
    /// </summary>
    void ClearDirtyFlags();

    /// <summary>
    /// Validates cache integrity and returns any issues found.
    /// </summary>
    CacheValidationResult Validate();

    /// <summary>
    /// Gets cache statistics (count, hits, misses, etc).
    /// </summary>
    CacheStatistics GetStatistics();

    /// <summary>
    /// Gets whether the cache has been initialized.
    /// </summary>
    bool IsInitialized { get; }
}

/// <summary>
/// A cache for a specific entity type.
/// </summary>
public interface IEntityCache<TEntity, TKey> where TEntity : class
{
    /// <summary>
    /// Gets an entity by its key, returning a wrapper with metadata.
    /// </summary>
    CachedEntity<TEntity> Get(TKey key);

    /// <summary>
    /// Tries to get an entity by its key.
    /// </summary>
    bool TryGet(TKey key, out CachedEntity<TEntity> cachedEntity);

    /// <summary>
    /// Adds a new entity to the cache.
    /// </summary>
    void Add(TKey key, TEntity entity);

    /// <summary>
    /// Updates an entity in the cache within a dirty scope.
    /// The entity is marked dirty only if the action completes successfully.
    /// </summary>
    void Update(TKey key, Action<TEntity> updateAction, string reason);

    /// <summary>
    /// Removes an entity from the cache.
    /// </summary>
    bool Remove(TKey key);

    /// <summary>
    /// Manually marks an entity as dirty (escape hatch).
    /// </summary>
    void MarkDirty(TKey key, string reason);

    /// <summary>
    /// Gets all dirty entities.
    /// </summary>
    IEnumerable<CachedEntity<TEntity>> GetDirty();

    /// <summary>
    /// Gets all entities in the cache.
    /// </summary>
    IEnumerable<CachedEntity<TEntity>> GetAll();

    /// <summary>
    /// Gets all keys in the cache.
    /// </summary>
    IEnumerable<TKey> GetKeys();

    /// <summary>
    /// Clears dirty flags after an external save.
    /// </summary>
    void ClearDirtyFlags();

    /// <summary>
    /// Gets the count of entities in the cache.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Checks if an entity exists in the cache.
    /// </summary>
    bool ContainsKey(TKey key);
}
#endregion
