// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// A min-priority queue of items on a PriorityHeap; each item's heap entry is kept in the mapper
  /// that the caller hands in, so an item can be found, re-prioritized or removed.
  /// </summary>
  internal partial class MappedMinQueue<T>
  {
    private readonly PriorityHeap<T> heap;
    private readonly IMapper<T, PriorityHeap<T>.HeapEntry> entries;

    public MappedMinQueue(int capacity, IMapper<T, PriorityHeap<T>.HeapEntry> entries)
    {
      heap = new PriorityHeap<T>(capacity);
      this.entries = entries;
    }

    /// <summary>Whether the queue is empty.</summary>
    public bool Empty => heap.Empty;

    /// <summary>Adds the item with the priority.</summary>
    public void i5z(T item, double priority)
    {
      entries[item] = heap.Add(priority, item);
    }

    /// <summary>Whether the item is in the queue.</summary>
    public bool jyN(T item)
    {
      PriorityHeap<T>.HeapEntry entry = entries[item];
      return entry != null && entry.Position >= 0;
    }

    /// <summary>Sets the priority of the item; an item not in the queue is added.</summary>
    public void qyX(T item, double priority)
    {
      if (jyN(item))
      {
        heap.ChangePriority(entries[item], priority);
      }
      else
      {
        i5z(item, priority);
      }
    }

    /// <summary>The smallest priority in the queue.</summary>
    public double nyM() => heap.Peek().Priority;

    /// <summary>Removes the item with the smallest priority and returns it.</summary>
    public T Jyy()
    {
      PriorityHeap<T>.HeapEntry first = heap.Peek();
      ky3(first.Item);
      return first.Item;
    }

    /// <summary>Removes the item.</summary>
    public void ky3(T item)
    {
      heap.Remove(entries[item]);
      entries[item] = null;
    }
  }
}
