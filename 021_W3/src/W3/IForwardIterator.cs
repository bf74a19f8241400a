namespace W3
{
  /// <summary>
  /// A forward iterator that tells whether an element is left before it is taken
  /// (implemented by the list, tree-map, skip-list and enumerator adapters).
  /// </summary>
  internal interface IForwardIterator<T>
  {
    /// <summary>Whether another element is left.</summary>
    bool HasNext { get; }

    /// <summary>Returns the next element and moves past it.</summary>
    T Next();
  }
}
