/*
 * Hands out slot indices into each item's MapValues array, so every map created over a node list
 * gets its own column. Freed indices are kept as a stack and reused first. When the stack is
 * empty, every item reachable from the given list is grown by increment, and Capacity follows.
 * CreateMap clears the new slot across the list so that values left by an earlier map are not read
 * back. DisposeMap clears the slot again and returns the index to the stack. Arrays are only
 * resized or cleared for items reachable from the list passed in.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Utils;
using zaldaNia.Utils.Collections;

namespace zaldaNia.Layout.Graph
{
  internal sealed class LayoutGraphMapFactory<TItem> where TItem : LayoutGraphItem
  {
    /// <summary>
    /// Length that MapValues arrays are grown to; it is also the index returned when no freed index
    /// is left.
    /// </summary>
    internal int Capacity;
    private readonly int increment;
    /// <summary>
    /// Used as a stack: the last element is the next index handed out.
    /// </summary>
    private readonly List<int> freeIndices;
    private readonly List<object> maps;

    internal LayoutGraphMapFactory(int max, int increment)
    {
      this.Capacity = max;
      this.increment = increment;
      this.freeIndices = new List<int>();
      // Indices are pushed in descending order so that the lowest is popped first; with max 3 the
      // list is [2,1,0] and the first map gets slot 0.
      for (int index = this.Capacity - 1; index >= 0; --index)
        this.freeIndices.Add(index);
      this.maps = new List<object>();
    }

    private int AcquireIndex(LayoutNodePairList<TItem> list)
    {
      int num;
      if (this.freeIndices.Count == 0)
      {
        // Example: Capacity 4, increment 3 and no free index. Arrays grow to 7, indices 6 and 5
        // are pushed, 4 is returned and Capacity becomes 7; the next two calls get 5 and then 6.
        this.Resize(list, this.Capacity, this.Capacity + this.increment);
        for (int index = this.Capacity + this.increment - 1; index > this.Capacity; --index)
          this.freeIndices.Add(index);
        num = this.Capacity;
        this.Capacity += this.increment;
      }
      else
      {
        num = this.freeIndices[this.freeIndices.Count - 1];
        this.freeIndices.RemoveAt(this.freeIndices.Count - 1);
      }
      return num;
    }

    internal LayoutGraphMapper<TItem, TValue> CreateMap<TValue>(LayoutNodePairList<TItem> list)
    {
      int index = this.AcquireIndex(list);
      LayoutGraphMapper<TItem, TValue> mapRef = new LayoutGraphMapper<TItem, TValue>(index, this);
      this.maps.Add((object) mapRef);
      // A reused index may still hold values written through an earlier map, so the slot is
      // emptied before the new mapper is handed out.
      this.ClearSlot(list, index);
      return mapRef;
    }

    /// <summary>
    /// Copies up to oldLength values; an element whose array is shorter keeps all the values it holds.
    /// </summary>
    internal void Resize(LayoutNodePairList<TItem> items, int oldLength, int newLength)
    {
      for (LayoutGraphItem item = (LayoutGraphItem) items.OutItem; item != null; item = (LayoutGraphItem) item.NextItem)
      {
        object[] objArray = new object[newLength];
        Array.Copy((Array) item.MapValues, 0, (Array) objArray, 0, Math.Min(oldLength, item.MapValues.Length));
        item.MapValues = objArray;
      }
    }

    internal void EnsureCapacity(LayoutGraphItem lgi)
    {
      // Called by the mapper setter when an item's array is shorter than its slot; the item gets a
      // new array of Capacity entries with its old values at the front.
      object[] objArray = new object[this.Capacity];
      Array.Copy((Array) lgi.MapValues, 0, (Array) objArray, 0, lgi.MapValues.Length);
      lgi.MapValues = objArray;
    }

    internal void ClearSlot(LayoutNodePairList<TItem> items, int index)
    {
      for (LayoutGraphItem item = (LayoutGraphItem) items.OutItem; item != null; item = (LayoutGraphItem) item.NextItem)
      {
        // An item whose array is shorter than index holds nothing in that slot, and the mapper
        // getter already reads such a slot as default.
        if (index < item.MapValues.Length)
          item.MapValues[index] = (object) null;
      }
    }

    internal void DisposeMap<TValue>(IMapper<TItem, TValue> mapper, LayoutNodePairList<TItem> list)
    {
      // Mappers of any other type are ignored without error.
      if (!(mapper is LayoutGraphMapper<TItem, TValue> mapRef))
        return;
      this.DisposeMapCore<TValue>(mapRef, list);
    }

    private void DisposeMapCore<TValue>(LayoutGraphMapper<TItem, TValue> mapRef, LayoutNodePairList<TItem> itemsList)
    {
      // Ownership is checked by reference, so a mapper from another factory is rejected even if
      // its slot number is valid here.
      if ((object) mapRef.Factory != (object) this)
        throw new ArgumentException("Map does not belong to this graph!");
      if (mapRef.Disposed)
        throw new InvalidOperationException("Map has been already disposed !");
      mapRef.Disposed = true;
      int slotIndex = mapRef.SlotIndex;
      if (this.freeIndices.Contains(slotIndex))
        return;
      this.ClearSlot(itemsList, slotIndex);
      this.freeIndices.Add(slotIndex);
      this.maps.Remove((object) mapRef);
    }

    internal object[] GetMaps()
    {
      // The caller gets a separate array, so later creation or disposal of maps does not change
      // what it holds.
      List<object> objectList = new List<object>();
      foreach (object map in this.maps)
        objectList.Add(map);
      return objectList.ToArray();
    }
  }
}
