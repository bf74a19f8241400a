/*
 * Adapts a navigable sequence to IEnumerator. The started flag tells the first MoveNext, which
 * takes the sequence's first element, apart from later calls, which step to the following element.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace W3
{
	internal sealed class LinkedEnumerator<T> : IEnumerator<T>, IEnumerator, IDisposable where T : class
  {
    private readonly INavigableSequence<T> list;
    private bool started;
    private T current;

    public LinkedEnumerator(INavigableSequence<T> list)
    {
      this.list = list;
    }

    public void Dispose()
    {
    }

    public bool MoveNext()
    {
      if (started)
        Current = list.GetNext(Current);
      else
      {
        Current = list.First;
        started = true;
      }
      // Enumeration ends at the first null element the sequence returns.
      return Current != null;
    }

    public void Reset()
    {
      Current = default(T);
      started = false;
    }

    public T Current
    {
			get
			{
				return this.current;
			}
			private set
			{
				this.current = value;
			}
		}

    object IEnumerator.Current => (object) this.Current;
  }
}
