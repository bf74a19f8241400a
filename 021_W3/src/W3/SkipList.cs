/*
 * Keeps items ordered by a comparer in a skip list. The bottom level is a doubly linked list
 * holding every item between the head and tail sentinels; higher levels link to it through up and
 * down pointers, and each level has its own pair of sentinels. Searches start at topHead or
 * topTail, move along a level, then drop down. Compare places head sentinels below every item and
 * tail sentinels above. Insert places items by the comparer, while InsertBefore, InsertAfter and
 * InsertBetween place them by position, so callers of those must keep the order that Find and its
 * variants rely on.
 */
using System.Collections.Generic;
using System.Text;

namespace W3
{
	internal class SkipList<T> where T : class
	{
	  private readonly Cell head;
	  private readonly Cell tail;
	  private Cell topHead;
	  private Cell topTail;
	  private int levelCount;
	  private readonly IComparer<T> comparer;
	  private int size;
	  private readonly RandomSource random;

		public SkipList(IComparer<T> comparer)
		{
			random = new RandomSource(42L);
			head = topHead = new Cell();
			tail = topTail = new Cell();
			head.next = tail;
			tail.previous = head;
			this.comparer = comparer;
			size = 0;
			levelCount = 1;
		}

		public Cell Insert(T item)
		{
		  int level = RandomLevel();
		  Cell cell = topHead;
		  // Finds, on the top level, the last cell whose item is not greater than the new one.
		  // Equal items are passed over, so a new item goes after any existing equal items.
		  for (; Compare(item, cell.next) >= 0; cell = cell.next)
		  {
		  }
		  int currentLevel = levelCount;
		  Cell above = null;
		  Cell below = null;
		  // Each level above the current height gets fresh sentinels and holds only the new item.
		  // Afterwards, above is the lowest of these new cells, so the tower can be joined to it
		  // from below.
		  while (levelCount < level)
		  {
			Cell newCell = new Cell();
			newCell.item = item;
			Cell newHead = new Cell();
			Cell newTail = new Cell();
			newHead.down = topHead;
			topHead.up = newHead;
			topHead = newHead;
			newTail.down = topTail;
			topTail.up = newTail;
			topTail = newTail;
			newHead.next = (newTail.previous = newCell);
			newCell.previous = newHead;
			newCell.next = newTail;
			if (below != null)
			{
			  newCell.down = below;
			  below.up = newCell;
			}
			else
			{
			  above = newCell;
			}
			below = newCell;
			levelCount++;
		  }
		  // When the item's height is lower than the list's, the search descends to the item's top
		  // level before inserting.
		  while (currentLevel > level)
		  {
			cell = cell.down;
			currentLevel--;
			for (; Compare(item, cell.next) >= 0; cell = cell.next)
			{
			}
		  }
		  // Inserts one cell per level, from the item's top level down to the bottom. Each cell is
		  // linked to the cell above it, and the search continues forward on the next level down;
		  // the bottom cell is returned.
		  while (true)
		  {
			Cell inserted = new Cell();
			inserted.item = item;
			inserted.previous = cell;
			inserted.next = cell.next;
			cell.next.previous = inserted;
			cell.next = inserted;
			if (above != null)
			{
			  inserted.up = above;
			  above.down = inserted;
			}
			above = inserted;
			cell = cell.down;
			if (cell == null)
			{
			  size++;
			  return inserted;
			}
			for (; Compare(item, cell.next) >= 0; cell = cell.next)
			{
			}
		  }
		}

