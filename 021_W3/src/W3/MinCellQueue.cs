/*
 * Keeps items in a binary min-heap of Cell objects indexed from 1. Each cell stores its own heap
 * index, so a caller holding a cell can remove it or change its priority without a search. Slot 0
 * serves as a sentinel during SiftUp, and the array has two slots beyond capacity. A removed cell
 * may be parked just past the live part of the array and handed out again by the next Add, so a
 * cell must not be used once it is removed.
 */
using System;

namespace W3
{
  /// <summary>
  /// This minimum priority queue has the usual operations, plus a
  /// decreasePriority operation in O(log n) worst-case time.
  /// It is backed by a heap, and as such is fairly space-efficient.
  /// </summary>
  internal sealed class MinCellQueue<T> where T : class
  {
    internal sealed class Cell
    {
      internal double Priority;
      internal T Content;
      /// <summary>
      /// Position of this cell in the heap array, updated by every sift and read by Remove and the
      /// priority changes.
      /// </summary>
      internal int Index;

      internal Cell(double priority, T content, int index)
      {
        Priority = priority;
        Content = content;
        Index = index;
      }
    }
    
    private Cell[] heap;
    private int capacity;
    private int size;
    
    public MinCellQueue(int initialCapacity)
    {
      // Example: with initialCapacity 10 the array has 12 slots, with 0 for the sentinel, 1 to 10
      // for cells and one spare.
      heap = new Cell[initialCapacity + 2];
      SetSize(0);
      capacity = initialCapacity;
    }
    
    public Cell Add(double priority, T content)
    {
      // Grows by a fixed 1024: capacity 10 becomes 1034 on the eleventh Add, with an array of 1036
      // slots.
      if (Size() == capacity)
      {
        capacity += 1024;
        var newHeap = new Cell[capacity + 2];
        Array.Copy(heap, 0, newHeap, 0, heap.Length);
        heap = newHeap;
      }
      Cell cell = null;
      // A cell parked there by an earlier Remove is taken out and reused instead of allocating a
      // new one.
      if (Size() + 2 < heap.Length)
      {
        cell = heap[Size() + 2];
        heap[Size() + 2] = null;
      }
      int num = Size();
      SetSize(num + 1);
      if (cell == null)
      {
        cell = new Cell(priority, content, Size());
      }
      else
      {
          cell.Priority = priority;
          cell.Content = content;
          cell.Index = Size();
      }

      // The new cell starts at the first free slot, which is the new Size, and moves up toward the
      // root.
      SiftUp(Size(), cell);
      return cell;
    }

    public void Clear()
    {
      // Nulls every live slot, whereas Reset only clears slot 0 and the slot after the last
      // element before setting the size to zero.
      for (int index = 1; index <= Size(); ++index)
      {
        heap[index] = null;
      }
      SetSize(0);
    }

    public void Reset()
    {
      heap[0] = null;
      heap[Size() + 1] = null;
      SetSize(0);
    }

    public void SiftUp(int index, Cell cell)
    {
      // Putting the cell itself in slot 0 ends the loop at the root: once index is 1, the parent
      // is slot 0, whose priority is not greater than the cell's.
      heap[0] = cell;
      int index1 = index / 2;
      Cell parent = heap[index1];
      // Example: adding priority 1 to the heap [5, 7] starts at index 3, moves 5 down to index 3
      // and settles the new cell at index 1.
      while (parent.Priority > cell.Priority)
      {
        heap[index] = parent;
        parent.Index = index;
        index = index1;
        index1 >>= 1;
        parent = heap[index1];
      }

      heap[index] = cell;
      cell.Index = index;
    }

    public void SiftDown(int index, Cell cell)
    {
      int index1 = index << 1;
      heap[Size() + 1] = heap[Size()];
      // Each round picks the smaller child and stops once the cell's priority is not larger than
      // it; the index1 < Size() test keeps the right child inside the heap.
      for (; index1 <= Size(); index1 <<= 1)
      {
        Cell child = heap[index1];
        if (index1 < Size() && heap[index1 + 1].Priority < child.Priority)
        {
          index1 = index1 + 1;
          child = heap[index1];
        }

        if (cell.Priority <= child.Priority)
        {
          break;
        }

        heap[index] = child;
        child.Index = index;
        index = index1;
      }

      heap[index] = cell;
      cell.Index = index;
    }

    public void Remove(Cell cell)
    {
      Cell last = heap[Size()];
      heap[Size()] = null;
      int num = Size();
      SetSize(num - 1);
      // The last cell fills the hole: it moves down if its priority is higher than the removed
      // cell's and up otherwise. When the removed cell was itself last, nothing moves.
      if(!ReferenceEquals(cell, last))
      {
        if (last.Priority > cell.Priority)
        {
          SiftDown(cell.Index, last);
        }
        else
        {
          SiftUp(cell.Index, last);
        }
      }

      if (Size() + 2 < heap.Length)
      {
        // The removed cell is parked for reuse by Add, and its content is cleared so it no longer
        // references the item.
        heap[Size() + 2] = cell;
        cell.Content = default (T);
      }
    }

    public void DecreasePriority(Cell cell, double priority)
    {
      cell.Priority = priority;
      SiftUp(cell.Index, cell);
    }

    public void IncreasePriority(Cell cell, double priority)
    {
      cell.Priority = priority;
      SiftDown(cell.Index, cell);
    }

    public void ChangePriority(Cell cell, double priority)
    {
      // Equal priorities take the increase path, where SiftDown leaves the cell in place.
      if (priority < cell.Priority)
      {
        DecreasePriority(cell, priority);
      }
      else
      {
        IncreasePriority(cell, priority);
      }
    }

    public Cell Peek()
    {
      // The cell with the lowest priority; slot 1 is null in a queue that was never filled or was
      // emptied by Clear or Remove.
      return heap[1];
    }

    public bool Empty
    {
      get
      {
        return Size() == 0;
      }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int Size()
    {
      return size;
    }

    [System.Runtime.CompilerServices.SpecialName]
    private void SetSize(int value)
    {
      size = value;
    }

    /// <summary>
    /// Checks that every live cell has content and that no child has a lower priority than its
    /// parent, logging the first failure found.
    /// </summary>
    public bool CheckHeap()
    {
      for (int index = 1; index <= Size(); ++index)
      {
        if (heap[index].Content == null)
        {
          DebugLog.WriteLine("cell with null content at " + index);
          return false;
        }
      }
      for (int index1 = 2; index1 <= Size(); ++index1)
      {
        if (heap[index1].Priority < heap[index1 / 2].Priority)
        {
          DebugLog.WriteLine("check failed at " + index1);
          DebugLog.WriteLine("child = " + heap[index1].Priority + " parent = " + heap[index1 / 2].Priority);
          return false;
        }
      }

      return true;
    }
  }
}
