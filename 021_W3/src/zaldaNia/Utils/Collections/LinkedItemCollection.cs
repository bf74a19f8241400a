using System;
using System.Collections;
using System.Collections.Generic;
using W3;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Utils.Collections
{
  /// <summary>
  /// A collection whose items link to their neighbours: it knows its ends and steps from an item
  /// to the next or previous one.
  /// </summary>
  internal interface LinkedItemCollection<T> : NN5<T> where T : class
  {
  }

  /// <summary>
  /// Enumerates a linked collection from its first item along the items' links.
  /// </summary>
  internal sealed class LinkedItemEnumerator<T> : IEnumerator<T> where T : class
  {
    private readonly NN5<T> list;
    private T current;
    private bool started;

    internal LinkedItemEnumerator(NN5<T> list)
    {
      this.list = list;
    }

    public T Current => current;

    object IEnumerator.Current => current;

    public bool MoveNext()
    {
      if (!started)
      {
        started = true;
        current = list.First;
      }
      else if (current != null)
      {
        current = list.GetNext(current);
      }
      return current != null;
    }

    public void Reset()
    {
      started = false;
      current = null;
    }

    public void Dispose()
    {
    }
  }

  /// <summary>
  /// Array snapshots, sorting and re-indexing of the node and edge lists of a graph.
  /// </summary>
  internal static class YTypedArrayCollector
  {
    /// <summary>Copies the items in list order into the array and returns it.</summary>
    internal static T[] ToArray<T>(LayoutNodePairList<T> list, T[] array) where T : LayoutGraphItem
    {
      int i = 0;
      for (T item = list.First; item != null; item = (T) item.NextItem)
      {
        array[i++] = item;
      }
      return array;
    }

    /// <summary>Reorders the list stably by the comparison and numbers the items anew.</summary>
    internal static void Sort<T>(LayoutNodePairList<T> list, Comparison<T> comparison) where T : LayoutGraphItem
    {
      var items = new List<T>(ToArray(list, new T[list.Count]));
      var order = new Dictionary<T, int>(items.Count);
      for (int i = 0; i < items.Count; i++)
      {
        order[items[i]] = i;
      }
      items.Sort((a, b) =>
      {
        int c = comparison(a, b);
        return c != 0 ? c : order[a].CompareTo(order[b]);
      });
      list.Clear();
      foreach (T item in items)
      {
        list.Append(item);
      }
      Reset(list);
    }

    /// <summary>Numbers the items by their position in the list.</summary>
    internal static void Reset<T>(LayoutNodePairList<T> list) where T : LayoutGraphItem
    {
      int index = 0;
      for (T item = list.First; item != null; item = (T) item.NextItem)
      {
        item.TXAZ = index++;
      }
    }
  }
}
