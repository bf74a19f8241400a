using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
	public static class LinkedItemEnumerableExtensions
	{
    /// <summary>
    /// An array with copy of the elements.
    /// </summary>
    [NotNull]
    public static TItem[] ToArray<TItem>([NotNull] this ILinkedItemEnumerable<TItem> list)
    {
      // The array size comes from Count, so Count must match the number of items enumerated.
      TItem[] array = new TItem[list.Count];
      if (array.Length != 0)
      {
        int index = 0;
        foreach (TItem item in list)
        {
          array[index++] = item;
        }
      }
      return array;
    }
    
		/// <summary>
		/// Get an <see cref="T:zaldaNia.Utils.YList`1" /> with the elements of this <see cref="ILinkedItemEnumerable{T}"/>.
		/// </summary>
		internal static YList<T> ToYList<T>(this ILinkedItemEnumerable<T> items)
		{
			YList<T> list = new YList<T>();
			if (items.Count > 0)
			{
				foreach (T current in items)
				{
					list.AddLast(current);
				}
			}
			return list;
		}

    /// <summary>
    /// Create a <see cref="T:zaldaNia.Utils.YList`1" /> with the elements of collection.
    /// </summary>
    internal static YList<T> CreateYList<T>(this IEnumerable<T> collection)
		{
			YList<T> list = new YList<T>();
      foreach (T t in collection)
      {
        list.AddLast(t);
      }
      return list;
		}
    
    /// <summary>
    /// Gets the item at a specific index fast.
    /// </summary>
    /// <param name="list">The list to start with.</param>
    /// <param name="index">The index.</param>
    /// <typeparam name="TCell"></typeparam>
    /// <remarks>
    /// Based on the given index, decides from which direction is the fastest to reach the item at index.
    /// </remarks>
    internal static TCell GetAt<TCell>(this INavigableSequence<TCell> list, int index) where TCell : class
    {
      int count = list.Count;
      if (index < -count || index >= count)
        return null;
      // A negative index counts from the end: with a count of 10, -1 maps to 9.
      var absoluteIndex = index < 0 ? count + index : index;
      // Walks from whichever end is nearer: with a count of 10 and index 7, it takes 2 steps back
      // from Last.
      if (absoluteIndex > count / 2)
      {
        int steps = count - absoluteIndex - 1;
        TCell cell = list.Last;
        while (steps-- > 0)
          cell = list.GetPrevious(cell);
        return cell;
      }
      int remaining = absoluteIndex;
      TCell current = list.First;
      while (remaining-- > 0)
        current = list.GetNext(current);
      return current;
    }
	}
}
