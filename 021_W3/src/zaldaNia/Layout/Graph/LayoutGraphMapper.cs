/*
 * Reads and writes one column of every item's MapValues array, using the slot index assigned by
 * the factory. A read past the end of an item's array, or of an empty slot, yields
 * default(TValue). A write to an array that is too short first has the factory enlarge it to the
 * current capacity.
 */
using zaldaNia.Utils;

namespace zaldaNia.Layout.Graph
{
  internal class LayoutGraphMapper<TItem, TValue> : IMapper<TItem, TValue> where TItem:LayoutGraphItem
  {
    internal readonly LayoutGraphMapFactory<TItem> Factory;
    internal readonly int SlotIndex;
    private bool disposed;

    public bool Disposed
    {
      get => this.disposed;
      set => this.disposed = value;
    }

    internal LayoutGraphMapper(int index, LayoutGraphMapFactory<TItem> mapFactory)
    {
      this.SlotIndex = index;
      this.Factory = mapFactory;
    }

    public TValue this[TItem key]
    {
      get
      {
        if (key.MapValues.Length > this.SlotIndex)
        {
          object value = key.MapValues[this.SlotIndex];
          if (value != null)
            return (TValue) value;
        }
        return default (TValue);
      }
      set
      {
        if (key.MapValues.Length <= this.SlotIndex)
          this.Factory.EnsureCapacity((LayoutGraphItem) key);
        key.MapValues[this.SlotIndex] = (object) value;
      }
    }

    public override string ToString() => this.GetType()?.ToString() + " : " + this.SlotIndex.ToString();
  }
}
