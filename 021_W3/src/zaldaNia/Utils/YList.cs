using System;
using System.Collections;
using System.Collections.Generic;
using W3;
using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
  /// <summary>
  /// A doubly linked list whose elements are stored in <see cref="ListCell{T}"/>s, so that
  /// cells can be kept by callers and removed, moved or inserted around in constant time.
  /// </summary>
  public class YList<T> : ILinkedItemEnumerable<T>, IReadOnlyList<T>, IList<T>
  {
    private ListCell<T> firstCell;
    private ListCell<T> lastCell;
    private int count;

    public YList()
    {
    }

    public YList([NotNull] IEnumerable<T> items)
    {
      AddAll(items);
    }

    public YList([NotNull] ICursor<T> cursor)
    {
      AddAll(cursor);
    }

    public YList(T[] items)
    {
      foreach (T item in items)
      {
        AddLast(item);
      }
    }

    public int Count => count;

    /// <summary>This list as a linked-item enumerable.</summary>
    public ILinkedItemEnumerable<T> AsLinkedItemEnumerable() => this;

    public int Size => count;

    /// <summary>The number of elements (the library's internal name).</summary>
    internal int tRP => count;

    public bool IsEmpty => count == 0;

    [CanBeNull]
    public ListCell<T> FirstCell => firstCell;

    [CanBeNull]
    public ListCell<T> LastCell => lastCell;

    public T First => firstCell != null ? firstCell.info : default(T);

    public T Last => lastCell != null ? lastCell.info : default(T);

    public T this[int index]
    {
      get { return GetCell(index).info; }
      set { GetCell(index).info = value; }
    }

    [NotNull]
    public ListCell<T> GetCell(int index)
    {
      if (index < 0 || index >= count)
      {
        throw new ArgumentOutOfRangeException(nameof(index));
      }
      ListCell<T> cell = firstCell;
      for (int i = 0; i < index; i++)
      {
        cell = cell.next;
      }
      return cell;
    }

    public ListCell<T> Add(T item) => AddLast(item);

    public ListCell<T> Push(T item) => AddFirst(item);

    [NotNull]
    public ListCell<T> AddFirst(T item)
    {
      var cell = new ListCell<T>(item);
      AddFirstCell(cell);
      return cell;
    }

    [NotNull]
    public ListCell<T> AddLast(T item)
    {
      var cell = new ListCell<T>(item);
      AddLastCell(cell);
      return cell;
    }

    public void AddFirstCell([NotNull] ListCell<T> cell)
    {
      cell.previous = null;
      cell.next = firstCell;
      if (firstCell != null)
      {
        firstCell.previous = cell;
      }
      else
      {
        lastCell = cell;
      }
      firstCell = cell;
      count++;
    }

    public void AddLastCell([NotNull] ListCell<T> cell)
    {
      cell.next = null;
      cell.previous = lastCell;
      if (lastCell != null)
      {
        lastCell.next = cell;
      }
      else
      {
        firstCell = cell;
      }
      lastCell = cell;
      count++;
    }

    public void AddAll([NotNull] IEnumerable<T> items)
    {
      foreach (T item in items)
      {
        AddLast(item);
      }
    }

    public void AddAll([NotNull] ICursor<T> cursor)
    {
      for (; cursor.Ok; cursor.Next())
      {
        AddLast(cursor.Current);
      }
    }

    /// <summary>Inserts the item before the given cell, or at the end when the cell is null.</summary>
    [NotNull]
    public ListCell<T> InsertBefore(T item, [CanBeNull] ListCell<T> refCell)
    {
      var cell = new ListCell<T>(item);
      InsertCellBefore(cell, refCell);
      return cell;
    }

    /// <summary>Inserts the item after the given cell, or at the start when the cell is null.</summary>
    [NotNull]
    public ListCell<T> InsertAfter(T item, [CanBeNull] ListCell<T> refCell)
    {
      var cell = new ListCell<T>(item);
      InsertCellAfter(cell, refCell);
      return cell;
    }

    public void InsertCellBefore([NotNull] ListCell<T> cell, [CanBeNull] ListCell<T> refCell)
    {
      if (refCell == null)
      {
        AddLastCell(cell);
        return;
      }
      if (refCell == firstCell)
      {
        AddFirstCell(cell);
        return;
      }
      cell.next = refCell;
      cell.previous = refCell.previous;
      refCell.previous.next = cell;
      refCell.previous = cell;
      count++;
    }

    public void InsertCellAfter([NotNull] ListCell<T> cell, [CanBeNull] ListCell<T> refCell)
    {
      if (refCell == null)
      {
        AddFirstCell(cell);
        return;
      }
      if (refCell == lastCell)
      {
        AddLastCell(cell);
        return;
      }
      cell.previous = refCell;
      cell.next = refCell.next;
      refCell.next.previous = cell;
      refCell.next = cell;
      count++;
    }

    public void Insert(int index, T item)
    {
      if (index == count)
      {
        AddLast(item);
      }
      else
      {
        InsertBefore(item, GetCell(index));
      }
    }

    /// <summary>Unlinks the cell from this list and returns its element; the cell keeps its own links, so a walk over the list may go on from it.</summary>
    public T RemoveCell([NotNull] ListCell<T> cell)
    {
      if (cell.previous != null)
      {
        cell.previous.next = cell.next;
      }
      else
      {
        firstCell = cell.next;
      }
      if (cell.next != null)
      {
        cell.next.previous = cell.previous;
      }
      else
      {
        lastCell = cell.previous;
      }
      count--;
      return cell.info;
    }

    public bool Remove(T item)
    {
      ListCell<T> cell = FindCell(item);
      if (cell == null)
      {
        return false;
      }
      RemoveCell(cell);
      return true;
    }

    public T RemoveAt(int index) => RemoveCell(GetCell(index));

    /// <summary>Removes the element that the cursor, which must be one of this list's, points at.</summary>
    public T RemoveAt([NotNull] ICursor<T> cursor)
    {
      if (cursor is YListCursor own && own.List == this && own.Cell != null)
      {
        ListCell<T> cell = own.Cell;
        own.Cell = cell.next;
        return RemoveCell(cell);
      }
      T item = cursor.Current;
      Remove(item);
      return item;
    }

    public void RemoveAll([NotNull] IEnumerable<T> items)
    {
      foreach (T item in items)
      {
        Remove(item);
      }
    }

    public void RemoveAll([NotNull] Predicate<T> predicate)
    {
      for (ListCell<T> cell = firstCell; cell != null;)
      {
        ListCell<T> next = cell.next;
        if (predicate(cell.info))
        {
          RemoveCell(cell);
        }
        cell = next;
      }
    }

    /// <summary>Removes and returns the first element.</summary>
    public T Pop() => RemoveCell(firstCell ?? throw new InvalidOperationException("List is empty"));

    /// <summary>Removes and returns the last element.</summary>
    public T PopLast() => RemoveCell(lastCell ?? throw new InvalidOperationException("List is empty"));

    public T Peek() => First;

    public void Clear()
    {
      firstCell = null;
      lastCell = null;
      count = 0;
    }

    [CanBeNull]
    public ListCell<T> FindCell(T item)
    {
      var comparer = EqualityComparer<T>.Default;
      for (ListCell<T> cell = firstCell; cell != null; cell = cell.next)
      {
        if (comparer.Equals(cell.info, item))
        {
          return cell;
        }
      }
      return null;
    }

    public bool Contains(T item) => FindCell(item) != null;

    public int IndexOf(T item)
    {
      var comparer = EqualityComparer<T>.Default;
      int index = 0;
      for (ListCell<T> cell = firstCell; cell != null; cell = cell.next, index++)
      {
        if (comparer.Equals(cell.info, item))
        {
          return index;
        }
      }
      return -1;
    }

    /// <summary>The cell after the given one, wrapping from the last to the first.</summary>
    [CanBeNull]
    public ListCell<T> hR5([NotNull] ListCell<T> cell) => cell.next ?? firstCell;

    /// <summary>The cell before the given one, wrapping from the first to the last.</summary>
    [CanBeNull]
    public ListCell<T> uRy([NotNull] ListCell<T> cell) => cell.previous ?? lastCell;

    /// <summary>Moves all cells of the other list to the end of this one and leaves the other empty.</summary>
    public void Splice([NotNull] YList<T> other)
    {
      if (other == this || other.firstCell == null)
      {
        return;
      }
      if (lastCell == null)
      {
        firstCell = other.firstCell;
      }
      else
      {
        lastCell.next = other.firstCell;
        other.firstCell.previous = lastCell;
      }
      lastCell = other.lastCell;
      count += other.count;
      other.Clear();
    }

    public void Reverse()
    {
      ListCell<T> cell = firstCell;
      while (cell != null)
      {
        ListCell<T> next = cell.next;
        cell.next = cell.previous;
        cell.previous = next;
        cell = next;
      }
      (firstCell, lastCell) = (lastCell, firstCell);
    }

    /// <summary>Sorts the elements stably; the cells keep their elements.</summary>
    public void Sort([CanBeNull] IComparer<T> comparer)
    {
      if (count < 2)
      {
        return;
      }
      var cells = new List<ListCell<T>>(count);
      for (ListCell<T> cell = firstCell; cell != null; cell = cell.next)
      {
        cells.Add(cell);
      }
      comparer = comparer ?? Comparer<T>.Default;
      // A stable merge sort keeps equal elements in their order.
      var sorted = MergeSort(cells, (a, b) => comparer.Compare(a.info, b.info));
      Clear();
      foreach (var cell in sorted)
      {
        AddLastCell(cell);
      }
    }

    public void Sort([NotNull] Comparison<T> comparison) => Sort(Comparer<T>.Create(comparison));

    public void Sort() => Sort((IComparer<T>) null);

    private static List<ListCell<T>> MergeSort(List<ListCell<T>> items, Comparison<ListCell<T>> compare)
    {
      if (items.Count < 2)
      {
        return items;
      }
      int middle = items.Count / 2;
      var left = MergeSort(items.GetRange(0, middle), compare);
      var right = MergeSort(items.GetRange(middle, items.Count - middle), compare);
      var result = new List<ListCell<T>>(items.Count);
      int i = 0, j = 0;
      while (i < left.Count && j < right.Count)
      {
        result.Add(compare(right[j], left[i]) < 0 ? right[j++] : left[i++]);
      }
      while (i < left.Count)
      {
        result.Add(left[i++]);
      }
      while (j < right.Count)
      {
        result.Add(right[j++]);
      }
      return result;
    }

    [NotNull]
    public T[] ToArray()
    {
      var result = new T[count];
      int i = 0;
      for (ListCell<T> cell = firstCell; cell != null; cell = cell.next)
      {
        result[i++] = cell.info;
      }
      return result;
    }

    [NotNull]
    public ICursor<T> GetCursor() => new YListCursor(this);

    public IEnumerator<T> GetEnumerator()
    {
      for (ListCell<T> cell = firstCell; cell != null; cell = cell.next)
      {
        yield return cell.info;
      }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    // Callers hand the list on where a plain IList is taken.
    bool ICollection<T>.IsReadOnly => false;

    void ICollection<T>.Add(T item) => AddLast(item);

    void IList<T>.RemoveAt(int index) => RemoveAt(index);

    void ICollection<T>.CopyTo(T[] array, int arrayIndex) => ToArray().CopyTo(array, arrayIndex);

    public override string ToString() => "[" + string.Join(", ", this) + "]";

    private sealed class YListCursor : ICursor<T>
    {
      internal readonly YList<T> List;
      internal ListCell<T> Cell;

      public YListCursor(YList<T> list)
      {
        List = list;
        Cell = list.firstCell;
      }

      public bool Ok => Cell != null;

      public T Current => Cell != null ? Cell.info : default(T);

      public int Count => List.count;

      public void Next() => Cell = Cell?.next;

      public void Previous() => Cell = Cell?.previous;

      public void ToFirst() => Cell = List.firstCell;

      public void ToLast() => Cell = List.lastCell;
    }

    /// <summary>A list that holds the one item.</summary>
    public YList(T item)
    {
      AddLast(item);
    }

    /// <summary>An empty list that can't be changed.</summary>
    public static IList<T> EmptyList => System.Array.Empty<T>();

    /// <summary>The item in the list's cell.</summary>
    internal T uRN(ListCell<T> cell) => cell.info;

    /// <summary>Replaces the item in the list's cell.</summary>
    internal void mRL(ListCell<T> cell, T item) => cell.info = item;

    /// <summary>A forward iterator from the first cell on.</summary>
    internal IForwardIterator<T> hRY() => new CellIterator(firstCell);

    private sealed class CellIterator : IForwardIterator<T>
    {
      private ListCell<T> cell;

      public CellIterator(ListCell<T> first)
      {
        cell = first;
      }

      public bool HasNext => cell != null;

      public T Next()
      {
        T item = cell.info;
        cell = cell.next;
        return item;
      }
    }

    /// <summary>The cells from first to last; the current cell may be removed while walking.</summary>
    public IEnumerable<ListCell<T>> ListCells
    {
      get
      {
        for (ListCell<T> cell = firstCell; cell != null;)
        {
          ListCell<T> next = cell.next;
          yield return cell;
          cell = next;
        }
      }
    }

    /// <summary>Inserts the items, in their order, starting at the index.</summary>
    public void AddAll(int index, [NotNull] IEnumerable<T> items)
    {
      foreach (T item in items)
      {
        Insert(index++, item);
      }
    }
  }
}
