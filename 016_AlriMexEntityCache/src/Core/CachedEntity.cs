using System;
using System.Collections.Generic;

namespace AlriMex.EntityCache.Core
{
    /// <summary>
    /// Represents a cached entity with metadata about its current state
    /// </summary>
    public class CachedEntity<T> where T : class
    {
        /// <summary>
        /// The actual entity instance
        /// </summary>
        public required T Entity { get; set; }

        /// <summary>
        /// Indicates whether the cached entity is dirty and needs refresh
        /// </summary>
        public bool IsDirty { get; set; }

        /// <summary>
        /// Timestamp when the entity was last modified
        /// </summary>
        public DateTime LastModified { get; set; }

        /// <summary>
        /// List of reasons why this entity was marked as dirty
        /// </summary>
        public required HashSet<string> DirtyReasons { get; set; }

        /// <summary>
        /// Dictionary of computed values that can be cached based on entity state
        /// </summary>
        public required Dictionary<string, object?> ComputedValues { get; set; }

        /// <summary>
        /// Marks the entity as dirty with a reason
        /// </summary>
        public void MarkDirty(string reason)
        {
            // LastModified records when the entry was marked dirty in UTC, not when the entity
            // itself changed.
            IsDirty = true;
            LastModified = DateTime.UtcNow;
            // DirtyReasons is a set, so marking dirty twice with the same reason records it only
            // once.
            DirtyReasons.Add(reason);

            // Clear computed values when marked dirty
            ComputedValues.Clear();
        }

        /// <summary>
        /// Gets a computed value from cache or computes it if not available/dirty
        /// </summary>
        public TValue? GetOrCompute<TValue>(string key, Func<TValue?> generator)
        {
            // While IsDirty is true the generator runs on every call, even if a value is stored,
            // so callers recompute until ClearDirtyFlag is called.
            if (IsDirty || !ComputedValues.ContainsKey(key))
            {
                var value = generator();
                ComputedValues[key] = value;
                return value;
            }

            // This cast throws InvalidCastException if the same key was stored earlier with a
            // different value type.
            return (TValue?)ComputedValues[key];
        }

        /// <summary>
        /// Invalidates a specific computed value by removing it from cache
        /// </summary>
        public void InvalidateCache(string key)
        {
            ComputedValues.Remove(key);
        }

        /// <summary>
        /// Clears the dirty flag and all dirty reasons
        /// </summary>
        public void ClearDirtyFlag()
        {
            // Computed values are kept, so values computed while dirty become the cached results
            // once this flag is cleared.
            IsDirty = false;
            DirtyReasons.Clear();
        }

        /// <summary>
        /// Returns a string representation of the cached entity state
        /// </summary>
        public override string ToString()
        {
            var dirtyStatus = IsDirty ? "DIRTY" : "CLEAN";
            var reasons = DirtyReasons.Count > 0 ? $" (Reasons: {string.Join(", ", DirtyReasons)})" : string.Empty;
            return $"CachedEntity<{typeof(T).Name}>[{dirtyStatus}] {reasons}";
        }
    }
}
