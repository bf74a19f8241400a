using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace W3
{
  internal static class EnumerableExtensions
  {
    /// <summary>
    /// Takes a collection and adds a single element to it.
    /// </summary>
    /// <typeparam name="T">the types of the element</typeparam>
    /// <param name="collection">the collection</param>
    /// <param name="item">the element</param>
    /// <returns>true iff the collection changed as a result</returns>
    public static bool AddItem<T>(this System.Collections.Generic.ICollection<T> collection, T item)
    {
      // Comparing counts rather than trusting a return value lets this work for any collection, so
      // a set that already holds the item reports false.
      int oldCount = collection.Count;
      collection.Add(item);
      return oldCount != collection.Count;
    }

    /// <summary>
    /// Update this collection so that it contains all elements of <code>items</code>.
    /// </summary>
    /// <typeparam name="T">the types of elements</typeparam>
    /// <param name="collection">the collection</param>
    /// <param name="items">the enumerable collection</param>
    public static void AddAll<T>(this System.Collections.Generic.ICollection<T> collection, System.Collections.Generic.IEnumerable<T> items)
    {
      // Duplicates are passed to Add each time; a list gains every copy, a set keeps one.
      foreach (var item in items)
      {
        collection.Add(item);
      }
    }

    /// <summary>
    /// Each item removes at most one matching element, so a list holding two copies loses only one
    /// per occurrence in items.
    /// </summary>
    public static void RemoveAll<T>(this System.Collections.Generic.ICollection<T> collection, System.Collections.Generic.IEnumerable<T> items)
    {
      foreach (var item in items)
      {
        collection.Remove(item);
      }
    }

    public static IForwardIterator<T> CreateIterator<T>(this System.Collections.Generic.ICollection<T> collection)
    {
      // A YList supplies its own iterator, which is checked before the general IList case.
      if (collection is zaldaNia.Utils.YList<T> list)
      {
        return list.hRY();
      }
      // Indexed lists are walked by position, so the list is never enumerated.
      if (collection is System.Collections.Generic.IList<T>)
      {
        return new ListIterator<T>((System.Collections.Generic.IList<T>)collection);
      }
      return new EnumeratorIterator<T>(collection.GetEnumerator());
    }

    /// <summary>
    /// Tells whether the collection is empty or not.
    /// </summary>
    /// <param name="collection">the collection to check</param>
    /// <returns><code>true</code> iff this collection has no elements</returns>
    public static bool IsEmpty<T>(this System.Collections.Generic.ICollection<T> collection)
    {
      return collection.Count == 0;
    }

    /// <summary>
    /// Tells whether the dictionary is empty or not.
    /// </summary>
    /// <returns><code>true</code> iff this collection has no elements</returns>
    public static bool IsEmpty<TKey, TValue>(this System.Collections.Generic.IDictionary<TKey, TValue> dictionary)
    {
      return dictionary.Count == 0;
    }

    /// <summary>
    /// Tells whether the enumerable is empty or not.
    /// </summary>
    /// <returns><code>true</code> iff this collection has no elements</returns>
    public static bool IsEmpty<T>(this System.Collections.Generic.IEnumerable<T> enumerable)
    {
      // Collections answer from Count without creating an enumerator.
      if (enumerable is System.Collections.Generic.ICollection<T>)
      {
        return ((System.Collections.Generic.ICollection<T>)enumerable).Count == 0;
      }
      else
      {
        // Otherwise at most one element is fetched, and the enumerator is disposed right after.
        System.Collections.Generic.IEnumerator<T> iterator = enumerable.GetEnumerator();
        bool hasNext = iterator.MoveNext();
        iterator.Dispose();
        return !hasNext;
      }
    }

    /// <summary>
    /// Tells whether the list is empty or not.
    /// </summary>
    /// <returns><code>true</code> iff this collection has no elements</returns>
    public static bool IsEmpty<T>(this System.Collections.Generic.IList<T> list)
    {
      return list.Count == 0;
    }

    /// <summary>
    /// Removes the element at "index" and returns it.
    /// </summary>
    /// <typeparam name="T">the types of elements</typeparam>
    /// <param name="list">the list</param>
    /// <param name="index">the index</param>
    /// <returns>the removed element</returns>
    public static T RemoveAndGet<T>(this System.Collections.Generic.IList<T> list, int index)
    {
      T element = list[index];
      list.RemoveAt(index);
      return element;
    }

    /// <summary>
    /// Removes the last element of a list and returns it.
    /// </summary>
    /// <typeparam name="T">the types of elements</typeparam>
    /// <param name="list">the list</param>
    /// <returns>the removed element</returns>
    public static T RemoveLast<T>(this System.Collections.Generic.IList<T> list)
    {
      // An empty list gives index -1, so the indexer throws before anything is removed.
      int index = list.Count - 1;
      T element = list[index];
      list.RemoveAt(index);
      return element;
    }

    /// <summary>
    /// Returns an Iterator over all key/value pairs of this dictionary.
    /// </summary>
    /// <returns>iterator over key/value pairs</returns>
    public static IForwardIterator<System.Collections.Generic.KeyValuePair<TKey, TValue>> CreateEntryIterator<TKey, TValue>(this System.Collections.Generic.IDictionary<TKey, TValue> dictionary) where TKey : class where TValue : class
    {
      return new DictionaryEntryIterator<TKey, TValue>(dictionary.GetEnumerator());
    }

    public static bool ListEquals<T>(this System.Collections.Generic.IList<T> first, System.Collections.Generic.IList<T> second)
    {
      // Two nulls, or the same instance, count as equal; exactly one null is unequal. The Count
      // check skips the element walk when lengths differ.
      return (first == second) || (first != null && second != null && first.Count == second.Count && first.SequenceEqual(second));
    }

    /// <summary>
    /// Internally used method to simplify computation of hash code.
    /// </summary>
    public static int ComputeHashCode(this System.Collections.Generic.IEnumerable<object> items)
    {
      // Order matters: the same items in another order usually give another hash. A null item adds
      // 67 in place of a hash code.
      int hash = 66;
      foreach (object o in items)
      {
        // Example for a single item with hash 1: 66 ^ (13 * 66 + 1) = 66 ^ 859. Overflow wraps in
        // the default unchecked context.
        hash ^= 13 * hash + (o != null ? o.GetHashCode() : 67);
      }
      return hash;
    }

    /// <summary>
    /// Reads the list by index on every call, so elements added at the end during iteration are
    /// still visited.
    /// </summary>
    internal sealed class ListIterator<T> : IForwardIterator<T>
    {
      private readonly System.Collections.Generic.IList<T> list;
      private int index;

      public ListIterator(System.Collections.Generic.IList<T> list)
      {
        this.list = list;
        index = 0;
      }

      public bool HasNext
      {
        get
        {
          return index < list.Count;
        }
      }

      /// <summary>
      /// Calling Next past the end throws from the list indexer.
      /// </summary>
      public T Next()
      {
        T element = list[index];
        ++index;
        return element;
      }
    }

    /// <summary>
    /// Adapts a .NET enumerator to HasNext/Next by looking one element ahead.
    /// </summary>
    private sealed class EnumeratorIterator<T> : IForwardIterator<T>
    {
      private readonly System.Collections.Generic.IEnumerator<T> enumerator;
      private bool needsAdvance;
      private bool hasNext;

      internal EnumeratorIterator(System.Collections.Generic.IEnumerator<T> enumerator)
      {
        this.enumerator = enumerator;
        needsAdvance = true;
        hasNext = false;
      }

      public bool HasNext
      {
        get
        {
          // MoveNext runs at most once per element, however often HasNext is read.
          if (needsAdvance)
          {
            hasNext = enumerator.MoveNext();
            needsAdvance = false;
          }
          return hasNext;
        }
      }

      public T Next()
      {
        if (!HasNext)
        {
          throw new System.InvalidOperationException();
        }
        // Current must be read before the next HasNext advances the enumerator.
        needsAdvance = true;
        return enumerator.Current;
      }
    }

    internal sealed class DictionaryEntryIterator<TKey, TValue> : IForwardIterator<System.Collections.Generic.KeyValuePair<TKey, TValue>> where TKey : class
    {
      private bool needsAdvance;
      private bool hasNext;
      private readonly System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> enumerator;

      internal DictionaryEntryIterator(System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> enumerator)
      {
        this.enumerator = enumerator;
        needsAdvance = true;
        hasNext = false;
      }

      public bool HasNext
      {
        get
        {
          if (needsAdvance)
          {
            hasNext = enumerator.MoveNext();
            needsAdvance = false;
          }
          return hasNext;
        }
      }

      public System.Collections.Generic.KeyValuePair<TKey, TValue> Next()
      {
        if (!HasNext)
        {
          throw new System.InvalidOperationException();
        }
        needsAdvance = true;
        // Builds a fresh pair from the current entry's key and value.
        return new System.Collections.Generic.KeyValuePair<TKey, TValue>(enumerator.Current.Key, enumerator.Current.Value);
      }
    }
  }
}
