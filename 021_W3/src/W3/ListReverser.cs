// ListReverser: the list helper whose Reverse reverses a list in place (DetourEdgeRouter turns a path around with it).
using System.Collections.Generic;

namespace W3
{
  internal static class ListReverser
  {
    internal static void Reverse<T>(IList<T> list)
    {
      for (int i = 0, j = list.Count - 1; i < j; i++, j--)
      {
        (list[i], list[j]) = (list[j], list[i]);
      }
    }
  }
}
