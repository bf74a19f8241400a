// Missing from the first commit; written from its callers.
using System.Collections.Generic;

namespace zaldaNia.Utils
{
  internal static class Maps
  {
    /// <summary>
    /// The value that occurs most often; of equally frequent values the first one wins. An empty
    /// sequence gives the default.
    /// </summary>
    internal static T GetMostCommonValue<T>(IEnumerable<T> values)
    {
      Dictionary<T, int> counts = new Dictionary<T, int>();
      T best = default(T);
      int bestCount = 0;
      foreach (T value in values)
      {
        counts.TryGetValue(value, out int count);
        counts[value] = ++count;
        if (count > bestCount)
        {
          best = value;
          bestCount = count;
        }
      }
      return best;
    }
  }
}
