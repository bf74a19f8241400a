using System.Collections.Concurrent;

namespace AlriMex.EntityCache.Core;

/// <summary>
/// Thread-safe in-memory implementation of <see cref="IEntityCache{TEntity, TKey}"/>.
/// Uses ConcurrentDictionary for thread-safety and lock-free reads.
/// </summary>
public class EntityCache<TEntity, TKey> : IEntityCache<TEntity, TKey>
    where TEntity : class
{
    private readonly ConcurrentDictionary<TKey, CachedEntity<TEntity>> _cache;
    private readonly object _updateLock = new object();

    /// <summary>
    /// Initializes a new instance of the <see cref="EntityCache{TEntity, TKey}"/> class.
    /// </summary>
    public EntityCache()
    {
        _cache = new ConcurrentDictionary<TKey, CachedEntity<TEntity>>();
    }

    /// <inheritdoc/>
    public CachedEntity<TEntity>? Get(TKey key)
    {
        _cache.TryGetValue(key, out var cachedEntity);
        return cachedEntity;
    }

    /// <inheritdoc/>
    public bool TryGet(TKey key, out CachedEntity<TEntity>? cachedEntity)
    {
        return _cache.TryGetValue(key, out cachedEntity);
    }

    /// <inheritdoc/>
    public void Add(TKey key, TEntity entity)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        // A new wrapper replaces any existing entry for the key, discarding its computed values
        // and dirty reasons.
        var cachedEntity = new CachedEntity<TEntity>
        {
            Entity = entity,
            IsDirty = true, // Mark as dirty so it gets computed on first access
            LastModified = DateTime.UtcNow,
            DirtyReasons = new HashSet<string>(),
            ComputedValues = new Dictionary<string, object>()
        };

        // Replaces any existing entry for the same key rather than throwing.
        _cache[key] = cachedEntity;
    }

    /// <inheritdoc/>
    public void Update(TKey key, Action<TEntity> updateAction, string reason)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));
        if (updateAction == null)
            throw new ArgumentNullException(nameof(updateAction));

        // A missing key is ignored, so the update action is never invoked for entities that are
        // not cached.
        if (_cache.TryGetValue(key, out var cachedEntity))
        {
            // A single lock shared by all keys serialises every update, so an update action must
            // not call Update on this cache from another thread and wait for it.
            lock (_updateLock)
            {
                updateAction(cachedEntity.Entity);
                cachedEntity.MarkDirty(reason);
            }
        }
    }

    /// <inheritdoc/>
    public bool Remove(TKey key)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        return _cache.TryRemove(key, out _);
    }

    /// <inheritdoc/>
    public void MarkDirty(TKey key, string reason)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        // Marking a key that is not cached does nothing.
        if (_cache.TryGetValue(key, out var cachedEntity))
        {
            cachedEntity.MarkDirty(reason);
        }
    }

    /// <inheritdoc/>
    public IEnumerable<CachedEntity<TEntity>> GetDirty()
    {
        // Lazily evaluated over a live view, so results reflect dirty flags at the time of
        // enumeration, not at the time of the call.
        return _cache.Values.Where(e => e.IsDirty);
    }

    /// <inheritdoc/>
    public IEnumerable<CachedEntity<TEntity>> GetAll()
    {
        return _cache.Values;
    }

    /// <inheritdoc/>
    public IEnumerable<TKey> GetKeys()
    {
        return _cache.Keys;
    }

    /// <inheritdoc/>
    public void ClearDirtyFlags()
    {
        // Clear dirty flags for all cached entities
        foreach (var cachedEntity in _cache.Values)
        {
            // Not atomic across entities: an entity marked dirty during this loop may be cleared
            // without being recomputed.
            cachedEntity.ClearDirtyFlag();
        }
    }

    /// <inheritdoc/>
    public int Count => _cache.Count;

    /// <summary>
    /// Checks if the cache contains a specific key.
    /// </summary>
    /// <param name="key">The key to check.</param>
    /// <returns>True if the cache contains the key; otherwise, false.</returns>
    public bool ContainsKey(TKey key)
    {
        if (key == null)
            throw new ArgumentNullException(nameof(key));

        return _cache.ContainsKey(key);
    }

    /// <summary>
    /// Clears all entities from the cache.
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
    }
}
