using System.Collections.Generic;
using zaldaNia.Annotations;

namespace W3
{
    /**
   * A fast {@link Set} implementation that uses an internal hash table.
   * This implementation must ONLY be used for sets for maintaining the
   * mapping between jalsaTro' graph elements and algorithm data structures.
   */
    internal sealed class FastSet<T>
    {
        /// <summary>
        /// Uses the default equality comparer, so duplicates are decided by Equals and GetHashCode,
        /// not by reference.
        /// </summary>
        private readonly HashSet<T> items;

        public FastSet()
        {
            items = new HashSet<T>();
        }

        public FastSet(int capacity)
        {
            items = new HashSet<T>(capacity);
        }

        public FastSet([NotNull] IEnumerable<T> collection)
        {
            items = new HashSet<T>(collection);
        }

        public FastSet([NotNull] FastSet<T> other)
        {
            items = new HashSet<T>(other.items);
        }

        public int Count => items.Count;

        public void Clear()
        {
            items.Clear();
        }

        public void Remove(T item)
        {
            items.Remove(item);
        }

        /// <summary>
        /// Adding a duplicate is a no-op.
        /// </summary>
        public void Add(T item)
        {
            items.Add(item);
        }

        public bool Contains(T item)
        {
            return items.Contains(item);
        }

        /// <summary>
        /// Merges by set union. Elements already present are kept once.
        /// </summary>
        public void AddAll([NotNull] FastSet<T> other)
        {
            items.UnionWith(other.items);
        }

        /// <summary>
        /// Struct enumerator. Iteration order is unspecified.
        /// </summary>
        public HashSet<T>.Enumerator GetEnumerator() => items.GetEnumerator();
    }
}
