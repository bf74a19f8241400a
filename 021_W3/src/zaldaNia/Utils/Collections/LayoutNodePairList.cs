/*
 * Doubly linked list whose links are stored on the items themselves, in PreviousItem and NextItem.
 * OutItem is the head, InItem the tail and ItemCount the size. An item has only one pair of links,
 * so it can be in one such list at a time. Remove and Clear do not reset an item's own links.
 * IndexOf walks from the head until it finds the item by reference.
 */
using System.Collections.Generic;
using zaldaNia.Annotations;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
namespace zaldaNia.Utils.Collections
{
  internal sealed class LayoutNodePairList<T> : LinkedItemCollection<T>, zaldaNia.Utils.ILinkedItemEnumerable<T>, System.Collections.Generic.IReadOnlyList<T>, System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable, System.Collections.Generic.IReadOnlyCollection<T> where T:LayoutGraphItemBase
  {
    public static readonly LayoutNodePairList<T> Empty = new LayoutNodePairList<T>();

    internal T OutItem;
    internal T InItem;
    internal int ItemCount;

    public LayoutNodePairList()
    {
    }

    internal void Append(T item)
    {
      // The links are set first. When the layout context is suspended the method stops here, and
      // the list's head, tail and count stay as they were.
      item.PreviousItem = (LayoutGraphItemBase) InItem;
      item.NextItem = (LayoutGraphItemBase) null;
      if (LayoutGraphContext.Instance.IsSuspended)
        return;
      ++this.ItemCount;
      // An empty list has no tail, so the item becomes both head and tail.
      if ((object) this.InItem == null)
      {
        LayoutNodePairList<T> layoutNodePairList = this;
        T obj;
        this.OutItem = obj = item;
        layoutNodePairList.InItem = obj;
      }
      else
      {
        this.InItem.NextItem = (LayoutGraphItemBase) item;
        this.InItem = item;
      }
    }

    internal void Insert(T item, [CanBeNull] T refItem, RelativePosition position)
    {
      // A null reference item means append at the end, whatever position says.
      if ((object) refItem == null)
      {
        this.Append(item);
      }
      else
      {
        // Example: for A<->B with refItem B, inserting X gives A<->X<->B. If B was the head, X
        // becomes the head.
        if (position == RelativePosition.Before)
        {
          T previous = (T) refItem.PreviousItem;
          if ((object) previous != null)
            previous.NextItem = (LayoutGraphItemBase) item;
          else
            this.OutItem = item;
          item.PreviousItem = (LayoutGraphItemBase) previous;
          item.NextItem = (LayoutGraphItemBase) refItem;
          refItem.PreviousItem = (LayoutGraphItemBase) item;
        }
        else
        {
          // Example: for A<->B with refItem A, inserting X gives A<->X<->B. If A was the tail, X
          // becomes the tail.
          T next = (T) refItem.NextItem;
          if ((object) next != null)
            next.PreviousItem = (LayoutGraphItemBase) item;
          else
            this.InItem = item;
          item.NextItem = (LayoutGraphItemBase) next;
          item.PreviousItem = (LayoutGraphItemBase) refItem;
          refItem.NextItem = (LayoutGraphItemBase) item;
        }
        ++this.ItemCount;
      }
    }

    public int Count => this.ItemCount;

    public T First => this.OutItem;

    public T Last => this.InItem;

    public T GetNext(T item) => (T) item.NextItem;

    public T GetPrevious(T item) => (T) item.PreviousItem;

    internal void Remove([NotNull] T item)
    {
      // The item must be in this list. Both neighbours are read before unlinking; a missing
      // neighbour means the item was the tail or head, so that end moves.
      T next = (T) item.NextItem;
      T previous = (T) item.PreviousItem;
      --this.ItemCount;
      if ((object) next != null)
        next.PreviousItem = (LayoutGraphItemBase) previous;
      else
        this.InItem = previous;
      if ((object) previous != null)
        previous.NextItem = (LayoutGraphItemBase) next;
      else
        this.OutItem = next;
    }

    /// <summary>
    /// Returns -1 when the item is not found, which includes a null item, since no visited node is
    /// null.
    /// </summary>
    internal int IndexOf([CanBeNull] T item)
    {
      int num = 0;
      LayoutGraphItemBase layoutGraphItemBase = (LayoutGraphItemBase) this.OutItem;
      while (layoutGraphItemBase != null)
      {
        if ((object) layoutGraphItemBase == (object) item)
          return num;
        layoutGraphItemBase = (LayoutGraphItemBase) (T) layoutGraphItemBase.NextItem;
        ++num;
      }
      return -1;
    }

    public T this[int index]
    {
      get
      {
        // Indices outside 0 to ItemCount-1 give default(T) instead of throwing.
        return index < 0 || index >= this.ItemCount ? default (T) : LinkedItemEnumerableExtensions.GetAt<T>(this, index);
      }
    }

    internal void Clear()
    {
      this.OutItem = default (T);
      this.InItem = default (T);
      this.ItemCount = 0;
    }

    /// <summary>
    /// The cursor starts at the head.
    /// </summary>
    public ICursor<T> GetCursor() => (ICursor<T>) new LayoutNodePairListCursor<T>(this);

    public IEnumerator<T> GetEnumerator() => (IEnumerator<T>) new LinkedItemEnumerator<T>(this);

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
  }
}
