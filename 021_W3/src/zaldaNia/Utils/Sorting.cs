// Missing from the first commit; written from its callers.
namespace zaldaNia.Utils
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  /// <summary>Stable sorting of lists in place.</summary>
  internal static class Sorting
  {
    /// <summary>Sorts the list by the elements' natural order; equal elements keep their order.</summary>
    internal static void MergeSort<T>(IList<T> list) where T : IComparable
    {
      var sorted = list.OrderBy(item => item, Comparer<T>.Default).ToList();
      for (int i = 0; i < sorted.Count; i++)
      {
        list[i] = sorted[i];
      }
    }
  }
}
