using zaldaNia.Annotations;

namespace zaldaNia.Utils
{
	/// <summary>
	/// Represents a cell in a <see cref="T:zaldaNia.Utils.ILinkedItemEnumerable" />.
	/// </summary>
	/// <remarks>
	/// Lists or other collections/containers may provide a reference to the 
	/// corresponding <see cref="T:zaldaNia.Utils.ListCell`1" /> that encapsulates an info
	/// in addition to the info itself to provide an efficient handling of information
	/// operations in the list.
	/// <see cref="M:zaldaNia.Utils.IYList`1.NodeFor(`0)" /> and <see cref="M:zaldaNia.Utils.IYList`1.InfoFor(zaldaNia.Utils.ListCell{`0})" />
	/// provide convenient conversion of list cells to infos and back.
	/// </remarks>
  public sealed class ListCell<T>
	{
    /// <summary>
    /// Both links are null at the ends of the list; the owning list maintains them.
    /// </summary>
    internal ListCell<T> next, previous;
    internal T info;

    internal ListCell([CanBeNull] T itemToStore)
		{
			info = itemToStore;
		}

    /// <summary>
    /// Gets the previous list cell or null if this is the first one.
    /// </summary>
    [CanBeNull]
    public ListCell<T> Previous => previous;

    /// <summary>
    /// Gets the next list cell or null if this is the last one.
    /// </summary>
    [CanBeNull]
    public ListCell<T> Next => next;

    /// <summary>
    /// Gets the next list cell of this cell without safety check.
    /// </summary>
    [CanBeNull]
    internal ListCell<T> NextUnchecked()
    {
      return next;
    }

    /// <summary>
    /// Gets the previous list cell of this cell without safety check.
    /// </summary>
    [CanBeNull]
    internal ListCell<T> PreviousUnchecked()
    {
      return previous;
    }

    /// <summary>
    /// Gets or sets the element stored in this cell.
    /// </summary>
    public T Info
    {
      get { return info; }
      set { info = value; }
    }
	}
}
