/*
 * Presents two sequences whose element types both derive from T as one sequence of T: all items of
 * the first, then all of the second. Each enumeration asks both sources for fresh enumerators, so
 * it can be repeated.
 */
using System.Collections;
using System.Collections.Generic;

namespace W3
{
  internal sealed class ConcatEnumerable<T, TFirst, TSecond> : IEnumerable<T> where TFirst : T where TSecond : T
  {
    private readonly IEnumerable<TFirst> first;
    private readonly IEnumerable<TSecond> second;

    public ConcatEnumerable(IEnumerable<TFirst> first, IEnumerable<TSecond> second)
    {
      this.first = first;
      this.second = second;
    }

    public IEnumerator<T> GetEnumerator()
    {
        return new ConcatEnumerator<T, TFirst, TSecond>(first.GetEnumerator(), second.GetEnumerator());
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new ConcatEnumerator<T, TFirst, TSecond>(first.GetEnumerator(), second.GetEnumerator());
    }
  }
}
