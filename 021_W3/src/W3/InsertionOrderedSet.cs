// Missing from the first commit; written from its callers (EdgeRouter's sweep): a set that keeps
// its items in the order they were added.
namespace W3
{
  using System.Collections;
  using System.Collections.Generic;

  internal partial class InsertionOrderedSet<T> : IEnumerable<T>
  {
    private readonly LinkedList<T> items = new LinkedList<T>();
    private readonly Dictionary<T, LinkedListNode<T>> cells = new Dictionary<T, LinkedListNode<T>>();

    /// <summary>Adds the item at the end unless it is already held.</summary>
    internal void aXO(T item)
    {
      if (!cells.ContainsKey(item))
      {
        cells[item] = items.AddLast(item);
      }
    }

    /// <summary>Removes the item if it is held.</summary>
    internal void bXo(T item)
    {
      if (cells.TryGetValue(item, out LinkedListNode<T> cell))
      {
        items.Remove(cell);
        cells.Remove(item);
      }
    }

    public IEnumerator<T> GetEnumerator()
    {
      return items.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
