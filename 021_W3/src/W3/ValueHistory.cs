// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// The last values of a measure (as many as the capacity); older values drop out.
  /// </summary>
  internal partial class ValueHistory
  {
    private readonly double[] values;
    private int count;
    private int next;

    internal ValueHistory(int capacity)
    {
      values = new double[capacity];
    }

    /// <summary>Forgets all values.</summary>
    internal void Clear()
    {
      count = 0;
      next = 0;
    }

    /// <summary>Adds a value, dropping the oldest one when the history is full.</summary>
    internal void Add(double value)
    {
      values[next] = value;
      next = (next + 1) % values.Length;
      if (count < values.Length)
      {
        count++;
      }
    }

    /// <summary>Whether the history holds as many values as its capacity.</summary>
    internal bool IsFull() => count == values.Length;

    /// <summary>The average of the values held (0 when there are none).</summary>
    internal double Average() => count == 0 ? 0 : Sum() / count;

    /// <summary>The sum of the values held.</summary>
    internal double Sum()
    {
      double sum = 0;
      for (int i = 0; i < count; i++)
      {
        sum += values[i];
      }
      return sum;
    }
  }
}