		private int RandomLevel()
		{
			// Starts at 1 and adds a level for each consecutive true from NEs, up to 11 more, so
			// the height ranges from 1 to 12.
			int level = 1;
            if (random.NEs())
            {
                ++level;
                if (random.NEs())
                {
                    ++level;
                    if (random.NEs())
                    {
                        ++level;
                        if (random.NEs())
                        {
                            ++level;
                            if (random.NEs())
                            {
                                ++level;
                                if (random.NEs())
                                {
                                    ++level;
                                    if (random.NEs())
                                    {
                                        ++level;
                                        if (random.NEs())
                                        {
                                            ++level;
                                            if (random.NEs())
                                            {
                                                ++level;
                                                if (random.NEs())
                                                {
                                                    ++level;
                                                    if (random.NEs())
                                                    {
                                                        ++level;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return level;
		}

		public void RemoveRange(Cell first, Cell last)
		{
			// first and last are bottom cells, with first not after last; a single cell takes the
			// plain Remove path.
			if ((object)first == (object)last)
			{
				Remove(first);
				return;
			}
			Cell left = first.previous;
			Cell right = last.next;
			// On each level the range's neighbours are joined. Then left and right climb to the
			// nearest cells with an up link; the sentinels' up chains supply such cells on every
			// level up to the top.
			for (int i = 0; i < levelCount; i++)
			{
				left.next = right;
				right.previous = left;
				if (i != levelCount - 1)
				{
					for (; left.up == null; left = left.previous)
					{
					}
					left = left.up;
					for (; right.up == null; right = right.next)
					{
					}
					right = right.up;
				}
			}
			TrimLevels();
			// Removed cells keep their next links, so walking from first to last counts the range:
			// three cells give two steps plus the final decrement.
			while ((object)first != (object)last)
			{
				first = first.next;
				size--;
			}
			size--;
		}

		public Cell InsertAfter(Cell cell, T item)
		{
			try
			{
				// A null cell means the front: an empty list uses Insert, otherwise the item goes
				// before the first cell.
				if (cell == null)
				{
					if (size == 0)
					{
						return Insert(item);
					}
					return InsertBefore(First(), item);
				}
				return InsertBetween(item, cell, cell.next);
			}
			finally
			{
			}
		}

		public Cell InsertBefore(Cell cell, T item)
		{
			try
			{
				if (cell == null)
				{
					if (size == 0)
					{
						return Insert(item);
					}
					return InsertAfter(Last(), item);
				}
				return InsertBetween(item, cell.previous, cell);
			}
			finally
			{
			}
		}

		private Cell InsertBetween(T item, Cell left, Cell right)
		{
		  int level = RandomLevel();
		  Cell below = null;
		  // Unlike in Insert, new top levels start empty here, because the climb below places the
		  // item's cells into them.
		  while (levelCount < level)
		  {
			Cell newHead = new Cell();
			Cell newTail = new Cell();
			newHead.down = topHead;
			topHead.up = newHead;
			topHead = newHead;
			newTail.down = topTail;
			topTail.up = newTail;
			topTail = newTail;
			newHead.next = newTail;
			newTail.previous = newHead;
			levelCount++;
		  }
		  Cell first = null;
		  int count = 0;
		  while (true)
		  {
			Cell inserted = new Cell();
			inserted.item = item;
			inserted.previous = left;
			inserted.next = right;
			left.next = inserted;
			right.previous = inserted;
			if (below == null)
			{
			  first = inserted;
			}
			else
			{
			  inserted.down = below;
			  below.up = inserted;
			}
			below = inserted;
			count++;
			if (count >= level)
			{
			  break;
			}
			// Climbs from the current neighbours to the nearest cells that continue upward; these
			// become the neighbours on the next level.
			for (; left.up == null; left = left.previous)
			{
			}
			left = left.up;
			for (; right.up == null; right = right.next)
			{
			}
			right = right.up;
		  }
		  size++;
		  return first;
		}

		public int Size()
		{
			return size;
		}

		public void Remove(Cell cell)
		{
			// Unlinks the cell and every cell above it, clearing their links; passing a bottom
			// cell removes the item's whole tower.
			while (true)
			{
				Cell before = cell.previous;
				Cell after = cell.next;
				Cell upper = cell.up;
				cell.up = null;
				cell.previous = (cell.next = (cell.down = null));
				before.next = after;
				after.previous = before;
				if (upper == null)
				{
					break;
				}
				cell = upper;
			}
			TrimLevels();
			size--;
		}

		private void TrimLevels()
		{
			while (levelCount > 1 && (object)topHead.next == (object)topTail)
			{
				topTail = topTail.down;
				topHead = topHead.down;
				topTail.up = (topHead.up = null);
				levelCount--;
			}
		}

		public void Clear()
		{
			size = 0;
			levelCount = 1;
			head.next = tail;
			tail.previous = head;
			// Cutting the bottom sentinels' up links discards all higher levels at once.
			tail.up = (head.up = null);
			topTail = tail;
			topHead = head;
		}

		public Cell NextOf(Cell cell)
		{
			Cell next = cell.next;
			if (next.next == null)
			{
				return null;
			}
			return next;
		}

		public Cell PreviousOf(Cell cell)
		{
			Cell previous = cell.previous;
			if (previous.previous == null)
			{
				return null;
			}
			return previous;
		}

		public Cell First()
		{
			return NextOf(head);
		}

		public Cell Last()
		{
			return PreviousOf(tail);
		}

		internal IForwardIterator<T> Items()
		{
			return new CellEnumerator(this, head);
		}

		public Cell Find(T item)
		{
			Cell cell = topHead;
			while (true)
			{
				// Stops before any equal item on each level, so the bottom check returns the first
				// cell equal to the item, or null if none matches.
				for (; Compare(item, cell.next) > 0; cell = cell.next)
				{
				}
				if (cell.down == null)
				{
					if (Compare(item, cell.next) == 0)
					{
						return cell.next;
					}
					return null;
				}
				cell = cell.down;
			}
		}

		public Cell FindLower(T item)
		{
			Cell cell = topHead;
			while (true)
			{
				// Stops at the last cell not greater than the item. For items 1, 3, 5, a query of
				// 4 gives 3 and a query of 3 gives 3; a query of 0 reaches only the head sentinel,
				// so the result is null.
				for (; Compare(item, cell.next) >= 0; cell = cell.next)
				{
				}
				if (cell.down == null)
				{
					if (cell.next == null || cell.previous == null)
					{
						return null;
					}
					return cell;
				}
				cell = cell.down;
			}
		}

		public Cell FindHigher(T item)
		{
			Cell cell = topTail;
			while (true)
			{
				// Mirrors FindLower from the tail side and ends at the first cell not less than
				// the item: for 1, 3, 5, a query of 4 gives 5 and a query of 6 returns null.
				for (; Compare(item, cell.previous) <= 0; cell = cell.previous)
				{
				}
				if (cell.down == null)
				{
					if (cell.next == null || cell.previous == null)
					{
						return null;
					}
					return cell;
				}
				cell = cell.down;
			}
		}

		private int Compare(T item, Cell cell)
		{
			// A cell without a previous link is a head sentinel, ordered before every item; a cell
			// without a next link is a tail sentinel, ordered after every item.
			if (cell.previous == null)
			{
				return 1;
			}
			if (cell.next == null)
			{
				return -1;
			}
			return comparer.Compare(item, cell.item);
		}

		public override string ToString()
		{
	  StringBuilder builder = new StringBuilder();
			builder.Append("SkipList{ size: ");
			builder.Append(Size());
			builder.Append("; ");
	  IForwardIterator<T> items = Items();
	  while (items.HasNext)
	  {
		T item = items.Next();
		builder.Append((object) item).Append(", ");
	  }
			builder.Append("}");
			return builder.ToString();
		}

		public sealed class Cell
		{
			internal Cell next;

			internal Cell previous;

			internal Cell up;

			internal Cell down;

			internal T item;

			public Cell GetNext()
			{
				if (next.next == null)
				{
					return null;
				}
				return next;
			}

			public Cell GetPrevious()
			{
				if (previous.previous == null)
				{
					return null;
				}
				return previous;
			}

			public T GetItem()
			{
				return item;
			}
		}

		private sealed class CellEnumerator : IForwardIterator<T>
		{
			private Cell current;

			private readonly SkipList<T> list;

			public CellEnumerator(SkipList<T> list, Cell start)
			{
				this.list = list;
				// Yields the cells after start, so starting at head covers every bottom-level
				// item.
				current = this.list.NextOf(start);
			}

			public bool HasNext
			{
				get
				{
					return current != null;
				}
			}

			public T Next()
			{
				T item = current.item;
				current = list.NextOf(current);
				return item;
			}
		}
	}
}
