/*
 * Presents one element as a read-only list of Count 1, with an enumerator that yields it exactly
 * once per pass. The class-typed subclass adds the IList<T> surface: its queries compare by
 * reference and each of its mutating members throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace W3
{
    /**
   * A meta List optimized for fast read access. This is a subset of IList that only allows get and contains operations additionally to readonly list operations.
   */
    internal class SingleItemReadOnlyList<T> : IReadOnlyList<T>
    {
        internal readonly T item;

        public SingleItemReadOnlyList(T item)
        {
            this.item = item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new SingleItemEnumerator<T>(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new SingleItemEnumerator<T>(item);
        }

        public int Count => 1;

        /// <summary>
        /// Only index 0 is valid; any other index throws IndexOutOfRangeException rather than
        /// ArgumentOutOfRangeException.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if (index == 0)
                {
                    return item;
                }

                throw new IndexOutOfRangeException("Index must be '0'.");
            }
            // IReadOnlyList needs no setter, but because this one is public, SingleItemList
            // satisfies the read-write indexer of IList<T> without declaring its own.
            set => throw new NotSupportedException();
        }
    }


    internal sealed class SingleItemEnumerator<T> : IEnumerator<T>
    {
        private readonly T item;
        private          bool moved;

        public SingleItemEnumerator(T item)
        {
            this.item = item;
        }

        /// <summary>
        /// Returns the item even before MoveNext or after the end, with no state check.
        /// </summary>
        T IEnumerator<T>.Current => item;

        public void Dispose()
        {
            //no-op
        }

        /// <summary>
        /// The first call returns true and every later call returns false until Reset clears the
        /// flag.
        /// </summary>
        public bool MoveNext()
        {
            if (moved)
            {
                return false;
            }

            moved = true;
            return true;
        }

        public void Reset()
        {
            moved = false;
        }

        public object Current => item;
    }

    internal sealed class SingleItemList<T> : SingleItemReadOnlyList<T>, IList<T> where T : class
    {
        public SingleItemList(T item) : base(item)
        {
        }

        #region IList Implementation

        public void Add(T other)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reference comparison: an equal-valued but distinct object is not found.
        /// </summary>
        public bool Contains(T other)
        {
            return item == other;
        }

        /// <summary>
        /// Writes only one slot; an arrayIndex outside the array throws IndexOutOfRangeException
        /// from the array access.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            array[arrayIndex] = item;
        }

        public bool Remove(T other)
        {
            throw new NotSupportedException();
        }

        public bool IsReadOnly => true;

        public int IndexOf(T other)
        {
            if (other != item)
            {
                return -1;
            }

            return 0;
        }

        public void Insert(int index, T other)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
