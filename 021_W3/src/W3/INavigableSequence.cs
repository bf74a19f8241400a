namespace W3
{
    /// <summary>
    /// Interface that defines basic methods for navigating a sequence of items.
    /// </summary>
    /// <typeparam name="TItem">The iterated type.</typeparam>
    internal interface INavigableSequence<TItem> where TItem: class
    {
        /// <summary>Gets the number of items in the iterable.</summary>
        int Count { get; }

        /// <summary>Gets the first item in the iterator.</summary>
        [zaldaNia.Annotations.CanBeNull]
        TItem First { get; }

        /// <summary>Gets the last item in the iterator.</summary>
        [zaldaNia.Annotations.CanBeNull]
        TItem Last { get; }

        /// <summary>Returns the item immediately following a specified item.</summary>
        [zaldaNia.Annotations.CanBeNull]
        TItem GetNext([zaldaNia.Annotations.NotNull] TItem item);

        /// <summary>Returns the item immediately preceding a specified item.</summary>
        [zaldaNia.Annotations.CanBeNull]
        TItem GetPrevious([zaldaNia.Annotations.NotNull] TItem item);
    }
}
