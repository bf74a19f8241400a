using System;
using System.Collections.Generic;

namespace W3
{
  /// <summary>
  /// An array list with the library's internal method names next to those of <see cref="List{T}"/>.
  /// </summary>
  internal class ArrayList<T> : List<T>
  {
    public ArrayList()
    {
    }

    public ArrayList(int capacity) : base(capacity)
    {
    }

    public ArrayList(IEnumerable<T> items) : base(items)
    {
    }

    /// <summary>Gets the element at the index.</summary>
    public T Get(int index) => this[index];

    /// <summary>Gets the number of elements.</summary>
    public int Size() => Count;

    /// <summary>Appends the element.</summary>
    public bool Append(T item)
    {
      Add(item);
      return true;
    }

    /// <summary>Whether the list is empty.</summary>
    public bool IsEmpty() => Count == 0;

    /// <summary>Removes all elements.</summary>
    public void ClearAll() => Clear();

    /// <summary>An enumerator over the elements.</summary>
    public Enumerator L3U() => GetEnumerator();

    /// <summary>Removes the element.</summary>
    public bool RemoveItem(T item) => Remove(item);

    /// <summary>Inserts the element at the index; its callers remove an element and put others in its place.</summary>
    public void v3w(int index, T item) => Insert(index, item);

    /// <summary>Appends all elements of the sequence.</summary>
    public bool AppendAll(IEnumerable<T> items)
    {
      int count = Count;
      AddRange(items);
      return Count != count;
    }

    /// <summary>Sorts the elements stably with the comparison.</summary>
    public void StableSort(Comparison<T> comparison)
    {
      // List.Sort is not stable; ties keep their order through the original index.
      var indexed = new List<KeyValuePair<int, T>>(Count);
      for (int i = 0; i < Count; i++)
      {
        indexed.Add(new KeyValuePair<int, T>(i, this[i]));
      }
      indexed.Sort((a, b) =>
      {
        int c = comparison(a.Value, b.Value);
        return c != 0 ? c : a.Key.CompareTo(b.Key);
      });
      for (int i = 0; i < Count; i++)
      {
        this[i] = indexed[i].Value;
      }
    }

    /// <summary>Sorts the elements stably with the comparer.</summary>
    public void StableSort(IComparer<T> comparer) => StableSort(comparer.Compare);

    public int f3b() => Count;

    public T[] p3v() => ToArray();

    public bool X3S(T item) => Contains(item);

    public int p3G(T item) => IndexOf(item);

    /// <summary>Replaces the element at the index.</summary>
    public void P3c(int index, T item) => this[index] = item;

    /// <summary>Removes the element at the index and returns it.</summary>
    public T TakeAt(int index)
    {
      T old = this[index];
      RemoveAt(index);
      return old;
    }
  }
}
