/*
 * Walks a LayoutNodePairList by following each item's own links. Ok turns false once Current runs
 * past either end. Next and Previous dereference Current, so they must only be called while Ok is
 * true.
 */
using zaldaNia.Layout.Graph;

namespace zaldaNia.Utils.Collections
{
  internal sealed class LayoutNodePairListCursor<T> : ICursor<T> where T:LayoutGraphItemBase
  {
    private readonly LayoutNodePairList<T> list;
    private T current;

    internal LayoutNodePairListCursor(LayoutNodePairList<T> list)
    {
      this.list = list;
      this.Current = list.OutItem;
    }

    public bool Ok => (object) this.Current != null;

    public void Next() => this.Current = (T) this.Current.NextItem;

    public void Previous() => this.Current = (T) this.Current.PreviousItem;

    /// <summary>
    /// The ends are read from the list at call time rather than when the cursor was created.
    /// </summary>
    public void ToLast() => this.Current = this.list.InItem;

    public void ToFirst() => this.Current = this.list.OutItem;

    public int Count => this.list.ItemCount;

    public T Current
    {
      get => this.current;
      private set => this.current = value;
    }
  }
}
