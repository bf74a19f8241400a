/*
 * Walks a first enumerator to its end and then a second, reporting both as T; the inFirst flag
 * records which one Current reads from.
 */
using System.Collections;
using System.Collections.Generic;

namespace W3
{
  internal sealed class ConcatEnumerator<T, TFirst, TSecond> : IEnumerator<T> where TFirst : T where TSecond : T
  {
    private readonly IEnumerator<TFirst> first;
    private readonly IEnumerator<TSecond> second; 

    /// <summary>
    /// Becomes false once the first enumerator is exhausted and returns to true only on Reset.
    /// </summary>
    private bool inFirst = true;

    public ConcatEnumerator(IEnumerator<TFirst> first, IEnumerator<TSecond> second)
    {
      this.first = first;
      this.second = second;
    }

    public T Current
    {
      get
      {
        return inFirst ? (T) first.Current : second.Current;
      }
    }

    object IEnumerator.Current
    {
      get
      {
        return Current;
      }
    }

    /// <summary>
    /// Disposes both enumerators, including a second one that was never reached.
    /// </summary>
    public void Dispose()
    {
      first.Dispose();
      second.Dispose();
    }

    public bool MoveNext()
    {
      if (inFirst)
      {
        if (first.MoveNext())
        {
          return true;
        }
        // When the first source is empty, the same call goes straight on to the second, so no
        // empty step is reported.
        inFirst = false;
      }
      return second.MoveNext();
    }

    public void Reset()
    {
      inFirst = true;
      first.Reset();
      second.Reset();
    }
  }
}
