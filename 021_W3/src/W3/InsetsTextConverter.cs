using zaldaNia.Geometry;

namespace W3
{
  /// <summary>
  /// Converts insets to and from text as four numbers: left, top, right and bottom.
  /// </summary>
  internal sealed class InsetsTextConverter : DoubleValuesConverter<InsetsD>
  {
    internal override InsetsD Create(params double[] values)
    {
      return values.Length == 1 ? new InsetsD(values[0]) : new InsetsD(values[0], values[1], values[2], values[3]);
    }

    internal override double[] GetValues(InsetsD value)
    {
      return new[] { value.Left, value.Top, value.Right, value.Bottom };
    }
  }
}
