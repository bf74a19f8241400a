/*
 * Keeps each item's rawIndex equal to its position in a LayoutNodePairList. Sort rebuilds the list
 * in comparison order and numbers the items as it appends them. When there is nothing to reorder,
 * it only renumbers through UpdateIndices. ToArray fills an array by position and renumbers at the
 * same time.
 */
using System;
using zaldaNia.Annotations;
using zaldaNia.Utils;
using zaldaNia.Utils.Collections;

namespace zaldaNia.Layout.Graph
{
  internal static class LayoutNodeListExtensions
  {
    public static void Sort<T>(this LayoutNodePairList<T> list, [CanBeNull] Comparison<T> comparison) where T:LayoutGraphItem
    {
      if (list.Count == 0)
        return;
      // With no comparison or a single item the order stays the same, but the indices are still
      // refreshed.
      if (comparison == null || list.ItemCount == 1)
      {
        list.UpdateIndices<T>();
      }
      else
      {
        T[] array = LinkedItemEnumerableExtensions.ToArray<T>(list);
        W3.ArrayOps.StableSortRange(array, 0, array.Length, comparison);
        // Clear only resets the head, tail and count; Append then relinks each item in sorted
        // order.
        list.Clear();
        for (int index = 0; index < array.Length; ++index)
        {
          T obj = array[index];
          list.Append(obj);
          obj.rawIndex = index;
        }
      }
    }

    public static void UpdateIndices<T>(this LayoutNodePairList<T> list) where T:LayoutGraphItem
    {
      int num = 0;
      T outItem = list.OutItem;
      while ((object) outItem != null)
      {
        outItem.rawIndex = num++;
        outItem = (T) outItem.NextItem;
      }
    }

    public static T[] ToArray<T>(
      this LayoutNodePairList<T> list,
      T[] array = null)
      where T:LayoutGraphItem
    {
      // A caller-supplied array needs at least ItemCount entries, otherwise the indexing below
      // throws.
      if (array == null)
        array = new T[list.ItemCount];
      int num = 0;
      for (T outItem = list.OutItem; (object) outItem != null; outItem = (T) outItem.NextItem)
        array[((LayoutGraphItem) outItem).rawIndex = num++] = outItem;
      return array;
    }
  }
}
