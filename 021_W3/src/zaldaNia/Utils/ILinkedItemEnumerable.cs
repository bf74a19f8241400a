using System.Collections.Generic;
using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
  /// <summary>
  /// A sequence of linked items that knows its size and ends, and gives a cursor over them.
  /// </summary>
  public interface ILinkedItemEnumerable<T> : IReadOnlyList<T>
  {
    /// <summary>The first item, or the default when the sequence is empty.</summary>
    [CanBeNull]
    T First { get; }

    /// <summary>The last item, or the default when the sequence is empty.</summary>
    [CanBeNull]
    T Last { get; }

    /// <summary>A cursor that starts at the first item.</summary>
    [NotNull]
    ICursor<T> GetCursor();
  }
}
