using zaldaNia.Utils;

namespace W3
{
  /// <summary>
  /// Moves a cursor around its sequence as around a cycle: past the last element it comes back to
  /// the first, and before the first it comes back to the last.
  /// </summary>
  internal static class mXNt
  {
    /// <summary>Moves to the next element, from the last one to the first.</summary>
    internal static void QXNq<T>(ICursor<T> cursor)
    {
      cursor.Next();
      if (!cursor.Ok)
      {
        cursor.ToFirst();
      }
    }

    /// <summary>Moves to the previous element, from the first one to the last.</summary>
    internal static void SXNh<T>(ICursor<T> cursor)
    {
      cursor.Previous();
      if (!cursor.Ok)
      {
        cursor.ToLast();
      }
    }
  }
}
