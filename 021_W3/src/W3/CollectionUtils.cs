/*
 * Sorts lists in place and wraps collections in read-only views. Each Sort overload copies the
 * list into an array, sorts that array with ArrayOps.StableSort and writes the elements back by
 * index, so the list must allow its items to be set. The read-only wrappers keep a reference to
 * the given collection instead of copying it, so later changes to that collection show through
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace W3
{
  internal static class CollectionUtils
  {
    public static void Sort<T>(IList<T> list)
    {
      // The array is the working copy; the list only receives the final order, slot by slot, in
      // the loop below, so it keeps its identity.
      T[] array = list.ToArray();
      ArrayOps.StableSort<T>(array);
      for (int i = 0; i < array.Length; i++)
      {
        list[i] = array[i];
      }
    }

    public static void Sort<T>(IList<T> list, IComparer<T> comparer)
    {
      T[] array = list.ToArray();
      // A null comparer is turned by ToComparison into the default comparison, which casts each
      // left operand to IComparable.
      ArrayOps.StableSort<T>(array, IEnumerableExtensions.ToComparison<T>(comparer));
      for (int i = 0; i < array.Length; i++)
      {
        list[i] = array[i];
      }
    }

    public static void Sort<T>(IList<T> list, Comparison<T> comparison)
    {
      T[] array = list.ToArray();
      ArrayOps.StableSort<T>(array, comparison);
      for (int i = 0; i < array.Length; i++)
      {
        list[i] = array[i];
      }
    }

    public static ICollection<T> CreateUnmodifiableCollection<T>(ICollection<T> collection) where T : class
    {
      if (collection == null)
      {
        throw new ArgumentNullException();
      }
      return new UnmodifiableCollection<T>(collection);
    }

    public static IList<T> CreateUnmodifiableList<T>(IList<T> list)
    {
      if (list == null)
      {
        throw new ArgumentNullException();
      }
      // ReadOnlyCollection is a view over the same list, not a snapshot, and rejects every change
      // made through its IList interface.
      return new ReadOnlyCollection<T>(list);
    }

    public static HashSet<T> CreateHashSet<T>(int capacity)
    {
      return new HashSet<T>(capacity);
    }

    /// <summary>
    /// Reads forward to the wrapped collection; Add, Clear and Remove always throw
    /// NotSupportedException, and IsReadOnly is always true.
    /// </summary>
    private sealed class UnmodifiableCollection<T> : ICollection<T> where T : class
    {
      private readonly ICollection<T> collection;

      internal UnmodifiableCollection(ICollection<T> collection)
      {
        this.collection = collection;
      }

      public IEnumerator<T> GetEnumerator()
      {
        return collection.GetEnumerator();
      }

      public void Add(T item)
      {
        throw new NotSupportedException();
      }

      public void Clear()
      {
        throw new NotSupportedException();
      }

      public bool Contains(T item)
      {
        return collection.Contains(item);
      }

      public void CopyTo(T[] array, int arrayIndex)
      {
        collection.CopyTo(array, arrayIndex);
      }

      public bool Remove(T item)
      {
        throw new NotSupportedException();
      }

      public int Count
      {
        get
        {
          return collection.Count;
        }
      }

      public bool IsReadOnly
      {
        get
        {
          return true;
        }
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }
  }
}
