using System.Collections.Generic;

namespace W3
{
  /// <summary>
  /// A forward iterator that tells whether an element is left before it is taken.
  /// </summary>
  internal sealed class aNN<T>
  {
    private readonly IEnumerator<T> source;
    private bool hasNext;

    public aNN(IEnumerable<T> items)
    {
      source = items.GetEnumerator();
      hasNext = source.MoveNext();
    }

    /// <summary>Whether another element is left.</summary>
    public bool HasNext => hasNext;

    /// <summary>Returns the next element and moves past it.</summary>
    public T Next()
    {
      T current = source.Current;
      hasNext = source.MoveNext();
      return current;
    }
  }
}
