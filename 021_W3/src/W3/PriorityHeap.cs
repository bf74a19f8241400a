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
    private CXI2[] entries;
    private int count;

    public PriorityHeap(int capacity)
    {
      entries = new CXI2[System.Math.Max(1, capacity)];
    }

    /// <summary>Whether the heap is empty.</summary>
    public bool Empty => count == 0;

    /// <summary>The number of entries.</summary>
    public int hX0() => count;

    /// <summary>Adds the item with the priority and returns its entry.</summary>
    public CXI2 RXK(double priority, T item)
    {
      if (count == entries.Length) System.Array.Resize(ref entries, 2 * entries.Length);
      var entry = new CXI2(item, priority) { Position = count };
      entries[count++] = entry;
      Up(entry.Position);
      return entry;
    }

    /// <summary>The entry with the smallest priority (the heap is not changed).</summary>
    public CXI2 uXp() => count == 0 ? null : entries[0];

    /// <summary>Lowers the entry's priority.</summary>
    public void LXk(CXI2 entry, double priority)
    {
      entry.RXIy = priority;
      Up(entry.Position);
    }

    /// <summary>Raises the entry's priority.</summary>
    public void IXh(CXI2 entry, double priority)
    {
      entry.RXIy = priority;
      Down(entry.Position);
    }

    /// <summary>Sets the entry's priority, up or down.</summary>
    public void PXV(CXI2 entry, double priority)
    {
      entry.RXIy = priority;
      Up(entry.Position);
      Down(entry.Position);
    }

    /// <summary>Removes the entry.</summary>
    public void qXq(CXI2 entry)
    {
      int position = entry.Position;
      count--;
      if (position != count)
      {
        CXI2 moved = entries[count];
        Place(moved, position);
        Up(position);
        Down(moved.Position);
      }
      entries[count] = null;
      entry.Position = -1;
    }

    /// <summary>Removes all entries.</summary>
    public void bXa()
    {
      System.Array.Clear(entries, 0, count);
      count = 0;
    }

    private void Place(CXI2 entry, int position)
    {
      entries[position] = entry;
      entry.Position = position;
    }

    private void Up(int position)
    {
      CXI2 entry = entries[position];
      while (position > 0)
      {
        int parent = (position - 1) / 2;
        if (entries[parent].RXIy <= entry.RXIy) break;
        Place(entries[parent], position);
        position = parent;
      }
      Place(entry, position);
    }

    private void Down(int position)
    {
      CXI2 entry = entries[position];
      while (true)
      {
        int child = 2 * position + 1;
        if (child >= count) break;
        if (child + 1 < count && entries[child + 1].RXIy < entries[child].RXIy) child++;
        if (entry.RXIy <= entries[child].RXIy) break;
        Place(entries[child], position);
        position = child;
      }
      Place(entry, position);
    }

    /// <summary>An item of the heap with its priority.</summary>
    internal partial class CXI2
    {
      internal CXI2(T item, double priority)
      {
        rXIN = item;
        RXIy = priority;
      }

      /// <summary>The item.</summary>
      public T rXIN { get; }

      /// <summary>The priority.</summary>
      public double RXIy { get; internal set; }

      internal int Position;
    }
  }
}
