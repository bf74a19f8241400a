using System;
using System.Collections;
using System.Collections.Generic;
using W3;
using zaldaNia.Layout.Graph;

namespace zaldaNia.Utils.Collections
{
  /// <summary>
  /// A collection whose items link to their neighbours: it knows its ends and steps from an item
  /// to the next or previous one.
  /// </summary>
  internal interface LinkedItemCollection<T> : INavigableSequence<T> where T : class
  {
  }

  /// <summary>
  /// Enumerates a linked collection from its first item along the items' links.
  /// </summary>
  internal sealed class LinkedItemEnumerator<T> : IEnumerator<T> where T : class
  {
    private readonly INavigableSequence<T> list;
    private T current;
    private bool started;

    internal LinkedItemEnumerator(INavigableSequence<T> list)
    {
      this.list = list;
    }

    public T Current => current;

    object IEnumerator.Current => current;

    public bool MoveNext()
    {
      if (!started)
      {
        started = true;
        current = list.First;
      }
      else if (current != null)
      {
        current = list.GetNext(current);
      }
      return current != null;
    }

    public void Reset()
    {
      started = false;
      current = null;
    }

    public void Dispose()
    {
    }
  }
}
