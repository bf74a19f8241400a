using System.Collections.Generic;

namespace W3
{
	internal static class ReadOnlyListExtensions
	{
		/// <summary>
    /// Retrieves and returns the last item in the specified list.
		/// </summary>
		public static T GetLast<T>([zaldaNia.Annotations.NotNull] this IReadOnlyList<T> list)
		{
			// An empty list makes this index -1, so the call throws.
			return list[list.Count - 1];
		}

    /// <summary>
    /// Retrieves and returns the first item in the specified list.
    /// </summary>
    public static T GetFirst<T>([zaldaNia.Annotations.NotNull] this IReadOnlyList<T> list)
    {
      // Throws on an empty list.
      return list[0];
    }
	}
}
