/*
 * Steps back and forth over a navigable sequence by holding its current element and asking the
 * sequence for that element's neighbours; the cursor starts at the sequence's first element.
 */
using zaldaNia.Utils;

namespace W3
{
	internal sealed class LinkedCursor<T> : ICursor<T> where T : class
	{
		private readonly INavigableSequence<T> list;
		private T current;

		public LinkedCursor(INavigableSequence<T> list)
		{
			this.list = list;
			current = list.First;
		}

		public bool Ok
		{
			get
			{
				// Holds only while the sequence has given back a non-null element for the current
				// position.
				return current != null;
			}
		}

		public void Next()
		{
			current = list.GetNext(current);
		}

		public void Previous()
		{
			current = list.GetPrevious(current);
		}

		public void ToFirst()
		{
			current = list.First;
		}

		public void ToLast()
		{
			current = list.Last;
		}

		public T Current
		{
			get
			{
				return current;
			}
		}

		public int Count
		{
			get
			{
				return list.Count;
			}
		}
	}
}
