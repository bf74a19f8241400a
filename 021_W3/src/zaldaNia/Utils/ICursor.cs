namespace zaldaNia.Utils
{
  /// <summary>
  /// A movable position over a sequence of items: it can step forward and backward and
  /// jump to either end.
  /// </summary>
  public interface ICursor<out T>
  {
    /// <summary>Whether the cursor points at an item.</summary>
    bool Ok { get; }

    /// <summary>The item the cursor points at.</summary>
    T Current { get; }

    /// <summary>The number of items in the sequence.</summary>
    int Count { get; }

    /// <summary>Moves to the next item.</summary>
    void Next();

    /// <summary>Moves to the previous item.</summary>
    void Previous();

    /// <summary>Moves to the first item.</summary>
    void ToFirst();

    /// <summary>Moves to the last item.</summary>
    void ToLast();
  }
}
