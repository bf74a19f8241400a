using System.Collections;
using System.Collections.Generic;

namespace W3
{

	internal class TreeSet<T> : ISortedSet<T>, IEnumerable<T> where T : class
	{

		protected TreeMap<T, object> map;

		public TreeSet()
		{
			map = new TreeMap<T, object>();
		}

		/// <summary>
		/// Uses the default ordering of the map, not any comparator that the source collection may
		/// have.
		/// </summary>
		public TreeSet(IEnumerable<T> coll) : this()
		{
			foreach (T item in coll)
			{
				Add(item);
			}
		}

		/// <summary>
		/// Keeps the comparator of the source set, so the copy sorts its items the same way.
		/// </summary>
		public TreeSet(TreeSet<T> s) : this(s.Comparator())
		{
			foreach (T item in s)
			{
				Add(item);
			}
		}

		public TreeSet(IComparer<T> comp)
		{
			map = new TreeMap<T, object>(comp);
		}

		public bool Add(T item)
		{
			//if the map already held an entry for the item, the add operation
			//in fact replaced an entry already existing in the set
			//so in this case return false, that no new item was added
			return (map.Put(item, Present) != Present);
		}

		public bool RemoveIf(System.Predicate<T> match)
		{
			return map.RemoveKeysWhere(match);
		}

		public void AddAll(IEnumerable<T> coll)
		{
			foreach (T indexedRec in coll)
			{
				Add(indexedRec);
			}
		}

		public void Clear()
		{
			map.Clear();
		}

		public bool Contains(T item)
		{
			return map.ContainsKey(item);
		}

		public IComparer<T> Comparator()
		{
			return map.GetComparer();
		}

		public T First()
		{
			return map.FirstKey();
		}

		public T Last()
		{
			return map.LastKey();
		}

		public bool IsEmpty()
		{
			return (map.Count == 0);
		}

		public IForwardIterator<T> GetKeys()
		{
			return map.CreateKeyIterator();
		}

		public bool Remove(T item)
		{
			// True only when an entry was actually removed, because the stored value is always
			// Present.
			return (map.RemoveKey(item) == Present);
		}

		public int Count
		{
			//returns the number of item in the set
			get { return map.Count; }
		}

		public TreeSet<T> Copy()
		{
			return new TreeSet<T>(this);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return map.Keys.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// One shared sentinel object serves as the value for every key; its identity is what Add
		/// and Remove compare against.
		/// </summary>
		private static readonly object Present = new object();
	}

}
