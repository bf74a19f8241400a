using System.Collections.Generic;

namespace zaldaNia.Utils
{
  /// <summary>One shared empty sequence per element type.</summary>
  internal static class EmptyEnumerable<T>
  {
    internal static readonly IEnumerable<T> Instance = new T[0];
  }
}
