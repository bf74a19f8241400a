/*
 * Wraps a List<T> behind a small method-based API (Size, Get, Set, IsEmpty) and adds extension
 * helpers for removing the last element, copying from a list of a derived element type, sorting
 * with an IComparer and comparing contents. Every operation forwards to the inner list, so bounds
 * errors, equality and ordering follow List<T>.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using zaldaNia.Annotations;

namespace W3
{
    [DefaultMember("Item")]
    internal sealed class FastArrayList<T>
    {
        private readonly List<T> items;

        /// <summary>
        /// Builds a fresh list on every read, so a caller may add to the result without affecting
        /// any other caller.
        /// </summary>
        public static FastArrayList<T> Empty => new FastArrayList<T>();

        public FastArrayList()
        {
            items = new List<T>();
        }

        public FastArrayList(int capacity)
        {
            items = new List<T>(capacity);
        }

        /// <summary>
        /// Presizes the inner list to the collection's Count so AddRange copies without regrowing;
        /// the IEnumerable overload below cannot know the count and starts from an empty list.
        /// </summary>
        public FastArrayList([NotNull] ICollection<T> other) : this(other.Count)
        {
            items.AddRange(other);
        }

        public FastArrayList([NotNull] IEnumerable<T> other) : this()
        {
            items.AddRange(other);
        }

        public FastArrayList([NotNull] FastArrayList<T> other) : this(other.Size())
        {
            items.AddRange(other.items);
        }

        public void Add(T item)
        {
            items.Add(item);
        }

        public void AddAll([NotNull] FastArrayList<T> other)
        {
            items.AddRange(other.items);
        }

        /// <summary>
        /// Reads the element before removing it so the caller gets it back; an index outside
        /// 0..Count-1 throws ArgumentOutOfRangeException from the list.
        /// </summary>
        public T RemoveAt(int index)
        {
            T removed = items[index];
            items.RemoveAt(index);

            return removed;
        }

        /// <summary>
        /// Removes only the first element equal under default equality; an absent item is ignored.
        /// </summary>
        public void Remove(T item)
        {
            items.Remove(item);
        }

        public int IndexOf(T item) => items.IndexOf(item);

        public int Size() => items.Count;

        public int Count => items.Count;

        public void Clear() => items.Clear();

        public bool Contains(T item) => items.Contains(item);

        public T Get(int index) => items[index];

        public void Set(int index, T item) => items[index] = item;

        public void Insert(int index, T item) => items.Insert(index, item);

        /// <summary>
        /// List.Sort is not stable, so elements the comparison calls equal may change their
        /// relative order.
        /// </summary>
        public void Sort([NotNull] System.Comparison<T> comparison) => items.Sort(comparison);

        [NotNull]
        public T[] ToArray() => items.ToArray();

        public bool IsEmpty() => items.Count == 0;

        /// <summary>
        /// Returns the struct enumerator of List&lt;T&gt;, so foreach over this type allocates no
        /// enumerator object, and the loop throws if the list changes mid-iteration.
        /// </summary>
        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
    }

    internal static class FastArrayListExtensions // extensions for FastArrayList
    {
        /// <summary>
        /// On an empty list Size()-1 is -1, so RemoveAt throws ArgumentOutOfRangeException.
        /// </summary>
        public static T RemoveLast<T>(this FastArrayList<T> list)
        {
            return list.RemoveAt(list.Size() - 1);
        }

        /// <summary>
        /// Adds the elements one at a time, each implicitly converted from TDerived to TBase,
        /// keeping their order.
        /// </summary>
        public static void AddAllFrom<TBase, TDerived>(this FastArrayList<TBase> list, [NotNull] FastArrayList<TDerived> other) where TDerived : TBase
        {
            using (List<TDerived>.Enumerator enumerator = other.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    TDerived item = enumerator.Current;
                    list.Add(item);
                }
            }
        }

        public static void SortWith<T>(this FastArrayList<T> list, [NotNull] IComparer<T> comparer)
        {
            list.Sort(comparer.Compare);
        }

        /// <summary>
        /// The same reference short-circuits to true; otherwise lists of different size differ, and
        /// equal-sized lists are compared slot by slot with object.Equals, which treats two nulls
        /// as equal. Example: [a, b] and [a, c] both have size 2 and fail at index 1.
        /// </summary>
        public static bool ContentEquals<T>(this FastArrayList<T> list, FastArrayList<T> other)
        {
            if (list == other)
            {
                return true;
            }

            if (list.Size() != other.Size())
            {
                return false;
            }

            for (int i = 0; i < list.Size(); i++)
            {
                if (!Equals(list.Get(i), other.Get(i)))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
