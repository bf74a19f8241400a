// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// A binary min-heap of items by double priority. Insertion hands back the item's entry, which
  /// the caller keeps to change the priority of the item or to remove it.
  /// </summary>
  internal partial class PriorityHeap<T>
  {
    private HeapEntry[] entries;
    private int count;

    public PriorityHeap(int capacity)
    {
      entries = new HeapEntry[System.Math.Max(1, capacity)];
    }

    /// <summary>Whether the heap is empty.</summary>
    public bool Empty => count == 0;

    /// <summary>The number of entries.</summary>
    public int Size() => count;

    /// <summary>Adds the item with the priority and returns its entry.</summary>
    public HeapEntry Add(double priority, T item)
    {
      if (count == entries.Length) System.Array.Resize(ref entries, 2 * entries.Length);
      var entry = new HeapEntry(item, priority) { Position = count };
      entries[count++] = entry;
      Up(entry.Position);
      return entry;
    }

    /// <summary>The entry with the smallest priority (the heap is not changed).</summary>
    public HeapEntry Peek() => count == 0 ? null : entries[0];

    /// <summary>Lowers the entry's priority.</summary>
    public void DecreasePriority(HeapEntry entry, double priority)
    {
      entry.Priority = priority;
      Up(entry.Position);
    }

    /// <summary>Raises the entry's priority.</summary>
    public void IncreasePriority(HeapEntry entry, double priority)
    {
      entry.Priority = priority;
      Down(entry.Position);
    }

    /// <summary>Sets the entry's priority, up or down.</summary>
    public void ChangePriority(HeapEntry entry, double priority)
    {
      entry.Priority = priority;
      Up(entry.Position);
      Down(entry.Position);
    }

    /// <summary>Removes the entry.</summary>
    public void Remove(HeapEntry entry)
    {
      int position = entry.Position;
      count--;
      if (position != count)
      {
        HeapEntry moved = entries[count];
        Place(moved, position);
        Up(position);
        Down(moved.Position);
      }
      entries[count] = null;
      entry.Position = -1;
    }

    /// <summary>Removes all entries.</summary>
    public void Clear()
    {
      System.Array.Clear(entries, 0, count);
      count = 0;
    }

    private void Place(HeapEntry entry, int position)
    {
      entries[position] = entry;
      entry.Position = position;
    }

    private void Up(int position)
    {
      HeapEntry entry = entries[position];
      while (position > 0)
      {
        int parent = (position - 1) / 2;
        if (entries[parent].Priority <= entry.Priority) break;
        Place(entries[parent], position);
        position = parent;
      }
      Place(entry, position);
    }

    private void Down(int position)
    {
      HeapEntry entry = entries[position];
      while (true)
      {
        int child = 2 * position + 1;
        if (child >= count) break;
        if (child + 1 < count && entries[child + 1].Priority < entries[child].Priority) child++;
        if (entry.Priority <= entries[child].Priority) break;
        Place(entries[child], position);
        position = child;
      }
      Place(entry, position);
    }

    /// <summary>An item of the heap with its priority.</summary>
    internal partial class HeapEntry
    {
      internal HeapEntry(T item, double priority)
      {
        Item = item;
        Priority = priority;
      }

      /// <summary>The item.</summary>
      public T Item { get; }

      /// <summary>The priority.</summary>
      public double Priority { get; internal set; }

      internal int Position;
    }
  }
}
