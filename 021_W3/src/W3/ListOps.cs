// Missing from the first commit; written from its callers: list helpers.
namespace W3
{
  using System.Collections.Generic;

  internal static class ListOps
  {
    /// <summary>Appends all items to the target.</summary>
    internal static void AddAll<T>(ICollection<T> target, IEnumerable<T> items)
    {
      foreach (T item in items)
      {
        target.Add(item);
      }
    }

    /// <summary>Removes the last item of the list and returns it.</summary>
    internal static T RemoveLast<T>(IList<T> list)
    {
      T last = list[list.Count - 1];
      list.RemoveAt(list.Count - 1);
      return last;
    }
  }
}
