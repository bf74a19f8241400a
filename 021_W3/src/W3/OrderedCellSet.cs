/*
 * Pairs a dictionary from each item to its list cell with a YList holding the items. Membership
 * tests, duplicate rejection and removal go through the dictionary, while enumeration follows the
 * list's order. Add, Remove and Clear update both structures together, so they hold the same
 * items.
 */
using System.Collections.Generic;
using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// An ordered set that keeps its elements in a list and maps
  /// each element to the list cell that holds it.
  /// </summary>
  internal sealed class OrderedCellSet<T> : IEnumerable<T> where T : class
  {
    internal readonly IDictionary<T, ListCell<T>> cellMap;

    internal readonly YList<T> list;

    internal OrderedCellSet()
    {
      cellMap = new Myk<T, ListCell<T>>();
      list = new YList<T>();
    }

    internal OrderedCellSet(int capacity)
    {
      cellMap = new Myk<T, ListCell<T>>(capacity);
      list = new YList<T>();
    }

    internal bool IsEmpty()
    {
      return cellMap.Count == 0;
    }

    internal void Clear()
    {
        cellMap.Clear();
        list.Clear();
    }

    internal void Add(T item)
    {
          // A duplicate is ignored, so the list never holds an item twice; new items go in through
          // AddFirst.
          if (!cellMap.ContainsKey(item))
          {
             var cell = list.AddFirst(item);
             cellMap[item] = cell;
          }
    }

    internal void Remove(T item)
    {
        ListCell<T> cell;
        if(cellMap.TryGetValue(item, out cell))
        {
          cellMap.Remove(item);
          // The stored cell lets the list drop the item directly without searching for it.
          list.RemoveCell(cell);
        }
      }

        public IEnumerator<T> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
        return GetEnumerator();
      }
  }
}
