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
  internal partial class Eg8J
  {
    private readonly double[] values;
    private int count;
    private int next;

    internal Eg8J(int capacity)
    {
      values = new double[capacity];
    }

    /// <summary>Forgets all values.</summary>
    internal void Sg8H()
    {
      count = 0;
      next = 0;
    }

    /// <summary>Adds a value, dropping the oldest one when the history is full.</summary>
    internal void Vg8v(double value)
    {
      values[next] = value;
      next = (next + 1) % values.Length;
      if (count < values.Length)
      {
        count++;
      }
    }

    /// <summary>Whether the history holds as many values as its capacity.</summary>
    internal bool Ug8T() => count == values.Length;

    /// <summary>The average of the values held (0 when there are none).</summary>
    internal double fg8U() => count == 0 ? 0 : rg8n() / count;

    /// <summary>The sum of the values held.</summary>
    internal double rg8n()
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
