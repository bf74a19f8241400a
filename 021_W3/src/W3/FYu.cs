using System.Collections.Generic;

namespace W3
{
  /// <summary>
  /// A hash set with the library's internal method names next to those of <see cref="HashSet{T}"/>.
  /// </summary>
  internal class FYu<T> : HashSet<T>
  {
    public FYu()
    {
    }

    public FYu(int capacity) : base(capacity)
    {
    }

    public FYu(IEnumerable<T> items) : base(items)
    {
    }

    /// <summary>Whether the set holds the element.</summary>
    public bool JYr(T item) => Contains(item);

    /// <summary>Adds the element; false when it was there already.</summary>
    public bool hYP(T item) => Add(item);

    /// <summary>Gets the number of elements.</summary>
    public int IYi() => Count;

    /// <summary>Removes the element.</summary>
    public bool sYx(T item) => Remove(item);

    /// <summary>An enumerator over the elements.</summary>
    public Enumerator CYQ() => GetEnumerator();

    /// <summary>Adds all elements of the sequence.</summary>
    public void QYG(IEnumerable<T> items) => UnionWith(items);

    /// <summary>Removes all elements.</summary>
    public void vYM() => Clear();

    internal int tRP => Count;
  }
}
