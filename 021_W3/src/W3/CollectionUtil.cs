using System.Collections.Generic;
using System.Linq;

namespace W3
{
  /// <summary>
  /// Collection helpers: emptiness checks, adding and removing elements, element-wise equality
  /// and hashing, and a forward iterator over a collection.
  /// </summary>
  internal static class CollectionUtil
  {
    /// <summary>Whether the sequence is null or has no elements.</summary>
    internal static bool IsNullOrEmpty<T>(IEnumerable<T> items)
    {
      return items == null || !items.Any();
    }

    /// <summary>Whether the sequence has no elements.</summary>
    internal static bool IsEmpty<T>(IEnumerable<T> items)
    {
      return !items.Any();
    }

    /// <summary>Adds all <paramref name="items"/> to <paramref name="target"/>.</summary>
    internal static void AddAll<T>(ICollection<T> target, IEnumerable<T> items)
    {
      foreach (T item in items.ToList())
      {
        target.Add(item);
      }
    }

    /// <summary>A forward iterator over the collection.</summary>
    internal static IForwardIterator<T> CreateIterator<T>(ICollection<T> items)
    {
      return EnumerableExtensions.CreateIterator(items);
    }

    /// <summary>Adds the item unless the collection holds it already; tells whether it was added.</summary>
    internal static bool AddIfAbsent<T>(ICollection<T> collection, T item)
    {
      if (collection.Contains(item))
      {
        return false;
      }
      collection.Add(item);
      return true;
    }

    /// <summary>Whether both sequences hold equal elements in the same order.</summary>
    internal static bool SequenceEquals<T>(IEnumerable<T> first, IEnumerable<T> second)
    {
      if (first == null || second == null)
      {
        return ReferenceEquals(first, second);
      }
      return first.SequenceEqual(second);
    }

    /// <summary>Removes the element at <paramref name="index"/> and returns it.</summary>
    internal static T TakeAt<T>(IList<T> list, int index)
    {
      T item = list[index];
      list.RemoveAt(index);
      return item;
    }

    /// <summary>A hash code over the elements in order.</summary>
    internal static int o7U<T>(IEnumerable<T> items)
    {
      int hash = 1;
      if (items != null)
      {
        foreach (T item in items)
        {
          hash = 31 * hash + (item == null ? 0 : item.GetHashCode());
        }
      }
      return hash;
    }

    /// <summary>Whether the sequence has no elements.</summary>
    internal static bool K7e<T>(IEnumerable<T> items)
    {
      return !items.Any();
    }

    /// <summary>Removes the last element of the list and returns it.</summary>
    internal static T TakeLast<T>(zaldaNia.Utils.YList<T> list)
    {
      return list.PopLast();
    }

    /// <summary>Removes all <paramref name="items"/> from <paramref name="target"/>.</summary>
    internal static void g71<T>(ICollection<T> target, IEnumerable<T> items)
    {
      foreach (T item in items.ToList())
      {
        target.Remove(item);
      }
    }

    /// <summary>Removes the last element of the list and returns it.</summary>
    internal static T TakeLast<T>(IList<T> list)
    {
      T last = list[list.Count - 1];
      list.RemoveAt(list.Count - 1);
      return last;
    }
  }
}
