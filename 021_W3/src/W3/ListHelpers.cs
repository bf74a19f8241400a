using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace W3
{
  /// <summary>
  /// Collection helpers: stable in-place sorting of lists, presized hash sets and read-only views.
  /// </summary>
  internal static class ListHelpers
  {
    /// <summary>Sorts the list in place by the comparison; equal elements keep their order.</summary>
    internal static void StableSort<T>(IList<T> list, Comparison<T> comparison)
    {
      StableSort(list, Comparer<T>.Create(comparison));
    }

    /// <summary>Sorts the list in place by the comparer; equal elements keep their order.</summary>
    internal static void StableSort<T>(IList<T> list, IComparer<T> comparer)
    {
      T[] sorted = list.OrderBy(item => item, comparer ?? Comparer<T>.Default).ToArray();
      for (int i = 0; i < sorted.Length; i++)
      {
        list[i] = sorted[i];
      }
    }

    /// <summary>Sorts the list in place by the elements' natural order.</summary>
    internal static void StableSort<T>(IList<T> list)
    {
      StableSort(list, Comparer<T>.Default);
    }

    /// <summary>An empty hash set with room for <paramref name="capacity"/> elements.</summary>
    internal static HashSet<T> CreateHashSet<T>(int capacity)
    {
      return new HashSet<T>(Math.Max(0, capacity));
    }

    /// <summary>A read-only view of the list.</summary>
    internal static IList<T> AsReadOnly<T>(IList<T> list)
    {
      return new ReadOnlyCollection<T>(list);
    }

    /// <summary>A read-only view of the collection (a read-only copy when it is no list).</summary>
    internal static ICollection<T> h7g<T>(IEnumerable<T> items)
    {
      return new ReadOnlyCollection<T>(items as IList<T> ?? items.ToList());
    }
  }
}
