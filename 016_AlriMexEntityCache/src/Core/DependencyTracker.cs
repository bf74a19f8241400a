namespace AlriMex.EntityCache.Core;

/// <summary>
/// Tracks relationships between entities to determine what needs to be invalidated when an entity changes.
/// For example, when a Circuit's Panel changes, all Cables referencing that Circuit need to be invalidated.
/// </summary>
public class DependencyTracker
{
    /// <summary>
    /// Maps each source (type, key) to the set of dependents; the HashSet drops duplicate
    /// registrations of the same pair.
    /// </summary>
    private readonly Dictionary<(Type Type, object Key), HashSet<(Type Type, object Key)>> _dependencies;
    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="DependencyTracker"/> class.
    /// </summary>
    public DependencyTracker()
    {
        _dependencies = new Dictionary<(Type, object), HashSet<(Type, object)>>();
    }

    /// <summary>
    /// Registers a dependency relationship between two entities.
    /// When the source entity changes, the dependent entity should be invalidated.
    /// </summary>
    /// <param name="sourceType">The type of the source entity (the one being referenced).</param>
    /// <param name="sourceKey">The key of the source entity.</param>
    /// <param name="dependentType">The type of the dependent entity (the one referencing).</param>
    /// <param name="dependentKey">The key of the dependent entity.</param>
    public void RegisterDependency(Type sourceType, object sourceKey, Type dependentType, object dependentKey)
    {
        lock (_lock)
        {
            // Tuple equality relies on the key's Equals, so a boxed int 5 and a boxed long 5 are
            // treated as different keys.
            var sourcePair = (sourceType, sourceKey);
            
            // Creates the set on first registration, so later lookups can index the dictionary
            // directly.
            if (!_dependencies.ContainsKey(sourcePair))
            {
                _dependencies[sourcePair] = new HashSet<(Type, object)>();
            }

            _dependencies[sourcePair].Add((dependentType, dependentKey));
        }
    }

    /// <summary>
    /// Registers multiple dependency relationships.
    /// </summary>
    /// <param name="sourceType">The type of the source entity.</param>
    /// <param name="sourceKey">The key of the source entity.</param>
    /// <param name="dependents">Collection of dependent entities (Type, Key).</param>
    public void RegisterDependencies(Type sourceType, object sourceKey, IEnumerable<(Type Type, object Key)> dependents)
    {
        lock (_lock)
        {
            var sourcePair = (sourceType, sourceKey);
            
            if (!_dependencies.ContainsKey(sourcePair))
            {
                _dependencies[sourcePair] = new HashSet<(Type, object)>();
            }

            // The whole sequence is enumerated inside the lock, so a slow or lazy sequence holds
            // up all other tracker calls until it finishes.
            foreach (var dependent in dependents)
            {
                _dependencies[sourcePair].Add(dependent);
            }
        }
    }

    /// <summary>
    /// Gets all entities that depend on the specified source entity.
    /// </summary>
    /// <param name="sourceType">The type of the source entity.</param>
    /// <param name="sourceKey">The key of the source entity.</param>
    /// <returns>Collection of dependent entities (Type, Key).</returns>
    public IEnumerable<(Type Type, object Key)> GetDependents(Type sourceType, object sourceKey)
    {
        lock (_lock)
        {
            var sourcePair = (sourceType, sourceKey);
            
            if (_dependencies.TryGetValue(sourcePair, out var dependents))
            {
                // The copy is made under the lock, so callers can enumerate it while other threads
                // register or remove dependencies.
                return dependents.ToList(); // Return a copy to avoid lock issues
            }

            // An unknown source yields an empty sequence rather than null.
            return Enumerable.Empty<(Type, object)>();
        }
    }

    /// <summary>
    /// Removes all dependencies for a specific entity. This should be called when an entity is deleted.
    /// </summary>
    /// <param name="sourceType">The type of the source entity.</param>
    /// <param name="sourceKey">The key of the source entity.</param>
    public void RemoveDependencies(Type sourceType, object sourceKey)
    {
        lock (_lock)
        {
            var sourcePair = (sourceType, sourceKey);
            // Removes only the entries where this entity is the source; entries listing it as a
            // dependent of other sources remain.
            _dependencies.Remove(sourcePair);
        }
    }

    /// <summary>
    /// Clears all dependency relationships.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _dependencies.Clear();
        }
    }

    /// <summary>
    /// Gets the total number of dependency relationships being tracked.
    /// </summary>
    public int DependencyCount
    {
        get
        {
            lock (_lock)
            {
                // Counts dependent pairs across all sources, e.g. two sources with 3 and 2
                // dependents give 5.
                return _dependencies.Sum(kvp => kvp.Value.Count);
            }
        }
    }

    /// <summary>
    /// Gets the number of source entities being tracked.
    /// </summary>
    public int SourceEntityCount
    {
        get
        {
            lock (_lock)
            {
                return _dependencies.Count;
            }
        }
    }

    /// <summary>
    /// Checks if an entity has any dependents.
    /// </summary>
    public bool HasDependents(Type sourceType, object sourceKey)
    {
        lock (_lock)
        {
            var sourcePair = (sourceType, sourceKey);
            // A source can exist with an empty set when RegisterDependencies received an empty
            // sequence, so the count is checked as well.
            return _dependencies.ContainsKey(sourcePair) && _dependencies[sourcePair].Count > 0;
        }
    }

    /// <summary>
    /// Gets statistics about the dependency tracker.
    /// </summary>
    public string GetStatistics()
    {
        lock (_lock)
        {
            // The C# lock is re-entrant, so reading the counting properties while holding the lock
            // does not deadlock. Example: 4 sources and 10 dependencies give an average of 2.50.
            return $"Sources: {SourceEntityCount}, Total Dependencies: {DependencyCount}, " +
                   $"Avg Dependents per Source: {(SourceEntityCount > 0 ? (double)DependencyCount / SourceEntityCount : 0):F2}";
        }
    }
}
